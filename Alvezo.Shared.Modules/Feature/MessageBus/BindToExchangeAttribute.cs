/*
 * Attribute read by ConsumerBase.Subscribe to find handler methods; its Exchange and Shared values
 * become the bus subscription's exchange and options.
 */
namespace Alvezo.Shared.Modules.Feature.MessageBus;

/// <summary>
/// Marks a method in a <see cref="ConsumerBase"/> subclass as a message handler
/// bound to the given RabbitMQ exchange.
///
/// The method must have the signature:
/// <code>Task MethodName(ReadOnlyMemory&lt;byte&gt; message)</code>
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class BindToExchangeAttribute : Attribute
{
    public BindToExchangeAttribute(string exchange)
    {
        Exchange = exchange;
    }

    public string Exchange { get; }
    /// <summary>
    /// Copied into SubscribeOptions.SharedQueue when subscribing; false unless set in the
    /// attribute.
    /// </summary>
    public bool Shared { get; set; } = false;
}
