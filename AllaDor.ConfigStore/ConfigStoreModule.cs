/*
 * Wires the config store into the host. InitializeModule registers the config store service as a
 * singleton, the HTTP context accessor and the local Web API controllers. It then passes the
 * accessor to the static key factory once the application services exist. MainAsync does no work.
 */
using Alvezo.Shared.Modules.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using MibeNex.ConfigStore.Api;
using MibeNex.ConfigStore.Interfaces;
using MibeNex.ConfigStore.Services;
using MibeNex.ConfigStore.Models;
using Microsoft.AspNetCore.Http;


namespace MibeNex.ConfigStore;

public class ConfigStoreModule : IMainEntry
{
  public ConfigStoreModule()
  {
  }

  public async Task MainAsync(CancellationToken token)
  {
    await Task.CompletedTask;
  }

  // Initialization method is called by module initialization
  public static void InitializeModule(IModuleInitialization init)
  {
    // Register module services
    init.RegisterServices(Register);

    // Configure services after registration
    init.ConfigureServices(Configure);
  }

  private static void Register(IServiceRegistration s)
  {
    _ = s.Services.AddSingleton<IConfigStoreService, ConfigStoreService>();
    _ = s.Services.AddHttpContextAccessor();
    s.AddLocalWebApiControllers<ConfigStoreController>();
  }

  private static void Configure(IServiceConfiguration c)
  {
    // Has to run after registration, because the accessor is resolved from the built provider. Key
    // factory calls that need the caller's id rely on this having run.
    ConfigStoreKeyFactory.Configure(c.ApplicationServices.GetRequiredService<IHttpContextAccessor>());
  }
}
