/*
 * Provides an authenticated HTTP API for resource management. Services use it to connect and
 * disconnect themselves and their resources, and clients use it to query, tag, delete and update
 * those resources. Each action is a thin wrapper: it starts a Stopwatch, passes the request data
 * to the injected IResourcesService, stops the timer, logs the elapsed milliseconds, and maps the
 * result or a specific exception type to an HTTP status. Read actions first build a caller
 * permission profile from the current request and pass it into the service call along with the
 * query. Only ServiceConnect uses the helper service, and only DeleteResources writes an audit
 * entry.
 */
using Alvezo.Permissions;
using Alvezo.MibeNex.Sdk;
using Alvezo.MibeNex.Sdk.Models;
using Alvezo.MibeNex.Sdk.Interfaces;
using Alvezo.Shared.Modules.Feature.Audit.Interfaces;
using MibeNex.Identity.Api.Filters;
using MibeNex.Identity.Core.Models;
using MibeNex.ResourceDiscovery.Interfaces;
using MibeNex.ResourceDiscovery.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Swashbuckle.AspNetCore.Annotations;
using System.Diagnostics;
using static MibeNex.ResourceDiscovery.Services.ResourceHelperService;


namespace MibeNex.ResourceDiscovery.Api
{
    /// <summary>
    /// Every action requires an authenticated caller because of the class-level Authorize
    /// attribute. The route template combines an API version segment with the controller name, so
    /// the tags action resolves to a path like api/1.0/Resources/GetTags. DeleteResources and Ping
    /// carry an additional permission attribute on top of this.
    /// </summary>
    [ApiController]
    [Authorize]
    [Route("api/{version:apiVersion}/[controller]")]
    public class ResourcesController : ControllerBase
    {
        /// <summary>
        /// Does the actual registration, query and update work; every action in this controller
        /// delegates to it.
        /// </summary>
        private readonly IResourcesService _resourcesService;
        /// <summary>
        /// Used only by ServiceConnect, to resolve a name and address when the registration arrived
        /// without one.
        /// </summary>
        private readonly ResourceHelperService _resourceHelperService;
        /// <summary>
        /// Receives the per-action Debug duration logs, plus Warning and Error entries from
        /// ConnectResources.
        /// </summary>
        private readonly ILogger<ResourcesController> _logger;
        public readonly string CookieServiceId = "service-id";
        /// <summary>
        /// Builds the caller permission profile from the incoming request, which the read actions
        /// pass to the service.
        /// </summary>
        private readonly ICallerPermissionProfileService _callerPermissionProfileService;
        /// <summary>
        /// Nullable, so audit writing is optional; DeleteResources is the only action that calls
        /// it.
        /// </summary>
        private readonly IAuditLogger? _auditLogger;


        /// <summary>
        /// The audit logger defaults to null, so the controller can be built without one;
        /// DeleteResources then skips auditing through its null-conditional call.
        /// </summary>
        public ResourcesController(IResourcesService resourcesService, ResourceHelperService helperService, ILogger<ResourcesController> logger, ICallerPermissionProfileService callerPermissionProfileService, IAuditLogger? auditLogger = null)
        {
            _resourcesService = resourcesService;
            _resourceHelperService = helperService;
            _logger = logger;
            _callerPermissionProfileService = callerPermissionProfileService;
            _auditLogger = auditLogger;
        }

        /// <summary>
        /// Connects service to Geutebrück Hub
        /// </summary>
        /// <param name="serviceData"></param>
        /// <returns></returns>
        [HttpPost("ServiceConnect")]
        [SwaggerOperation(Summary = "Connects service to Geutebrück Hub", OperationId = "ServiceConnect")]
        [SwaggerResponse(200, "Service registered successfully.")]
        [SwaggerResponse(400, "Invalid service data found!")]
        public async Task<IActionResult> ServiceConnect([FromBody] ResourceRegistration serviceData)
        {
            // Each path below stops this timer before logging, so the logged duration covers only
            // the work done up to that return.
            var sw = Stopwatch.StartNew();
            // Only ArgumentException, and types derived from it such as ArgumentNullException, is
            // turned into a 400 here; any other exception from the service leaves this action
            // unhandled.
            try
            {
                // A registration that already names its host goes straight to the service call
                // further down; only an empty or null DNSNameOrIP takes this branch.
                if (string.IsNullOrEmpty(serviceData.DNSNameOrIP))
                {
                    // Takes the address of the remote end of the current connection, converted to
                    // IPv4 form. If the connection reports no address, this is an empty string,
                    // which is still handed to the resolver.
                    var xForwardedForIp = Request.HttpContext.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? string.Empty;

                    // The helper's boolean result decides the outcome: true continues to the
                    // connect call and a 200, false ends with a 400 without contacting the
                    // service.
                    if (_resourceHelperService.ResolveDNSNameAndIP(xForwardedForIp, serviceData, true))
                    {
                        // Connects the same serviceData object that was passed to the resolver
                        // above.
                        await _resourcesService.ConnectServiceAsync(serviceData);
                        sw.Stop();
                        _logger.LogDebug("ServiceConnect succeeded. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                        // The response body is the literal true, not a message string.
                        return Ok(true);
                    }
                    else
                    {
                        sw.Stop();
                        _logger.LogDebug("ServiceConnect failed. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                        return BadRequest("Invalid service data found!");
                    }
                }

                // Reached when the caller supplied DNSNameOrIP; the registration is used as sent.
                await _resourcesService.ConnectServiceAsync(serviceData);
                sw.Stop();
                _logger.LogDebug("ServiceConnect succeeded. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return Ok(true);
            }
            catch (ArgumentException ex)
            {
                sw.Stop();
                _logger.LogDebug("ServiceConnect failed. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                // Appends the exception message to a fixed prefix, so a service-side "name
                // missing" message reaches the client as "Failed to register Service: name
                // missing".
                return BadRequest("Failed to register Service: " + ex.Message);
            }
        }

        /// <summary>
        /// Disconnects a Service
        /// </summary>
        /// <param name="serviceId"></param>
        /// <returns></returns>
        [HttpPost("ServiceDisconnect")]
        [SwaggerOperation(Summary = "Disconnects a Service", OperationId = "ServiceDisconnect")]
        [SwaggerResponse(200, "Service successfully disconnected.")]
        [SwaggerResponse(400, "Invalid ServiceId found!")]
        public async Task<IActionResult> ServiceDisconnect([FromBody] Guid serviceId)
        {
            var sw = Stopwatch.StartNew();
            // An all-zero Guid is rejected with a 400 before the service is called; any other
            // value, known or not, is passed on.
            if (serviceId == Guid.Empty)
            {
                sw.Stop();
                _logger.LogDebug("ServiceDisconnect failed. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return BadRequest("Invalid ServiceId found!");
            }

            // Any exception from the service is not caught here and leaves the action.
            await _resourcesService.ServiceDisconnectAsync(serviceId);
            sw.Stop();
            _logger.LogDebug("ServiceDisconnect succeeded. Duration: {Duration}ms", sw.ElapsedMilliseconds);
            return Ok("Resource unregistered successfully.");
        }

        /// <summary>
        /// Connects resources to Geutebrück Hub
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost("ConnectResources")]
        [SwaggerOperation(Summary = "Connects resources to Geutebrück Hub", OperationId = "ConnectResources")]
        [SwaggerResponse(200, "Resources registered successfully.")]
        [SwaggerResponse(400, "Invalid ServiceId found!")]
        public async Task<IActionResult> ConnectResources([FromBody] IEnumerable<ResourceRegistration> data)
        {
            // Unlike ServiceConnect, this action catches every exception type and turns it into a
            // 400.
            var sw = Stopwatch.StartNew();
            try
            {
                // The service returns the registrations that failed. The collection is checked
                // with Any and its Count property is logged, so it is expected to be non-null.
                var failedRegistrations = await _resourcesService.ConnectResourcesAsync(data);
                sw.Stop();
                // A partial failure still returns 200. Only the log level changes, from Debug to
                // Warning, and the failed entries are returned as the body so the caller can see
                // which ones to retry.
                if (failedRegistrations.Any())
                {
                    _logger.LogWarning("ConnectResources completed with {FailedCount} failures. Duration: {Duration}ms", failedRegistrations.Count, sw.ElapsedMilliseconds);
                }
                else
                {
                    _logger.LogDebug("ConnectResources succeeded. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                }
                return Ok(failedRegistrations);
            }
            catch (Exception ex)
            {
                sw.Stop();
                _logger.LogError(ex, "ConnectResources failed. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                // Returns a JSON object with a single Error property holding the exception
                // message, rather than a plain string.
                return BadRequest(new { Error = ex.Message });
            }
        }

        /// <summary>
        /// Disconnects Resources
        /// </summary>
        /// <param name="resourceIds"></param>
        /// <returns></returns>
        [HttpPost("DisconnectResources")]
        [SwaggerOperation(Summary = "Disconnects Resources", OperationId = "DisconnectResources")]
        [SwaggerResponse(200, "Service successfully disconnected.")]
        [SwaggerResponse(400, "Resource id not found!")]
        public async Task<IActionResult> DisconnectResources([FromBody] List<Guid> resourceIds)
        {
            var sw = Stopwatch.StartNew();
            // The id list is passed to the service as received, with no null or empty check at
            // this level.
            await _resourcesService.DisconnectResourcesAsync(resourceIds);
            sw.Stop();
            // The count falls back to 0 when the body bound to null, so logging does not throw on
            // a missing body.
            _logger.LogDebug("DisconnectResources succeeded. Duration: {Duration}ms, ElementCount: {Count}", sw.ElapsedMilliseconds, resourceIds?.Count ?? 0);
            return Ok("Resource unregistered successfully.");
        }

        /// <summary>
        /// Delete resources
        /// </summary>
        /// <param name="resourceIds"></param>
        /// <returns></returns>
        [AuthorizePermission(ResourceManagementPermissions.RemoveResourcesIDString, PermissionType.Configuration)]
        [HttpDelete("DeleteResources")]
        [SwaggerOperation(Summary = "Delete resources", OperationId = "DeleteResources")]
        [SwaggerResponse(200, "Resources deleted successfully.")]
        [SwaggerResponse(400, "Invalid request.")]
        public async Task<IActionResult> DeleteResources([FromBody] List<Guid> resourceIds)
        {
            // Rejects a null or empty id list before any timing or service work, so no duration is
            // logged for this case.
            if (resourceIds == null || resourceIds.Count == 0)
            {
                return BadRequest("Resource IDs must be provided.");
            }

            var sw = Stopwatch.StartNew();
            // The service returns how many resources it actually deleted. This can be lower than
            // the requested count, and both numbers are logged.
            var deletedCount = await _resourcesService.DeleteResourcesAsync(resourceIds);
            sw.Stop();
            _logger.LogDebug("DeleteResources succeeded. Duration: {Duration}ms, RequestedElementCount: {RequestedCount}, ElementCount: {Count}", sw.ElapsedMilliseconds, resourceIds?.Count ?? 0, deletedCount);
            // The audit entry is written only when an audit logger was injected, and only after
            // the delete call returned normally. An exception from the service skips it.
            _auditLogger?.LogAudit(new
            {
                AuditType = "Resource",
                AuditSubType = "Delete",
                SourceSystem = "MibeNex",
                User = HttpContext.User?.Identity?.Name ?? "unknown",
                IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
                Message = $"Deleted {deletedCount} resource(s).",
                Target = string.Join(";", resourceIds)
            });
            return Ok("Resources deleted successfully.");
        }

        /// <summary>
        /// Get registered resources optional filtered by tags
        /// </summary>
        /// <param name="tags"></param>
        /// <param name="OnlySystemTags"></param>
        /// <param name="UseANDComparing"></param>
        /// <returns></returns>
        [HttpGet("GetResources")]
        [SwaggerOperation(Summary = "Get registered resources optional filtered by tags", OperationId = "GetResources")]
        [SwaggerResponse(200, "Resources retrieved successfully.")]
        [SwaggerResponse(400, "Invalid request.")]
        public async Task<IActionResult> GetResources([FromQuery] List<string>? tags, [FromQuery] bool? OnlySystemTags, [FromQuery] bool? UseANDComparing)
        {
            var sw = Stopwatch.StartNew();
            // The profile is derived from this request and handed to the service with the tag
            // filter.
            var callerPermissionProfile = await _callerPermissionProfileService.GetCallerPermissionProfileAsync(this.Request);
            // Missing query flags become false through GetValueOrDefault. A call without
            // OnlySystemTags or UseANDComparing therefore behaves exactly like one that passes
            // false for both.
            var result = await _resourcesService.GetResourcesAsync(tags, OnlySystemTags.GetValueOrDefault(), UseANDComparing.GetValueOrDefault(), callerPermissionProfile);
            sw.Stop();
            // Count is taken only for the log message and falls back to 0 when the service returns
            // null.
            _logger.LogDebug("GetResources succeeded. Duration: {Duration}ms, ElementCount: {Count}", sw.ElapsedMilliseconds, result?.Count() ?? 0);
            return Ok(result);
        }

        /// <summary>
        /// Get registered resources optional filtered by tags
        /// </summary>
        /// <param name="systemTags"></param>
        /// <param name="userTags"></param>
        /// <param name="SystemTagsUseAND"></param>
        /// <param name="UserTagsUseAND"></param>
        /// <returns></returns>
        [HttpGet("GetResourcesExtended")]
        [SwaggerOperation(Summary = "Get registered resources optional filtered by tags", OperationId = "GetResourcesExtended")]
        [SwaggerResponse(200, "Resources retrieved successfully.")]
        [SwaggerResponse(400, "Invalid request.")]
        public async Task<IActionResult> GetResourcesExtended([FromQuery] List<string>? systemTags, [FromQuery] List<string>? userTags, [FromQuery] bool? SystemTagsUseAND, [FromQuery] bool? UserTagsUseAND)
        {
            var sw = Stopwatch.StartNew();
            var callerPermissionProfile = await _callerPermissionProfileService.GetCallerPermissionProfileAsync(this.Request);
            // System and user tags are passed as separate lists, each with its own AND flag. An
            // omitted flag becomes false, as in GetResources.
            var result = await _resourcesService.GetResourcesExtendedAsync(systemTags, userTags, SystemTagsUseAND.GetValueOrDefault(), UserTagsUseAND.GetValueOrDefault(), callerPermissionProfile);
            sw.Stop();
            _logger.LogDebug("GetResourcesExtended succeeded. Duration: {Duration}ms, ElementCount: {Count}", sw.ElapsedMilliseconds, result?.Count() ?? 0);
            return Ok(result);
        }

        /// <summary>
        /// Get registered resources that have registered UIs
        /// </summary>
        /// <returns></returns>
        [HttpGet("GetResourcesWithUI")]
        [SwaggerOperation(Summary = "Get registered resources that have registered UIs", OperationId = "GetResourcesWithUI")]
        [SwaggerResponse(200, "Resources retrieved successfully.")]
        [SwaggerResponse(400, "Invalid request.")]
        public async Task<IActionResult> GetResourcesWithUI()
        {
            var sw = Stopwatch.StartNew();
            // No filter parameters; the caller permission profile is the only input the service
            // receives.
            var callerPermissionProfile = await _callerPermissionProfileService.GetCallerPermissionProfileAsync(this.Request);
            var result = await _resourcesService.GetResourcesWithUIAsync(callerPermissionProfile);
            sw.Stop();
            _logger.LogDebug("GetResourcesWithUI succeeded. Duration: {Duration}ms, ElementCount: {Count}", sw.ElapsedMilliseconds, result?.Count() ?? 0);
            return Ok(result);
        }

        /// <summary>
        /// Get registered resources filtered by specific attribute key-value pair
        /// </summary>
        /// <param name="attributeKey"></param>
        /// <param name="attributeValue"></param>
        /// <param name="tags"></param>
        /// <param name="OnlySystemTags"></param>
        /// <param name="UseANDComparing"></param>
        /// <returns></returns>
        [HttpGet("GetResourcesByAttribute")]
        [SwaggerOperation(Summary = "Get registered resources filtered by specific attribute key-value pair", OperationId = "GetResourcesByAttribute")]
        [SwaggerResponse(200, "Resources retrieved successfully.")]
        [SwaggerResponse(400, "Invalid request.")]
        public async Task<IActionResult> GetResourcesByAttribute([FromQuery] string attributeKey, [FromQuery] string attributeValue, [FromQuery] List<string>? tags, [FromQuery] bool? OnlySystemTags, [FromQuery] bool? UseANDComparing)
        {
            var sw = Stopwatch.StartNew();
            // Both attributeKey and attributeValue must be non-empty. An empty or missing one
            // returns 400 before the permission profile is looked up.
            if (string.IsNullOrEmpty(attributeKey) || string.IsNullOrEmpty(attributeValue))
            {
                sw.Stop();
                _logger.LogDebug("GetResourcesByAttribute failed. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return BadRequest("Both attributeKey and attributeValue must be provided.");
            }
            var callerPermissionProfile = await _callerPermissionProfileService.GetCallerPermissionProfileAsync(this.Request);
            // The attribute pair is combined with the same optional tag filter and flags as
            // GetResources, with missing flags defaulting to false.
            var result = await _resourcesService.GetResourcesByAttributeAsync(attributeKey, attributeValue, tags, OnlySystemTags.GetValueOrDefault(), UseANDComparing.GetValueOrDefault(), callerPermissionProfile);
            sw.Stop();
            _logger.LogDebug("GetResourcesByAttribute succeeded. Duration: {Duration}ms, ElementCount: {Count}", sw.ElapsedMilliseconds, result?.Count() ?? 0);
            return Ok(result);
        }

        /// <summary>
        /// Get registered child resources of parent resource optional filtered by tags
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="tags"></param>
        /// <param name="OnlySystemTags"></param>
        /// <returns></returns>
        [HttpGet("GetChildResources/{parentId}")]
        [SwaggerOperation(Summary = "Get registered child resources of parent resource optional filtered by tags", OperationId = "GetChildResources")]
        [SwaggerResponse(200, "Resources retrieved successfully.")]
        [SwaggerResponse(400, "Invalid request.")]
        public async Task<IActionResult> GetResources([FromRoute] Guid parentId, [FromQuery] List<string>? tags, [FromQuery] bool? OnlySystemTags)
        {
            var sw = Stopwatch.StartNew();
            var callerPermissionProfile = await _callerPermissionProfileService.GetCallerPermissionProfileAsync(this.Request);
            // Passes the parent id from the route together with the tag filter.
            var result = await _resourcesService.GetChildResourcesAsync(parentId, tags, OnlySystemTags.GetValueOrDefault(), callerPermissionProfile);
            sw.Stop();
            _logger.LogDebug("GetChildResources succeeded. Duration: {Duration}ms, ElementCount: {Count}", sw.ElapsedMilliseconds, result?.Count() ?? 0);
            return Ok(result);
        }

        /// <summary>
        /// Get resource by ResourceId
        /// </summary>
        /// <param name="resourceId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [HttpGet("GetResource/{resourceId}")]
        [SwaggerOperation(Summary = "Get resource by ResourceId", OperationId = "GetResource")]
        [SwaggerResponse(200, Type = typeof(GenericResourceDto))]
        [SwaggerResponse(404, "No resource found")]
        [SwaggerResponse(500)]
        public async Task<ActionResult<GenericResourceDto>> GetResourceByIdAsync([FromRoute] Guid resourceId, CancellationToken cancellationToken = default)
        {
            var sw = Stopwatch.StartNew();
            // The catch maps only UnauthorizedAccessException; other exceptions from the profile
            // lookup or the service are not caught here.
            try
            {
                var callerPermissionProfile = await _callerPermissionProfileService.GetCallerPermissionProfileAsync(this.Request);
                var resource = await _resourcesService.GetResourceByIdAsync(resourceId, callerPermissionProfile);
                sw.Stop();
                // A null result from the service is reported as 404.
                if (resource == null)
                {
                    _logger.LogDebug("GetResourceByIdAsync not found. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                    return NotFound();
                }
            
                _logger.LogDebug("GetResourceByIdAsync succeeded. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return Ok(resource);
            }
            catch (UnauthorizedAccessException)
            {
                sw.Stop();
                _logger.LogDebug("GetResourceByIdAsync forbidden. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                // Forbid produces a forbidden result through the authentication scheme, with no
                // message body.
                return Forbid();
            }
        }

        /// <summary>
        /// Get resources by ResourceIds
        /// </summary>
        /// <param name="resourceIds"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [HttpGet("GetResourcesByIds")]
        [SwaggerOperation(Summary = "Get resources by ResourceIds", OperationId = "GetResourcesByIds")]
        [SwaggerResponse(200)]
        [SwaggerResponse(500)]
        public async Task<IActionResult> GetResourceByIdsAsync([FromQuery] List<Guid> resourceIds, CancellationToken cancellationToken = default)
        {
            var sw = Stopwatch.StartNew();
            var callerPermissionProfile = await _callerPermissionProfileService.GetCallerPermissionProfileAsync(this.Request);
            // The id list comes from repeated query parameters. It is passed to the service with
            // the caller profile and no further checks.
            var result = await _resourcesService.GetResourcesByIdsAsync(resourceIds, callerPermissionProfile);
            sw.Stop();
            _logger.LogDebug("GetResourceByIdsAsync succeeded. Duration: {Duration}ms, ElementCount: {Count}", sw.ElapsedMilliseconds, result?.Count() ?? 0);
            return Ok(result);
        }

        /// <summary>
        /// Get resource state by ResourceId
        /// </summary>
        /// <param name="resourceId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [HttpGet("GetResourceState/{resourceId}")]
        [SwaggerOperation(Summary = "Get resource state by ResourceId", OperationId = "GetResourceState")]
        [SwaggerResponse(200, Type = typeof(ResourceStateDto))]
        [SwaggerResponse(404, "No resource found")]
        [SwaggerResponse(500)]
        public async Task<ActionResult<ResourceStateDto>> GetResourceStateAsync([FromRoute] Guid resourceId, CancellationToken cancellationToken = default)
        {
            var sw = Stopwatch.StartNew();
            var callerPermissionProfile = await _callerPermissionProfileService.GetCallerPermissionProfileAsync(this.Request);
            // No exception is translated here, unlike GetResourceByIdAsync; only a null result is
            // turned into a 404.
            var resource = await _resourcesService.GetResourceStateAsync(resourceId, callerPermissionProfile);
            sw.Stop();
            if (resource == null)
            {
                _logger.LogDebug("GetResourceStateAsync not found. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return NotFound();
            }
            
            _logger.LogDebug("GetResourceStateAsync succeeded. Duration: {Duration}ms", sw.ElapsedMilliseconds);
            return Ok(resource);
        }

        /// <summary>
        /// Get all tags
        /// </summary>
        /// <returns></returns>
        [HttpGet("GetTags")]
        [SwaggerOperation(Summary = "Get all tags", OperationId = "GetTags")]
        [SwaggerResponse(200, "Tags retrieved successfully.")]
        [SwaggerResponse(400, "Invalid request.")]
        public async Task<IActionResult> GetTags()
        {
            var sw = Stopwatch.StartNew();
            // Takes no caller profile, so the same tag list is requested for every authenticated
            // caller.
            var result = await _resourcesService.GetTagsAsync();
            sw.Stop();
            _logger.LogDebug("GetTags succeeded. Duration: {Duration}ms, ElementCount: {Count}", sw.ElapsedMilliseconds, result?.Count() ?? 0);
            return Ok(result);
        }

        /// <summary>
        /// Add tags to resource
        /// </summary>
        /// <param name="resourceId"></param>
        /// <param name="tags"></param>
        /// <returns></returns>
        [HttpPost("AddTagsToResource")]
        [SwaggerOperation(Summary = "Add tags to resource", OperationId = "AddTagsToResource")]
        [SwaggerResponse(200, "Resource successfully updated.")]
        [SwaggerResponse(400, "Invalid request.")]
        [SwaggerResponse(404, "ResourceId not found!")]
        public async Task<IActionResult> AddUserdefinedTagsToResource([FromQuery] Guid resourceId, [FromBody] List<string>? tags)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // The tag list from the body may be null and is passed through unchanged.
                await _resourcesService.AddUserdefinedTagsToResourceAsync(resourceId, tags);
                sw.Stop();
                _logger.LogDebug("AddUserdefinedTagsToResource succeeded. Duration: {Duration}ms, ElementCount: {Count}", sw.ElapsedMilliseconds, tags?.Count ?? 0);
                return Ok();
            }
            catch (InvalidOperationException ex)
            {
                sw.Stop();
                _logger.LogDebug(ex, "AddUserdefinedTagsToResource failed. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return NotFound(ex.Message);
            }
        }

        /// <summary>
        /// Delete tag from resource
        /// </summary>
        /// <param name="resourceId"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        [HttpDelete("DeleteTagFromResource")]
        [SwaggerOperation(Summary = "Delete tag from resource", OperationId = "DeleteTagFromResource")]
        [SwaggerResponse(200, "Resource successfully updated.")]
        [SwaggerResponse(400, "Invalid request.")]
        [SwaggerResponse(404, "Tag or linking not found not found!")]
        public async Task<IActionResult> DeleteUserdefinedTagFromResource([FromQuery] Guid resourceId, [FromBody] string tag)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // The single tag is read from the request body and the resource id from the query
                // string.
                await _resourcesService.DeleteUserdefinedTagFromResourceAsync(resourceId, tag);
                sw.Stop();
                _logger.LogDebug("DeleteUserdefinedTagFromResource succeeded. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return Ok();
            }
            catch (InvalidOperationException ex)
            {
                sw.Stop();
                _logger.LogDebug(ex, "DeleteUserdefinedTagFromResource failed. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return NotFound(ex.Message);
            }
        }

        /// <summary>
        /// Update resource state of resource
        /// </summary>
        /// <param name="resourceId"></param>
        /// <param name="resourceState"></param>
        /// <returns></returns>
        [HttpPost("UpdateResourceState")]
        [SwaggerOperation(Summary = "Update resource state of resource", OperationId = "UpdateResourceState")]
        [SwaggerResponse(200, "Resource successfully updated.")]
        [SwaggerResponse(400, "Invalid request.")]
        [SwaggerResponse(404, "ResourceId not found!")]
        public async Task<IActionResult> UpdateResourceState([FromQuery] Guid resourceId, [FromBody] ResourceStateMessage resourceState)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // The state message from the body is passed to the service together with the
                // resource id from the query.
                await _resourcesService.UpdateResourceStateAsync(resourceId, resourceState);
                sw.Stop();
                _logger.LogDebug("UpdateResourceState succeeded. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return Ok();
            }
            catch (InvalidOperationException ex)
            {
                sw.Stop();
                _logger.LogDebug(ex, "UpdateResourceState failed. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return NotFound(ex.Message);
            }
        }

        /// <summary>
        /// Update name of registered service
        /// </summary>
        /// <param name="serviceId"></param>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        [HttpPut("UpdateServiceName")]
        [SwaggerOperation(Summary = "Update name of registered service", OperationId = "UpdateServiceName")]
        [SwaggerResponse(200, "Service successfully updated.")]
        [SwaggerResponse(400, "Invalid request.")]
        [SwaggerResponse(404, "Resource does not exists or is not a service")]
        [SwaggerResponse(409, "Service name is already taken")]
        public async Task<IActionResult> UpdateServiceName([FromQuery] Guid serviceId, [FromQuery] string serviceName)
        {
            var sw = Stopwatch.StartNew();
            // Three exception types map to three statuses: InvalidOperationException to 404,
            // ArgumentException (including derived types such as ArgumentNullException) to 409,
            // and InvalidDataException to 400. The three types are not related by inheritance, so
            // their order does not change which handler runs.
            try
            {
                // Both the service id and the new name come from the query string.
                await _resourcesService.UpdateServiceName(serviceId, serviceName);
                sw.Stop();
                _logger.LogDebug("UpdateServiceName succeeded. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return Ok();
            }
            catch (InvalidOperationException ex)
            {
                sw.Stop();
                _logger.LogDebug(ex, "UpdateServiceName failed. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return NotFound(ex.Message);
            }
            catch (ArgumentException ex)
            {
                sw.Stop();
                _logger.LogDebug(ex, "UpdateServiceName failed. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return Conflict(ex.Message);
            }
            catch (InvalidDataException ex)
            {
                sw.Stop();
                _logger.LogDebug(ex, "UpdateServiceName failed. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Update description of registered service
        /// </summary>
        /// <param name="serviceId"></param>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        [HttpPut("UpdateServiceDescription")]
        [SwaggerOperation(Summary = "Update description of registered service", OperationId = "UpdateServiceDescription")]
        [SwaggerResponse(200, "Service successfully updated.")]
        [SwaggerResponse(400, "Invalid request.")]
        [SwaggerResponse(404, "Resource does not exists or is not a service")]
        public async Task<IActionResult> UpdateServiceDescription([FromQuery] Guid serviceId, [FromQuery] string serviceName)
        {
            var sw = Stopwatch.StartNew();
            // Two statuses are mapped here: InvalidOperationException to 404 and
            // InvalidDataException to 400. ArgumentException gets no 409 mapping in this action.
            try
            {
                // The value bound to the query parameter serviceName is passed to the service as
                // the description.
                await _resourcesService.UpdateServiceDescription(serviceId, serviceName);
                sw.Stop();
                _logger.LogDebug("UpdateServiceDescription succeeded. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return Ok();
            }
            catch (InvalidOperationException ex)
            {
                sw.Stop();
                _logger.LogDebug(ex, "UpdateServiceDescription failed. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return NotFound(ex.Message);
            }
            catch (InvalidDataException ex)
            {
                sw.Stop();
                _logger.LogDebug(ex, "UpdateServiceDescription failed. Duration: {Duration}ms", sw.ElapsedMilliseconds);
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Get transaction id of root
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        [HttpGet("RegisterResources/{root}/TransactionId")]
        [SwaggerOperation(Summary = "Get transaction id of root", OperationId = "GetTransactionId")]
        [SwaggerResponse(200)]
        public async Task<IActionResult> GetTransactionId([FromRoute] string root)
        {
            var sw = Stopwatch.StartNew();
            // The root segment from the route is passed as a string, and whatever the service
            // returns is sent back as the body.
            var transactionId = await _resourcesService.GetLastTransactionIdAsync(root);
            sw.Stop();
            _logger.LogDebug("GetTransactionId succeeded. Duration: {Duration}ms", sw.ElapsedMilliseconds);
            return Ok(transactionId);
        }

        /// <summary>
        /// Send ping to Geutebrück Hub
        /// </summary>
        /// <param name="serviceId"></param>
        /// <returns></returns>
        [HttpPost("Ping")]
        [SwaggerOperation(Summary = "Send ping to Geutebrück Hub", OperationId = "Ping")]
        [SwaggerResponse(200, "Ping successfully.")]
        [SwaggerResponse(404, "ServiceId not found!")]
        [SwaggerResponse(409, "Service is disconnected!")]
        [SwaggerResponse(503, "Service is unavailable!")]
        [AuthorizePermission()]
        public async Task<IActionResult> Ping([FromBody] Guid serviceId)
        {
            // Logs the incoming id before the service call, unlike the other actions, which log
            // only after timing.
            _logger.LogDebug("Ping called with serviceId: {ServiceId}", serviceId);
            // A false result from the service becomes a 409 with a fixed message, and true becomes
            // an empty 200. No timing is recorded for this action.
            return !await _resourcesService.PingService(serviceId)
                ? StatusCode(409, "Service disconnected.")
                : Ok();
        }
    }
}
