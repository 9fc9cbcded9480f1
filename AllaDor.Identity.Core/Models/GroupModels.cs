/*
 * The user group models: create (Ex: system-generated groups), update, read, the list form with
 * role id-name pairs and user count, and the single form with its users and roles.
 */
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Core.Models;

public class UserGroupCreate
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public class UserGroupCreateEx : UserGroupCreate
{
    public UserGroupCreateEx(string name, string description, bool isSystemGenerated)
    {
        Name = name;
        Description = description;
        IsSystemGenerated = isSystemGenerated;
    }

    public bool IsSystemGenerated { get; set; }
}

public class UserGroupUpdate : UserGroupCreate
{
}

public class UserGroupCreateOrUpdate : UserGroupUpdate, IEntityWithId<Guid>
{
    public Guid Id { get; set; }
}

public class UserGroup : UserGroupCreateOrUpdate
{
    public bool IsSystemGenerated { get; set; }
    public DateTimeOffset CreatedOn { get; set; }
    public DateTimeOffset LastModified { get; set; }
}

public class UserGroupEx : UserGroup
{
    public List<Tuple<Guid, string>> Roles { get; set; } = [];
    public int UserCount { get; set; }
}

public class GroupEx : UserGroup
{
    public List<User> Users { get; set; } = [];
    public List<Role> Roles { get; set; } = [];
}
