/*
 * Resolves every registered IConsumer and subscribes each to the given bus in turn, awaiting each
 * before the next.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Alvezo.Shared.Modules.Feature.MessageBus;

public static class ServiceProviderExtensions
{
    public static async Task SubscribeConsumersAsync(this IServiceProvider services, IMessageBus messageBus)
    {
        var consumers = services.GetServices<IConsumer>();

        foreach(var consumer in consumers)
        {
            await consumer.Subscribe(messageBus);
        }
    }
}
