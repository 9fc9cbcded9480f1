/*
 * The registration phase: the service collection, the configuration, and the assemblies whose Web
 * API controllers the host serves.
 */
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Alvezo.Shared.Modules.Interfaces;

public interface IServiceRegistration
{
    IServiceCollection Services { get; }
    IConfigurationRoot Configuration { get; }

    /// <summary>
    /// Serves the controllers of the assembly that defines TMarker.
    /// </summary>
    void AddLocalWebApiControllers<TMarker>();
    void AddLocalWebApiControllers(Assembly assembly);
}
