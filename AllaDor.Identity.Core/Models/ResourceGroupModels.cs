/*
 * The resource group models, and the resources assigned to a group (a resource id and its name).
 */
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Core.Models;

public class ResourceGroupCreate
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Neither this class nor ResourceGroupUpdate carries IsSystemGenerated, so that flag exists
    /// only on the read model ResourceGroup and a create or update body cannot set it.
    /// </summary>
    public bool HasAllResources { get; set; }
}

public class ResourceGroupUpdate : ResourceGroupCreate
{
}

/// <summary>
/// Adds the Guid Id that IEntityWithId&lt;Guid&gt; asks for; the writable fields stay those of
/// ResourceGroupCreate.
/// </summary>
public class ResourceGroupCreateOrUpdate : ResourceGroupUpdate, IEntityWithId<Guid>
{
    public Guid Id { get; set; }
}

public class ResourceGroup : ResourceGroupCreateOrUpdate
{
    public bool IsSystemGenerated { get; set; }
    public DateTimeOffset CreatedOn { get; set; }
    public DateTimeOffset LastModified { get; set; }
}

public class ResourceGroupEx : ResourceGroup
{
    public List<Tuple<Guid, string>> Roles { get; set; } = [];
    public List<Tuple<Guid, string>> Resources { get; set; } = [];
}

public class ResourceCreate
{
    public Guid ResourceId { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class Resource
{
    public Guid ResourceId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The group as an id-name pair, or null; ResourceCreate has no such field.
    /// </summary>
    public Tuple<Guid, string>? ResourceGroup { get; set; }
}
