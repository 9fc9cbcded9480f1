/*
 * Supplies one audit-access permission through the provider interface. The instance method
 * forwards to a static iterator, so the list is also reachable without an instance.
 */
using Alvezo.Permission.Shared;

namespace Alvezo.Permissions
{
    /// <summary>
    /// This class defines the possible permissions that a caller can have.
    /// </summary>
    public class AuditPermissions : IPermissionProvider
    {
#pragma warning disable S1075
        public static readonly Guid AccessAuditID = new(AccessAuditIDString);
        /// <summary>
        /// The Guid above is parsed from it. A const string can be used where only
        /// compile-time constants are allowed, such as attribute arguments.
        /// </summary>
        public const string AccessAuditIDString = "88b6d51d-019e-7005-8163-634175640000";
#pragma warning restore S1075

        public string Description => "Audit permissions";

        /// <summary>
        /// Returned as a fixed literal; nothing here recomputes it when the permissions below
        /// change.
        /// </summary>
        public string PermissionHashCode => "bfaa0b75cb726929441d8082e3d671e1";

        /// <summary>
        /// Runs lazily and builds a new PermissionDTO on every enumeration.
        /// </summary>
        public static IEnumerable<PermissionDTO> GetAllPermissionsStatic()
        {
            yield return new PermissionDTO(
                name: "Access Audit",
                permissionID: AccessAuditID,
                description: "With activating this permission, users are enabled to access the audit within the Geutebrück Hub and see the logged actions of users in the Geutebrück Hub.",
                folderStructure: "Audit/Access Audit");
        }

        public IEnumerable<PermissionDTO> GetAllPermissions()
        {
            return GetAllPermissionsStatic();
        }
    }
}
