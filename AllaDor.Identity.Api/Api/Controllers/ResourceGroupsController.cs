/*
 * Exposes HTTP endpoints for resource groups: the generic base class supplies the standard
 * actions, and this class adds actions that add, delete or replace the resources of a group. Every
 * result type the base maps to is ResourceGroupEx, so created, single and list responses share one
 * shape, all built by the mapper. The constructor passes the management service and its
 * resource-group service to the base and keeps the resource-group service for the added actions.
 * Each added action runs one service call inside ExecuteInTransactionAsync and replies 200 with a
 * fixed message.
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
    /// Resource Groups controller.
    /// </summary>
    [ApiController]
    public class ResourceGroupsController : GenericListControllerBase<ResourceGroupCreate, ResourceGroupUpdate, ResourceGroupEntity, ResourceGroupEx, ResourceGroupEx, ResourceGroupEx, ResourceGroupCreateOrUpdate, Guid>
    {
        /// <summary>
        /// Assigned in the constructor from service.ResourceGroupService, the same property given
        /// to the base class, and used only by the three resource actions.
        /// </summary>
        private readonly AllaDor.Identity.Interfaces.IResourceGroupService resourceGroupService;
        private readonly IdentityMapper _identityMapper;

        /// <summary>
        /// Edit Permission.
        /// </summary>
        public override Guid EditPermission => UserManagementPermissions.EditResourceGroupsID;
        /// <summary>
        /// View Permission.
        /// </summary>
        public override Guid ViewPermission => UserManagementPermissions.ListResourceGroupsID;

        /// <summary>
        /// Initialization.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="mapper"></param>
        public ResourceGroupsController(IManagementService service, IdentityMapper mapper)
            : base(service, service.ResourceGroupService)
        {
            // Taken from the same property that the constructor passes to the base class.
            resourceGroupService = service.ResourceGroupService;
            // Used by all three mapping overrides to build ResourceGroupEx from
            // ResourceGroupEntity.
            _identityMapper = mapper;
        }

        /// <inheritdoc />
        protected override ResourceGroupEx MapToCreatedItem(ResourceGroupEntity entity) => _identityMapper.ToResourceGroupEx(entity);

        /// <inheritdoc />
        protected override ResourceGroupEx MapToSingleItem(ResourceGroupEntity entity) => _identityMapper.ToResourceGroupEx(entity);

        /// <inheritdoc />
        protected override ResourceGroupEx MapToListItem(ResourceGroupEntity entity) => _identityMapper.ToResourceGroupEx(entity);

        /// <summary>
        /// Adds resources to the Resource Group.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="resources"></param>
        /// <returns></returns>
        [HttpPost("{id}/resources")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(
            Summary = "Add resources to the Resource Group",
            OperationId = "AddResourcesToGroup")]
        [SwaggerResponse(200, "Resources successfully added to the Resource Group")]
        [SwaggerResponse(400, "Adding of resources to the Resource Group failed", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(404, "Resource Group not exists", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met")]
        public async Task<IActionResult> AddResourcesToGroupAsync(Guid id, IEnumerable<ResourceCreate> resources)
        {
            // Add takes ResourceCreate objects rather than ids, so the service receives full
            // resource data; the call runs in the transaction scope given by the base-class field
            // _managmentservice.
            await _managmentservice.ExecuteInTransactionAsync(async () =>
            {
                await resourceGroupService.AddResourcesToGroupAsync(id, resources);
            });

            // Reached only after the awaited transaction has finished without a fault; a fault
            // leaves the action as an exception instead.
            return Ok("Resources successfully added to the Resource Group");
        }

        /// <summary>
        /// Deletes resources from the Resource Group.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="resourcesIds"></param>
        /// <returns></returns>
        [HttpDelete("{id}/resources")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(
            Summary = "Delete resources from the Resource Group",
            OperationId = "DeleteResourcesFromGroup")]
        [SwaggerResponse(200, "Resources successfully deleted from the Resource Group")]
        [SwaggerResponse(400, "Deletion of resources from the Resource Group failed", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(404, "Resource Group not exists", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met")]
        public async Task<IActionResult> DeleteResourcesFromGroupAsync(Guid id, IEnumerable<Guid> resourcesIds)
        {
            // Unlike add and replace, delete takes plain Guid ids, and it shares the
            // {id}/resources route with them, told apart only by the HTTP verb.
            await _managmentservice.ExecuteInTransactionAsync(async () =>
            {
                await resourceGroupService.DeleteResourcesFromGroupAsync(id, resourcesIds);
            });

            // Replies with a fixed message; the group's remaining resources are not returned.
            return Ok("Resources successfully deleted from the Resource Group");
        }

        /// <summary>
        /// Sets resources to the Resource Group.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="resources"></param>
        /// <returns></returns>
        [HttpPut("{id}/resources")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(
            Summary = "Set resources to the Resource Group",
            OperationId = "SetResourcesToGroup")]
        [SwaggerResponse(200, "Resources successfully set to the Resource Group")]
        [SwaggerResponse(400, "Setting of resources to the Resource Group failed", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(404, "Resource Group not exists", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met")]
        public async Task<IActionResult> SetResourcesToGroupAsync(Guid id, IEnumerable<ResourceCreate> resources)
        {
            // PUT on the same route takes ResourceCreate objects like add, so callers send the
            // same payload shape as for adding.
            await _managmentservice.ExecuteInTransactionAsync(async () =>
            {
                await resourceGroupService.SetResourcesToGroupAsync(id, resources);
            });

            // As in the other actions, the reply is 200 with a fixed message, never the updated
            // group.
            return Ok("Resources successfully set to the Resource Group");
        }
    }
}
