/*
 * Handed to a module's static InitializeModule: the module hands in callbacks for the host,
 * service registration and service configuration phases, and asks for the host's default
 * implementations of framework interfaces.
 */
namespace Alvezo.Shared.Modules.Interfaces;

public interface IModuleInitialization
{
    void ConfigureHost(Action<IHostConfiguration> action);
    void RegisterServices(Action<IServiceRegistration> action);
    void ConfigureServices(Action<IServiceConfiguration> action);
    T GetRequiredDefaultInterface<T>() where T : class;
}
