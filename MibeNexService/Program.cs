/*
 * Starts the hub: builds product and version metadata, turns off JSON machine settings in favour
 * of the machine settings feature, registers the feature modules plus this service's database,
 * mappers, rate limiter and controllers, then runs the host until it stops. Service registration
 * runs before service configuration, and configuration is where the database is migrated and the
 * middleware is inserted.
 */
using System.Threading.Tasks;
using Alvezo.Modules;
using Alvezo.Modules.Feature.Authentication;
using Alvezo.Modules.Feature.Logging.Serilog;
using Alvezo.Modules.Feature.MachineSettings;
using Alvezo.Modules.Feature.Https;
using Alvezo.Modules.Feature.MqttServer;
using MibeNex.AuditServer;
using MibeNex.ConfigStore;
using MibeNex.Identity;
using MibeNex.ResourceDiscovery;
using Alvezo.Modules.Feature.SystemService;
using Alvezo.Shared.Modules.Interfaces;
using MibeNexService;
using MibeNexService.Controllers;

public class Program
{
    static async Task Main(string[] args)
    {
        // The description text embeds the hub UI label from HubTools, such as "Hub UI: 1.1.1", so
        // the running version of the UI shows in the app description.
        ProductVersionInfo info = new ProductVersionInfo(ProductName.FromFile, ProductVersion.FromFile, new DefaultApiVersion("1.0"), new AppDescription("Geutebrück Hub (" + HubTools.GetHubUiVersionInfo() + ")"));
        JsonConfiguration.MachineSettings.Enabled = false;
        FeatureMachineSettings.Configure(FeatureMachineSettings.CreateOptions("MibeNex", true, true));
        ModuleBuilder builder = ModuleBuilder.CreateDefaultWeb(info);
        builder.AddModule<FeatureMachineSettings>()
           .AddModule<FeatureSystemService>()
           .AddModule<FeatureHttps>()
           .AddModule<FeatureJwtAuthentication>()
           .AddModule<FeatureSerilog>()
           .AddModule<MqttServerModule>()
           .AddModule<ResourceDiscoveryModule>()
           .AddModule<IdentityModule>()
           .AddModule<ConfigStoreModule>()
           .AddModule<AuditServerModule>()
           .RegisterServices(InfrastructureInitializer.RegisterServices)
           .RegisterServices(r =>
           {
               // Web API controllers are picked up from the assembly that defines
               // AlvezoHubInfoController.
               r.AddLocalWebApiControllers((typeof(AlvezoHubInfoController).Assembly));
           })
           .ConfigureServices(InfrastructureInitializer.ConfigureServices);
        await builder.Run();
    }
}
