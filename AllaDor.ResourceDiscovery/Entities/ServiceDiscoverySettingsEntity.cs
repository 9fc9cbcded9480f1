/*
 * Settings row that keeps the timeout as a raw long tick count instead of a TimeSpan.
 */
using System.ComponentModel.DataAnnotations.Schema;
using MibeNex.Shared.Interfaces;

namespace MibeNex.ResourceDiscovery.Entities;

public class ServiceDiscoverySettingsEntity : IEntity<int>
{
    public ServiceDiscoverySettingsEntity() {}

    public int Id { get; set; }

    public long TimeoutTicks { get; set; }
}
