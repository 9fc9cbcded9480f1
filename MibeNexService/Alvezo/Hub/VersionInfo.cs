/*
 * Holds build-time version constants for the service. Version is returned as the backend version
 * and the UI strings as the front-end versions, while the other constants give numeric version
 * parts and source-control details.
 */
namespace Alvezo.Hub
{
   internal static class VersionInfo
   {
      public const string Version = "1.1.2+3.3";
      public const string HubUiVersion = "1.1.1";
      public const string UserManagementUiVersion = "";
      public const string ResourceManagementUiVersion = "";
      public const int Major = 1;
      public const int Minor = 1;
      public const int BuildNumber = 5;
      public const int CommitsSinceTag = 3;
      public const string CommitId = "e6e078e3ed023f3af67d9b1a54a29859215d673f";
      public const string Branch = "release/ginsights/1.1.1";
      public const string GitVersionFull = "1.1.2+3";
   }
}
