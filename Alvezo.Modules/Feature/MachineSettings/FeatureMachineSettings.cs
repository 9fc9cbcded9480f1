/*
 * Machine settings of a product: machinesettings.json in the product's folder under the common
 * application data folder, read on top of appsettings.json (the command line still wins).
 * Configure sets the product and how the file is read before the module is added.
 */
using Alvezo.Shared.Modules.Interfaces;

namespace Alvezo.Modules.Feature.MachineSettings;

public record MachineSettingsOptions(string ProductName, bool Optional, bool ReloadOnChange);

public class FeatureMachineSettings : IMainBase
{
    private static MachineSettingsOptions _options = CreateOptions("Alvezo", true, false);

    public static MachineSettingsOptions CreateOptions(string productName, bool optional, bool reloadOnChange)
        => new(productName, optional, reloadOnChange);

    public static void Configure(MachineSettingsOptions options) => _options = options;

    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        _options.ProductName, JsonConfiguration.MachineSettings.FileName);

    public static void InitializeModule(IModuleInitialization init)
    {
        init.ConfigureHost(h => JsonConfiguration.AddMachineSettingsFile(h.Configuration, SettingsPath, _options.Optional, _options.ReloadOnChange));
    }
}
