/*
 * Serves audit reads from the repository and applies limits from the current options snapshot.
 * Paged queries clamp the requested page size and map the results to DTOs, while export streams
 * entities one at a time up to a configured row cap. Both methods change the filter they are
 * given.
 */
using MibeNex.AuditServer.Entities;
using MibeNex.AuditServer.Mappings;
using MibeNex.AuditServer.Models;
using MibeNex.AuditServer.Options;
using MibeNex.AuditServer.Persistence;
using Microsoft.Extensions.Options;

namespace MibeNex.AuditServer.Services;

internal sealed class AuditQueryService : IAuditQueryService
{
    private readonly IAuditRepository _repository;
    private readonly AuditMapper _mapper;
    private readonly IOptionsSnapshot<AuditServerOptions> _options;

    public AuditQueryService(IAuditRepository repository, AuditMapper mapper, IOptionsSnapshot<AuditServerOptions> options)
    {
        _repository = repository;
        _mapper = mapper;
        _options = options;
    }

    public async Task<AuditPagedResult> QueryAsync(AuditQueryFilter filter, CancellationToken ct = default)
    {
        ClampPageSize(filter);
        var (items, total) = await _repository.QueryAsync(filter, ct);
        // Reports the clamped size, so callers see the page size that was actually used.
        return new AuditPagedResult(total, filter.Page, filter.PageSize, items.Select(_mapper.ToDto).ToList());
    }

    /// <summary>
    /// Rewrites the caller's filter in place: a size of 0 or less becomes DefaultPageSize, and one
    /// above MaxPageSize is cut down to it, e.g. 1000 with a maximum of 200 becomes 200.
    /// </summary>
    private void ClampPageSize(AuditQueryFilter filter)
    {
        var cfg = _options.Value.Query;
        if (filter.PageSize <= 0) filter.PageSize = cfg.DefaultPageSize;
        else if (filter.PageSize > cfg.MaxPageSize) filter.PageSize = cfg.MaxPageSize;
    }

    public async IAsyncEnumerable<AuditEntryDto> StreamForExportAsync(AuditQueryFilter filter, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // At least one row, even when ExportMaxRows is zero or negative.
        var maxRows = Math.Max(1, _options.Value.Query.ExportMaxRows);
        filter.Page = 1;
        filter.PageSize = maxRows;

        var count = 0;
        await foreach (var entity in _repository.StreamAsync(filter, ct))
        {
            // Keeps the cap even if the repository yields more than PageSize: with maxRows 3, rows
            // read at counts 0 to 2 are yielded and the fourth ends the loop.
            if (count++ >= maxRows)
            {
                break;
            }
            yield return _mapper.ToDto(entity);
        }
    }
}
