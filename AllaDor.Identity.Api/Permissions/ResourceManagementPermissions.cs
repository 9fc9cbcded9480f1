/*
 * Declares two fixed resource management permissions and hands them out as PermissionDTO entries.
 * The static iterator builds both entries from the Guid fields, and the instance method forwards
 * to it for IPermissionProvider callers.
 */
using System.Collections.Generic;
using System;
using Alvezo.Permission.Shared;
using System.Text.Json.Serialization;
using System.ComponentModel;

namespace Alvezo.Permissions;

public class ResourceManagementPermissions : IPermissionProvider
{
    public const string AccessResourceManagementIDString = "86487de3-019d-7003-8163-52654d610000";
    /// <summary>
    /// Parsed from the string constant once, when the type initializes, so the string and the Guid
    /// always hold the same id.
    /// </summary>
    public static readonly Guid AccessResourceManagementID = new(AccessResourceManagementIDString);

    public const string RemoveResourcesIDString = "86487de3-019d-7003-8265-6d5265730000";
    public static readonly Guid RemoveResourcesID = new(RemoveResourcesIDString);

    public string Description => "Resource Management permissions";
    public string PermissionHashCode => "060313003c132c794d4274cbe1ffc049";

    /// <summary>
    /// Being an iterator, it builds fresh PermissionDTO objects on every enumeration.
    /// </summary>
    public static IEnumerable<PermissionDTO> GetAllPermissionsStatic()
    {
        yield return new
        (
            "Access Resource Management",
            AccessResourceManagementID,
            "With activating this permission, users are enabled to access the resource management within the Geutebrück Hub.",
            "Resource Management/Access Resource Management"
        );

        // Its category path shares the Resource Management prefix with the first entry.
        yield return new
        (
            "Remove Resources",
            RemoveResourcesID,
            "With activating this permission, users are enabled to remove resources and their associated childs in the Geutebrück Hub resource management.",
            "Resource Management/Remove Resources"
        );
    }

    /// <summary>
    /// Instance route to the same sequence the static method yields.
    /// </summary>
    public IEnumerable<PermissionDTO> GetAllPermissions() => GetAllPermissionsStatic();
}
