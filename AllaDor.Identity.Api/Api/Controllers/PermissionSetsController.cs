/*
 * Exposes HTTP endpoints for permission sets: the generic base class supplies the standard create,
 * read, list and update actions, and this class adds actions that change which permissions belong
 * to a set and that create or update a set together with its permissions. The constructor hands
 * the management service and its permission-set service to the base, and keeps the permission-set
 * service and the mapper for the added actions. Every added action wraps its single service call
 * in the management service's ExecuteInTransactionAsync and answers 200 only after that call has
 * finished. Newly created sets map to PermissionSet, while single and list results map to the
 * fuller PermissionSetEx.
 */
namespace MibeNex.Identity.Api.Controllers
{
    using Alvezo.Permissions;
    using global::MibeNex.Identity.Api.Filters;
    using global::MibeNex.Identity.Controllers;
    using global::MibeNex.Identity.Core.Mappings;
    using global::MibeNex.Identity.Core.Models;
    using global::MibeNex.Identity.Interfaces;
    using global::MibeNex.Identity.Models;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using Swashbuckle.AspNetCore.Annotations;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Permission Sets controller.
    /// </summary>
    [ApiController]
    public class PermissionSetsController : GenericListControllerBase<PermissionSetCreate, PermissionSetUpdate, PermissionSetEntity, PermissionSet, PermissionSetEx, PermissionSetEx, PermissionSetCreateOrUpdate, Guid>
    {
        /// <summary>
        /// Holds the permission-set service that the constructor also passes to the base class, so
        /// the added actions can call its set-specific methods directly.
        /// </summary>
        private readonly IPermissionSetService permissionSetService;
        /// <summary>
        /// Turns PermissionSetEntity results into response models, both in the base mapping
        /// overrides and in the create-with-permissions action.
        /// </summary>
        private readonly IdentityMapper _identityMapper;

        /// <summary>
        /// Edit Permission.
        /// </summary>
        public override Guid EditPermission => UserManagementPermissions.EditPermissionSetsID;
        /// <summary>
        /// View Permission.
        /// </summary>
        public override Guid ViewPermission => UserManagementPermissions.ListPermissionSetsID;

        /// <summary>
        /// Initialization.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="mapper"></param>
        public PermissionSetsController(IManagementService service, IdentityMapper mapper)
            : base(service, service.PermissionSetService)
        {
            // Taken from the same property that the constructor passes to the base class.
            permissionSetService = service.PermissionSetService;
            _identityMapper = mapper;
        }

        /// <inheritdoc />
        protected override PermissionSet MapToCreatedItem(PermissionSetEntity entity) => _identityMapper.ToPermissionSet(entity);

        /// <inheritdoc />
        protected override PermissionSetEx MapToSingleItem(PermissionSetEntity entity) => _identityMapper.ToPermissionSetEx(entity);

        /// <inheritdoc />
        protected override PermissionSetEx MapToListItem(PermissionSetEntity entity) => _identityMapper.ToPermissionSetEx(entity);

        /// <summary>
        /// Adds permissions to the Set.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="permissionIds"></param>
        /// <returns></returns>
        [HttpPost("{id}/permissions")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(
            Summary = "Add permissions to the Set",
            OperationId = "AddPermissionsToSet")]
        [SwaggerResponse(200, "Permissions successfully added to the Set")]
        [SwaggerResponse(400, "Adding of permissions to the Set failed", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(404, "Set not exists", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met")]
        public async Task<IActionResult> AddPermissionsToSetAsync(Guid id, IEnumerable<Guid> permissionIds)
        {
            // The service call runs inside the transaction scope given by the base-class field
            // _managmentservice; if the awaited task faults, the exception leaves this action and
            // the Ok response below is never produced.
            await _managmentservice.ExecuteInTransactionAsync(async () =>
            {
                // The id comes from the route and permissionIds from request binding; an empty
                // list is passed on unchanged, since nothing here checks it.
                await permissionSetService.AddPermissionsToSetAsync(id, permissionIds);
            });

            // Answers with a fixed message string rather than the changed set, so a caller must
            // fetch the set again to see its permissions.
            return Ok("Permissions successfully added to the Set");
        }

        /// <summary>
        /// Deletes permissions from the Set.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="permissionIds"></param>
        /// <returns></returns>
        [HttpDelete("{id}/permissions")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(
            Summary = "Delete permissions from the Set",
            OperationId = "DeletePermissionsFromSet")]
        [SwaggerResponse(200, "Permissions successfully deleted from the Set")]
        [SwaggerResponse(400, "Deletion of permissions from the Set failed", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(404, "Set not exists", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met")]
        public async Task<IActionResult> DeletePermissionsFromSetAsync(Guid id, IEnumerable<Guid> permissionIds)
        {
            // Shares the route {id}/permissions with the add and replace actions; only the HTTP
            // verb, DELETE here, tells them apart.
            await _managmentservice.ExecuteInTransactionAsync(async () =>
            {
                await permissionSetService.DeletePermissionsFromSetAsync(id, permissionIds);
            });

            return Ok("Permissions successfully deleted from the Set");
        }

        /// <summary>
        /// Sets permissions to the set.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="permissionIds"></param>
        /// <returns></returns>
        [HttpPut("{id}/permissions")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(
            Summary = "Set permissions to the Set",
            OperationId = "SetPermissionsToSet")]
        [SwaggerResponse(200, "Permissions successfully set to the Set")]
        [SwaggerResponse(400, "Setting of permissions to the Set failed", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(404, "Set not exists", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met")]
        public async Task<IActionResult> SetPermissionsToSetAsync(Guid id, IEnumerable<Guid> permissionIds)
        {
            // PUT on the same route calls SetPermissionsToSetAsync with the same transaction
            // wrapping as add and delete, and the same fixed-message reply follows.
            await _managmentservice.ExecuteInTransactionAsync(async () =>
            {
                await permissionSetService.SetPermissionsToSetAsync(id, permissionIds);
            });

            return Ok("Permissions successfully set to the Set");
        }

        /// <summary>
        /// Adds permission set.
        /// </summary>
        /// <param name="permissionSet"></param>
        /// <returns></returns>
        [HttpPost("with-permissions")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(
            Summary = "Adds permission set with permissions",
            OperationId = "AddPermissionSetWithPermissions")]
        [SwaggerResponse(200, "Permission set successfully created")]
        [SwaggerResponse(400, "Creation of permission set failed", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met")]
        public async Task<IActionResult> CreateItemWithPermissionAsync([FromBody] PermissionSetCreateWithPermissions permissionSet)
        {
            // Uses the ExecuteInTransactionAsync form that passes back the lambda's value:
            // AddAsync receives a function from entity to PermissionSetEx, and whatever AddAsync
            // returns becomes permissionSetEx.
            var permissionSetEx = await _managmentservice.ExecuteInTransactionAsync(
                async () => await permissionSetService.AddAsync(permissionSet, t => _identityMapper.ToPermissionSetEx(t)));

            // Replies 200 with the mapped set in the body, not 201 with a location, which matches
            // the declared Swagger response.
            return Ok(permissionSetEx);
        }

        /// <summary>
        /// Update permission set
        /// </summary>
        /// <param name="setToUpdate"></param>
        /// <returns></returns>
        [HttpPut("with-permissions")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(
            Summary = "Update permission set with permissions",
            OperationId = "SetPermissionSetWithPermission")]
        [SwaggerResponse(200, "Permission set successfully updated")]
        [SwaggerResponse(400, "Setting of permissions to the Set failed", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(404, "Set not exists", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met")]
        public async Task<IActionResult> UpdateItemWithPermissionAsync([FromBody] PermissionSetCreateOrUpdateWithPermissions setToUpdate)
        {
            // The route has no id segment, so the body object alone is handed to UpdateAsync and
            // is the only input that can identify the set.
            await _managmentservice.ExecuteInTransactionAsync(async () =>
            {
                await permissionSetService.UpdateAsync(setToUpdate);
            });

            // Like the permission-list actions, the reply is a fixed message and not the updated
            // set.
            return Ok("Permission Set successfully updated");
        }
    }
}
