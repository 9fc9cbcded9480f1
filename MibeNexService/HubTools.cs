/*
 * Returns fixed UI version labels; only the hub UI label carries a version number, and Program
 * embeds it in the app description.
 */
namespace MibeNexService
{
    internal static class HubTools
    {
        public static string GetHubUiVersionInfo()
        {
            return "Hub UI: 1.1.1";
        }

        public static string GetUserManagementUiVersionInfo()
        {
            return "User Management UI: ";
        }

        public static string GetResourceManagementUiVersionInfo()
        {
            return "Resource Management UI: ";
        }
    }
}
