/*
 * Decouples audit intake from database writes: Enqueue appends entries to an unbounded
 * single-reader channel and returns at once, while one background consumer started by StartAsync
 * drains it and saves each entry on its own through a freshly scoped IAuditPersistenceHandler. A
 * failed save is retried after delays from RetryDelayFactory, and after MaxRetryAttempts failures
 * the entry is appended to the dead-letter list. Enqueue and the consumer share enqueued and
 * dequeued counters, and Enqueue turns them into a queue depth and a high-water mark. StartAsync
 * must run before anything is consumed. StopAsync completes the channel and lets the consumer
 * drain it, cancelling only when the host gives up; DisposeAsync completes the channel and
 * cancels the consumer.
 */
using Alvezo.Shared.Modules.Feature.Audit.Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Immutable;
using System.Threading.Channels;

namespace MibeNex.AuditServer.Services;

internal sealed partial class AuditPersistenceQueue : IHostedService, IAsyncDisposable
{
    private readonly IServiceProvider _services;
    private readonly ILogger<AuditPersistenceQueue> _logger;

    // Unbounded by design: writes are never rejected or dropped for capacity reasons.
    private readonly Channel<AuditLogEntryServerBase> _channel =
        Channel.CreateUnbounded<AuditLogEntryServerBase>(new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// The whole list is swapped through ImmutableInterlocked, so anyone reading DeadLetter gets a
    /// fixed snapshot while the consumer keeps appending.
    /// </summary>
    private ImmutableList<AuditLogEntryServerBase> _deadLetter = ImmutableList.Create<AuditLogEntryServerBase>();
    internal IReadOnlyList<AuditLogEntryServerBase> DeadLetter => _deadLetter;

    // Volatile: avoids torn/stale reads from exporters on non-x86.
    private long _deadLetteredCount;
    internal long DeadLetteredCount => Volatile.Read(ref _deadLetteredCount);

    // Volatile: avoids torn/stale reads from exporters on non-x86.
    private long _retriedCount;
    internal long RetriedCount => Volatile.Read(ref _retriedCount);
    /// <summary>
    /// Counts total attempts, not retries: with 5, an entry is tried at most five times and waits
    /// through at most four delays.
    /// </summary>
    internal const int MaxRetryAttempts = 5;

    /// <remarks>
    /// Test seam. Defaults to exponential backoff capped at 60 s.
    /// <para><b>Not thread-safe — configure before <see cref="StartAsync"/>.</b> This is set
    /// once at integration-test setup (while the single consumer is not running) and is not
    /// read atomically by the consumer. Promoting it to full DI configuration means
    /// <c>PersistWithRetryAsync</c> must capture it (a local) before use rather than reading
    /// it per-retry, or a mid-backoff swap destabilises the in-flight delay.</para>
    /// </remarks>
    internal Func<int, TimeSpan> RetryDelayFactory { get; set; } =
        attempt => TimeSpan.FromSeconds(Math.Min(Math.Pow(2, attempt), 60));

    // Queue-depth metric: total appended minus total dequeued.
    // Exposed as a high-water mark so an operator/monitor can see pressure build
    // without an exporter dependency; a warning is logged once per threshold crossing.
    private long _enqueuedCount;
    /// <summary>
    /// Incremented by the consumer as each entry is read, and subtracted from _enqueuedCount in
    /// Enqueue to get the depth, e.g. 700 enqueued and 250 dequeued gives 450.
    /// </summary>
    private long _dequeuedCount;
    /// <summary>
    /// Only ever raised and never reset, so it records the deepest backlog seen since construction.
    /// </summary>
    private long _highWaterMark;
    private const int HighWaterMarkLogThreshold = 500; // warn once when depth first reaches this

    public AuditPersistenceQueue(IServiceProvider services, ILogger<AuditPersistenceQueue> logger)
    {
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// Never blocks because the channel is unbounded, so TryWrite fails only once the writer has
    /// been completed by StopAsync or DisposeAsync; the caller then gets an exception instead of
    /// losing the entries unseen. The counters are updated after the whole batch is written, so
    /// depth is measured once per batch, not per entry.
    /// </summary>
    public void Enqueue(IReadOnlyCollection<AuditLogEntryServerBase> entries)
    {
        foreach (var entry in entries)
            if (!_channel.Writer.TryWrite(entry))
                throw new InvalidOperationException("The audit persistence queue is stopped.");

        var totalEnqueued = Interlocked.Add(ref _enqueuedCount, entries.Count);
        // Clamped at zero because another caller's entries can be dequeued before that caller adds
        // its count, which can leave the dequeued total briefly above the enqueued total read
        // here.
        var depth = Math.Max(0L, totalEnqueued - Volatile.Read(ref _dequeuedCount));

        // Raised by compare-and-swap, so a concurrent batch with a smaller depth cannot lower it.
        long previous;
        do
        {
            previous = Volatile.Read(ref _highWaterMark);
            if (depth <= previous)
                return;
        } while (Interlocked.CompareExchange(ref _highWaterMark, depth, previous) != previous);
        // Logs only for the batch that carries the mark from below 500 to 500 or more. The mark
        // never falls, so later growth stays silent: marks of 480 and then 620 log once, and a
        // later 900 does not.
        if (previous < HighWaterMarkLogThreshold && depth >= HighWaterMarkLogThreshold)
        {
            Log.BacklogHighWaterMark(_logger, depth, totalEnqueued);
        }
    }

    private Task? _consumer;
    private int _disposed;
    private CancellationTokenSource? _stopCts;

    /// <summary>
    /// Returns at once and keeps the detached consumer task so that StopAsync and DisposeAsync can
    /// await it.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _stopCts = new CancellationTokenSource();
        _consumer = RunConsumerAsync(_stopCts.Token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Completing the writer lets ReadAllAsync end once the buffer is drained. Only when the host
    /// gives up does the cancel interrupt any save or backoff in progress.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Stop accepting new entries; the consumer persists those already buffered.
        _channel.Writer.TryComplete();
        using var giveUp = cancellationToken.Register(() => _stopCts?.Cancel());
        if (_consumer is { } c)
        {
            // Honor the shutdown token: if the consumer doesn't finish before the host gives up,
            // return rather than blocking StopAsync indefinitely.
            await c.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RunConsumerAsync(CancellationToken stop)
    {
        // Exits once the channel is completed and drained, or on cancellation. Any other exit from
        // ConsumeAsync restarts it after a 1 s pause.
        while (!_channel.Reader.Completion.IsCompleted && !stop.IsCancellationRequested)
        {
            try
            {
                // Returns normally only when the channel is completed and empty, or when the
                // cancellation check inside the loop breaks out.
                await ConsumeAsync(stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A fault outside the per-entry try (e.g. channel error) must not kill the
                // single consumer loop and stall persistence silently. Log and keep draining.
                Log.ConsumerFaulted(_logger, ex);
                try { await Task.Delay(TimeSpan.FromSeconds(1), stop).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task ConsumeAsync(CancellationToken stop)
    {
        // Entries are handled one at a time in arrival order, so a slow or retrying save holds up
        // everything behind it.
        await foreach (var entry in _channel.Reader.ReadAllAsync(stop).ConfigureAwait(false))
        {
            // Counted when read, before it is saved, so the depth computed in Enqueue leaves out
            // the entry currently being saved or retried.
            Interlocked.Increment(ref _dequeuedCount);
            // NO-DROP DESIGN (_docs/AUDIT_NO_DROP_DESIGN.md §6):
            // Retry with capped backoff, and quarantine (never discard) an entry that
            // cannot be inserted.
            await PersistWithRetryAsync(entry, stop).ConfigureAwait(false);

            // Checked after each entry so that shutdown stops between entries even if the handler
            // ignored the token.
            if (stop.IsCancellationRequested)
            {
                break;
            }
        }
    }

    private async Task PersistWithRetryAsync(AuditLogEntryServerBase entry, CancellationToken stop)
    {
        for (var attempt = 1; attempt <= MaxRetryAttempts; attempt++)
        {
            try
            {
                // A new scope for each attempt means the scoped services used by a failed attempt
                // are disposed and the retry gets fresh instances.
                await using var scope = _services.CreateAsyncScope();
                var handler = scope.ServiceProvider.GetRequiredService<IAuditPersistenceHandler>();
                // Saves a one-element collection, so a failure affects only this entry.
                await handler.PersistAsync([entry], stop).ConfigureAwait(false);
                if (attempt > 1)
                {
                    Log.EntryRecovered(_logger, entry.ClientInstanceId, attempt);
                }
                break;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Shutdown aborted this entry without resolving it: put it back on the queue, or
                // into the dead-letter list once the queue is completed, rather than dropping it.
                if (!_channel.Writer.TryWrite(entry))
                    ImmutableInterlocked.Update(ref _deadLetter, list => list.Add(entry));
                // Rethrowing ends the consumer, because the cancellation filter in
                // RunConsumerAsync matches this exception.
                throw;
            }
            catch (Exception ex) when (attempt < MaxRetryAttempts)
            {
                // NO-DROP DESIGN (_docs/AUDIT_NO_DROP_DESIGN.md §12):
                // Slow the consumer down rather than shed load. Backoff lets transient
                // persistence failures (connection blips, lock contention) recover.
                Interlocked.Increment(ref _retriedCount);
                // With the default factory, attempts 1 to 4 wait 2, 4, 8 and 16 s, 30 s in all,
                // before the fifth and last attempt. The 60 s cap first applies at attempt 6,
                // which needs MaxRetryAttempts of at least 7.
                var delay = RetryDelayFactory(attempt);
                Log.PersistRetrying(_logger, entry.ClientInstanceId, attempt, MaxRetryAttempts, delay.TotalSeconds, ex);
                try
                {
                    await Task.Delay(delay, stop).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Delay cancelled by shutdown before the retry resolved: put the entry back
                    // on the queue, or into the dead-letter list, rather than dropping it.
                    if (!_channel.Writer.TryWrite(entry))
                        ImmutableInterlocked.Update(ref _deadLetter, list => list.Add(entry));
                    throw;
                }
            }
            catch (Exception ex)
            {
                // NO-DROP DESIGN (_docs/AUDIT_NO_DROP_DESIGN.md §6):
                // Never discard. Bound retries, then park in the dead-letter list so the
                // failure is visible and the entry is recoverable (re-inject after fixing
                // the underlying error), not silently lost.
                ImmutableInterlocked.Update(ref _deadLetter, list => list.Add(entry));
                // Reached only when the last attempt fails, since the retrying catch is filtered
                // to earlier attempts. Nothing in this class removes entries, so the list and the
                // counter only grow.
                var dead = Interlocked.Increment(ref _deadLetteredCount);
                Log.EntryQuarantined(_logger, entry.ClientInstanceId, MaxRetryAttempts, dead, ex);
                break;
            }
        }
    }

    /// <summary>
    /// Unlike StopAsync, this awaits the consumer with no timeout.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _channel.Writer.TryComplete();
        _stopCts?.Cancel();
        _stopCts?.Dispose();
        if (_consumer is { } c)
        {
            await c.ConfigureAwait(false);
        }
    }

    private static partial class Log
    {
        [LoggerMessage(Level = LogLevel.Warning, Message = "AuditPersistenceQueue: backlog high-water mark reached {Depth} entries (total enqueued: {TotalEnqueued}). Monitor for sustained growth; see AUDIT_NO_DROP_DESIGN.md §12 for refactor triggers.")]
        internal static partial void BacklogHighWaterMark(ILogger logger, long depth, long totalEnqueued);

        [LoggerMessage(Level = LogLevel.Warning, Message = "AuditPersistenceQueue: persistence failed for entry {EntryId} (attempt {Attempt}/{Max}), retrying in {DelaySeconds:F0} s.")]
        internal static partial void PersistRetrying(ILogger logger, Guid entryId, int attempt, int max, double delaySeconds, Exception ex);

        [LoggerMessage(Level = LogLevel.Information, Message = "AuditPersistenceQueue: entry {EntryId} recovered after {Attempt} attempt(s).")]
        internal static partial void EntryRecovered(ILogger logger, Guid entryId, int attempt);

        [LoggerMessage(Level = LogLevel.Error, Message = "AuditPersistenceQueue: entry {EntryId} failed after {MaxAttempts} attempt(s) and was moved to quarantine (dead-letter count: {DeadLetterCount}). Investigate the underlying persistence error.")]
        internal static partial void EntryQuarantined(ILogger logger, Guid entryId, int maxAttempts, long deadLetterCount, Exception ex);

        [LoggerMessage(Level = LogLevel.Error, Message = "AuditPersistenceQueue: consumer loop faulted unexpectedly, restarting in 1 s.")]
        internal static partial void ConsumerFaulted(ILogger logger, Exception ex);
    }
}
