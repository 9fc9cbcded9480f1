/*
 * Registers a consumer type as a singleton IConsumer for SubscribeConsumersAsync to resolve; the
 * trimming annotation keeps the public constructors and methods reflection needs.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;

namespace Alvezo.Shared.Modules.Feature.MessageBus;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddConsumer<[DynamicallyAccessedMembers(
        DynamicallyAccessedMemberTypes.PublicConstructors |
        DynamicallyAccessedMemberTypes.PublicMethods)] T>(this IServiceCollection services) where T : class, IConsumer
    {
        services.AddSingleton<IConsumer, T>();
        return services;
    }
}
