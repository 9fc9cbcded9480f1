using Alvezo.Modules.Feature.Audit.Server.Interfaces;
using Alvezo.Shared.Modules.Feature.Audit.Common;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;

namespace Alvezo.Modules.Feature.Audit.Server;

/// <summary>
/// Audit Router for audit callbacks.
/// </summary>
public class AuditCallbackHandler : IAuditCallbackRegistration, IAuditCallback
{
    private readonly IInitialAuditHash _initialAuditHash;
    private AuditHashChainEntry? _prevHash;
    private readonly SemaphoreSlim _chainLock = new(1, 1);
    private ImmutableList<CallbackItem>? _auditCallbacks = ImmutableList<CallbackItem>.Empty;
    private int _nextCallbackId = 1;

    private readonly ILogger<AuditCallbackHandler> _logger;

    /// <summary>
    /// Creates a new instance of the <see cref="AuditCallbackHandler"/> class.
    /// </summary>
    public AuditCallbackHandler(ILogger<AuditCallbackHandler> logger, IInitialAuditHash initialAuditHash)
    {
        _logger = logger;
        _initialAuditHash = initialAuditHash;
    }

    public record CallbackItem(AuditCallbackId Id, Func<IReadOnlyCollection<AuditLogEntryServerBase>, CancellationToken, Task> Callback, CancellationTokenSource CancellationTokenSource);

    /// <summary>
    /// Registers an asynchronous callback that is invoked when audit log entries are created from Event-Clients.
    /// </summary>
    /// <remarks>The provided callback is invoked for one batch at a time, in chain order. Exceptions thrown by
    /// the callback are not handled by this method.</remarks>
    /// <param name="callback">
    /// A delegate to the callback method.
    /// </param>
    /// <returns>An AuditCallbackId that uniquely identifies the callback for use with AuditCallbackId.</returns>
    public AuditCallbackId RegisterAuditCallback(Func<IReadOnlyCollection<AuditLogEntryServerBase>, CancellationToken, Task> callback)
    {
        AuditCallbackId callbackId = new(Interlocked.Increment(ref _nextCallbackId));
        var cancellationTokenSource = new CancellationTokenSource();
        CallbackItem item = new(callbackId, callback, cancellationTokenSource);
        ImmutableInterlocked.Update(ref _auditCallbacks, (list, item) => list.Add(item), item);
        return callbackId;
    }

    /// <summary>
    /// Converts the audit log entries into server entries linked by their hash chain.
    /// </summary>
    /// <param name="auditEntries">The collection of audit log entries.</param>
    /// <returns>
    /// The converted server entries.
    /// </returns>
    private IReadOnlyCollection<AuditLogEntryServerBase> Convert(IReadOnlyCollection<AuditLogEntryBase> auditEntries)
    {
        var convertedList = new List<AuditLogEntryServerBase>();
        
        _prevHash = _prevHash ?? _initialAuditHash.InitialOrLastWrittenHash;
        
        foreach (AuditLogEntryBase entry in auditEntries)
        {
            var serverEntry = new AuditLogEntryServerBase(entry, _prevHash, AuditLogSeverity.Informational);
            convertedList.Add(serverEntry);
            _prevHash = serverEntry.Hash;
        }
        
        _initialAuditHash.InitialOrLastWrittenHash = _prevHash;
        return convertedList;
    }

    /// <summary>
    /// Calls all registered audit callbacks with the specified audit log entries.
    /// </summary>
    /// <param name="auditEntries">The collection of audit log entries.</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// </returns>
    public async Task CallAuditCallbacks(IReadOnlyCollection<AuditLogEntryBase> auditEntries)
    {
        using var chainLock = new AutoLock(_chainLock);
        var auditEntriesServer = Convert ( auditEntries );
        IImmutableList<CallbackItem> callbacksToCall = _auditCallbacks!;
        foreach (var callbackItem in callbacksToCall)
        {
            try
            {
                if (callbackItem != null)
                {
                    var cancellationToken = callbackItem.CancellationTokenSource.Token;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        await callbackItem.Callback(auditEntriesServer, cancellationToken);
                    }
                }
            }
            catch(OperationCanceledException)
            {
                _logger.LogInformation("Audit callback was cancelled.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception calling audit callbacks");
            }
        }
    }

    /// <summary>
    /// Removes a previously registered audit callback from the collection.
    /// </summary>
    /// <param name="callbackId">The identifier of the callback to remove. Must not be null.</param>
    public void RemoveCallback(AuditCallbackId callbackId)
    {
        ImmutableInterlocked.Update(
            ref _auditCallbacks,
            (list, id) =>
            {
                var callbackItem = list.FirstOrDefault(x => x.Id == id);
                if (callbackItem?.Callback != null)
                {
                    callbackItem.CancellationTokenSource.Cancel();
                    return list.Remove(callbackItem);
                }
                return list;
            },
            (callbackId));
    }
}
