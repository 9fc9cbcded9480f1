/*
 * Key/value pair attached to one resource through ResourceId, with a flag marking system-defined
 * entries. Key and value default to empty strings rather than null.
 */
using static System.String;
using MibeNex.Shared.Interfaces;

namespace MibeNex.ResourceDiscovery.Entities;

public class AttributeEntity : IEntity<long>
{
    public long Id { get; set; }

    public Guid ResourceId { get; set; }

    public GenericResourceEntity Resource { get; set; } = null!;

    public bool IsSystemDefined { get; set; } = false;

    public string Key { get; set; } = String.Empty;

    public string Value { get; set; } = String.Empty;
}
