/*
 * A permission area: its permissions, each with a fixed id, a display name, an explanation and a
 * slash-separated category path, and a hash that names the version of the area.
 */
namespace Alvezo.Permission.Shared;

public interface IPermissionProvider
{
    string Description { get; }
    string PermissionHashCode { get; }
    IEnumerable<PermissionDTO> GetAllPermissions();
}

public class PermissionDTO
{
    /// <summary>
    /// Called either as (description: display name, key, comment: explanation, treeViewCategoryPath)
    /// or with name, permissionID, description (then the explanation) and folderStructure.
    /// </summary>
    public PermissionDTO(string description, Guid key = default, string comment = "", string treeViewCategoryPath = "",
        string? name = null, Guid permissionID = default, string folderStructure = "")
    {
        Id = permissionID != Guid.Empty ? permissionID : key;
        Name = name ?? description;
        Description = name != null ? description : comment;
        Path = string.IsNullOrEmpty(folderStructure) ? treeViewCategoryPath : folderStructure;
    }

    public Guid Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string Path { get; }
}
