/*
 * Database row for one config entry: the prefixed key, raw value bytes and an update counter.
 */
using MibeNex.Shared.Interfaces;

namespace MibeNex.ConfigStore.Entities;

public class ConfigStoreEntity : IEntity<string>
{
  public string Id { get; set; } = string.Empty;
  public byte[] Value { get; set; } = [];
  public int VersionCounter { get; set; }
}
