/*
 * Mapperly supplies the body of ToDto, copying same-named entity properties into the DTO; RawJson
 * has no counterpart.
 */
using MibeNex.AuditServer.Entities;
using MibeNex.AuditServer.Models;
using Riok.Mapperly.Abstractions;

namespace MibeNex.AuditServer.Mappings;

[Mapper]
public partial class AuditMapper
{
    public partial AuditEntryDto ToDto(AuditEntryEntity entity);
}
