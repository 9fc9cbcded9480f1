/*
 * Lets callers queue audit entries without waiting, and delivers them one at a time, in write
 * order, to the audit callback from a single background consumer. Entries written before
 * StartAsync wait in the channel. StopAsync and DisposeAsync close the writer first, so the
 * consumer drains everything already queued and then ends. LogAudit calls after that are dropped
 * with a warning.
 */
using System.Threading.Channels;
using Alvezo.Modules.Feature.Audit.Server;
using Alvezo.Shared.Modules.Feature.Audit.Common;
using Alvezo.Shared.Modules.Feature.Audit.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MibeNex.AuditServer.Services;

internal sealed class InternalAuditLogger : IAuditLogger, IHostedService, IAsyncDisposable
{
    private readonly Channel<AuditLogEntryBase> _channel;
    private readonly IAuditCallback _callback;
    private readonly ILogger<InternalAuditLogger> _logger;
    private CancellationTokenSource? _stopCts;
    private Task? _consumer;
    private int _disposed;

    public InternalAuditLogger(IAuditCallback callback, ILogger<InternalAuditLogger> logger)
    {
        // SingleReader is valid here because only the consumer task reads, while any number of
        // callers may write.
        _channel = Channel.CreateUnbounded<AuditLogEntryBase>(
            new UnboundedChannelOptions { SingleReader = true });
        _callback = callback;
        _logger = logger;
    }

    public void LogAudit(AuditLogEntryBase baseEntry, TimeSpan? timeout = null)
    {
        // An unbounded channel refuses a write only once its writer is completed, so this warning
        // appears only after stop or dispose.
        if (!_channel.Writer.TryWrite(baseEntry))
        {
            _logger.LogWarning(
                "InternalAuditLogger: channel closed, entry {Id} could not be queued.",
                baseEntry.ClientInstanceId);
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _stopCts = new CancellationTokenSource();
        // Not awaited, so host startup is not held up by the consumer loop.
        _consumer = RunConsumerAsync(_stopCts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Completing before cancelling lets ReadAllAsync deliver every queued entry and finish,
        // because the stop token only reaches the retry delay and the loop test.
        _channel.Writer.TryComplete();
        _stopCts?.Cancel();
        if (_consumer is not null)
        {
            // If the host's token fires first, this wait ends but the consumer keeps draining.
            await _consumer.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RunConsumerAsync(CancellationToken stop)
    {
        // Completion is done only once the writer is closed and every entry has been read, so a
        // drained shutdown exits here.
        while (!_channel.Reader.Completion.IsCompleted && !stop.IsCancellationRequested)
        {
            try
            {
                await ConsumeAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "InternalAuditLogger: consumer faulted, restarting in 1 s.");
                try { await Task.Delay(TimeSpan.FromSeconds(1), stop).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task ConsumeAsync()
    {
        await foreach (var entry in _channel.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                await _callback.CallAuditCallbacks([entry]).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "InternalAuditLogger: failed to deliver audit entry {Id}.",
                    entry.ClientInstanceId);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _channel.Writer.TryComplete();
        _stopCts?.Cancel();
        _stopCts?.Dispose();
        if (_consumer is not null)
        {
            await _consumer.ConfigureAwait(false);
        }
    }
}
