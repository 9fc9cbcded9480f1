/*
 * Supplies the two system and security permissions to callers of the permission provider, both
 * through the static iterator and through the instance method that forwards to it. Each permission
 * pairs a fixed Guid key, parsed once from its string constant, with a display name, an
 * explanation and a slash-separated tree path. The constant hash string lets client and server
 * compare their versions of this category.
 */
using Alvezo.Permission.Shared;
using System;
using System.Collections.Generic;

namespace Alvezo.Permissions
{
/// <summary>
/// This class contains the system and security permissions.
/// </summary>
public class SystemandSecurityPermissions : IPermissionProvider
{
    /// <summary>
    /// Identifier of the service registration permission.
    /// </summary>
    public const string ServiceRegistrationIDString = "86487de3-019d-7004-8365-725265670000";


    /// <summary>
    /// Identifier of the edit system settings permission.
    /// </summary>
    public const string EditSystemSettingsIDString = "eb632c8b-0198-7001-8564-537953650000";


    /// <summary>
    /// Description of this permission category.
    /// </summary>
    public string Description => "System & Security permissions";


    /// <summary>
    /// Gets a unique hash code for a permission category.
    /// This hash code is used to verify that the client is using the 
    /// same version of this permission category as the server. If the two hash codes differ, 
    /// the client is attempting to use the wrong version of this permission category. 
    /// </summary>
    public string PermissionHashCode => "6803501f4291636dc5d5c9288ff65afc"; 


    /// <summary>
    /// Identifier of the service registration permission.
    /// </summary>
    public static readonly Guid ServiceRegistrationID = new Guid(ServiceRegistrationIDString);


    /// <summary>
    /// Identifier of the edit system settings permission.
    /// </summary>
    public static readonly Guid EditSystemSettingsID = new Guid(EditSystemSettingsIDString);


    /// <inheritdoc />
    public static IEnumerable<PermissionDTO> GetAllPermissionsStatic()
    {
        // The iterator is lazy, so nothing runs until a caller enumerates, and each enumeration
        // builds new PermissionDTO objects; this entry sits one level below the category root.
        yield return new PermissionDTO(
            description: @"Service Registration",
            key: ServiceRegistrationID,
            comment: @"With activating this permission, users are enabled to use their accounts for the initial " +
                @"installation an registration of a new service. With this the service could be used later for the display " +
                @"in Geutebrück Hub.",
            treeViewCategoryPath: "System and Security/Service Registration");

        
        // This path nests one level deeper than the first, under a System Settings node. The hash
        // string is a fixed literal, so it does not change by itself when entries here change.
        yield return new PermissionDTO(
            description: @"Edit System Settings",
            key: EditSystemSettingsID,
            comment: @"With activating this permission, users are enabled to see and fully edit the system " +
                @"settings of User Management.",
            treeViewCategoryPath: "System and Security/System Settings/Edit System Settings");
    }


    /// <inheritdoc />
    public IEnumerable<PermissionDTO> GetAllPermissions()
    {
        // Forwarding keeps the interface method and the static method yielding the same two
        // entries in the same order.
        return GetAllPermissionsStatic();
    }

}
}
