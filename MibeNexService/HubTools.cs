/*
 * Returns fixed UI version labels; only the hub UI label carries a version number, and Program
 * embeds it in the app description.
 */
using Alvezo.Hub;

namespace MibeNexService
{
    internal static class HubTools
    {
        public static string GetHubUiVersionInfo()
        {
            return "Hub UI: " + VersionInfo.HubUiVersion;
        }

        public static string GetUserManagementUiVersionInfo()
        {
            return "User Management UI: " + VersionInfo.UserManagementUiVersion;
        }

        public static string GetResourceManagementUiVersionInfo()
        {
            return "Resource Management UI: " + VersionInfo.ResourceManagementUiVersion;
        }
    }
}
