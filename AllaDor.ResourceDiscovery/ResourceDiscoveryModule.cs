/*
 * Plugs resource discovery into the host. InitializeModule hands Register and Configure to the
 * module loader. Register binds and clamps watchdog settings, sets up the reverse proxy with its
 * own certificate check, and adds the discovery singletons and background services. Configure maps
 * the proxy ahead of a GUID catch-all that answers 503. The proxy reads its routes from the same
 * ReverseProxyService instance registered for IReverseProxyService. A GUID-prefixed request that
 * those routes miss therefore falls through to the JSON error handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Routing;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.Annotations;

using Alvezo.MibeNex.Sdk.Interfaces;

using MibeNex.ResourceDiscovery.Interfaces;
using MibeNex.ResourceDiscovery.Services;
using Alvezo.Shared.Modules.Interfaces;
using System.Text.Json.Serialization;
using Yarp.ReverseProxy.Configuration;

namespace MibeNex.ResourceDiscovery;

public class AddCookieParameter : Swashbuckle.AspNetCore.SwaggerGen.IOperationFilter
{
    public void Apply(OpenApiOperation operation, Swashbuckle.AspNetCore.SwaggerGen.OperationFilterContext context)
    {
        // An operation without parameters can arrive with a null list, so one is created before
        // the cookie is added. Every operation, whatever its action, gets the same optional
        // service-id cookie.
        if (operation.Parameters == null)
        {
            operation.Parameters = new List<IOpenApiParameter>();
        }

        operation.Parameters.Add(new OpenApiParameter
        {
            Name = "service-id",
            In = ParameterLocation.Cookie,
            Required = false,
            Schema = new OpenApiSchema { Type = JsonSchemaType.String },
            Description = "custom service id"
        });
    }
}

public class ServiceDiscoverySettings : IServiceDiscoverySettings
{
    /// <summary>
    /// Stays TimeSpan.Zero when the parameterless constructor is used, and being readonly it can be
    /// set only through the other constructor.
    /// </summary>
    public readonly TimeSpan Timeout;

    public ServiceDiscoverySettings() : base()
    {
    }

    public ServiceDiscoverySettings(TimeSpan Timeout) : base()
    {
        this.Timeout = Timeout;
    }
}
public class ResourceDiscoveryModule : IMainEntry
{
    public ResourceDiscoveryModule() : base()
    {
    }
    public async Task MainAsync(CancellationToken token)
    {
        await Task.CompletedTask;
    }

    public static void InitializeModule(IModuleInitialization init)
    {
        init.RegisterServices(Register);
        init.ConfigureServices(Configure);
    }
    /// <summary>
    /// Reads ProxyConfig:AllowSelfSigned anew on every certificate check instead of caching it. A
    /// missing key yields false through GetValue's default.
    /// </summary>
    private static bool AllowSelfSigned(IServiceRegistration s)
    {
        var section = s.Configuration.GetSection("ProxyConfig");
        if (section == null) return false; // This is false to enforce security if configuration is missing
        return section.GetValue<bool>("AllowSelfSigned");
    }
    private static void Register(IServiceRegistration s)
    {
        // Register watchdog options and sanitizer
        s.Services.Configure<WatchdogOptions>(
            s.Configuration.GetSection(WatchdogOptions.SectionName));
        // As a post-configure step this runs after the section has been bound, so configured
        // values are clamped before any consumer reads WatchdogOptions.
        s.Services.AddSingleton<IPostConfigureOptions<WatchdogOptions>, WatchdogOptions.Sanitizer>();

        s.Services
            .AddReverseProxy()
            .ConfigureHttpClient((context, handler) =>
            {
                if (handler != null)
                {
                    // Replaces the default check on outgoing proxy connections. A certificate with
                    // no policy errors passes. Otherwise it passes only when self-signed tolerance
                    // is on and every chain status entry is UntrustedRoot.
                    handler.SslOptions.RemoteCertificateValidationCallback = (sender, cert, chain, errors) =>
                    {
                        // 1. Valid pass
                        if (errors == SslPolicyErrors.None)
                            return true;

                        if (chain == null)
                            return false;

                        // 2. Self-signed tolerance
                        if (AllowSelfSigned(s))
                        {
                            // The length test matters because All returns true on an empty array;
                            // without it, an error with no chain status would be accepted.
                            if (chain.ChainStatus.Length > 0 &&
                                chain.ChainStatus.All(c => c.Status == X509ChainStatusFlags.UntrustedRoot))
                            {
                                return true;
                            }
                        }
                        return false;
                    };
                }
            });

        s.Services
            .AddSingleton<IReverseProxyService, ReverseProxyService>()
            .AddSingleton<IProxyConfigProvider>(sp => (IProxyConfigProvider)sp.GetRequiredService<IReverseProxyService>())
            .AddSingleton<ISubscriptionService, SubscriptionService>()
            .AddSingleton<IResourcesService, ResourcesService>()
            .AddSingleton<IResourceAuthorizationService, ResourceAuthorizationService>()
            .AddSingleton<SettingsService>()
            .AddSingleton<ResourceHelperService>()
            // Register watchdog services
            .AddHostedService<WatchdogService>()
            .AddHostedService<SubscriptionCleanupService>()
            .AddHttpForwarder();

        s.AddLocalWebApiControllers<ServiceDiscoverySettings>();
    }

    private static void ConfigureSwagger(Swashbuckle.AspNetCore.SwaggerGen.SwaggerGenOptions options)
    {
        options.EnableAnnotations();

        options.SwaggerDoc("v1", new OpenApiInfo
        {
            Title = "Geutebrück Hub API",
            Version = $"v{Assembly.GetExecutingAssembly().GetName().Version}",
            Contact = new OpenApiContact
            {
                Name = "Geutebrück GmbH",
                Email = "sdk.support@vendor.example",
                Url = new Uri("https://sdk.vendor.example")
            },
            TermsOfService = new Uri("https://www.vendor.example/terms/software_license_terms_EN.pdf")
        });

        // Returning true for every document and action puts all discovered endpoints into the v1
        // document.
        options.DocInclusionPredicate((_, _) => true);
    }

    private static void Configure(IServiceConfiguration c)
    {
        c.RequestPipeline.InsertEndpoint(endpoints =>
        {
            // Order -1 makes proxy routes match before the GUID catch-all at order 0, so the
            // handler below runs only for requests that no proxy route takes.
            endpoints.MapReverseProxy().RequireAuthorization().WithOrder(-1);

            endpoints.Map("/{serviceId:guid}/{**catch-all}", async context =>
            {
                // The guid route constraint guarantees serviceId is present and well formed, so
                // the Guid.Parse below does not throw.
                var serviceId = (string?)context.GetRouteValue("serviceId");
                var logger = context.RequestServices.GetRequiredService<ILogger<ResourceDiscoveryModule>>();
                var resourceService = context.RequestServices.GetRequiredService<IResourcesService>();
                var permissionProfileService = context.RequestServices.GetRequiredService<Alvezo.MibeNex.Sdk.Interfaces.ICallerPermissionProfileService>();
                var profile = await permissionProfileService.GetCallerPermissionProfileAsync(context.Request);
                // The lookup is filtered by the caller's permission profile. A null result only
                // turns the reported serviceName into unknown.
                var serviceResult = await resourceService.GetResourceByIdAsync(Guid.Parse(serviceId!), profile);

                // Fallback — service registered but proxy stopped or no route configured
                logger.LogWarning("No active proxy route for service path: {Path}", context.Request.Path);
                // Every request reaching this handler gets 503 with a JSON body, whether or not
                // the service was found.
                context.Response.StatusCode = 503;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsJsonAsync(new
                {
                    error = "service_unavailable",
                    message = "The requested service is currently unavailable or unregistered.",
                    serviceName = serviceResult?.Name ?? "unknown",
                    path = context.Request.Path.ToString()
                });
            }).WithOrder(0).RequireAuthorization();
        });
    }
}
