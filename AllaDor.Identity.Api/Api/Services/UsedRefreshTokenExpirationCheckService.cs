/*
 * Runs a cleanup loop for the whole life of the host. On each pass it opens a new DI scope,
 * resolves ITokenAuthenticationService and calls RemoveExpiredRefreshTokensAsync, then waits 60
 * seconds. The first pass runs at startup, with no initial delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MibeNex.Identity.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MibeNex.Identity.Api.Services;

public class UsedRefreshTokenExpirationCheckService : BackgroundService
{
    private readonly IServiceProvider serviceProvider;
    private readonly ILogger<UsedRefreshTokenExpirationCheckService> logger;

    public UsedRefreshTokenExpirationCheckService(
        IServiceProvider serviceProvider,
        ILogger<UsedRefreshTokenExpirationCheckService> logger)
    {
        this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation($"Used Refresh Token Expiration started");

        while (!stoppingToken.IsCancellationRequested)
        {
            logger.LogDebug($"Used Refresh Token Expiration check");
            
            try
            {
                // A scope per pass lets scoped services, such as the token service and its
                // dependencies, be created and disposed each time, since the hosted service itself
                // lives as a singleton.
                using var scope = serviceProvider.CreateScope();
                var tokenAuthenticationService = scope.ServiceProvider.GetService<ITokenAuthenticationService>();

                if (tokenAuthenticationService is null)
                {
                    logger.LogError("ITokenAuthenticationService is not registered");
                    // A missing registration ends the loop for good, not just this pass.
                    return;
                }
                await tokenAuthenticationService.RemoveExpiredRefreshTokensAsync();
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop moves on to the next pass.
                logger.LogError(ex, $"Used Refresh Token Expiration check failure " + ex.Message);
            }

            // Stopping during the wait cancels the delay with an exception, which leaves
            // ExecuteAsync without reaching the stop log below.
            await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
        }

        logger.LogInformation($"Used Refresh Token Expiration stopped");
    }
}
