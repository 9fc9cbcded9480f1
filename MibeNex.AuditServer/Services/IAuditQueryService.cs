/*
 * Read side of the audit log: returns one filtered page of DTOs, or streams filtered DTOs one at a
 * time for the CSV export.
 */
using MibeNex.AuditServer.Models;
using MibeNex.AuditServer.Persistence;

namespace MibeNex.AuditServer.Services;

public interface IAuditQueryService
{
    Task<AuditPagedResult> QueryAsync(AuditQueryFilter filter, CancellationToken ct = default);

    IAsyncEnumerable<AuditEntryDto> StreamForExportAsync(AuditQueryFilter filter, CancellationToken ct = default);
}
