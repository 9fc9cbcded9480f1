/*
 * The config store: a config value under its key, with the config name and a counter that grows
 * with each update; and the key scheme, the id of the owning user or service in brackets before
 * the config name ("[3f2c...]theme"). A config of a named service has the service name and a dot
 * before its name ("[3f2c...]billing.theme").
 */
namespace Alvezo.MibeNex.Sdk.Models;

public class ConfigStoreModel<T>
{
    public string Key { get; set; } = string.Empty;
    public string ConfigName { get; set; } = string.Empty;
    public T Value { get; set; } = default!;
    public int Counter { get; set; }
}

public static class ConfigStoreKey
{
    public static string Generate(Guid id, string configName) => $"[{id}]{configName}";

    public static string GenerateLocal(string serviceName, string configName) => $"{serviceName}.{configName}";

    /// <summary>
    /// A key starts with an owner id in brackets.
    /// </summary>
    public static void Validate(string key)
    {
        int end = key.IndexOf(']');
        if (!key.StartsWith('[') || end < 0 || !Guid.TryParse(key[1..end], out _))
            throw new FormatException($"Invalid config store key: {key}");
    }

    /// <summary>
    /// The config name after the owner id, with or without the service name before it.
    /// </summary>
    public static string ExtractConfigName(string key, bool withoutServiceName)
    {
        Validate(key);
        string name = key[(key.IndexOf(']') + 1)..];
        return withoutServiceName ? name[(name.IndexOf('.') + 1)..] : name;
    }
}
