/*
 * Contract for persisting a batch of incoming AuditLogEntryServerBase records, with cancellation.
 */
using Alvezo.Shared.Modules.Feature.Audit.Common;

namespace MibeNex.AuditServer.Services;

public interface IAuditPersistenceHandler
{
    Task PersistAsync(IReadOnlyCollection<AuditLogEntryServerBase> entries, CancellationToken ct);
}
