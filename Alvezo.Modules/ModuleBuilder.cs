/*
 * The module host. AddModule calls a module's static InitializeModule, which hands in callbacks
 * for three phases. Run applies them: host callbacks, then registration callbacks in the order
 * they were added (a later registration wins), builds the application, then runs the program's
 * own configuration callbacks before those of the modules. It then lays out the request pipeline
 * by priority (routing, the steps of the modules, WebSockets, authentication and authorization,
 * Swagger), maps the controllers of the registered assemblies and the endpoint actions, starts the
 * host, runs each IMainEntry module in the background and waits for shutdown.
 */
using System.Reflection;
using Alvezo.Shared.Modules.Enumerations;
using Alvezo.Shared.Modules.Interfaces;
using Asp.Versioning;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi;

namespace Alvezo.Modules;

public class ModuleBuilder
{
    private readonly ProductVersionInfo _info;
    private readonly WebApplicationBuilder _builder;
    private readonly DefaultLogger _defaultLogger = new();
    private readonly List<Type> _mainEntries = new();
    private readonly List<Action<IHostConfiguration>> _hostActions = new();
    private readonly List<Action<IServiceRegistration>> _registrations = new();
    private readonly List<Action<IServiceConfiguration>> _programConfigurations = new();
    private readonly List<Action<IServiceConfiguration>> _moduleConfigurations = new();

    private ModuleBuilder(ProductVersionInfo info, WebApplicationBuilder builder)
    {
        _info = info;
        _builder = builder;
    }

    /// <summary>
    /// A web host whose content root is the executable's folder, configured from appsettings.json,
    /// the environment and the command line, with no logging provider of its own.
    /// </summary>
    public static ModuleBuilder CreateDefaultWeb(ProductVersionInfo info)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = Environment.GetCommandLineArgs().Skip(1).ToArray(),
            ContentRootPath = AppContext.BaseDirectory
        });
        // Logging providers come from modules (the Serilog feature), not from the framework defaults.
        builder.Logging.ClearProviders();
        if (JsonConfiguration.MachineSettings.Enabled)
        {
            JsonConfiguration.AddMachineSettingsFile(builder.Configuration,
                Path.Combine(AppContext.BaseDirectory, JsonConfiguration.MachineSettings.FileName), true, false);
        }
        return new ModuleBuilder(info, builder);
    }

    public ModuleBuilder AddModule<T>() where T : IMainBase
    {
        var initialize = typeof(T).GetMethod("InitializeModule", BindingFlags.Public | BindingFlags.Static, [typeof(IModuleInitialization)])
            ?? throw new InvalidOperationException($"{typeof(T).Name} has no public static InitializeModule(IModuleInitialization).");
        initialize.Invoke(null, [new ModuleInitialization(this)]);
        if (typeof(IMainEntry).IsAssignableFrom(typeof(T)))
            _mainEntries.Add(typeof(T));
        return this;
    }

    public ModuleBuilder RegisterServices(Action<IServiceRegistration> action)
    {
        _registrations.Add(action);
        return this;
    }

    /// <summary>
    /// The program's own configuration runs before that of any module, so the database exists
    /// before a module writes to it.
    /// </summary>
    public ModuleBuilder ConfigureServices(Action<IServiceConfiguration> action)
    {
        _programConfigurations.Add(action);
        return this;
    }

    public async Task Run()
    {
        var hostConfiguration = new HostConfiguration(_builder.Host, _builder.WebHost, _builder.Configuration);
        _hostActions.ForEach(a => a(hostConfiguration));

        var registration = new ServiceRegistration(_builder.Services, _builder.Configuration);
        RegisterDefaults(registration);
        _registrations.ForEach(a => a(registration));
        registration.AddControllerParts();

        var app = _builder.Build();
        _defaultLogger.Initialize(app.Services.GetRequiredService<ILoggerFactory>());

        var pipeline = new RequestPipelineBuilder();
        InsertDefaultSteps(pipeline);
        var configuration = new ServiceConfiguration(app.Services, pipeline);
        _programConfigurations.ForEach(a => a(configuration));
        _moduleConfigurations.ForEach(a => a(configuration));
        pipeline.Apply(app);

        await app.StartAsync();
        var logger = app.Services.GetRequiredService<ILogger<ModuleBuilder>>();
        foreach (var type in _mainEntries)
        {
            var entry = (IMainEntry)ActivatorUtilities.CreateInstance(app.Services, type);
            _ = Task.Run(async () =>
            {
                try
                {
                    await entry.MainAsync(app.Lifetime.ApplicationStopping);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "MainAsync of {Module} failed", type.Name);
                }
            });
        }
        await app.WaitForShutdownAsync();
        await app.DisposeAsync();
    }

    private void RegisterDefaults(IServiceRegistration registration)
    {
        var services = registration.Services;
        services.AddAuthentication();
        services.AddAuthorization();
        services.AddApiVersioning(o =>
        {
            o.DefaultApiVersion = ApiVersionParser.Default.Parse(_info.DefaultApiVersion.Value);
            o.AssumeDefaultVersionWhenUnspecified = true;
            o.ApiVersionReader = ApiVersionReader.Combine(new UrlSegmentApiVersionReader(), new QueryStringApiVersionReader());
        }).AddMvc().AddApiExplorer(o =>
        {
            o.GroupNameFormat = "'v'VVV";
            o.SubstituteApiVersionInUrl = true;
        });
        services.AddSwaggerGen();
        // A post-configuration, so a module that declares the document itself keeps its own.
        services.PostConfigure<Swashbuckle.AspNetCore.SwaggerGen.SwaggerGenOptions>(o =>
        {
            o.SwaggerGeneratorOptions.SwaggerDocs.TryAdd("v1", new OpenApiInfo
            {
                Title = _info.Name.Value,
                Version = _info.Version.Value,
                Description = _info.Description.Value
            });
            o.SwaggerGeneratorOptions.DocInclusionPredicate = (_, _) => true;
        });
    }

    private static void InsertDefaultSteps(IRequestPipelineBuilder pipeline)
    {
        // Routing comes before the rate limiter at EXTREMEARLY, so endpoint policies are seen.
        pipeline.Insert(PipelinePriority.EXTREMEARLY.Before(1), app => app.UseRouting());
        pipeline.Insert(PipelinePriority.VeryHigh, app => app.UseWebSockets());
        // Steps a module inserts at High come after authentication and before authorization.
        pipeline.Insert(PipelinePriority.High, app => app.UseAuthentication());
        pipeline.Insert(PipelinePriority.Normal, app => app.UseAuthorization());
        pipeline.Insert(PipelinePriority.Low, app =>
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        });
    }

    private sealed class ModuleInitialization(ModuleBuilder owner) : IModuleInitialization
    {
        public void ConfigureHost(Action<IHostConfiguration> action) => owner._hostActions.Add(action);

        public void RegisterServices(Action<IServiceRegistration> action) => owner._registrations.Add(action);

        public void ConfigureServices(Action<IServiceConfiguration> action) => owner._moduleConfigurations.Add(action);

        public T GetRequiredDefaultInterface<T>() where T : class
            => owner._defaultLogger as T ?? throw new InvalidOperationException($"The host has no default {typeof(T).Name}.");
    }

    private sealed record HostConfiguration(IHostBuilder Host, IWebHostBuilder WebHost, IConfigurationManager Configuration) : IHostConfiguration;

    private sealed record ServiceConfiguration(IServiceProvider ApplicationServices, IRequestPipelineBuilder RequestPipeline) : IServiceConfiguration;

    private sealed class ServiceRegistration(IServiceCollection services, ConfigurationManager configuration) : IServiceRegistration
    {
        private readonly List<Assembly> _controllerAssemblies = new();

        public IServiceCollection Services => services;

        public IConfigurationRoot Configuration => configuration;

        public void AddLocalWebApiControllers<TMarker>() => AddLocalWebApiControllers(typeof(TMarker).Assembly);

        public void AddLocalWebApiControllers(Assembly assembly)
        {
            if (!_controllerAssemblies.Contains(assembly))
                _controllerAssemblies.Add(assembly);
        }

        /// <summary>
        /// Only the registered assemblies serve controllers, not every assembly the program references.
        /// </summary>
        public void AddControllerParts()
        {
            services.AddControllers().ConfigureApplicationPartManager(manager =>
            {
                manager.ApplicationParts.Clear();
                _controllerAssemblies.ForEach(a => manager.ApplicationParts.Add(new AssemblyPart(a)));
            });
        }
    }

    private sealed class RequestPipelineBuilder : IRequestPipelineBuilder
    {
        private readonly List<(PipelinePriority Priority, Action<IApplicationBuilder> Action)> _steps = new();
        private readonly List<Action<IEndpointRouteBuilder>> _endpoints = new();

        public void Insert(PipelinePriority priority, Action<IApplicationBuilder> action) => _steps.Add((priority, action));

        public void InsertEndpoint(Action<IEndpointRouteBuilder> action) => _endpoints.Add(action);

        public void Apply(WebApplication app)
        {
            // OrderBy is stable: steps of equal priority keep the order they were inserted in.
            foreach (var step in _steps.OrderBy(s => s.Priority))
                step.Action(app);
            app.MapControllers();
            _endpoints.ForEach(e => e(app));
        }
    }
}
