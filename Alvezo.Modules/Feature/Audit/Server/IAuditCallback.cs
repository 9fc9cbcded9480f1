using Alvezo.Shared.Modules.Feature.Audit.Common;

namespace Alvezo.Modules.Feature.Audit.Server;

/// <summary>
/// Defines an interface for auditing event sessions and managing audit callbacks.
/// </summary>
public interface IAuditCallback
{
    /// <summary>
    /// Asynchronously calls registered audit callbacks with the specified collection of audit log entries.
    /// </summary>
    /// <param name="auditEntries">A read-only collection of audit log entries to be passed to the audit callbacks. Cannot be null.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    Task CallAuditCallbacks(IReadOnlyCollection<AuditLogEntryBase> auditEntries);
}
