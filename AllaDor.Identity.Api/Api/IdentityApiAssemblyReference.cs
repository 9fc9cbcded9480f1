/*
 * Exposes this API assembly through a static field taken from this marker type.
 */
using System.Reflection;

namespace MibeNex.Identity.Api;

public class IdentityApiAssemblyReference
{
    public static readonly Assembly Assembly = typeof(IdentityApiAssemblyReference).Assembly;
}
