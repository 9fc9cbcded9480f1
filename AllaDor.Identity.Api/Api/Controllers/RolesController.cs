/*
 * Exposes role administration over HTTP on top of a generic list controller that already handles
 * basic create, read, update and list operations for roles. The three Map overrides turn a
 * RoleEntity into the Role, RoleSingle or RoleEx shape that the base returns, all through the
 * shared IdentityMapper. Each write endpoint for permission sets and resource groups hands a
 * single IRoleService call to ExecuteInTransactionAsync and replies with a fixed text message once
 * that call completes. The read endpoints call IRoleService directly and pass mapper lambdas so
 * entities leave as API models. The one exception is the batch permissions query, which returns
 * raw Guids.
 */
using Alvezo.MibeNex.Sdk.Models;
using Alvezo.Permissions;
using MibeNex.Identity.Api.Filters;
using MibeNex.Identity.Controllers;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace MibeNex.Identity.Api.Controllers
{
    /// <summary>
    /// Both constructor arguments come from dependency injection. service.RoleService is passed to
    /// the base as its entity service and is also read into roleService, so the base and the extra
    /// endpoints here both get their role service from the same property.
    /// </summary>
    [ApiController]
    public class RolesController(IManagementService service, IdentityMapper mapper) :
        GenericListControllerBase<RoleCreate, RoleUpdate, RoleEntity, Role, RoleSingle, RoleEx, RoleCreateOrUpdate, Guid>(service, service.RoleService)
    {

        /// <summary>
        /// Read once at construction. Every role-specific endpoint below uses this field instead of
        /// going back through the management service on each request.
        /// </summary>
        private readonly IRoleService roleService = service.RoleService;
        private readonly IdentityMapper _identityMapper = mapper;
        /// <summary>
        /// The AuthorizePermission attributes below refer to this property and ViewPermission by
        /// name through nameof. These two overrides therefore hold the permission ids that guard
        /// every endpoint in this controller.
        /// </summary>
        public override Guid EditPermission => UserManagementPermissions.EditRolesID;
        public override Guid ViewPermission => UserManagementPermissions.ListRolesID;

 

        /// <summary>
        /// Each of these three overrides only delegates to the mapper. To change a response shape,
        /// change IdentityMapper, not this class.
        /// </summary>
        protected override Role MapToCreatedItem(RoleEntity entity)
        {
            return _identityMapper.ToRole(entity);
        }
        protected override RoleSingle MapToSingleItem(RoleEntity entity)
        {
            return _identityMapper.ToRoleSingle(entity);
        }
        protected override RoleEx MapToListItem(RoleEntity entity)
        {
            return _identityMapper.ToRoleEx(entity);
        }
 
        /// <summary>
        /// Add, delete and set for permission sets share one shape. The route id names the role,
        /// the list of permission set ids is passed on unchanged, and the service call is the only
        /// work inside the transaction delegate.
        /// </summary>
        [HttpPost("{id}/permissionSets")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(Summary = "Add permission sets to the Role", OperationId = "AddPermissionSetsToRole")]
        [SwaggerResponse(StatusCodes.Status200OK, "Permission sets successfully added to the Role")]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Adding of permission sets to the Role failed", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status404NotFound, "Role not exists", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met")]
        public async Task<IActionResult> AddPermissionSetsToRoleAsync(Guid id, IEnumerable<Guid> permissionSetIds)
        {
            // Ok is reached only after ExecuteInTransactionAsync completes without throwing. A
            // service call that throws therefore ends the request before the success message is
            // built.
            await _managmentservice.ExecuteInTransactionAsync(async () =>
            {
                await roleService.AddPermissionSetsToRoleAsync(id, permissionSetIds);
            });
            
            // The 200 body is a plain string, not the updated role. Clients cannot read the
            // resulting permission sets from this response and must query them separately.
            return Ok("Permission sets successfully added to the Role");

        }


        [HttpDelete("{id}/permissionSets")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(Summary = "Delete permission sets from the Role", OperationId = "DeletePermissionSetsFromRole")]
        [SwaggerResponse(StatusCodes.Status200OK, "Permission sets successfully deleted from the Role")]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Deletion of permission sets from the Role failed", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status404NotFound, "Role not exists", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met")]
        public async Task<IActionResult> DeletePermissionSetsFromRoleAsync(Guid id, IEnumerable<Guid> permissionSetIds)
        {

            // Same wrapping as the add endpoint. Only the service method differs, so removal rules
            // such as ids the role does not hold are decided entirely by
            // DeletePermissionSetsFromRoleAsync.
            await _managmentservice.ExecuteInTransactionAsync(async () =>
            {
                await roleService.DeletePermissionSetsFromRoleAsync(id, permissionSetIds);
            });
            
            return Ok("Permission sets successfully deleted from the Role");
        }
       
        /// <summary>
        /// POST adds to what the role holds, while PUT passes the full list to
        /// SetPermissionSetsToRoleAsync. An empty list is handed through as is, so its effect is
        /// whatever the service does for an empty set.
        /// </summary>
        [HttpPut("{id}/permissionSets")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(Summary = "Set permission sets to the Role", OperationId = "SetPermissionSetsToRole")]
        [SwaggerResponse(StatusCodes.Status200OK, "Permission sets successfully set to the Role")]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Setting of permission sets to the Role failed", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status404NotFound, "Role not exists", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met")]
        public async Task<IActionResult> SetPermissionSetsToRoleAsync(Guid id, IEnumerable<Guid> permissionSetIds)
        {
     
            await _managmentservice.ExecuteInTransactionAsync(async () =>
            {
                await roleService.SetPermissionSetsToRoleAsync(id, permissionSetIds);
            });
            
            return Ok("Permission sets successfully set to the Role");
        }

        /// <summary>
        /// Mirrors the permission set endpoints on the resourceGroups route, with the same edit
        /// permission, the same transaction wrapping and the same fixed-message replies.
        /// </summary>
        [HttpPost("{id}/resourceGroups")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(Summary = "Add resource groups to the Role", OperationId = "AddResourceGroupsToRole")]
        [SwaggerResponse(StatusCodes.Status200OK, "Resource groups successfully added to the Role")]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Adding of resource groups to the Role failed", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status404NotFound, "Role not exists", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met")]
        public async Task<IActionResult> AddResourceGroupsToRoleAsync(Guid id, IEnumerable<Guid> resourceGroupIds)
        {
            await _managmentservice.ExecuteInTransactionAsync(async () =>
            {
                await roleService.AddResourceGroupsToRoleAsync(id, resourceGroupIds);
            });
            
            return Ok("Resource groups successfully added to the Role");
        }

        [HttpDelete("{id}/resourceGroups")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(Summary = "Delete resource groups from the Role", OperationId = "DeleteResourceGroupsFromRole")]
        [SwaggerResponse(StatusCodes.Status200OK, "Resource groups successfully deleted from the Role")]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Deletion of resource groups from the Role failed", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status404NotFound, "Role not exists", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met")]
        public async Task<IActionResult> DeleteResourceGroupsFromRoleAsync(Guid id, IEnumerable<Guid> resourceGroupIds)
        {
            // The delete runs in its own transaction, separate from any add or set call. A client
            // that removes and then adds groups in two requests is not covered by one transaction.
            await _managmentservice.ExecuteInTransactionAsync(async () =>
            {
                await roleService.DeleteResourceGroupsFromRoleAsync(id, resourceGroupIds);
            });
            
            return Ok("Resource groups successfully deleted from the Role");
        }

        /// <summary>
        /// Replaces the role's resource groups with the given list through
        /// SetResourceGroupsToRoleAsync, under the same rules as the permission set PUT.
        /// </summary>
        [HttpPut("{id}/resourceGroups")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(Summary = "Set resource groups to the Role", OperationId = "SetResourceGroupsToRole")]
        [SwaggerResponse(StatusCodes.Status200OK, "Resource groups successfully set to the Role")]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Setting of resource groups to the Role failed", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status404NotFound, "Role not exists", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met")]
        public async Task<IActionResult> SetResourceGroupsToRoleAsync(Guid id, IEnumerable<Guid> resourceGroupIds)
        {
            await _managmentservice.ExecuteInTransactionAsync(async () =>
            {
                await roleService.SetResourceGroupsToRoleAsync(id, resourceGroupIds);
            });
            
            return Ok("Resource groups successfully set to the Role");
        }

       
        /// <summary>
        /// Reads list both property names, each tagged PermissionType.Property. The two arrays are
        /// given side by side, so a name added to one needs a matching entry in the other.
        /// </summary>
        [HttpGet("{id}/permissions")]
        [AuthorizePermission([nameof(ViewPermission), nameof(EditPermission)], [PermissionType.Property, PermissionType.Property])]
        [SwaggerOperation(Summary = "Get permissions from the Role", OperationId = "GetPermissionsFromRole")]
        [SwaggerResponse(StatusCodes.Status200OK, "Returns list of permissions from the Role", typeof(List<Permission>))]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Getting of permissions from the Role failed", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status404NotFound, "Role not exists", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met")]
        public async Task<IActionResult> GetPermissionsFromRoleAsync(Guid id)
        {
            // The generic argument fixes the element type. The lambda converts each item the
            // service produces into the API Permission model through the mapper. No transaction is
            // opened because nothing is written.
            IEnumerable<Permission> permissions = await roleService.GetPermissionsFromRoleAsync<Permission>(id, t => _identityMapper.ToPermission(t));
            return Ok(permissions);

        }

        /// <summary>
        /// The literal batch segment sits where {id} would be for a single role. ASP.NET Core
        /// routing ranks a literal segment above a parameter, so batch/permissions reaches this
        /// action and not the single-role one.
        /// </summary>
        [HttpGet("batch/permissions")]
        [AuthorizePermission([nameof(ViewPermission), nameof(EditPermission)], [PermissionType.Property, PermissionType.Property])]
        [SwaggerOperation(Summary = "Get permissions from the Roles", OperationId = "GetPermissionsFromRoles")]
        [SwaggerResponse(StatusCodes.Status200OK, "Returns list of permissions from the Roles", typeof(List<Guid>))]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Getting of permissions from the Roles failed", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status404NotFound, "Role not exists", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met")]
        public async Task<IActionResult> GetPermissionsFromRolesByIdsAsync(IEnumerable<Guid> roleIds)
        {
            // No mapper is passed here, unlike the other reads. The service returns permission ids
            // directly, which matches the List<Guid> declared in the Swagger response.
            IEnumerable<Guid> permissions = await roleService.GetPermissionsFromRolesByIdsAsync(roleIds);
            return Ok(permissions);
        }

        [HttpGet("{id}/resources")]
        [AuthorizePermission([nameof(ViewPermission), nameof(EditPermission)], [PermissionType.Property, PermissionType.Property])]
        [SwaggerOperation(Summary = "Get resources from the Role", OperationId = "GetResourcesFromRole")]
        [SwaggerResponse(StatusCodes.Status200OK, "Returns list of resources from the Role", typeof(List<Resource>))]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Getting of resources from the Role failed", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status404NotFound, "Role not exists", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met")]
        public async Task<IActionResult> GetResourcesFromRoleAsync(Guid id)
        {
            // Same pattern as the single-role permissions read: the lambda maps each item to the
            // API Resource model before it is returned.
            IEnumerable<Resource> resources = await roleService.GetResourcesFromRoleAsync<Resource>(id, t => _identityMapper.ToResource(t));
            return Ok(resources);
        }


        /// <summary>
        /// Uses the same literal batch segment as batch/permissions, so this route also takes
        /// precedence over {id}/resources.
        /// </summary>
        [HttpGet("batch/resources")]
        [AuthorizePermission([nameof(ViewPermission), nameof(EditPermission)], [PermissionType.Property, PermissionType.Property])]
        [SwaggerOperation(Summary = "Get resources from the Roles", OperationId = "GetResourcesFromRoles")]
        [SwaggerResponse(StatusCodes.Status200OK, "Returns list of resources from the Roles", typeof(List<Resource>))]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Getting of resources from the Roles failed", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status404NotFound, "Role not exists", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met")]
        public async Task<IActionResult> GetResourcesFromRolesByIdsAsync(IEnumerable<Guid> roleIds)
        {
            // The mapper lambda is passed without an explicit type argument. Whether a resource
            // granted by several roles appears once or repeatedly is decided by the service,
            // because the controller returns what it receives without merging.
            IEnumerable<Resource> resources = await roleService.GetResourcesFromRolesByIdsAsync(roleIds, t => _identityMapper.ToResource(t));
            return Ok(resources);
        }
    }
}
