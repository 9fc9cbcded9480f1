/*
 * Runs a hosted loop that deletes audit entries whose server timestamp is older than the
 * configured retention period. The first pass runs one minute after startup and later passes run
 * hourly. Settings are reread on every pass, so turning retention on or changing RetentionDays
 * applies from the next pass without a restart. Each pass deletes in batches, each with its own DI
 * scope and fresh AuditDbContext, and logs either the total removed or the error, so a failed pass
 * does not stop later ones.
 */
using MibeNex.AuditServer.Options;
using MibeNex.AuditServer.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MibeNex.AuditServer.Services;

/// <summary>
/// Background service that removes audit entries older than the configured retention period.
/// Deletion is batched (10 000 rows per pass) to avoid blocking the SQLite writer lock.
/// </summary>
internal sealed class AuditRetentionWorker : BackgroundService
{
    /// <summary>Time to wait before the first retention check after startup.</summary>
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(1);

    /// <summary>How often the retention check runs after the initial delay.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    /// <summary>Maximum number of rows deleted per batch to limit SQLite write-lock time.</summary>
    private const int BatchSize = 10_000;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptionsMonitor<AuditServerOptions> _options;
    private readonly ILogger<AuditRetentionWorker> _logger;

    /// <summary>Initialises the worker with required DI services.</summary>
    public AuditRetentionWorker(
        IServiceScopeFactory scopeFactory,
        IOptionsMonitor<AuditServerOptions> options,
        ILogger<AuditRetentionWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancelling stoppingToken during either delay throws and ends ExecuteAsync, which is how
        // the loop stops on shutdown.
        await Task.Delay(InitialDelay, stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            var options = _options.CurrentValue.Database;
            // A RetentionDays of zero or less skips deletion even when retention is enabled.
            if (options.EnableAuditRetention && options.RetentionDays > 0)
            {
                // With RetentionDays 365 the cutoff is exactly 365 days before the current UTC
                // time, and only entries strictly older than it are removed.
                var cutoff = DateTimeOffset.UtcNow.AddDays(-options.RetentionDays);
                await DeleteOldEntriesAsync(cutoff, stoppingToken);
            }

            await Task.Delay(Interval, stoppingToken);
        }
    }

    private async Task DeleteOldEntriesAsync(DateTimeOffset cutoff, CancellationToken ct)
    {
        int totalDeleted = 0;
        try
        {
            int deleted;
            do
            {
                await using var scope = _scopeFactory.CreateAsyncScope();
                var db = scope.ServiceProvider.GetRequiredService<AuditDbContext>();
                // Ids are selected oldest first and capped at BatchSize, so each delete statement
                // works on a bounded list.
                var idsToDelete = await db.AuditEntries
                    .Where(e => e.ServerTimestamp < cutoff)
                    .OrderBy(e => e.ServerTimestamp)
                    .Take(BatchSize)
                    .Select(e => e.Id)
                    .ToListAsync(ct);
                
                if (idsToDelete.Count == 0)
                {
                    break;
                }

                // ExecuteDeleteAsync issues a set-based DELETE without loading or tracking the
                // entities.
                deleted = await db.AuditEntries
                    .Where(e => idsToDelete.Contains(e.Id))
                    .ExecuteDeleteAsync(ct);
                // With 25 000 expired rows the batches delete 10 000, 10 000 and 5 000, and the
                // short last batch ends the loop; with exactly 20 000 a third query finds no ids
                // and breaks.
                totalDeleted += deleted;
            } while (deleted == BatchSize && !ct.IsCancellationRequested);
            // loop until a partial batch indicates all expired rows are removed

            if (totalDeleted > 0)
            {
                _logger.LogInformation(
                    "Audit retention: deleted {Count} entries older than {Cutoff:u}.",
                    totalDeleted, cutoff);
            }
        }
        catch (OperationCanceledException)
        {
            // shutting down — ignore
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Audit retention: error while deleting old entries.");
        }
    }
}
