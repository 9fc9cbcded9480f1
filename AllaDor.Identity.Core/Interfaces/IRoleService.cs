/*
 * Role management over the shared Guid-keyed list operations. Roles link to permission sets and
 * resource groups, each with remove, add and set calls by id. Reads follow those links and return
 * a role's permissions or assigned resources, or gather them across several roles.
 */
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Interfaces
{
    public interface IRoleService : IListService<RoleCreate, RoleUpdate, RoleEntity, RoleCreateOrUpdate, Guid>
    {
        Task DeletePermissionSetsFromRoleAsync(Guid id, IEnumerable<Guid> permissionSetIds);
        Task AddPermissionSetsToRoleAsync(Guid id, IEnumerable<Guid> permissionSetIds);
        Task SetPermissionSetsToRoleAsync(Guid id, IEnumerable<Guid> permissionSetIds);
        Task DeleteResourceGroupsFromRoleAsync(Guid id, IEnumerable<Guid> resourceGroupIds);
        Task AddResourceGroupsToRoleAsync(Guid id, IEnumerable<Guid> resourceGroupIds);
        Task SetResourceGroupsToRoleAsync(Guid id, IEnumerable<Guid> resourceGroupIds);

        Task<IEnumerable<T>> GetPermissionsFromRoleAsync<T>(Guid id, Func<PermissionEntity, T> convert);
        /// <summary>
        /// Unlike the other reads, this returns permission ids as bare Guids and takes no convert
        /// function.
        /// </summary>
        Task<IEnumerable<Guid>> GetPermissionsFromRolesByIdsAsync(IEnumerable<Guid> ids);
        Task<IEnumerable<T>> GetResourcesFromRoleAsync<T>(Guid id, Func<AssignedResourceEntity, T> convert);
        Task<IEnumerable<T>> GetResourcesFromRolesByIdsAsync<T>(IEnumerable<Guid> ids, Func<AssignedResourceEntity, T> convert);
        Task<bool> HasAllResourcesForRolesAsync(IEnumerable<Guid> roleIds);
    }
}
