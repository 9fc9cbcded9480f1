/*
 * Declares a fixed catalog of access rights and hands it to whatever consumes IPermissionProvider.
 * Each right is kept twice, as a string constant and as a Guid parsed from the same text. The
 * iterator pairs each Guid with a name, a description and a slash-separated menu path. The
 * instance method only forwards to the static iterator, so the same list is reachable with or
 * without an object.
 */
using System;
using System.Collections.Generic;
using Alvezo.Permission.Shared;

namespace Alvezo.Permissions
{
    /// <summary>
    /// Holds no instance state: every member is constant or static, so any number of instances
    /// behave identically.
    /// </summary>
    public class UserManagementPermissions : IPermissionProvider
    {
        /// <summary>
        /// Compile-time constants, unlike the Guid fields below, can appear in attribute arguments
        /// and switch cases. Each Guid below is parsed from its constant.
        /// </summary>
        public const string ListUsersIDString = "eb632c8a-0198-7001-8c69-735573650000";
        public const string EditUsersIDString = "eb632c8b-0198-7001-8564-695573650000";
        public const string ResetPasswordIDString = "2e2a7832-0199-7001-8265-735061730000";
        public const string ListGroupsIDString = "eb632c8b-0198-7001-8c69-7347726f0000";
        public const string EditGroupsIDString = "eb632c8b-0198-7001-8564-6947726f0000";
        public const string ListRolesIDString = "19216a7d-0199-7001-8c69-73526f6c0000";
        public const string EditRolesIDString = "19216a7d-0199-7001-8564-69526f6c0000";
        public const string ListPermissionSetsIDString = "eb632c8b-0198-7001-8c69-506553650000";
        public const string EditPermissionSetsIDString = "eb632c8b-0198-7001-8564-506553650000";
        public const string ListResourceGroupsIDString = "eb632c8b-0198-7001-8c69-526547720000";
        public const string EditResourceGroupsIDString = "eb632c8b-0198-7001-8564-526547720000";
        public const string AccessUserManagementIDString = "86487de2-019d-7001-8163-55734d610000";

        /// <summary>
        /// A constant label returned for every instance, independent of the rights listed below.
        /// </summary>
        public string Description => "User Management permissions";

        /// <summary>
        /// A fixed literal, not computed from the list below, so adding, removing or renaming a
        /// right leaves it unchanged.
        /// </summary>
        public string PermissionHashCode => "8225d96e0125d74a48592280d88f63bc";

        /// <summary>
        /// Parsed once during type initialization; a malformed constant would throw there, on the
        /// first touch of any static member.
        /// </summary>
        public static readonly Guid ListUsersID = new Guid(ListUsersIDString);

        public static readonly Guid EditUsersID = new Guid(EditUsersIDString);
        public static readonly Guid ResetPasswordID = new Guid(ResetPasswordIDString);

        public static readonly Guid ListGroupsID = new Guid(ListGroupsIDString);

        public static readonly Guid EditGroupsID = new Guid(EditGroupsIDString);

        public static readonly Guid ListRolesID = new Guid(ListRolesIDString);

        public static readonly Guid EditRolesID = new Guid(EditRolesIDString);

        public static readonly Guid ListPermissionSetsID = new Guid(ListPermissionSetsIDString);

        public static readonly Guid EditPermissionSetsID = new Guid(EditPermissionSetsIDString);

        public static readonly Guid ListResourceGroupsID = new Guid(ListResourceGroupsIDString);

        public static readonly Guid EditResourceGroupsID = new Guid(EditResourceGroupsIDString);

        /// Access User Management of the Alvezo Hub
        public static readonly Guid AccessUserManagementID = new Guid(AccessUserManagementIDString);

        /// <summary>
        /// An iterator: nothing is built until enumeration, and every pass creates fresh
        /// PermissionDTO objects in the same fixed order. Arguments go as name, identifier,
        /// description and path. The path's last segment repeats the name, and its earlier segments
        /// place the right in a menu tree, so Access User Management, with only two segments, sits
        /// directly under the top node.
        /// </summary>
        public static IEnumerable<PermissionDTO> GetAllPermissionsStatic()
        {
            yield return new PermissionDTO("List Users", ListUsersID, "With activating this permission, users are enabled to see the list of users and their details.", "User Management/Users/List Users");
            yield return new PermissionDTO("Edit Users", EditUsersID, "With activating this permission, users are enabled to see and fully edit the list of users and their details.", "User Management/Users/Edit Users");
            yield return new PermissionDTO("Reset Password", ResetPasswordID, "With activating this permission, users are enabled to reset the password of a selected user account.", "User Management/Users/Reset Password");
            yield return new PermissionDTO("List Groups", ListGroupsID, "With activating this permission, users are enabled to see the list of groups and their details.", "User Management/Group/List Groups");
            yield return new PermissionDTO("Edit Groups", EditGroupsID, "With activating this permission, users are enabled to see and fully edit the list of groups and their details.", "User Management/Group/Edit Groups");
            yield return new PermissionDTO("List Roles", ListRolesID, "With activating this permission, users are enabled to see the list of roles with their included permission sets and resource groups", "User Management/Roles/List Roles");
            yield return new PermissionDTO("Edit Roles", EditRolesID, "With activating this permission, users are enabled to see and fully edit the list of roles with their included permission sets and resource groups", "User Management/Roles/Edit Roles");
            yield return new PermissionDTO("List Permission Sets", ListPermissionSetsID, "With activating this permission, users are enabled to see the list of permission sets and their included permissions.", "User Management/Permission Sets/List Permission Sets");
            yield return new PermissionDTO("Edit Permission Sets", EditPermissionSetsID, "With activating this permission, users are enabled to see and fully edit the list of permission sets and their included permissions.", "User Management/Permission Sets/Edit Permission Sets");
            yield return new PermissionDTO("List Resource Groups", ListResourceGroupsID, "With activating this permission, users are enabled to see the list of resource groups and their included resources.", "User Management/Resource Groups/List Resource Groups");
            yield return new PermissionDTO("Edit Resource Groups", EditResourceGroupsID, "With activating this permission, users are enabled to see and fully edit the list of resource groups and their included resources.", "User Management/Resource Groups/Edit Resource Groups");
            yield return new PermissionDTO("Access User Management", AccessUserManagementID, "With activating this permission, users are enabled to access the user management within the Geutebrück Hub.", "User Management/Access User Management");
        }

        /// <summary>
        /// Forwards to the static iterator, so instance and static callers see identical sequences,
        /// and each call starts a new enumeration.
        /// </summary>
        public IEnumerable<PermissionDTO> GetAllPermissions() => GetAllPermissionsStatic();
    }

}
