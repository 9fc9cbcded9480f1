/*
 * A hosted service with no background work. On start it registers for the host's stopping event,
 * so every subscription channel is completed when shutdown begins and readers waiting on them can
 * finish.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MibeNex.ResourceDiscovery.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace MibeNex.ResourceDiscovery.Services;

public class SubscriptionCleanupService: IHostedService
{
    private readonly ISubscriptionService _subscriptionService;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<SubscriptionCleanupService> _logger;

    public SubscriptionCleanupService(
        ISubscriptionService subscriptionService,
        IHostApplicationLifetime lifetime,
        ILogger<SubscriptionCleanupService> logger)
    {
        _subscriptionService = subscriptionService;
        _lifetime = lifetime;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Register for application shutdown event
        _lifetime.ApplicationStopping.Register(() =>
        {
            // Runs on the ApplicationStopping callback, which fires before hosted services are
            // stopped.
            _logger.LogInformation("Application is stopping, completing all subscriptions...");
            _subscriptionService.CompleteAllSubscriptions();
        });

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // There is nothing to stop here, because the cleanup is already tied to
        // ApplicationStopping.
        return Task.CompletedTask;
    }
}
