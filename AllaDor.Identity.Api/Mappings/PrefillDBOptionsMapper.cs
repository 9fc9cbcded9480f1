/*
 * Copies parsed command-line options into PrefillDBOptions by matching property names in
 * Mapperly-generated code.
 */
using MibeNex.Identity.Core.Models.Options;
using Riok.Mapperly.Abstractions;

namespace MibeNex.Identity.Mappings;

[Mapper]
public partial class PrefillDBOptionsMapper
{
    public partial PrefillDBOptions ToPrefillDBOptions(IdentityServices.CommandLineOptions source);
}
