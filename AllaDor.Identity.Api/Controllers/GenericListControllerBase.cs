/*
 * Exposes create, update, delete, get and list endpoints that any concrete controller inherits for
 * one kind of entity, and sends each call to an IListService. Every call that writes runs inside
 * _managmentservice.ExecuteInTransactionAsync; reads call the service directly. The derived
 * controller supplies the permission IDs and three mapping hooks, and the service calls those
 * hooks to shape the results returned to the client. Writes need EditPermission at Admin level.
 * Reads name both ViewPermission and EditPermission.
 */
using MibeNex.Identity.Api.Filters;
using MibeNex.Identity.Api.Interfaces;
using MibeNex.Identity.Core.Exceptions;
using MibeNex.Identity.Filters;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using Alvezo.MibeNex.Sdk.Models;
using Alvezo.Permissions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System.Net;

namespace MibeNex.Identity.Controllers
{
    /// <summary>
    /// [controller] is replaced with the derived class name minus its "Controller" suffix. For
    /// GroupsController with version 1.0, the routes start at api/v1/Groups.
    /// </summary>
    [Authorize]
    [ApiVersion("1.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public abstract class GenericListControllerBase<TCreate, TUpdate, TEntity, TCreatedItem, TSingleItem, TListItem, TCreateOrUpdate, TKey>:ControllerBase, IHasPermissions where TCreateOrUpdate : IEntityWithId<TKey>
    {
        /// <summary>
        /// Protected so that derived controllers can wrap their own extra operations in the same
        /// transaction helper.
        /// </summary>
        protected readonly IManagementService _managmentservice;
        protected readonly IListService<TCreate, TUpdate, TEntity, TCreateOrUpdate, TKey> _service;
        /// <summary>
        /// Taken from the entity type, not the route. With TEntity = UserGroupEntity, the messages
        /// read "UserGroupEntity deleted successfully." and NotFoundException receives
        /// "UserGroupEntity".
        /// </summary>
        protected string entityName = typeof(TEntity).Name;

        /// <summary>
        /// Attribute arguments must be constants, so the attributes name these properties with
        /// nameof. Each derived controller supplies the actual Guid values.
        /// </summary>
        public abstract Guid EditPermission { get; }
        public abstract Guid ViewPermission { get; }


        /// <summary>
        /// The null guards make a miswired service fail when the controller is built, not at the
        /// first request.
        /// </summary>
        public GenericListControllerBase(IManagementService managmentservice, IListService<TCreate, TUpdate, TEntity, TCreateOrUpdate, TKey> service)
        {
            _managmentservice = managmentservice ?? throw new ArgumentNullException(nameof(managmentservice));
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }





        [HttpPost]
        [AuthorizePermission(nameof(EditPermission), PermissionType.Admin)]
        [SwaggerOperation(Summary ="Creates a new {typename4}" ,OperationId = "Create{typename4}")]
        [SwaggerGenericResponse("{typename3}", HttpStatusCode.OK)]
        [SwaggerResponse(200, "{typename4} successfully added. Returns created {typename4}", null)]
        [SwaggerResponse(400, "Creation of {typename4} failed", typeof(ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met", null)]
        public virtual async Task<IActionResult> CreateItemAsync([FromBody] TCreate item)
        {
            // The service gets MapToCreatedItem as a delegate and returns the already mapped
            // result, so the action only passes on what the transaction returns.
            var createdItem = await _managmentservice.ExecuteInTransactionAsync(() =>
            {
                return _service.AddAsync(item, t => MapToCreatedItem(t));
            });
            return Ok(createdItem); 
        }

        [HttpPost("batch")]
        [AuthorizePermission(nameof(EditPermission), PermissionType.Admin)]
        [SwaggerOperation(Summary = "Creates a list of new {typename4}s", OperationId = "CreateList{typename4}s")]
        [SwaggerGenericResponse("list<{typename3}>", HttpStatusCode.OK)]
        [SwaggerResponse(200, "List of {typename4}s successfully added. Returns list of created {typename4}s", null)]
        [SwaggerResponse(400, "Creation of {typename4}s failed", typeof(ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met", null)]
        public virtual async Task<IActionResult> CreateItemsAsync([FromBody] IEnumerable<TCreate> items)
        {
            var createdItems = await _managmentservice.ExecuteInTransactionAsync(() =>
            {
                // The whole list goes through one ExecuteInTransactionAsync call, not one per
                // item.
                return _service.AddRangeAsync(items, t => MapToCreatedItem(t));
            });
            return Ok(createdItems);
        }

        [HttpDelete("{id}")]
        [AuthorizePermission(nameof(EditPermission), PermissionType.Admin)]
        [SwaggerOperation(Summary = "Deletes a {typename4}", OperationId = "Delete{typename4}")]
        [SwaggerResponse(200, "{typename4} successfully deleted", null)]
        [SwaggerResponse(400, "Deletion of {typename4} failed", typeof(ErrorResponse))]
        [SwaggerResponse(404, "{typename4} not exists", typeof(ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met", null)]
        public virtual async Task<IActionResult> DeleteItemAsync(TKey id)
        {
            // Deleting returns nothing, so the response is a fixed text message built from
            // entityName, not the deleted item.
            await _managmentservice.ExecuteInTransactionAsync(async () => 
            { 
                await _service.DeleteAsync(id); 
            });
            return Ok($"{entityName} deleted successfully.");
        }

        [HttpDelete("batch")]
        [AuthorizePermission(nameof(EditPermission), PermissionType.Admin)]
        [SwaggerOperation(Summary = "Deletes a list of {typename4}s", OperationId = "DeleteList{typename4}s")]
        [SwaggerResponse(200, "List of {typename4}s successfully deleted", null)]
        [SwaggerResponse(400, "Deletion of list of {typename4}s failed", typeof(ErrorResponse))]
        [SwaggerResponse(404, "{typename4} not exists", typeof(ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met", null)]
        public virtual async Task<IActionResult> DeleteItemsAsync([FromBody] IEnumerable<TKey> ids)
        {
            // The IDs come from the request body even though the verb is DELETE, so clients must
            // send a body with this request.
            await _managmentservice.ExecuteInTransactionAsync(async () => 
            { 
                await _service.DeleteRangeAsync(ids); 
            });
            
            return Ok($"List of {entityName}s deleted successfully.");
        }

        [HttpPut("{id}")]
        [AuthorizePermission(nameof(EditPermission), PermissionType.Admin)]
        [SwaggerOperation(Summary = "Updates a {typename4}", OperationId = "Update{typename4}")]
        [SwaggerResponse(200, "{typename4} successfully updated", null)]
        [SwaggerResponse(400, "Updating of {typename4} failed", typeof(ErrorResponse))]
        [SwaggerResponse(404, "{typename4} not exists", typeof(ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met", null)]
        public async Task<IActionResult> UpdateItemAsync(TKey id, [FromBody] TUpdate item)
        {
            // Not virtual, unlike most actions here, so derived controllers cannot replace it. The
            // response is a message, not the updated entity.
            await _managmentservice.ExecuteInTransactionAsync(async () => 
            { 
                await _service.UpdateAsync(id, item); 
            });
            return Ok($"{entityName} updated successfully.");
        }

        [HttpPut("batch")]
        [AuthorizePermission(nameof(EditPermission), PermissionType.Admin)]
        [SwaggerOperation(Summary = "Set a list of {typename4}s. Creates new items, updates existing items, removes not existing (if deleteNotExisting = true) in the list items", OperationId = "SetList{typename4}s")]
        [SwaggerGenericResponse("list<{typename3}>", HttpStatusCode.OK)]
        [SwaggerResponse(200, "List of {typename4}s successfully set. Returns list of created {typename4}s", null)]
        [SwaggerResponse(400, "Setting of list of {typename4}s failed", typeof(ErrorResponse))]
        [SwaggerResponse(404, "{typename4} not exists", typeof(ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met", null)]
        public async Task<IActionResult> UpdateItemsAsync([FromBody] IEnumerable<TCreateOrUpdate> items, bool deleteNotExisting = true)
        {
            // deleteNotExisting is not marked [FromBody], so it is bound outside the body. If it
            // is omitted, it defaults to true. Results are shaped by MapToCreatedItem, the same
            // hook used by create.
            var updatedItems = await _managmentservice.ExecuteInTransactionAsync(() =>
            {
                return _service.SetRangeAsync(items,deleteNotExisting, t => MapToCreatedItem(t));
            });
            
            return Ok(updatedItems);
        }

        [HttpGet("{id}")]
        [AuthorizePermission([nameof(ViewPermission), nameof(EditPermission)], [PermissionType.Admin, PermissionType.Admin])]
        [SwaggerOperation(Summary = "Get a {typename4}", OperationId = "Get{typename4}")]
        [SwaggerGenericResponse("{typename4}", HttpStatusCode.OK)]
        [SwaggerResponse(200, "Returns {typename4}", null)]
        [SwaggerResponse(404, "{typename4} not exists", typeof(ErrorResponse))]
        [SwaggerResponse(400, "Getting of {typename4} failed", typeof(ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met", null)]
        public virtual async Task<IActionResult> GetAsync(TKey id)
        {
            // Reads run without a transaction. A null result from the service becomes a
            // NotFoundException carrying entityName and the requested id.
            var item = await _service.GetByIdAsync(id, t => MapToSingleItem(t));
            if(item == null)
            {
                throw new NotFoundException(entityName,id);
            }
            return Ok(item);
        }

        [HttpGet("find/{name}")]
        [AuthorizePermission([nameof(ViewPermission), nameof(EditPermission)], [PermissionType.Admin, PermissionType.Admin])]
        [SwaggerOperation(Summary = "Get a {typename4} by name", OperationId = "Get{typename4}ByName")]
        [SwaggerGenericResponse("{typename4}", HttpStatusCode.OK)]
        [SwaggerResponse(200, "Returns {typename4}", null)]
        [SwaggerResponse(404, "{typename4} not exists", typeof(ErrorResponse))]
        [SwaggerResponse(400, "Getting of {typename4} failed", typeof(ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met", null)]
        public virtual async Task<IActionResult> GetByNameAsync(string name)
        {
            // Same as GetAsync, except that the route segment after "find/" is the lookup key, and
            // that name is what NotFoundException receives.
            var item = await _service.GetByNameAsync(name, t => MapToSingleItem(t));
            if (item == null)
            {
                throw new NotFoundException(entityName, name);
            }
            return Ok(item);
        }


        [HttpGet]
        [AuthorizePermission([nameof(ViewPermission), nameof(EditPermission)], [PermissionType.Admin, PermissionType.Admin])]
        [SwaggerOperation(Summary = "Get a list of {typename5}s", OperationId = "GetAll{typename5}s")]
        [SwaggerGenericResponse("list<{typename5}>", HttpStatusCode.OK)]
        [SwaggerResponse(200, "Returns list of {typename5}s", null)]
        [SwaggerResponse(400, "Getting of list of {typename5}s failed", typeof(ErrorResponse))]
        [SwaggerResponse(403, "Permissions not met", null)]
        public virtual async Task<IActionResult> GetAllAsync()
        {
            // An empty store gives an empty list, not a 404, because nothing here checks for it.
            var items = await _service.GetAllAsync(t => MapToListItem(t));
            return Ok(items);
        }

        /// <summary>
        /// The three hooks shape different responses: created and batch-set results, single
        /// lookups, and list entries. A derived class can return a different type for each one.
        /// </summary>
        protected abstract TCreatedItem MapToCreatedItem(TEntity entity);
        protected abstract TSingleItem MapToSingleItem(TEntity entity);
        protected abstract TListItem MapToListItem(TEntity entity);
    }
}
