/*
 * Declares audit storage: batch insert, a filtered page paired with its total count, the latest
 * hash chain value, and an async stream of filtered entries.
 */
using MibeNex.AuditServer.Entities;

namespace MibeNex.AuditServer.Persistence;

public interface IAuditRepository
{
    Task InsertBatchAsync(IReadOnlyCollection<AuditEntryEntity> entries, CancellationToken ct = default);
    Task<(IReadOnlyCollection<AuditEntryEntity> Items, int TotalCount)> QueryAsync(AuditQueryFilter filter, CancellationToken ct = default);

    Task<string> GetLastHashAsync(CancellationToken ct = default);

    IAsyncEnumerable<AuditEntryEntity> StreamAsync(AuditQueryFilter filter, CancellationToken ct = default);
}
