/*
 * Stores a tag with a name, category and description. Resources reach it only through
 * ResourceTagEntity link rows.
 */
using System.ComponentModel.DataAnnotations.Schema;
using MibeNex.Shared.Interfaces;
using static System.String;

namespace MibeNex.ResourceDiscovery.Entities;

public class TagEntity : IEntity<Guid>
{
    public Guid Id { get; set; }

    public string Name { get; set; } = String.Empty;

    public string TagCategory { get; set; } = String.Empty;
    
    public string Description { get; set; } = String.Empty;

    /// <summary>
    /// Holds link rows rather than resources, so each assignment of this tag carries its own
    /// IsSystemDefined flag.
    /// </summary>
    public virtual ICollection<ResourceTagEntity> ResourceTags { get; set; } = new List<ResourceTagEntity>();

    [NotMapped] public IEnumerable<GenericResourceEntity> Resources => ResourceTags.Select(t => t.Resource);
}
