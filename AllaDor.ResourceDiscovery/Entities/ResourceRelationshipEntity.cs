/*
 * Directed link from a parent resource to a child resource, stored by both ids with navigations, a
 * free-text relationship type and a system-defined flag. One resource can be the parent in some
 * rows and the child in others.
 */
using static System.String;
using MibeNex.Shared.Interfaces;

namespace MibeNex.ResourceDiscovery.Entities;

public class ResourceRelationshipEntity : IEntity<int>
{
    public int Id { get; set; }
    
    public Guid ParentId { get; set; }

    public virtual GenericResourceEntity Parent { get; set; } = null!;
    
    public Guid ChildId { get; set; }

    public virtual GenericResourceEntity Child { get; set; } = null!;

    public string RelationshipType { get; set; } = String.Empty;

    public bool IsSystemDefined { get; set; } = false;
}
