/*
 * Contract for objects that attach handlers to a message bus and detach them; ConsumerBase
 * implements it by reflection, and AddConsumer registers implementations for
 * SubscribeConsumersAsync.
 */
namespace Alvezo.Shared.Modules.Feature.MessageBus;

/// <summary>
/// An IConsumer subscribes to / unsubscribes from message queues at the
/// broker. Message handlers are typically defined as methods annotated
/// with [BindToExchange].
///
/// Providers are also free to implement IConsumer directly if they need
/// custom subscription logic, but the default path is:
/// - derive from a ConsumerBase,
/// - add methods with [BindToExchange("exchange-name")],
/// - let reflection wire them up.
/// </summary>
public interface IConsumer
{
    Task Subscribe(IMessageBus bus);
    Task Unsubscribe(IMessageBus bus);
}
