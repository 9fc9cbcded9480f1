/*
 * Serves user groups at api/v1/Groups by plugging the group types and Guid keys into the generic
 * list controller, and adds endpoints that change which users and roles belong to a group. The
 * create, update, delete and list endpoints come from the base and reach the group service through
 * its IListService field. The membership endpoints call the same GroupService through a typed
 * field. Each membership call runs in its own management transaction and returns a fixed
 * confirmation text.
 */
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using Alvezo.Permissions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MibeNex.Identity.Api.Filters;
using Alvezo.MibeNex.Sdk.Models;
using Swashbuckle.AspNetCore.Annotations;
namespace MibeNex.Identity.Controllers
{
    /// <summary>
    /// [ApiController] turns on binding-source inference and automatic 400 responses for invalid
    /// models, for both these actions and the inherited ones.
    /// </summary>
    [ApiController]
    public class GroupsController : GenericListControllerBase<UserGroupCreate, UserGroupUpdate, Models.UserGroupEntity, UserGroup, GroupEx, UserGroupEx, UserGroupCreateOrUpdate, Guid>
    {
        /// <summary>
        /// Read from the same GroupService property passed to the base constructor. It is typed as
        /// IGroupService for the membership calls below.
        /// </summary>
        private readonly IGroupService groupService;
        private readonly IdentityMapper _identityMapper;

        /// <summary>
        /// These values feed the inherited AuthorizePermission attributes and the ones below.
        /// Editing uses EditGroupsID, and viewing uses ListGroupsID.
        /// </summary>
        public override Guid EditPermission => UserManagementPermissions.EditGroupsID;
        public override Guid ViewPermission => UserManagementPermissions.ListGroupsID;

        public GroupsController(IManagementService service, IdentityMapper mapper) : base(service, service.GroupService)      
        {
            this.groupService = service.GroupService;
            _identityMapper = mapper;
        }



        /// <summary>
        /// Used by create, batch create and batch set, so all three return UserGroup.
        /// </summary>
        protected override UserGroup MapToCreatedItem(Models.UserGroupEntity entity)
        {
            return _identityMapper.ToUserGroup(entity);
        }

        /// <summary>
        /// Used by lookups by id and by name.
        /// </summary>
        protected override GroupEx MapToSingleItem(Models.UserGroupEntity entity)
        {
            return _identityMapper.ToGroupEx(entity);
        }

        /// <summary>
        /// Used for each entry in the full group list.
        /// </summary>
        protected override UserGroupEx MapToListItem(Models.UserGroupEntity entity)
        {
            return _identityMapper.ToUserGroupEx(entity);
        }

        // Add multiple users

        [HttpPost("{id}/users")]
        [AuthorizePermission(nameof(EditPermission), PermissionType.Admin)]
        [SwaggerOperation(Summary = "Add users to the UserGroup", OperationId = "AddUsersToUserGroup")]
        [SwaggerResponse(200, "Users successfully added to the UserGroup", null)]
        [SwaggerResponse(400, "Adding of users to the UserGroup failed", typeof(ErrorResponse))]
        [SwaggerResponse(404, "UserGroup not exists", typeof(ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met", null)]
        public async Task<IActionResult> AddUsersToGroupAsync(Guid id, IEnumerable<Guid> userIds)
        {
            // The group id comes from the route and userIds from the request. Any exception from
            // the service passes through, so the success text is only returned after the
            // transaction call completes.
            await _managmentservice.ExecuteInTransactionAsync(async () => { await groupService.AddUsersToGroupAsync(id, userIds); });
           
            return Ok("Users successfully added to the UserGroup");
        }

        // Delete multiple users

        [HttpDelete("{id}/users")]
        [AuthorizePermission(nameof(EditPermission), PermissionType.Admin)]
        [SwaggerOperation(Summary = "Delete users from the UserGroup", OperationId = "DeleteUsersFromUserGroup")]
        [SwaggerResponse(200, "Users successfully deleted from the UserGroup", null)]
        [SwaggerResponse(400, "Deletion of users from the UserGroup failed", typeof(ErrorResponse))]
        [SwaggerResponse(404, "UserGroup not exists", typeof(ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met", null)]
        public async Task<IActionResult> DeleteUsersFromGroupAsync(Guid id, IEnumerable<Guid> userIds)
        {
            // Mirrors the add: same route with DELETE, same transaction wrapping, and the user IDs
            // are passed to DeleteUsersFromGroupAsync.
            await _managmentservice.ExecuteInTransactionAsync(async () => { await groupService.DeleteUsersFromGroupAsync(id, userIds); });
 
            return Ok("Users successfully deleted from the UserGroup");
        }

        // Add multiple roles

        [HttpPost("{id}/roles")]
        [AuthorizePermission(nameof(EditPermission), PermissionType.Admin)]
        [SwaggerOperation(Summary = "Add roles to the UserGroup", OperationId = "AddRolesToUserGroup")]
        [SwaggerResponse(200, "Roles successfully added to the UserGroup", null)]
        [SwaggerResponse(400, "Adding of roles to the UserGroup failed", typeof(ErrorResponse))]
        [SwaggerResponse(404, "UserGroup not exists", typeof(ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met", null)]
        public async Task<IActionResult> AddRolesToGroupAsync(Guid id, IEnumerable<Guid> roleIds)
        {
            // Roles follow the user pattern under {id}/roles, with roleIds passed unchanged to
            // AddRolesToGroupAsync inside the transaction.
            await _managmentservice.ExecuteInTransactionAsync(async () => { await groupService.AddRolesToGroupAsync(id, roleIds); });
           
            return Ok("Roles successfully added to the UserGroup");
        }

        // Remove multiple roles

        [HttpDelete("{id}/roles")]
        [AuthorizePermission(nameof(EditPermission), PermissionType.Admin)]
        [SwaggerOperation(Summary = "Delete roles from the UserGroup", OperationId = "DeleteRolesFromUserGroup")]
        [SwaggerResponse(200, "Roles successfully deleted from the UserGroup", null)]
        [SwaggerResponse(400, "Deletion of roles from the UserGroup failed", typeof(ErrorResponse))]
        [SwaggerResponse(404, "UserGroup not exists", typeof(ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met", null)]
        public async Task<IActionResult> DeleteRolesFromGroupAsync(Guid id, IEnumerable<Guid> roleIds)
        {
            // Removes the listed roles in one transaction call. The confirmation text is fixed and
            // does not say how many roles changed.
            await _managmentservice.ExecuteInTransactionAsync(async () => { await groupService.DeleteRolesFromGroupAsync(id, roleIds); });
           
            return Ok("Roles successfully deleted from the UserGroup");
        }
    }
}
