/*
 * Health of a registered resource: Pending until its service connects, Connected while it pings,
 * Warning when part of it is gone, Disconnected once it leaves or times out.
 */
namespace Alvezo.MibeNex.Sdk.Utils;

public enum ResourceHealthState
{
    Unknown = 0,
    Pending = 1,
    Connected = 2,
    Warning = 3,
    Disconnected = 4
}
