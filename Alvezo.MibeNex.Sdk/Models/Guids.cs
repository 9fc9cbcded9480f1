/*
 * Ids the hub derives itself: a resource id from a text (the same text gives the same id) and a
 * new time-ordered id for an entity of a kind named by a short prefix.
 */
using System.Security.Cryptography;
using System.Text;

namespace Alvezo.MibeNex.Sdk.Models;

public static class Guids
{
    public static Guid CreateResourceId(string text)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, 16).ToArray();
        // RFC 9562 version 8 (custom) with the RFC variant.
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x80);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }

    public static Guid CreateGenericId(string kind) => Guid.CreateVersion7();
}
