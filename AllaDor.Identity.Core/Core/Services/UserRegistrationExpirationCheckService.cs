/*
 * Runs as a hosted background service, checking pending registrations once a minute until the host
 * stops it. Each pass opens a fresh dependency-injection scope and resolves IManagementService
 * from it. Inside that service's transaction it loads every user with status Created and calls
 * CheckPasswordExpired on each, logging those for which it returns true. A failing pass is logged
 * and the loop waits and tries again. A missing IManagementService ends the loop for good.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AllaDor.Identity.Core.Services
{
    public class UserRegistrationExpirationCheckService : BackgroundService
    {
        private readonly IServiceProvider serviceProvider;
        private readonly ILogger<UserRegistrationExpirationCheckService> logger;

        public UserRegistrationExpirationCheckService(IServiceProvider serviceProvider,
            ILogger<UserRegistrationExpirationCheckService> logger)
        {
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            logger.LogInformation("User Registration Expiration started");

            while (!stoppingToken.IsCancellationRequested)
            {
                logger.LogInformation("User Registration Expiration check");

                try
                {
                    // Each pass gets its own scoped service instances, disposed when the pass
                    // ends.
                    using (var scope = serviceProvider.CreateScope())
                    {
                        var managementService =
                            scope.ServiceProvider.GetService<IManagementService>();

                        if (managementService == null)
                        {
                            logger.LogError("IManagementService is not registered");

                            // Returning ends ExecuteAsync, so no further checks run for the life
                            // of the host.
                            return;
                        }

                        await managementService.ExecuteInTransactionAsync(() =>
                        {
                            // ToList runs the query once before the loop, so the per-user calls
                            // work on a fixed list and not on an open query.
                            foreach (var user in managementService.UserService.Query(null, false)
                                         .Where(t => t.Status == UserStatus.Created).ToList())
                            {
                                if (managementService.UserService.CheckPasswordExpired(user))
                                {
                                    logger.LogInformation("User Registration Expired for " + user.Email);
                                }
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "User Registration Expiration check failure " + ex.Message);
                }

                // Waits 60,000 ms, one minute, between passes; the token lets shutdown cut the
                // wait short.
                await Task.Delay(60_000, stoppingToken);
            }

            logger.LogInformation("User Registration Expiration stopped");
        }
    }
}
