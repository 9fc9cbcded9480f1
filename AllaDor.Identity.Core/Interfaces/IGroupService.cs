/*
 * User group management over the shared Guid-keyed list operations, plus adding and removing users
 * and roles on a group, each given as a list of ids.
 */
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Interfaces;

public interface IGroupService :
    IListService<UserGroupCreate, UserGroupUpdate, UserGroupEntity, UserGroupCreateOrUpdate, Guid>
{
    Task DeleteUsersFromGroupAsync(Guid id, IEnumerable<Guid> userIds);
    Task AddUsersToGroupAsync(Guid id, IEnumerable<Guid> userIds);
    Task DeleteRolesFromGroupAsync(Guid id, IEnumerable<Guid> roleIds);
    Task AddRolesToGroupAsync(Guid id, IEnumerable<Guid> roleIds);
}
