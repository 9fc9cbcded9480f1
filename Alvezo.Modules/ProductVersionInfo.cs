/*
 * What the host knows of the product: its name and version (read from the entry assembly's
 * attributes by FromFile), the API version assumed when a request names none, and the text that
 * describes the application in the API documentation.
 */
using System.Reflection;

namespace Alvezo.Modules;

public record ProductVersionInfo(ProductName Name, ProductVersion Version, DefaultApiVersion DefaultApiVersion, AppDescription Description);

public record ProductName(string Value)
{
    public static ProductName FromFile
    {
        get
        {
            var assembly = Assembly.GetEntryAssembly();
            return new(assembly?.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly?.GetName().Name ?? string.Empty);
        }
    }
}

public record ProductVersion(string Value)
{
    public static ProductVersion FromFile
    {
        get
        {
            var assembly = Assembly.GetEntryAssembly();
            return new(assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? assembly?.GetName().Version?.ToString() ?? string.Empty);
        }
    }
}

public record DefaultApiVersion(string Value);

public record AppDescription(string Value);
