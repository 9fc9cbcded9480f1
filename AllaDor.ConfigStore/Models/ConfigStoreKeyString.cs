using Alvezo.MibeNex.Sdk.Models;

namespace MibeNex.ConfigStore.Models;

// Wrapper for a config key prefixed with the id of the owning user or service.
public class ConfigStoreKeyString
{
  private string PrefixedValue { get; set; } = string.Empty;

  public ConfigStoreKeyString(string value = "")
  {
    if (!ConfigStoreKeyFactory.IsPrefixed(value))
      value = ConfigStoreKeyFactory.GetPrefixedValue(value);

    this.PrefixedValue = value.ToLowerInvariant().Replace(" ", "");
    ConfigStoreKey.Validate(this.PrefixedValue);
  }

  /// <summary>
  /// Get ID from key
  /// </summary>
  /// <returns></returns>
  public Guid GetId()
  {
    var userId = ConfigStoreKeyFactory.ExtractId(PrefixedValue);
    if (!Guid.TryParse(userId, out Guid guid))
      throw new FormatException($"Invalid id in key: {userId}");

    return guid;
  }

  /// <summary>
  /// Get configname from key
  /// </summary>
  /// <returns></returns>
  public string GetConfigName()
  {
    return ConfigStoreKey.ExtractConfigName(PrefixedValue, false);
  }

  public static implicit operator ConfigStoreKeyString(string value)
  {
    return new ConfigStoreKeyString(value);
  }
  public static implicit operator string(ConfigStoreKeyString key)
  {
    return key.PrefixedValue;
  }
  public override string ToString()
  {
    return PrefixedValue;
  }
}
