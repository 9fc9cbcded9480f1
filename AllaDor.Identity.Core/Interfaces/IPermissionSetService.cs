/*
 * Permission set management over the shared Guid-keyed list operations. It adds remove, add and
 * set calls for permission ids on a set, plus create and update overloads whose models carry
 * permissions.
 */
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Interfaces
{
    public interface IPermissionSetService :
        IListService<PermissionSetCreate, PermissionSetUpdate, PermissionSetEntity, PermissionSetCreateOrUpdate, Guid>
    {
        Task DeletePermissionsFromSetAsync(Guid id, IEnumerable<Guid> permissionIds);
        Task AddPermissionsToSetAsync(Guid id, IEnumerable<Guid> permissionIds);
        Task SetPermissionsToSetAsync(Guid id, IEnumerable<Guid> permissionIds);

        Task<T> AddAsync<T>(PermissionSetCreateWithPermissions permissionSet, Func<PermissionSetEntity, T> convert);
        Task UpdateAsync(PermissionSetCreateOrUpdateWithPermissions permissionSet);
    }
}
