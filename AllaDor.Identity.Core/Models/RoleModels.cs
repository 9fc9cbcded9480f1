/*
 * The role models: create (Ex: system-generated roles), update, read, the single form with its
 * permission sets and resource groups, and the list form with id-name pairs of its groups,
 * permission sets and resource groups.
 */
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Core.Models;

public class RoleCreate
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public class RoleCreateEx : RoleCreate
{
    public RoleCreateEx(string name, string description, bool isSystemGenerated)
    {
        Name = name;
        Description = description;
        IsSystemGenerated = isSystemGenerated;
    }

    public bool IsSystemGenerated { get; set; }
}

public class RoleUpdate : RoleCreate
{
}

public class RoleCreateOrUpdate : RoleUpdate, IEntityWithId<Guid>
{
    public Guid Id { get; set; }
}

public class Role : RoleCreateOrUpdate
{
    public bool IsSystemGenerated { get; set; }
    public DateTimeOffset CreatedOn { get; set; }
    public DateTimeOffset LastModified { get; set; }
}

public class RoleSingle : Role
{
    public List<PermissionSet> PermissionSets { get; set; } = [];
    public List<ResourceGroup> ResourceGroups { get; set; } = [];
}

public class RoleEx : Role
{
    public List<Tuple<Guid, string>> Groups { get; set; } = [];
    public List<Tuple<Guid, string>> PermissionSets { get; set; } = [];
    public List<Tuple<Guid, string>> ResourceGroups { get; set; } = [];
}
