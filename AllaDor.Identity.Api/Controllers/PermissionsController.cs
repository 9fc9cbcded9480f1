/*
 * Exposes permission sets through the shared generic list controller. The base class is given the
 * management service and its permission service and does the data work. This subclass only
 * supplies the access rights for editing and listing, and the mappings from stored entities to
 * response models.
 */
using MibeNex.Identity.Api.Filters;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using Alvezo.MibeNex.Sdk.Models;
using Alvezo.Permissions;

namespace MibeNex.Identity.Controllers
{
    [ApiController]
    public class PermissionsController : GenericListControllerBase<PermissionCreate, PermissionUpdate, PermissionEntity, Permission, Permission, PermissionEx, PermissionCreateOrUpdate, Guid>
    {
        readonly IdentityMapper _identityMapper;
        public override Guid EditPermission => UserManagementPermissions.EditPermissionSetsID;

        public override Guid ViewPermission => UserManagementPermissions.ListPermissionSetsID;
        /// <summary>
        /// The permission service passed here is the one the base class works on.
        /// </summary>
        public PermissionsController(IManagementService service, IdentityMapper mapper) : base(service, service.PermissionService)
        {
            _identityMapper = mapper;
        }

        protected override Permission MapToCreatedItem(PermissionEntity entity) => _identityMapper.ToPermission(entity);

        protected override Permission MapToSingleItem(PermissionEntity entity) => _identityMapper.ToPermission(entity);

        /// <summary>
        /// List items use the extended PermissionEx form, while created and single items use
        /// Permission.
        /// </summary>
        protected override PermissionEx MapToListItem(PermissionEntity entity) => _identityMapper.ToPermissionEx(entity);
    }
}
