/*
 * The tags every hub database holds from its first migration: a fixed Guid key and a lower-case
 * name each. Keys and names must never change; code finds the tags by their keys.
 */
namespace Alvezo.MibeNex.Sdk.Utils;

public static class PredefinedTags
{
    public static readonly KeyValuePair<Guid, string> Service = new(new Guid("5e3105fc-ac88-4e2c-aec3-b277040cae29"), "service");
    public static readonly KeyValuePair<Guid, string> Device = new(new Guid("229755c7-c150-4de7-95af-73d1c65a2020"), "device");
    public static readonly KeyValuePair<Guid, string> VirtualResource = new(new Guid("d752a407-271b-478e-ab68-464defe8e3fe"), "virtualresource");
    public static readonly KeyValuePair<Guid, string> MediaChannel = new(new Guid("5a9dc800-2b82-4e54-8a89-e3ef09cb9684"), "mediachannel");
    public static readonly KeyValuePair<Guid, string> GCoreWebAPI = new(new Guid("9cb6fac4-b391-42ec-8ecf-08edf396df83"), "gcorewebapi");
    public static readonly KeyValuePair<Guid, string> GInsights = new(new Guid("a026b9d9-a880-41e9-b4a6-d11549afd160"), "ginsights");
    public static readonly KeyValuePair<Guid, string> PluginLoader = new(new Guid("5bc3f0f4-6557-4f69-923e-3650ef844319"), "pluginloader");
}
