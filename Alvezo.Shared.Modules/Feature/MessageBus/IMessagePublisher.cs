/*
 * Two publisher contracts: a typed one taking message objects, and a disposable one, returned by
 * IMessageBus.CreatePublisher, that sends raw bytes.
 */
namespace Alvezo.Shared.Modules.Feature.MessageBus;

/// <summary>
/// Serializes a message into a byte buffer and publishes it.
/// Implementations can use ArrayPool&lt;byte&gt; or MemoryPool&lt;byte&gt; for zero-allocation.
/// </summary>
public interface IMessagePublisher<in T>
{
    void Publish(T message);
}

/// <summary>
/// Sends already-serialized message bytes.
/// </summary>
public interface IMessagePublisher : IDisposable
{
    void Publish(ReadOnlySpan<byte> message);
}
