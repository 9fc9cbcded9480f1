/*
 * The permission set models: create (Ex: system-generated sets; WithPermissions: with the ids of
 * its permissions), update, read, and the list form with id-name pairs of its roles and
 * permissions.
 */
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Core.Models;

public class PermissionSetCreate
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public class PermissionSetCreateEx : PermissionSetCreate
{
    public PermissionSetCreateEx(string name, string description, bool isSystemGenerated)
    {
        Name = name;
        Description = description;
        IsSystemGenerated = isSystemGenerated;
    }

    public bool IsSystemGenerated { get; set; }
}

public class PermissionSetCreateWithPermissions : PermissionSetCreate
{
    public List<Guid> Permissions { get; set; } = [];
}

public class PermissionSetUpdate : PermissionSetCreate
{
}

public class PermissionSetCreateOrUpdate : PermissionSetUpdate, IEntityWithId<Guid>
{
    public Guid Id { get; set; }
}

public class PermissionSetCreateOrUpdateWithPermissions : PermissionSetCreateOrUpdate
{
    public List<Guid> Permissions { get; set; } = [];
}

public class PermissionSet : PermissionSetCreateOrUpdate
{
    public bool IsSystemGenerated { get; set; }
    public DateTimeOffset CreatedOn { get; set; }
    public DateTimeOffset LastModified { get; set; }
}

public class PermissionSetEx : PermissionSet
{
    public List<Tuple<Guid, string>> Roles { get; set; } = [];
    public List<Tuple<Guid, string>> Permissions { get; set; } = [];
}
