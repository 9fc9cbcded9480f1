/*
 * Broker abstraction: Subscribe binds a byte handler to an exchange and returns a subscription;
 * CreatePublisher returns a disposable publisher for one exchange.
 */
namespace Alvezo.Shared.Modules.Feature.MessageBus;

/// <summary>
/// Central abstraction over message brokers like RabbitMQ.
/// Handlers use ReadOnlyMemory&lt;byte&gt; so implementations can use pooled
/// memory from System.Buffers without copying.
/// </summary>
public interface IMessageBus
{
    ISubscription Subscribe(string exchange, SubscribeOptions options, Func<ReadOnlyMemory<byte>, Task> handler);

    IMessagePublisher CreatePublisher(string exchange);
}
