/*
 * Names of resource health states as a service sees them.
 */
namespace Alvezo.MibeNex.Sdk.Utils;

public static class ResourceState
{
    public const ResourceHealthState Offline = ResourceHealthState.Disconnected;
}
