/*
 * Registers the audit services as singletons and binds AuditProtocolsConfig from configuration.
 * Once the application services exist, it logs the effective protocol settings and, if JSON is
 * enabled, maps a POST endpoint. That endpoint reads JSON audit entries, wraps each as an
 * AuditLogEntryBase, and passes the batch to the shared callback handler, which links their hashes
 * and hands them to every registered callback. ConfigureServices resolves the options registered
 * in RegisterServices.
 */
using Alvezo.Modules.Feature.Audit.Server.Interfaces;
using Alvezo.Shared.Modules;
using Alvezo.Shared.Modules.Feature.Audit.Common;
using Alvezo.Shared.Modules.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alvezo.Modules.Feature.Audit.Server;

public class FeatureAuditServer : IMainEntry
{
    private readonly ILogger<FeatureAuditServer> _logger;

    public FeatureAuditServer(ILogger<FeatureAuditServer> logger,
        IInitialAuditHash initialAuditHash)
    {
        _logger = logger;
    }

    /// <summary>
    /// Completes at once; the module's work happens in the mapped endpoint.
    /// </summary>
    public Task MainAsync(CancellationToken token = default)
    {
        return Task.FromResult(0);
    }

    /// <summary>
    /// Initialize module
    /// </summary>
    /// <param name="init">IModuleInitialization</param>
    public static void InitializeModule(IModuleInitialization init)
    {
        // The hook receives a wrapper, so its inner Services collection is passed on.
        init.RegisterServices(s => RegisterServices(s.Services));
        init.ConfigureServices(ConfigureServices);
        init.ConfigureHost(ConfigureHost);
    }

    /// <summary>
    /// Register services
    /// </summary>
    /// <param name="services">IServiceCollection</param>
    public static void RegisterServices(IServiceCollection services)
    {
        services.AddSingleton<IAuditCallbackRegistration, AuditCallbackHandler>();
        // The factory casts the registration singleton, so both interfaces resolve to one handler
        // that shares its callback list and hash chain. A separate AuditCallbackHandler
        // registration here would build a second instance with no registered callbacks.
        services.AddSingleton<IAuditCallback>(c => (IAuditCallback)c.GetRequiredService<IAuditCallbackRegistration>());

        // Register IInitialAuditHash service
        services.AddSingleton<IInitialAuditHash, InitialAuditHash>();

        services.AddSingleton<Func<IReadOnlyCollection<AuditLogEntryBase>, Task>>(provider => async logs =>
        {
            Console.WriteLine($"Received {logs.Count} logs.");
            await Task.CompletedTask;
        });
            
        // Keys missing from the AuditProtocols section keep their property defaults of true.
        services.AddOptions<AuditProtocolsConfig>().BindConfiguration(AuditProtocolsConfig.RootKey);
    }

    private static void ConfigureHost(IHostConfiguration hostConfig)
    {
    }

    private static void ConfigureServices(IServiceConfiguration c)
    {
        var services = c.ApplicationServices;
        var logger = services.GetRequiredService<ILogger<FeatureAuditServer>>();
        var optionsSources = services.GetRequiredService<IOptions<AuditProtocolsConfig>>();
        // If no bound value is available, a default-constructed config with both protocols enabled
        // is used.
        var opts = optionsSources.Value ?? new AuditProtocolsConfig();

        string configJson = JsonSerializer.Serialize(opts, _defaultOptions);
        logger.LogInformation("AuditProtocolsConfig: {config}", configJson);

        var app = c.RequestPipeline;

        // Without the JSON flag, no audit endpoint is mapped in this method.
        if (opts.HttpJsonProtocolEnabled)
        {
            RegisterAuditJson(services, app);
        }
    }

    private static void RegisterAuditJson(IServiceProvider services, IRequestPipelineBuilder app)
    {
        app.InsertEndpoint(e =>
        {
            e.MapPost("/v1/auditentries", async context =>
            {
                try
                {
                    IReadOnlyCollection<AuditLogEntryBase> auditLogs;
                    // A request without a Content-Type header is rejected with 415 before the body
                    // is read.
                    if (context.Request.ContentType == null)
                    {
                        context.Response.StatusCode = StatusCodes.Status415UnsupportedMediaType;
                        await context.Response.WriteAsync("Unsupported content type - null");
                        return;
                    }
                    // The prefix match accepts parameters such as "application/json;
                    // charset=utf-8", and it is case-sensitive.
                    if (context.Request.ContentType.StartsWith("application/json"))
                    {
                        var request = await context.Request.ReadFromJsonAsync<AuditLogEntryBaseRequests>();
                        // An empty body or a payload without the AuditLogEntries list gets 400,
                        // and no callbacks run.
                        if (request?.AuditLogEntries == null)
                        {
                            context.Response.StatusCode = StatusCodes.Status400BadRequest;
                            await context.Response.WriteAsync("Invalid request payload");
                            return;
                        }
                        List<AuditLogEntryBase> logList = new();
                        // Each request item becomes one AuditLogEntryBase, so a payload of 3
                        // entries gives a 3-entry read-only batch.
                        logList.AddRange(request.AuditLogEntries.Select(c => new AuditLogEntryBase(c)));
                        auditLogs = logList.AsReadOnly();
                    }
                    else
                    {
                        context.Response.StatusCode = StatusCodes.Status415UnsupportedMediaType;
                        await context.Response.WriteAsync("Unsupported content type");
                        return;
                    }

                    var callbacks = context.RequestServices.GetRequiredService<IAuditCallback>();
                    // The response waits until every callback has run. The handler takes its
                    // semaphore for each batch, so concurrent requests are chained one after
                    // another, and exceptions from callbacks are logged there rather than reaching
                    // this code.
                    await callbacks.CallAuditCallbacks(auditLogs);

                    context.Response.StatusCode = StatusCodes.Status200OK;
                    if (context.Request.Headers.Accept.Contains("application/x-protobuf"))
                    {
                        
                    }
                    else
                    {
                        // Clients that don't ask for protobuf get an empty JSON object as the
                        // success body.
                        context.Response.ContentType = "application/json";
                        await context.Response.WriteAsync("{}");
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure, including malformed JSON thrown by ReadFromJsonAsync,
                    // becomes a 500 whose body carries the exception message.
                    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    await context.Response.WriteAsync($"Error processing request: {ex.Message}");
                }
            });
        });
    }

    /// <summary>
    /// Used only to log the config: the output is indented and enums are written as names.
    /// </summary>
    private static JsonSerializerOptions _defaultOptions = new()
    {
        WriteIndented = true,
        Converters =
        {
            new JsonStringEnumConverter()
        }
    };
}
