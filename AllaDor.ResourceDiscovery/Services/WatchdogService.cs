/*
 * A hosted service that runs a background loop. Every HealthCheckIntervalSeconds it loads all
 * service-tagged resources that are not Offline, and calls ServiceDisconnectAsync on each one
 * whose last ping is older than ServiceTimeoutSeconds. StartAsync launches the loop without
 * awaiting it. StopAsync cancels the linked token and waits until the loop ends or the host's stop
 * token fires. Errors in a pass are logged, and the loop continues with the next interval.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MibeNex.Shared.Interfaces;
using Alvezo.MibeNex.Sdk.Utils;
using MibeNex.ResourceDiscovery.Entities;
using MibeNex.ResourceDiscovery.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace MibeNex.ResourceDiscovery.Services
{
    public class WatchdogService(
        ILogger<WatchdogService> logger,
        IResourcesService resourcesService,
        IUnitOfWorkExecutor dbExecutor,
        IOptions<WatchdogOptions> options)
        : IHostedService
    {
        private readonly WatchdogOptions _options = options.Value;

        private Task _backgroundTask;
        /// <summary>
        /// StartAsync replaces this with a source linked to the start token, so either source can
        /// cancel the loop.
        /// </summary>
        private CancellationTokenSource _backgroundTaskCancellation = new();

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _backgroundTaskCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The returned task is stored rather than awaited, so host startup is not blocked by
            // the loop.
            _backgroundTask = Run(_backgroundTaskCancellation.Token);
            await Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await _backgroundTaskCancellation.CancelAsync();
            if (_backgroundTask != null)
            {
                // WhenAny returns when the loop finishes or when the host's stop token is
                // cancelled. The cancelled delay only completes the WhenAny and is not rethrown.
                await Task.WhenAny(_backgroundTask, Task.Delay(Timeout.Infinite, cancellationToken));
            }
        }

        private async Task InternalServiceTimeoutCheck()
        {
            // Example: with ServiceTimeoutSeconds set to 30, a check at 12:00:00 disconnects
            // services whose LastPing is earlier than 11:59:30.
            var lostConnectionTimeout = DateTimeOffset.Now.Subtract(TimeSpan.FromSeconds(_options.ServiceTimeoutSeconds));
            List<GenericResourceEntity> services = new();
            try
            {
                await dbExecutor.ExecuteAsync(async work =>
                {
                    logger.LogDebug("WatchdogService: check for timeout services");
                    // The tag and state filter runs in the database. The age comparison is applied
                    // in memory afterwards, outside the unit of work.
                    services = await work.Query<GenericResourceEntity>()
                        .Include(r => r.HealthState)
                        .Include(r => r.ResourceTags)
                        .AsSplitQuery()
                        .Where(r => r.ResourceTags.Any(rt => rt.Tag.Id == PredefinedTags.Service.Key) &&
                                    r.HealthState != null && r.HealthState.State != ResourceState.Offline)
                        .ToListAsync();
                });
                // Disconnects run one at a time. An exception from one of them skips the rest of
                // this pass and is logged below.
                foreach (var service in services.Where(r =>
                             r.HealthState.LastPing < lostConnectionTimeout))
                {
                    await resourcesService.ServiceDisconnectAsync(service.Id);
                    logger.LogWarning($"Service timed out: {service.Id}");
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error in WatchdogService timeouted service check");
            }
        }

        private async Task Run(CancellationToken cancellationToken)
        {
            var healthCheckInterval = TimeSpan.FromSeconds(_options.HealthCheckIntervalSeconds);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await InternalServiceTimeoutCheck();
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Error in WatchdogService");
                }

                // The delay sits outside the try. When it is cancelled it throws
                // OperationCanceledException, which ends Run instead of starting another pass.
                await Task.Delay(healthCheckInterval, cancellationToken);
            }
        }
    }
}
