/*
 * Plugs this service into the module host: registration adds the database, the mappers and a
 * client-address rate limiter, and configuration migrates the database, puts the rate limiter at
 * the very start of the request pipeline and adds static hosting for the hub UI near the end.
 * Requests that match no file or endpoint fall back to the UI's index page, so client-side routes
 * load the single-page app.
 */
using MibeNex.AuditServer;
using MibeNex.ConfigStore;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Mappings;
using MibeNex.ResourceDiscovery.Mappings;
using MibeNex.Shared.Interfaces;
using MibeNexService.Infrastructure.RateLimiter;
using Alvezo.Modules;
using Alvezo.Modules.Feature.Https;
using Alvezo.Modules.Feature.Logging.Serilog;
using Alvezo.Modules.Feature.MachineSettings;
using Alvezo.Modules.Feature.MqttServer;
using Alvezo.Shared.Modules.Enumerations;
using Alvezo.Shared.Modules.Interfaces;
using Alvezo.Modules.Feature.SystemService;
using MibeNex.Identity;
using MibeNex.ResourceDiscovery;
using System.Diagnostics;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.StaticFiles;
using System.IO;
using Microsoft.AspNetCore.RateLimiting;
using System.Threading.RateLimiting;

namespace MibeNexService
{
    public class InfrastructureInitializer
    {
        public static void Init()
        {
        }

        public static void RegisterServices(IServiceRegistration registration)
        {
            InitDatabase.RegisterServices(registration.Services,registration.Configuration);

            // map Claim id to instance
            registration.Services.AddSingleton<IdentityMapper>(provider =>
            {
                // IdentityMapper is built by hand from the discovery service, which the container
                // resolves on first use of the mapper.
                var discoveryService = provider.GetRequiredService<IServerDiscovery>();
                return new IdentityMapper(discoveryService);
            });

            registration.Services.AddSingleton<TestDataMapper>();
            registration.Services.AddSingleton<PrefillDBOptionsMapper>();
            registration.Services.AddSingleton<ResourceDiscoveryMapper>();

            // Register local application IP rate limiter
            InitRateLimit.RegisterIPLimiter(registration.Services, registration.Configuration);
        }

        public static void ConfigureServices(IServiceConfiguration config)
        {
            // Migrations run here, while the host is being configured.
            InitDatabase.ConfigureServices(config.ApplicationServices);

            // Initialize rate limiting middleware
            config.RequestPipeline.Insert(PipelinePriority.EXTREMEARLY, (app) =>
            {
                app.UseRateLimiter();
            });

            PrepareAngularRouting(config.RequestPipeline);
        }

        private static void PrepareAngularRouting(IRequestPipelineBuilder pipeline)
        {
            // AppContext.BaseDirectory is the folder the UI files are looked up under; the
            // assembly location is only a fallback when it is empty.
            string? currentDirectory = AppContext.BaseDirectory;
            if (string.IsNullOrEmpty(currentDirectory))
            {
                Trace.WriteLine("UI module - failed to query executing directory for angular routing - using assembly location now");
                currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location);
                Trace.WriteLine("Assembly.Location = " + currentDirectory);
            }

            if (!string.IsNullOrEmpty(currentDirectory))
            {
                // Files are served from wwwroot/mui/alvezo-hub-ui beneath that folder, not from
                // the default web root.
                var optionsHubUi = new StaticFileOptions
                {
                    FileProvider = new PhysicalFileProvider(
                        Path.Combine(currentDirectory, "wwwroot/mui/alvezo-hub-ui"))
                };

                pipeline.Insert(PipelinePriority.VERYLATE, (app) =>
                {
                    app.UseStaticFiles(optionsHubUi); 
                    app.UseRouting();
                    app.UseRateLimiter();
                    app.UseEndpoints((endpoints) =>
                    {
                        // The fallback matches only paths without a file extension, so a route
                        // such as /users/5 returns index.html while a missing /app.js still
                        // returns 404.
                        endpoints.MapFallbackToFile("/index.html", optionsHubUi);
                    });
                });

                return;
            }

            // Reached only when neither directory lookup yields a path; the UI is then not served.
            Console.Error.WriteLine("Failed to query executing directory for angular routing");
        }
    }
}
