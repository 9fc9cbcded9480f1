/*
 * Stores one resource reported by a service: its lookup strings and its full JSON payload, tied to
 * the owning service by ServiceId. Every string starts as empty rather than null, so unset fields
 * are stored as empty strings. ToResourceInfo copies these fields into the info object unchanged.
 */
using MibeNex.Shared.Interfaces;

namespace MibeNex.ServiceDiscovery.Entities;

/// <summary>
/// Represents a resource entity in the service discovery system.
/// This entity stores metadata about resources provided by services, including their unique identifiers and JSON data.
/// </summary>
public class ResourceEntity : IEntity<Guid>
{
    /// <summary>
    /// The root identifier indicating where the resource is located or defined.
    /// </summary>
    public string Root { get; set; } = string.Empty;

    /// <summary>
    /// The unique key used for resource identification, typically a composition of root and resource ID.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// A human-readable name for the resource.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Serialized JSON data containing the full resource information.
    /// </summary>
    public string ResourceJSonData { get; set; } = string.Empty;
    public Guid Id { get; set; }
    /// <summary>
    /// ServiceId stays Guid.Empty until it is set and is copied as is into ResourceInfo.
    /// </summary>
    public Guid ServiceId { get; set; }
}
