/*
 * The versions of the hub's backend and of its front ends.
 */
namespace Alvezo.MibeNex.Sdk.Models;

public class VersionDto
{
    public string BackendVersion { get; set; } = string.Empty;
    public string HubFrontendVersion { get; set; } = string.Empty;
    public string UserManagementFrontendVersion { get; set; } = string.Empty;
    public string ResourceManagementFrontendVersion { get; set; } = string.Empty;
}
