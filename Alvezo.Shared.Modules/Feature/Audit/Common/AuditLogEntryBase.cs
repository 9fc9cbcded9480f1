/*
 * One audit entry as a client sends it: the client's instance id, when it happened there, and the
 * entry itself as a JSON text.
 */
namespace Alvezo.Shared.Modules.Feature.Audit.Common;

public class AuditLogEntryBase
{
    public AuditLogEntryBase()
    {
    }

    public AuditLogEntryBase(AuditLogEntryBase entry)
    {
        ClientInstanceId = entry.ClientInstanceId;
        ClientTimestamp = entry.ClientTimestamp;
        AuditJsonMessage = entry.AuditJsonMessage;
    }

    public Guid ClientInstanceId { get; set; }
    public DateTimeOffset ClientTimestamp { get; set; }
    public string AuditJsonMessage { get; set; } = string.Empty;
}

/// <summary>
/// The body of POST /v1/auditentries.
/// </summary>
public class AuditLogEntryBaseRequests
{
    public List<AuditLogEntryBase>? AuditLogEntries { get; set; }
}
