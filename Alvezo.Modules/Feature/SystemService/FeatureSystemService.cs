/*
 * Lets the hub run as a Windows service or a systemd unit; started any other way it runs as a
 * console application.
 */
using Alvezo.Shared.Modules.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Alvezo.Modules.Feature.SystemService;

public class FeatureSystemService : IMainBase
{
    public static void InitializeModule(IModuleInitialization init)
    {
        init.RegisterServices(s =>
        {
            s.Services.AddWindowsService();
            s.Services.AddSystemd();
        });
    }
}
