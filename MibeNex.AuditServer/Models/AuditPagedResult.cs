/*
 * Wraps one page of audit entry DTOs with its page number, page size and total count.
 */
namespace MibeNex.AuditServer.Models;

public record AuditPagedResult(
    int TotalCount,
    int Page,
    int PageSize,
    IReadOnlyCollection<AuditEntryDto> Items
);
