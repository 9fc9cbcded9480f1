/*
 * Wires the audit server into the host: it registers the database context, repository, persistence
 * and query services, background workers and the web API controller, then prepares the database at
 * configuration time. Startup runs in a fixed order: the SQLite schema is created, the last chain
 * hash is loaded into a singleton, and only then is the audit callback hooked up. The callback
 * never writes to the database itself; it passes each batch to a singleton queue that also runs as
 * a hosted service.
 */
using MibeNex.AuditServer.Persistence;
using MibeNex.AuditServer.Services;
using Alvezo.Modules.Feature.Audit.Server;
using Alvezo.Modules.Feature.Audit.Server.Interfaces;
using Microsoft.EntityFrameworkCore;
using Alvezo.Shared.Modules.Feature.Audit.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Alvezo.Shared.Modules.Interfaces;
using Alvezo.Shared.Modules.Ports;

namespace MibeNex.AuditServer;

public class AuditServerModule : IMainEntry
{
    /// <summary>
    /// The mapping logger is set first because the persistence handler's mapping code is static and
    /// cannot take a logger by injection.
    /// </summary>
    public static void InitializeModule(IModuleInitialization init)
    {
        var mappingLogger = TryGetDefaultLogger(init);
        AuditPersistenceHandler.ConfigureMappingLogger(mappingLogger);

        FeatureAuditServer.InitializeModule(init);

        init.RegisterServices(Register);
        init.ConfigureServices(Configure);
    }

    private static Microsoft.Extensions.Logging.ILogger<AuditPersistenceHandler>? TryGetDefaultLogger(IModuleInitialization init)
    {
        // Any failure while resolving the default logger yields null, so mapping warnings are
        // dropped instead of stopping module initialization.
        try
        {
            var defaultLogger = init.GetRequiredDefaultInterface<IDefaultLogger>();
            return defaultLogger.GetUninitializedFrameworkLogger<AuditPersistenceHandler>();
        }
        catch
        {
            return null;
        }
    }

    private static void Register(IServiceRegistration s)
    {
        s.Services.Configure<Options.AuditServerOptions>(s.Configuration.GetSection(Options.AuditServerOptions.SectionName));

        // Environment variables in the configured or default path are expanded, so %PROGRAMDATA%
        // becomes the machine's program data folder.
        var connStringRaw = s.Configuration.GetSection("AuditServer:Database:ConnectionString").Value
            ?? "Data Source=%PROGRAMDATA%\\Alvezo\\MibeNex\\MibeNex.Audit.db";
        var connectionString = Environment.ExpandEnvironmentVariables(connStringRaw);
        
        s.Services.AddDbContext<AuditDbContext>(
            options => options.UseSqlite(connectionString),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);
        
        s.Services.AddScoped<IAuditRepository, AuditRepository>();

        // One instance is registered and the interface is forwarded to it, so the value loaded in
        // Configure is the one every consumer of IInitialAuditHash sees.
        s.Services.AddSingleton<InitialAuditHashFromDb>();
        s.Services.AddSingleton<IInitialAuditHash>(p => p.GetRequiredService<InitialAuditHashFromDb>());

        s.Services.AddScoped<IAuditPersistenceHandler, AuditPersistenceHandler>();
        s.Services.AddScoped< IAuditQueryService, AuditQueryService>();

        s.Services.AddTransient<AuditDatabaseInitializer>();

        s.Services.AddSingleton< Mappings.AuditMapper>();

        // The retention worker is added only when this flag is true; a missing setting reads as
        // false.
        if (s.Configuration.GetValue<bool>("AuditServer:Database:EnableAuditRetention"))
        {
            s.Services.AddHostedService< AuditRetentionWorker>();
        }

        // The same singleton serves as IAuditLogger and as a hosted service, so logging calls and
        // the background lifecycle share one instance.
        s.Services.AddSingleton<InternalAuditLogger>();
        s.Services.AddSingleton<IAuditLogger>(sp => sp.GetRequiredService<InternalAuditLogger>());
        s.Services.AddHostedService(sp => sp.GetRequiredService<InternalAuditLogger>());

        s.Services.AddSingleton<AuditPersistenceQueue>();
        s.Services.AddHostedService(sp => sp.GetRequiredService<AuditPersistenceQueue>());

        s.AddLocalWebApiControllers<MibeNex.AuditServer.Controllers.AuditController>();
    }

    private static void Configure(IServiceConfiguration c)
    {
        var p = c.ApplicationServices;
        using (var scope = p.CreateScope())
        {
            // The schema must exist before the repository is queried for the last hash below.
            scope.ServiceProvider.GetRequiredService<AuditDatabaseInitializer>()
                .InitializeAsync()
                .GetAwaiter()
                .GetResult();

            var hashHolder = p.GetRequiredService<InitialAuditHashFromDb>();
            // The repository is taken from its own scope so its scoped DbContext is disposed once
            // the hash is loaded, while the hash holder itself lives in the root provider.
            using var bootstrapScope = p.CreateScope();
            var repo = bootstrapScope.ServiceProvider.GetRequiredService<IAuditRepository>();
            hashHolder.InitializeAsync(repo).GetAwaiter().GetResult();
        }

        var queue = p.GetRequiredService<AuditPersistenceQueue>();
        // The callback only enqueues and returns at once; the cancellation token is ignored.
        p.GetRequiredService<IAuditCallbackRegistration>().RegisterAuditCallback((entries, _) =>
        {
            queue.Enqueue(entries);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Does nothing; all work runs through the registered services and hosted workers.
    /// </summary>
    public async Task MainAsync(CancellationToken token)
    {
        await Task.CompletedTask;
    }
}
