/*
 * An audit entry as the server keeps it: stamped with the server's instance id and time, and
 * chained to the entry before it. Its hash is the SHA-256 (lower-case hex) of the previous hash
 * and the stored fields, each on a line of its own (times as Unix milliseconds, as they are
 * stored), so the chain can be recomputed from the stored rows.
 */
using System.Security.Cryptography;
using System.Text;

namespace Alvezo.Shared.Modules.Feature.Audit.Common;

public enum AuditLogSeverity
{
    Informational
}

public class AuditHashChainEntry(string hash)
{
    public string Hash { get; } = hash;
}

public class AuditLogEntryServerBase : AuditLogEntryBase
{
    /// <summary>
    /// Identifies this server process in the entries it stamps.
    /// </summary>
    public static readonly Guid CurrentServerInstanceId = Guid.NewGuid();

    public AuditLogEntryServerBase(AuditLogEntryBase entry, AuditHashChainEntry? previousHash, AuditLogSeverity severity) : base(entry)
    {
        ServerInstanceId = CurrentServerInstanceId;
        ServerTimestamp = DateTimeOffset.UtcNow;
        Severity = severity;
        Hash = new AuditHashChainEntry(ComputeHash(previousHash?.Hash ?? string.Empty, ClientInstanceId, ClientTimestamp, ServerInstanceId, ServerTimestamp, AuditJsonMessage));
    }

    public Guid ServerInstanceId { get; }
    public DateTimeOffset ServerTimestamp { get; }
    public AuditLogSeverity Severity { get; }
    public AuditHashChainEntry Hash { get; }

    public static string ComputeHash(string previousHash, Guid clientInstanceId, DateTimeOffset clientTimestamp, Guid serverInstanceId, DateTimeOffset serverTimestamp, string auditJsonMessage)
    {
        string text = string.Join('\n', previousHash, clientInstanceId, clientTimestamp.ToUnixTimeMilliseconds(),
            serverInstanceId, serverTimestamp.ToUnixTimeMilliseconds(), auditJsonMessage);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
