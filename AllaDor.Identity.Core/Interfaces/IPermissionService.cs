/*
 * Permission management over the shared Guid-keyed list operations.
 */
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Interfaces;

public interface IPermissionService : IListService<PermissionCreate, PermissionUpdate, PermissionEntity, PermissionCreateOrUpdate, Guid>
{
}
