/*
 * Finds the public methods of the runtime consumer type that carry BindToExchangeAttribute, turns
 * each into a delegate taking message bytes, and subscribes it on the bus. The returned
 * subscriptions are kept in a per-instance list, so Unsubscribe can later cancel each one. Both
 * Subscribe and Unsubscribe do all their work synchronously and return a completed task.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace Alvezo.Shared.Modules.Feature.MessageBus;

/// <summary>
/// Base class for message consumers.
///
/// Subclasses declare message handler methods annotated with
/// <see cref="BindToExchangeAttribute"/>. Each such method must have the signature:
///
/// <code>Task MyHandler(ReadOnlyMemory&lt;byte&gt; message)</code>
///
/// Auto-discovery of handlers is done via reflection in
/// <see cref="Subscribe"/>. Override <see cref="CreateHandler"/> for custom
/// handler creation.
/// </summary>
public class ConsumerBase : IConsumer
{
    /// <summary>
    /// Holds one entry per handler registered by Subscribe; Unsubscribe walks it.
    /// </summary>
    private readonly List<ISubscription> _subscriptions = new();

    /// <summary>
    /// Scans this consumer instance for methods annotated with
    /// <see cref="BindToExchangeAttribute"/>, creates subscriptions on the
    /// bound message bus, and wires each method up as a handler.
    /// </summary>
    public Task Subscribe(IMessageBus bus)
    {
        var type = GetType();

        // GetType gives the most derived class, so handlers declared in subclasses are found;
        // GetMethods returns only public methods, so non-public handlers are never bound.
        foreach (var (method, exchangeAttr) in
                 type.GetMethods()
                     .Where(m => m != null)
                     .Select(m => new
                     {
                         m,
                         exchangeAttr = m.GetCustomAttribute<BindToExchangeAttribute>()
                     })
                     .Where(m => m.exchangeAttr != null)
                     .Select(m => (m: m.m, exchangeAttr: m.exchangeAttr!)))
        {
            var handler = CreateHandler(exchangeAttr, method);
            // An override of CreateHandler can return null to leave a marked method unsubscribed.
            if (handler == null)
                continue;

            // The attribute's Exchange and Shared become the subscription's exchange and
            // SharedQueue option.
            var subscription = bus.Subscribe(exchangeAttr.Exchange, new SubscribeOptions { SharedQueue = exchangeAttr.Shared }, handler);
            _subscriptions.Add(subscription);
        }

        return Task.CompletedTask;
    }

    public Task Unsubscribe(IMessageBus bus)
    {
        foreach (var sub in _subscriptions)
        {
            sub.Unsubscribe();
        }
        _subscriptions.Clear();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates a strongly-typed handler delegate for the given method and
    /// attribute.
    ///
    /// Default implementation uses reflection via delegate binding.
    /// </summary>
    protected virtual Func<ReadOnlyMemory<byte>, Task> CreateHandler(
        BindToExchangeAttribute attr,
        System.Reflection.MethodInfo method)
    {
        // Binds the method to this instance; CreateDelegate throws ArgumentException if the method
        // does not match Task(ReadOnlyMemory<byte>), which ends Subscribe.
        return (Func<ReadOnlyMemory<byte>, Task>)Delegate.CreateDelegate(
            typeof(Func<ReadOnlyMemory<byte>, Task>),
            this,
            method);
    }
}
