/*
 * Manages users through the generic list controller and adds user-specific endpoints to the
 * inherited ones. Both delete routes read the caller's ID from the claims and refuse to delete the
 * caller's own account before handing off to the base class. Anonymous endpoints check for and
 * create the first administrator and set a password. Rights-guarded endpoints renew a registration
 * link or reset a password. Password and link changes run inside the management service's
 * transaction wrapper, and user entities map to UserCreated or UserEx depending on the route.
 */
using MibeNex.Identity.Api.Filters;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Alvezo.MibeNex.Sdk.Models;
using Alvezo.Permissions;

namespace MibeNex.Identity.Controllers
{
    [ApiController]
    public class UsersController : GenericListControllerBase<UserCreate, UserUpdate, UserEntity, UserCreated, UserEx, UserEx, UserCreateOrUpdate, Guid>
    {
        /// <summary>
        /// Taken from service.UserService for the password and registration-link endpoints, which
        /// call it directly rather than through the base class.
        /// </summary>
        private readonly IUserService userService;
        private readonly IdentityMapper _identityMapper;
        public override Guid EditPermission => UserManagementPermissions.EditUsersID;

        public override Guid ViewPermission => UserManagementPermissions.ListUsersID;

        /// <summary>
        /// A separate right that only ResetPassword checks; the attribute receives this property's
        /// name as a string, so renaming it must keep the attribute in step.
        /// </summary>
        public Guid ResetPasswordPermission => UserManagementPermissions.ResetPasswordID;

        public UsersController(IManagementService service, IdentityMapper mapper) : base(service, service.UserService)
        {
            userService = service.UserService;
            _identityMapper = mapper;
        }

        /// <summary>
        /// Creation answers with UserCreated, while single and list reads answer with UserEx.
        /// </summary>
        protected override UserCreated MapToCreatedItem(UserEntity entity) => _identityMapper.ToUserCreated(entity);

        protected override UserEx MapToSingleItem(UserEntity entity) => _identityMapper.ToUserEx(entity);

        protected override UserEx MapToListItem(UserEntity entity) => _identityMapper.ToUserEx(entity);

        [HttpDelete("{id}")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(Summary = "Deletes a {typename4}", OperationId = "Delete{typename4}")]
        [SwaggerResponse(StatusCodes.Status200OK, "{typename4} successfully deleted")]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Deletion of {typename4} failed", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status404NotFound, "{typename4} not exists", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met")]
        public override async Task<IActionResult> DeleteItemAsync(Guid id)
        {
            // The caller's user ID is the first NameIdentifier claim of the authenticated
            // principal.
            var userIdClaim = User.Claims.Where(c => c.Type == ClaimTypes.NameIdentifier).FirstOrDefault();
            // If the claim is missing or is not a Guid, control falls through to the 400 at the
            // end and no deletion is attempted.
            if (userIdClaim is not null && Guid.TryParse(userIdClaim.Value, out Guid ownUserId))
            {
                // Example: a caller whose claim parses to the same Guid as the route id gets 403
                // and nothing is deleted.
                if (ownUserId == id)
                {
                    return StatusCode(StatusCodes.Status403Forbidden, "Cannot delete own user account");
                }
                return await base.DeleteItemAsync(id);
            }
            // Reached only when the caller's ID could not be read from the claims.
            return BadRequest("Deletion of user failed");
        }

        [HttpDelete("batch")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(Summary = "Deletes a list of {typename4}s", OperationId = "DeleteList{typename4}s")]
        [SwaggerResponse(StatusCodes.Status200OK, "List of {typename4}s successfully deleted")]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Deletion of list of {typename4}s failed", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status404NotFound, "{typename4} not exists", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met")]
        public override async Task<IActionResult> DeleteItemsAsync([FromBody] IEnumerable<Guid> ids)
        {
            var userIdClaim = User.Claims.Where(c => c.Type == ClaimTypes.NameIdentifier).FirstOrDefault();
            if (userIdClaim is not null && Guid.TryParse(userIdClaim.Value, out Guid ownUserId))
            {
                // The whole batch is refused if any ID equals the caller's. Example: ids [A, own]
                // returns 403 and A is not deleted either.
                if (ids.Contains(ownUserId))
                {
                    return StatusCode(StatusCodes.Status403Forbidden, "Cannot delete own user account");
                }
                return await base.DeleteItemsAsync(ids);
            }
            // Reached only when the caller's ID could not be read from the claims.
            return BadRequest("Deletion of user failed");
        }

        /// <summary>
        /// Anonymous, so a client can ask before anyone has signed in.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("has-administrator")]
        [SwaggerOperation(Summary = "Check if Administrator account exists", OperationId = "HasAdministratorAccount")]
        [SwaggerResponse(StatusCodes.Status200OK, "Administrator account exists", typeof(bool))]
        [SwaggerResponse(StatusCodes.Status404NotFound, "Administrator account does not exist", typeof(PasswordRequirements))]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Check failed", typeof(ErrorResponse))]
        public async Task<IActionResult> HasAdministratorAccountAsync()
        {
            // A successful response returns true. Otherwise the response data is returned with
            // 404, and the Swagger attribute documents it as PasswordRequirements.
            var response = await _managmentservice.HasAdministratorAccountAsync();
            if (response.IsSuccess)
            {
                return Ok(true);
            }
            return NotFound(response.Data);
        }

        [AllowAnonymous]
        [HttpPost("administrator")]
        [SwaggerOperation(Summary = "Create Administrator account", OperationId = "CreateAdministrator")]
        [SwaggerResponse(StatusCodes.Status200OK, "Administrator account created", typeof(bool))]
        [SwaggerResponse(StatusCodes.Status409Conflict, "Password Requirements not met", typeof(PasswordRequirements))]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Administrator account could not be created", typeof(ErrorResponse))]
        public async Task<IActionResult> CreateAdministratorAccountAsync(AdminUserCreate adminUserCreate)
        {
            // Any failure is reported as 409 Conflict with the response data, not only unmet
            // password rules.
            var response = await _managmentservice.CreateAdministratorAccountAsync(adminUserCreate);
            if (response.IsSuccess)
            {
                return Ok();
            }
            return Conflict(response.Data);
        }

        [AllowAnonymous]
        [HttpPost("set-password")]
        [SwaggerOperation(Summary = "Set User Password", OperationId = "SetUserPassword")]
        [SwaggerResponse(StatusCodes.Status200OK, "Successfully set password", typeof(string))]
        [SwaggerResponse(StatusCodes.Status409Conflict, "Serverside validation error", typeof(PasswordRequirements))]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Password could not be set", typeof(ErrorResponse))]
        public async Task<IActionResult> SetUserPasswordAsync([FromBody] SetPassword request)
        {
            // The password is set inside a transaction of the management service. A failed result
            // returns 409 with its data, and a successful one returns an empty 200.
            var resultResponseObject = await _managmentservice.ExecuteInTransactionAsync(
                 async () => await userService.SetUserPasswordAsync(request));

            return !resultResponseObject.IsSuccess ? Conflict(resultResponseObject.Data) : Ok();
        }

        [HttpPost("refresh-registertoken/{userId}")]
        [AuthorizePermission(nameof(EditPermission))]
        [SwaggerOperation(Summary = "Reset registration link", OperationId = "ResetRegistrationLink")]
        [SwaggerResponse(StatusCodes.Status200OK, "New link created successfully", typeof(UserCreated))]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Link could not be reset", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met")]
        public async Task<IActionResult> RefreshRegistrationLinkAsync(Guid userId)
        {

            // The link for userId is regenerated inside a transaction, and the updated entity is
            // mapped to UserCreated through the supplied delegate. Whatever the transaction
            // returns is sent with 200.
            var created = await _managmentservice.ExecuteInTransactionAsync(
                async () => await userService.ResetRegistrationLinkAsync<UserCreated>(userId, item => _identityMapper.ToUserCreated(item)));

            return Ok(created);
        }

        /// <summary>
        /// Guarded by ResetPasswordPermission instead of EditPermission, so resetting can be
        /// granted on its own.
        /// </summary>
        [HttpPost("ResetPassword")]
        [AuthorizePermission(nameof(ResetPasswordPermission))]
        [SwaggerOperation(Summary = "Reset password of selected user", OperationId = "ResetPassword")]
        [SwaggerResponse(StatusCodes.Status200OK, "Successfull", typeof(bool))]
        [SwaggerResponse(StatusCodes.Status400BadRequest, "Password could not be reset", typeof(ErrorResponse))]
        [SwaggerResponse(StatusCodes.Status403Forbidden, "Permissions not met", typeof(PasswordRequirements))]
        public async Task<IActionResult> ResetPassword(Guid userId)
        {
            // Follows the same pattern as the registration link: the reset runs in a transaction
            // and its result is mapped to UserCreated.
            var created = await _managmentservice.ExecuteInTransactionAsync(
                 async () => await userService.ResetPassword<UserCreated>(userId, item => _identityMapper.ToUserCreated(item)));

            return Ok(created);
        }
    }
}
