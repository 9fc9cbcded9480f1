/*
 * Callback contract receiving the exchange name and message bytes as a span.
 */
namespace Alvezo.Shared.Modules.Feature.MessageBus;

/// <summary>
/// Handler for messages received from an IMessageBus subscription.
/// </summary>
public interface IMessageHandler
{
    void HandleMessage(string exchange, ReadOnlySpan<byte> message);
}
