/*
 * Join row that ties one resource to one tag by their ids. It records whether this particular
 * assignment is system-defined, and the mapper copies that flag into each TagDto.
 */
using MibeNex.Shared.Interfaces;
using static System.String;

namespace MibeNex.ResourceDiscovery.Entities;

public class ResourceTagEntity : IEntity<int>
{
    public int Id { get; set; }

    public Guid ResourceId { get; set; }
    
    public Guid TagId { get; set; }
    
    public GenericResourceEntity Resource { get; set; } = null!;

    public TagEntity Tag { get; set; } = null!;
    
    public bool IsSystemDefined { get; set; }
}
