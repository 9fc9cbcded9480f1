/*
 * Writes audit entries. Callers hand in an entry, or an AuditLogModel or any object whose
 * properties describe the event; such an object becomes the entry's JSON message.
 */
using System.Text.Json;
using Alvezo.Shared.Modules.Feature.Audit.Common;

namespace Alvezo.Shared.Modules.Feature.Audit.Interfaces;

public interface IAuditLogger
{
    void LogAudit(AuditLogEntryBase baseEntry, TimeSpan? timeout = null);
}

public class AuditLogModel
{
    public string AuditType { get; set; } = string.Empty;
    public string AuditSubType { get; set; } = string.Empty;
    public string SourceSystem { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
}

public static class AuditLoggerExtensions
{
    /// <summary>
    /// Identifies this process as the client of the entries it writes.
    /// </summary>
    public static readonly Guid ClientInstanceId = Guid.NewGuid();

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static void LogAudit(this IAuditLogger logger, object auditEvent, TimeSpan? timeout = null)
    {
        logger.LogAudit(new AuditLogEntryBase
        {
            ClientInstanceId = ClientInstanceId,
            ClientTimestamp = DateTimeOffset.UtcNow,
            AuditJsonMessage = JsonSerializer.Serialize(auditEvent, auditEvent.GetType(), JsonOptions)
        }, timeout);
    }
}
