/*
 * Stores one registered resource with its address, port, version and proxy path, plus navigation
 * collections for tags, attributes, parent and child links and one health state. Tags and
 * relationships go through link entities. The NotMapped views Parents, Children and Tags project
 * those link rows onto the entities at the far end, are recomputed on every enumeration and are
 * never stored.
 */
using static System.String;
using System.ComponentModel.DataAnnotations.Schema;
using Alvezo.MibeNex.Sdk.Utils;
using MibeNex.Shared.Interfaces;

namespace MibeNex.ResourceDiscovery.Entities;

public class GenericResourceEntity : IEntity<Guid>
{
    public Guid Id { get; set; }

    public string Name { get; set; } = String.Empty;

    public string Description { get; set; } = String.Empty;

    public string LocalId { get; set; } = String.Empty;

    public string DNSNameOrIP { get; set; } = String.Empty;

    public int Port { get; set; }

    /// <summary>
    /// Whether the reverse proxy reaches the resource over https, as its proxy parameter says.
    /// </summary>
    public bool UseHttps { get; set; }

    public string Version { get; set; } = String.Empty;

    public string ProxyPath { get; set; } = String.Empty;

    public virtual ICollection<ResourceTagEntity> ResourceTags { get; set; } = new List<ResourceTagEntity>();

    public virtual ICollection<AttributeEntity> Attributes { get; set; } = new List<AttributeEntity>();

    /// <summary>
    /// In ParentRelationships this resource is the Child of each row, so r.Parent is the other
    /// resource. ChildRelationships is the reverse.
    /// </summary>
    public virtual ICollection<ResourceRelationshipEntity> ParentRelationships { get; set; } = new List<ResourceRelationshipEntity>();

    public virtual ICollection<ResourceRelationshipEntity> ChildRelationships { get; set; } = new List<ResourceRelationshipEntity>();

    /// <summary>
    /// No default is set, so the health state must be assigned or loaded before it is used.
    /// </summary>
    public virtual ResourceStateEntity HealthState { get; set; } = null!;

    [NotMapped]
    public IEnumerable<GenericResourceEntity> Parents => ParentRelationships.Select(r => r.Parent);

    [NotMapped]
    public IEnumerable<GenericResourceEntity> Children => ChildRelationships.Select(r => r.Child);

    [NotMapped]
    public IEnumerable<TagEntity> Tags => ResourceTags.Select(t => t.Tag);
}
