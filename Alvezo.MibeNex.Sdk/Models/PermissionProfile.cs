/*
 * What a caller may do: the ids of its permissions and of the resources it may see. A service
 * token has all rights (HasAll); a user whose roles hold a resource group with all resources has
 * HasAllResources; an unknown caller has nothing.
 */
namespace Alvezo.MibeNex.Sdk.Models;

public class PermissionProfile
{
    public List<Guid> Permissions { get; set; } = [];
    public List<Guid> Resources { get; set; } = [];
    public bool HasAll { get; set; }
    public bool HasAllResources { get; set; }

    public static PermissionProfile EmptyPermissionProfile() => new();

    public static PermissionProfile ServicePermissionProfile() => new() { HasAll = true, HasAllResources = true };

    public static PermissionProfile UserPermissionProfile(IEnumerable<Guid> permissions, IEnumerable<Guid> resources, bool hasAllResources)
        => new() { Permissions = permissions.ToList(), Resources = resources.ToList(), HasAllResources = hasAllResources };
}
