/*
 * Turns the host configuration into a Serilog logger and installs it as the logging provider;
 * InitializeModule hands both phase callbacks to the host, and only the registration callback does
 * any work.
 */
using Alvezo.Shared.Modules.Interfaces;
using Serilog;
using Serilog.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Alvezo.Modules.Feature.Logging.Serilog;

public class FeatureSerilog : IMainBase
{
    public static void InitializeModule(IModuleInitialization init)
    {
        init.ConfigureServices(ConfigureServices);
        init.RegisterServices(RegisterServices);
    }

    private static void ConfigureServices(IServiceConfiguration serviceConfiguration)
    {
    }
    /// <summary>
    /// Reads the default Serilog configuration section once, so every ILogger&lt;T&gt; resolved
    /// from the container writes through this single logger.
    /// </summary>
    private static void RegisterServices(IServiceRegistration registration)
    {
        // Create the Serilog Logger
        Logger serilogLogger = new LoggerConfiguration()
            .ReadFrom.Configuration(registration.Configuration)
            .CreateLogger();

        // Register ILoggerFactory + ILogger<T> via Serilog
        registration.Services.AddLogging(loggingBuilder =>
        {
            // dispose: true ties the logger's disposal to the service provider.
            loggingBuilder.AddSerilog(serilogLogger, dispose: true);
        });
    }

}
