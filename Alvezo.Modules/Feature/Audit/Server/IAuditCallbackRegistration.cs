using Alvezo.Shared.Modules.Feature.Audit.Common;

namespace Alvezo.Modules.Feature.Audit.Server;

/// <summary>
/// Defines methods for managing registration of audit callbacks that receive notifications for audit log entries.
/// </summary>
/// <remarks>Implementations of this interface allow external components to register for real-time notifications
/// when new audit log entries are generated. This is useful for monitoring, alerting, or integrating with external
/// audit processing systems. All methods should be thread-safe if used in multi-threaded scenarios.</remarks>
public interface IAuditCallbackRegistration
{
    /// <summary>
    /// Registers a callback to be invoked when audit log entries are generated for event session operations.
    /// </summary>
    /// <param name="callback">A function to call with each generated audit log entry and a cancellation token. The callback should return a task representing the asynchronous processing of the log entry.</param>
    /// <returns>An <see cref="AuditCallbackId"/> that uniquely identifies the registered callback for removal.</returns>
    AuditCallbackId RegisterAuditCallback(Func<IReadOnlyCollection<AuditLogEntryServerBase>, CancellationToken, Task> callback);
    /// <summary>
    /// Removes a previously registered audit callback from the event session manager.
    /// </summary>
    /// <remarks>This method is typically called when an event session is destroyed to ensure that the
    /// associated audit callback is no longer invoked.</remarks>
    /// <param name="callbackId">The identifier of the callback to remove. Must not be null.</param>
    void RemoveCallback(AuditCallbackId callbackId);
}
