/*
 * How much test data a prefill creates and how densely it links users to groups, groups to roles,
 * roles to permission sets and permission sets to permissions.
 */
namespace MibeNex.Identity.Core.Models.Options;

public class PrefillDBOptions
{
    public bool PrefillDB { get; set; }
    public int UsersCount { get; set; }
    public int UserGroupsCount { get; set; }
    public int RolesCount { get; set; }
    public int PermissionSetsCount { get; set; }
    public int PermissionsCount { get; set; }
    public int MaxUserGroupsPerUser { get; set; }
    public int MaxRolesPerUserGroup { get; set; }
    public int MaxPermissionSetsPerRole { get; set; }
    public int MaxPermissionsPerPermissionSet { get; set; }
}
