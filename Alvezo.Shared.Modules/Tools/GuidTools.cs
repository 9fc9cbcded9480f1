/*
 * Guid helpers.
 */
namespace Alvezo.Shared.Modules.Tools;

public static class GuidTools
{
    /// <summary>
    /// A time-ordered version 7 UUID, so new keys sort in creation order.
    /// </summary>
    public static Guid CreateVersionUUIDv7() => Guid.CreateVersion7();
}
