/*
 * Reads and writes audit records through one injected AuditDbContext. BuildQuery turns an
 * AuditQueryFilter into AND-combined conditions. QueryAsync pages them with a total count, and
 * StreamAsync returns them as a lazily enumerated sequence, both ordered newest first by server
 * timestamp.
 */
using MibeNex.AuditServer.Entities;
using Microsoft.EntityFrameworkCore;

namespace MibeNex.AuditServer.Persistence;

/// <summary>
/// EF Core-backed implementation of <see cref="IAuditRepository"/>.
/// Uses the injected database context for all operations.
/// </summary>
internal sealed class AuditRepository : IAuditRepository
{
    private readonly AuditDbContext _db;

    /// <summary>Initializes a new instance of the <see cref="AuditRepository"/> class.</summary>
    public AuditRepository(AuditDbContext db)
    {
        _db = db;
    }

    /// <inheritdoc />
    public async Task InsertBatchAsync(
        IReadOnlyCollection<AuditEntryEntity> entries,
        CancellationToken ct = default)
    {
        // AddRange followed by a single SaveChangesAsync writes the whole batch in one save, so
        // either all entries are stored or none.
        _db.AuditEntries.AddRange(entries);
        await _db.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public async Task<(IReadOnlyCollection<AuditEntryEntity> Items, int TotalCount)> QueryAsync(
        AuditQueryFilter filter,
        CancellationToken ct = default)
    {
        var query = BuildQuery(filter);
        // The count runs on the filtered query before paging, so TotalCount covers all matches
        // rather than just the returned page.
        var totalCount = await query.CountAsync(ct);
        // Pages are one-based, so Page 3 with PageSize 50 skips 100 rows and returns rows 101 to
        // 150.
        var items = await query
            .OrderByDescending(e => e.ServerTimestamp)
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .AsNoTracking()
            .ToListAsync(ct);
        return (items, totalCount);
    }

    /// <inheritdoc />
    public async Task<string?> GetLastHashAsync(CancellationToken ct = default)
    {
        // Uses the highest Id rather than the latest timestamp, and returns null when the table is
        // empty.
        return await _db.AuditEntries
            .AsNoTracking()
            .OrderByDescending(e => e.Id)
            .Select(e => e.HashChain)
            .FirstOrDefaultAsync(ct);
    }

    /// <inheritdoc />
    public IAsyncEnumerable<AuditEntryEntity> StreamAsync(
        AuditQueryFilter filter,
        CancellationToken ct = default)
    {
        var query = BuildQuery(filter)
            .OrderByDescending(e => e.ServerTimestamp)
            .AsNoTracking();

        // A PageSize of zero or less disables both skipping and limiting, so the stream yields
        // every match; Page only has an effect above 1.
        if (filter.Page > 1 && filter.PageSize > 0)
        {
            query = query.Skip((filter.Page - 1) * filter.PageSize);
        }
        if (filter.PageSize > 0)
        {
            query = query.Take(filter.PageSize);
        }
        // Nothing executes until the sequence is enumerated, so the context must still be alive at
        // that point.
        return query.AsAsyncEnumerable();
    }

    private IQueryable<AuditEntryEntity> BuildQuery(AuditQueryFilter filter)
    {
        IQueryable<AuditEntryEntity> query = _db.AuditEntries.AsQueryable();

        if (filter.From.HasValue)
        {
            query = query.Where(e => e.ServerTimestamp >= filter.From.Value);
        }

        if (filter.To.HasValue)
        {
            query = query.Where(e => e.ServerTimestamp <= filter.To.Value);
        }

        // Null, empty or whitespace-only strings leave that field unfiltered.
        if (!string.IsNullOrWhiteSpace(filter.AuditType))
        {
            query = query.Where(e => e.AuditType == filter.AuditType);
        }

        if (!string.IsNullOrWhiteSpace(filter.SourceSystem))
        {
            query = query.Where(e => e.SourceSystem == filter.SourceSystem);
        }

        if (!string.IsNullOrWhiteSpace(filter.User))
        {
            query = query.Where(e => e.User == filter.User);
        }

        if (!string.IsNullOrWhiteSpace(filter.Target))
        {
            // Both the stored value and the search term are lowercased, so the substring match
            // ignores case.
            var target = filter.Target.ToLowerInvariant();
            query = query.Where(e => e.Target.ToLower().Contains(target));
        }

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            var search = filter.Search.ToLowerInvariant();
            query = query.Where(e =>
                e.Message.ToLower().Contains(search));
        }

        return query;
    }
}
