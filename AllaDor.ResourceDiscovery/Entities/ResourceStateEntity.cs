/*
 * Records the health of one resource: connect time, last ping, an optional disconnect time, the
 * current state and a message.
 */
using Alvezo.MibeNex.Sdk.Utils;
using MibeNex.Shared.Interfaces;
using static System.String;

namespace MibeNex.ResourceDiscovery.Entities;

public class ResourceStateEntity : IEntity<int>
{
    public int Id { get; set; }
    public DateTimeOffset ConnectTime { get; set; }
    public DateTimeOffset LastPing { get; set; }
    /// <summary>
    /// Unlike the other timestamps, DisconnectTime is nullable, so it can stay unset.
    /// </summary>
    public DateTimeOffset? DisconnectTime { get; set; }
    public ResourceHealthState State { get; set; }
    public Guid ResourceId { get; set; }
    public virtual GenericResourceEntity Resource { get; set; } = null!;   
    public string StateMessage { get; set; } = Empty;
    
}
