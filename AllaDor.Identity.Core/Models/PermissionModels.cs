/*
 * The permission models. A new permission keeps the id it is given (the providers' fixed ids);
 * without one it gets a new time-ordered id.
 */
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Core.Models;

public class PermissionUpdate
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}

public class PermissionCreate : PermissionUpdate
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
}

public class PermissionCreateOrUpdate : PermissionUpdate, IEntityWithId<Guid>
{
    public Guid Id { get; set; }
}

public class Permission : PermissionCreateOrUpdate
{
    public DateTimeOffset CreatedOn { get; set; }
    public DateTimeOffset LastModified { get; set; }
}

public class PermissionEx : Permission
{
    public List<Tuple<Guid, string>> PermissionSets { get; set; } = [];
}
