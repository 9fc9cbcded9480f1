/*
 * The host's own JSON machine settings: when enabled, machinesettings.json beside the executable
 * is read on top of appsettings.json (the command line still wins). A program that uses the
 * machine settings feature instead turns it off before the host is created.
 */
using Microsoft.Extensions.Configuration;

namespace Alvezo.Modules;

public static class JsonConfiguration
{
    public static class MachineSettings
    {
        public const string FileName = "machinesettings.json";

        public static bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// Adds a machine settings file and then the command line again, so arguments keep the last word.
    /// </summary>
    internal static void AddMachineSettingsFile(IConfigurationManager configuration, string path, bool optional, bool reloadOnChange)
    {
        configuration.AddJsonFile(path, optional, reloadOnChange);
        configuration.AddCommandLine(Environment.GetCommandLineArgs().Skip(1).ToArray());
    }
}
