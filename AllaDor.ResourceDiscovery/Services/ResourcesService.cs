/*
 * Stores resources with their tags, attributes, health rows and parent/child links through a
 * unit-of-work executor, and keeps reverse-proxy routes and a subscriber feed in step with every
 * change. Each public method opens its own unit of work and works on tracked entities through
 * private Internal helpers; write methods call CompleteAsync at the end, and the tag helpers also
 * save as they go. Parent ids gathered while connecting, disconnecting or deleting are
 * deduplicated and re-evaluated in separate units of work once the main one finishes, so a
 * parent's Warning or Connected state follows its children. Proxy routes are keyed by the resource
 * id text, and resource notifications are JSON messages sent to the "resources" channel plus one
 * channel per tag name.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.RegularExpressions;
using Alvezo.MibeNex.Sdk;
using Alvezo.MibeNex.Sdk.Models;
using Alvezo.MibeNex.Sdk.Utils;
using MibeNex.Identity.Models;
using MibeNex.ResourceDiscovery.Entities;
using MibeNex.ResourceDiscovery.Interfaces;
using MibeNex.ServiceDiscovery.Entities;
using MibeNex.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace MibeNex.ResourceDiscovery.Services
{

    /// <summary>
    /// Every database access goes through _dbExecutor; apart from the database, the only effects
    /// are reverse-proxy routes, subscriber messages and log entries.
    /// </summary>
    public class ResourcesService : IResourcesService
    {
        private readonly ILogger<ResourcesService> _logger;
        private readonly ResourceDiscovery.Mappings.ResourceDiscoveryMapper _mapper;
        private readonly IUnitOfWorkExecutor _dbExecutor;
        private readonly IResourceAuthorizationService _authService;
        private readonly ISubscriptionService _subscriptionService;
        /// <summary>
        /// Target for route adds and removals; every route this class adds or removes is keyed by
        /// the resource id as text.
        /// </summary>
        private readonly IReverseProxyService _reverseProxyService;

        /// <summary>
        /// Deepest level a delete may reach, counting a root as depth 0; a node at depth 51 aborts
        /// the whole delete before any row is removed.
        /// </summary>
        private const int MaxDeleteDepth = 50;
        /// <summary>
        /// Upper bound on the total number of resources one delete may collect, roots included;
        /// exactly 5000 is allowed and 5001 aborts.
        /// </summary>
        private const int MaxDeleteNodes = 5000;
        /// <summary>
        /// Largest number of ids placed in one Contains filter; longer id lists are split with
        /// Chunk, so 1200 ids become queries of 500, 500 and 200.
        /// </summary>
        private const int QueryBatchSize = 500;

        public IDictionary<Guid, IResourceBase> Resources { get; }

        private Dictionary<string, List<string>> _resourceProxies = new Dictionary<string, List<string>>();

        private Dictionary<Guid, string> _serviceType = new Dictionary<Guid, string>();
        public ResourcesService(
            ILogger<ResourcesService> logger,
            IUnitOfWorkExecutor dbExecutor,
            ResourceDiscovery.Mappings.ResourceDiscoveryMapper mapper,
            ISubscriptionService subscriptionService,
            IReverseProxyService reverseProxyService,
            IServiceScopeFactory scopeFactory,
            IResourceAuthorizationService authService)
        {
            _logger = logger;
            _dbExecutor = dbExecutor;
            _mapper = mapper;
            // Created as a ConcurrentDictionary keyed by resource id, so callers of this property
            // can read and write it from several threads without their own locking.
            Resources = new ConcurrentDictionary<Guid, IResourceBase>();
            _subscriptionService = subscriptionService;
            _reverseProxyService = reverseProxyService;
            _authService = authService;

            // Started without being awaited, so the constructor can return before the startup
            // routes exist; database errors are caught and logged inside the method instead of
            // failing construction.
            ConfigureProxyForConnectedServices();
        }

        /// <summary>
        /// Rebuilds reverse-proxy routes at startup for every stored resource that carries the
        /// service tag and is not Disconnected. The route key is ProxyPath without its leading
        /// slash, and the target is built from the stored scheme (https or http), host and port,
        /// and a trailing slash. A service with an empty host, a zero port or an empty path is
        /// logged and skipped, and the loop goes on with the rest.
        /// </summary>
        private async void ConfigureProxyForConnectedServices()
        {
            try
            {
                await _dbExecutor.ExecuteAsync(async work =>
                {
                    await Task.CompletedTask;
                    // Retrieve resources from the database
                    var services = work.Query<GenericResourceEntity>()
                        .Include(r => r.HealthState)
                        .Include(r => r.ResourceTags)
                        .AsSplitQuery()
                        .ToList();
                    foreach (var service in services)
                    {
                        var tagid = PredefinedTags.Service.Key;
                        // Check if the resource is a service
                        if (service.HealthState.State != ResourceHealthState.Disconnected && service.ResourceTags.Any(rt => rt.TagId == tagid))
                        {
                            // Add a proxy for the resource
                            var DNSName = service.DNSNameOrIP;
                            if (DNSName == string.Empty)
                            {
                                _logger.LogWarning($"{service.Name} has empty DNSNameOrIP, skipping reverse proxy configuration.");
                                continue;
                            }

                            var port = service.Port;
                            if (port == 0)
                            {
                                _logger.LogWarning($"{service.Name} has invalid port, skipping reverse proxy configuration.");
                                continue;
                            }

                            var proxypath = service.ProxyPath;
                            // Strips one leading slash so the key has the same id-text form that
                            // the connect and disconnect paths use: "/abc" becomes "abc", while
                            // "abc" is kept as it is.
                            proxypath = proxypath.StartsWith("/") ? proxypath.Substring(1) : proxypath;

                            if (proxypath == string.Empty)
                            {
                                _logger.LogWarning($"{service.Name} has empty ProxyPath, skipping reverse proxy configuration.");
                                continue;
                            }
                            _reverseProxyService.AddService(proxypath, $"{(service.UseHttps ? "https" : "http")}://{DNSName}:{port}/");
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ResourcesService: Error while reading database on startup to configure reverse proxy for connected services.");
            }
        }

        private void NotifySubscribers(string resourceTag, string message)
        {
            _subscriptionService.NotifySubscribers(resourceTag, message);
        }

        /// <summary>
        /// Wraps a JSON-serialized ServiceInfo in an operation envelope built by string
        /// interpolation. It uses the default property names rather than the camel case of
        /// NotifyResourceSubscribers, and publishes on the per-service channel
        /// "/service/{serviceId}".
        /// </summary>
        private void NotifyServiceSubscribers(Guid serviceId, string operation, ServiceInfo service)
        {
            var message = $"{{ \"operation\": \"{operation}\", \"service\": {JsonSerializer.Serialize(service)} }}";

            NotifySubscribers($"/service/{serviceId}", message);
        }

        /// <summary>
        /// Publishes one identical camel-cased message of the form operation plus resource, first
        /// to the "resources" channel and then to a channel named after each tag. For example, tags
        /// "sensor" and "service" produce three sends. A tag that appears twice in the list is sent
        /// twice, because the list is not deduplicated.
        /// </summary>
        private void NotifyResourceSubscribers(List<TagDto> tags, string operation, GenericResourceDto resource)
        {
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            var message = $"{{ \"operation\": \"{operation}\", \"resource\": {JsonSerializer.Serialize(resource, options)} }}";

            _logger.LogTrace("NotifyResourceSubscribers with message: " + message);

            // trigger all resource connections
            NotifySubscribers("resources", message);

            // trigger all connections for the subscribed resource tags
            foreach (var tag in tags)
            {
                NotifySubscribers(tag.Name, message);
            }
        }

        /// <summary>
        /// Copies the proxy parameters into a ResourceProxy and returns its Url, so ResourceProxy
        /// decides the URL format, not this method. It is used only when a registration carries a
        /// ProxyParameter.
        /// </summary>
        private string GetProxyUrl(ProxyParameter proxyParam)
        {
            var resourceProxy = new ResourceProxy()
            {
                UseHttps = proxyParam.UseHttps,
                IpAddressOrDnsName = proxyParam.DnsNameOrIp,
                Port = proxyParam.Port,
            };
            return resourceProxy.Url;
        }
        // Shared query shapes — define Include/ThenInclude chains in one place.
        // Every consumer gets the resource + its tags; the variants differ only in which relationships are loaded.
        // All queries use AsSplitQuery() to prevent cartesian explosion when loading multiple collection navigations.
        private static IQueryable<GenericResourceEntity> BaseResourceQuery(IUnitOfWork work)
            => work.Query<GenericResourceEntity>()
                .Include(r => r.ResourceTags).ThenInclude(rt => rt.Tag)
                .Include(r => r.ParentRelationships).ThenInclude(pr => pr.Parent).ThenInclude(p => p.ResourceTags).ThenInclude(rt => rt.Tag)
                .Include(r => r.HealthState)
                .Include(r => r.Attributes)
                .AsSplitQuery();

        /// <summary>
        /// Loads the child link rows only, not the child entities; disconnect and delete need
        /// nothing more than the child ids those links hold.
        /// </summary>
        private static IQueryable<GenericResourceEntity> ResourceQueryWithChildren(IUnitOfWork work)
            => BaseResourceQuery(work)
                .Include(r => r.ChildRelationships);


        /// <summary>
        /// Connects one registration in its own unit of work. Unlike ConnectResourcesAsync, it does
        /// not disconnect siblings that are missing from a batch, and it does not re-evaluate
        /// parent health afterwards.
        /// </summary>
        public async Task ConnectServiceAsync(ResourceRegistration resource)
        {
            _logger.LogInformation($"ResourcesService: Connect service with Id {resource.Id}");
            var parentlist = new List<Guid>();
            await _dbExecutor.ExecuteAsync(async work =>
            {
                await InternalConnectResourceAsync(work, resource, parentlist);
                await work.CompleteAsync();
            });

        }


        /// <summary>
        /// Disconnects the resource and, recursively, all of its descendants in one unit of work,
        /// then logs the elapsed time. An unknown id throws ArgumentException before CompleteAsync
        /// is reached. Parent health is not re-evaluated here, unlike in DisconnectResourcesAsync.
        /// </summary>
        public async Task ServiceDisconnectAsync(Guid serviceId)
        {
            var parentlist = new List<Guid>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await _dbExecutor.ExecuteAsync(async work =>
            {
                var query = ResourceQueryWithChildren(work);
                await InternalDisconnectResourceAsync(work, query, serviceId, parentlist);
                await work.CompleteAsync();
            }); sw.Stop();
            _logger.LogDebug("ServiceDisconnectAsync succeeded. Duration: {Duration}ms", sw.ElapsedMilliseconds);
            // Notifications are sent inside InternalDisconnectResourceAsync
        }

        /// <summary>
        /// Treats the batch as the full set of children for every parent it names. Before
        /// connecting, it records the currently Connected children of each such parent. After
        /// connecting, it disconnects, with their subtrees, any recorded child that did not connect
        /// successfully in this batch. Example: parent P has connected children A, B and C, and the
        /// batch holds A and B; if A succeeds and B fails, B and C are disconnected. Failed
        /// registrations are returned, and the collected parents are re-evaluated after the commit.
        /// </summary>
        public async Task<List<ResourceRegistration>> ConnectResourcesAsync(IEnumerable<ResourceRegistration> resources)
        {
            _logger.LogInformation("ResourcesService: Connect resources.");
            var parentList = new List<Guid>();
            var failedResources = new List<ResourceRegistration>();
            // Holds only the ids of registrations that connected successfully; failed ones are
            // never added here, so they are treated like children missing from the batch.
            var processedResourceIds = new HashSet<Guid>();
            // Collect the currently connected children of every referenced parent
            var resourceGroups = new Dictionary<Guid, List<Guid>>();

            await _dbExecutor.ExecuteAsync(async work =>
            {
                // Build dependency graph
                var parentChildRelations = from r in resources
                                           where r.ParentResourceId.HasValue
                                           select new { Parent = r.ParentResourceId!.Value, Child = r.Id };

                // Group by parent ID
                foreach (var parentId in parentChildRelations.Select(r => r.Parent).Distinct())
                {
                    // The snapshot is taken before any connect in this batch, so a child created
                    // by this batch is never in it. Registrations without a ParentResourceId add
                    // no parent, so a batch made only of roots disconnects nothing.
                    var children = await ResourceQueryWithChildren(work)
                        .Where(r => r.ParentRelationships.Any(rr => rr.ParentId == parentId) && r.HealthState.State == ResourceHealthState.Connected)
                        .Select(r => r.Id)
                        .ToListAsync();

                    resourceGroups[parentId] = children;
                }

                // Connect all resources
                foreach (var resource in resources)
                {
                    // One bad registration does not stop the batch: its exception is logged, the
                    // registration is returned as failed, and the loop continues in the same unit
                    // of work.
                    try
                    {
                        if (await InternalConnectResourceAsync(work, resource, parentList))
                        {
                            // InternalConnectResourceAsync fills in Id for registrations that
                            // arrived without one, so after a success the Id is always set.
                            if (resource.Id != null)
                                processedResourceIds.Add(resource.Id.Value);
                        }
                        else
                        {
                            failedResources.Add(resource);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to connect resource with Id {resource.Id}: {ex.Message}");
                        failedResources.Add(resource);
                    }
                }

                // Disconnect connected children that are no longer in the connect list
                foreach (var parentId in resourceGroups.Keys)
                {
                    if (!resourceGroups.TryGetValue(parentId, out var childIds)) continue;
                    var notProcessedChildIds = childIds.Where(id => !processedResourceIds.Contains(id)).ToList();
                    if (notProcessedChildIds.Any())
                    {
                        _logger.LogInformation($"Disconnecting {notProcessedChildIds.Count} resources that are no longer in the connect list");
                        // Every stale child is looked up through the same query shape, and each
                        // disconnect also walks that child's own descendants.
                        var queryWithChildren = ResourceQueryWithChildren(work);
                        foreach (var childId in notProcessedChildIds)
                        {
                            await InternalDisconnectResourceAsync(work, queryWithChildren, childId, parentList);
                        }
                    }

                }

                await work.CompleteAsync();
            });

            // Each parent of the stored batch is a root whose transaction counter moves on.
            foreach (var root in resourceGroups.Keys)
            {
                await IncLastTransactionId(root.ToString());
            }

            // A parent is added once for every child touched, so duplicates are removed before the
            // health pass. Each parent is then re-evaluated in its own unit of work, after the
            // batch has been committed.
            parentList = [.. parentList.Distinct()];
            if (parentList.Count > 0)
            {
                foreach (var parentId in parentList)
                {
                    await UpdateParentHealthStateAsync(parentId);
                }
            }

            return failedResources;
        }

        /// <summary>
        /// Escapes the LIKE wildcards and the escape character itself, so a value matches literally.
        /// </summary>
        private static string? EscapeLike(string? value)
            => value?.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

        /// <summary>
        /// Validates that a resource registration doesn't contain duplicate Global&lt;Tag&gt;Id values.
        /// </summary>
        private async Task<bool> ValidateGlobalResourceIdAsync(IUnitOfWork work, ResourceRegistration resource)
        {
            // Only keys that start with "Global" and end with "Id", ignoring case, are checked:
            // "GlobalDeviceId" and "globalid" qualify, but "DeviceId" does not. A registration
            // without such keys passes at once.
            var globalIdAttributes = resource.Attributes
                .Where(a => a.Key.StartsWith("Global", StringComparison.OrdinalIgnoreCase) && 
                            a.Key.EndsWith("Id", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (!globalIdAttributes.Any())
            {
                return true; // No global Id attributes, validation passes
            }

            var attributeQuery = work.Query<AttributeEntity>();

            // Check for duplicates in the database, excluding the current resource
            foreach (var globalIdAttr in globalIdAttributes)
            {
                // Matching uses SQL LIKE on both key and value, evaluated by the database under
                // its collation, with the wildcards % and _ escaped so they match only themselves.
                // The resource's own rows are excluded by id, so its stored values never count as
                // duplicates of themselves.
                if (await attributeQuery.AnyAsync(a => EF.Functions.Like(a.Key, EscapeLike(globalIdAttr.Key), "\\") && EF.Functions.Like(a.Value, EscapeLike(globalIdAttr.Value), "\\") && a.ResourceId != resource.Id))
                {
                    _logger.LogWarning($"Duplicate {globalIdAttr.Key} found (case-insensitive): {globalIdAttr.Value}");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Links each requested tag name to the resource and creates tags that do not exist yet.
        /// Names are lower-cased, trimmed and deduplicated first, so "Sensor " and "sensor" give
        /// one tag "sensor". A new tag and each new link are passed to CompleteAsync at once, so
        /// the database lookup in GetResourceTag can see them. A link that already exists with the
        /// same system flag is left alone. A resource may carry the same tag once as system-defined
        /// and once as user-defined.
        /// </summary>
        private async Task InternalAddTagsToResourceAsync(IUnitOfWork work, GenericResourceEntity resource, List<string> tagNames, bool isSystemDefined)
        {
            var tagQuery = work.Query<TagEntity>();
            var resourceTagRepo = work.GetRepository<ResourceTagEntity, int>();
            var tagRepo = work.GetRepository<TagEntity, Guid>();

            // All tags are read into memory once, and the list grows as tags are created, so later
            // names in the same call find them without another query.
            var allTags = tagQuery.ToList();

            foreach (var tagName in tagNames.Select(t => t.ToLower().Trim()).Distinct())
            {
                // For user-defined calls the service tag is taken out of the lookup list. A
                // user-supplied name therefore never resolves to the service tag entity, and this
                // path never links a resource to the service tag.
                if (!isSystemDefined)
                {
                   // Remove Service Tag, as this is not allowed for non-system defined tags
                    var serviceTag = allTags.Find(t => t.Id == PredefinedTags.Service.Key);
                    if (serviceTag != null) allTags.Remove(serviceTag);
                }
                // Find or create TagEntity
                var tag = allTags.FirstOrDefault(t => t.Name == tagName);
                if (tag == null)
                {
                    tag = new TagEntity { Name = tagName };
                    tagRepo.Add(tag);
                    allTags.Add(tag);
                    await work.CompleteAsync();
                }

                if (GetResourceTag(work, resource.Id, tag.Id, isSystemDefined) == null)
                {
                    var resourceTag = new ResourceTagEntity
                    {
                        ResourceId = resource.Id,
                        TagId = tag.Id,
                        Tag = tag,
                        Resource = resource,
                        IsSystemDefined = isSystemDefined,
                    };
                    resourceTagRepo.Add(resourceTag);
                    await work.CompleteAsync();
                }
            }
        }

        /// <summary>
        /// Removes one link between the resource and a tag with the given name that has the
        /// requested system flag. The name is lower-cased but not trimmed before the lookup. If
        /// several tags share the name, the first one with a matching link is used. The deletion is
        /// only registered with the repository; the caller's CompleteAsync persists it. Throws
        /// InvalidOperationException when no tag has that name or none of them is linked with that
        /// flag.
        /// </summary>
        private void InternalDeleteTagFromResource(IUnitOfWork work, GenericResourceEntity resource, string tagName, bool isSystemDefined)
            {

                _logger.LogDebug("ResourcesService: Delete tag from resource with Id {0}", resource.Id);

                var tagQuery = work.Query<TagEntity>();
                var resourceTagRepo = work.GetRepository<ResourceTagEntity, int>();

                // Find TagEntity
                var tag = tagQuery.Where(t => t.Name == tagName.ToLower()).ToList();
                if (tag == null || tag.Count == 0)
                {
                    _logger.LogWarning("Tag <" + tagName + "> not found.");
                    throw new InvalidOperationException("Tag <" + tagName + "> not found.");
                }

                // Find a suitable ResourceTagEntity
                ResourceTagEntity? resourceTag = null;
                foreach (var t in tag)
                {
                    resourceTag = GetResourceTag(work, resource.Id, t.Id, isSystemDefined);
                    if (resourceTag != null)
                    {
                        resourceTagRepo.Delete(resourceTag.Id);
                        _logger.LogInformation("Removed link between resource with Id {0} and tag '{1}'", resource.Id, tagName);
                        break;
                    }
                }

                if (resourceTag == null)
                {
                    _logger.LogWarning($"No link found between resource with Id {resource.Id} and tag '{tagName}' with SystemDefined = {isSystemDefined}");
                    throw new InvalidOperationException($"Tag <{tagName}> not linked to resource {resource.Id}.");
                }


            }

        /// <summary>
        /// Creates a new resource and returns its DTO. It adds, in order, the parent link, the
        /// tags, the attributes and a Connected health row. ProxyPath is always "/" plus the id.
        /// Port comes from ProxyParameter and falls back to 0, which makes the startup proxy
        /// rebuild skip the resource.
        /// </summary>
        private async Task<GenericResourceDto> InternalAddResourceAsync(IUnitOfWork work, ResourceRegistration resourceReg)
        {
            if (!resourceReg.Id.HasValue)
            {
                // When the caller gave no Id, one is derived from the tag names joined without a
                // separator; for example, tags "a" and "b" pass "ab".
                resourceReg.Id = Guids.CreateResourceId(string.Join("", resourceReg.Tags));
            }
            // A registration that names the service tag must use a name no other service has; the
            // ArgumentException is thrown before anything is added.
            if (resourceReg.Tags.Contains(PredefinedTags.Service.Value))
            {
                var resourceQuery = work.Query<GenericResourceEntity>();
                if (!IsServiceNameUnique(resourceReg.Name, resourceQuery))
                {
                    throw new ArgumentException($"Service with name {resourceReg.Name} already exists");
                }
            }

            var resourceRepo = work.GetRepository<GenericResourceEntity, Guid>();

            // Create ResourceEntity
            var resource = new GenericResourceEntity
            {
                Id = resourceReg.Id.Value,
                Name = resourceReg.Name,
                Description = resourceReg.Description,
                LocalId = resourceReg.LocalId,
                DNSNameOrIP = resourceReg.DNSNameOrIP,
                ProxyPath = $"/{resourceReg.Id}",
                Port = resourceReg.ProxyParameter?.Port ?? 0,
                UseHttps = resourceReg.ProxyParameter?.UseHttps ?? false,
                Version = resourceReg.Version
            };

            if (resourceReg.ParentResourceId != null)
            {
                // Throws ArgumentException when the parent does not exist, before the resource is
                // added, so through this path a child can only be created under a stored parent.
                await InternalLinkResourcesAsync(
                    work,
                    resourceReg.ParentResourceId.Value,
                    resource, isSystemDefined: true);
            }

            await resourceRepo.AddAsync(resource);

            await InternalAddTagsToResourceAsync(work, resource, resourceReg.Tags, isSystemDefined: true);

            await InternalUpdateResourceAttributesAsync(work, resource, resourceReg, isSystemDefined: true);

            await InternalAddHealthStateAsync(work, resource);

            return _mapper.ToGenericResourceDto(resource);
        }

        /// <summary>
        /// Creates the first health row as Connected, with ConnectTime and LastPing set to the
        /// current time. Id 0 leaves key generation to the database. The row is also attached to
        /// the entity, so mapping it right afterwards shows the state without a reload.
        /// </summary>
        private async Task InternalAddHealthStateAsync(IUnitOfWork work, GenericResourceEntity resource)
        {
            var resourceStateQuery = work.Query<ResourceStateEntity>();
            var resourceStateRepo = work.GetRepository<ResourceStateEntity, int>();
            var resourceStateEntity = new ResourceStateEntity
            {
                Id = 0,
                ConnectTime = DateTimeOffset.Now,
                LastPing = DateTimeOffset.Now,
                State = ResourceHealthState.Connected,
                ResourceId = resource.Id
            };
            await resourceStateRepo.AddAsync(resourceStateEntity);
            resource.HealthState = resourceStateEntity;
        }

        /// <summary>
        /// Applies a state change to the resource's health row, or creates the row if none exists.
        /// Connected restamps ConnectTime and LastPing and clears DisconnectTime. Disconnected
        /// stamps DisconnectTime. Any other state, such as Warning, changes only State and the
        /// message. Example: going from Disconnected to Connected leaves DisconnectTime null and
        /// ConnectTime at the moment of reconnection.
        /// </summary>
        private async Task InternalUpdateHealthStateAsync(IUnitOfWork work, GenericResourceEntity resource, ResourceStateMessage resourceState)
        {
            var resourceStateRepo = work.GetRepository<ResourceStateEntity, int>();

            if (resource.HealthState != null)
            {
                var rsEntity = resource.HealthState;
                rsEntity.State = resourceState.State;
                if (resourceState.State == ResourceHealthState.Connected)
                {
                    rsEntity.ConnectTime = DateTimeOffset.Now;
                    rsEntity.LastPing = DateTimeOffset.Now;
                    rsEntity.DisconnectTime = null;
                }
                else if (resourceState.State == ResourceHealthState.Disconnected)
                {
                    rsEntity.DisconnectTime = DateTimeOffset.Now;
                }

                // The message is always overwritten, so a state change that carries no message
                // clears any earlier one.
                resource.HealthState.StateMessage = resourceState.Message;

                resourceStateRepo.Update(rsEntity);
            }
            else
            {
                // Create new ResourceStateEntity
                var resourceStateEntity = new ResourceStateEntity
                {
                    Id = 0,
                    ConnectTime = DateTimeOffset.Now,
                    LastPing = DateTimeOffset.Now,
                    DisconnectTime = resourceState.State == ResourceHealthState.Disconnected ? DateTimeOffset.Now : null,
                    State = resourceState.State,
                    ResourceId = resource.Id
                };

                // A row created here gets ConnectTime and LastPing set to now even for a state
                // other than Connected, and gets DisconnectTime only for Disconnected.
                await resourceStateRepo.AddAsync(resourceStateEntity);
                resource.HealthState = resourceStateEntity;
            }
        }

        /// <summary>
        /// Refreshes an existing resource from a new registration. Tags are only added, never
        /// removed, so a tag dropped from the registration stays linked; attributes, by contrast,
        /// are fully synchronised. The host prefers ProxyParameter and falls back to the
        /// registration's own field. Port keeps its stored value when ProxyParameter is missing.
        /// </summary>
        private async Task InternalUpdateResourceAsync(IUnitOfWork work, GenericResourceEntity resource, ResourceRegistration resourceReg)
        {
            await InternalAddTagsToResourceAsync(work, resource, resourceReg.Tags, isSystemDefined: true);

            // Update attributes
            await InternalUpdateResourceAttributesAsync(work, resource, resourceReg, isSystemDefined: true);

            // For a resource already tagged as a service, the stored name and description override
            // the registration, so reconnecting never renames a service; UpdateServiceName and
            // UpdateServiceDescription change them. The tag check ignores the system flag.
            if (CheckResourceTag(work, resource.Id, PredefinedTags.Service.Key))
            {
                resourceReg.Name = resource.Name;
                resourceReg.Description = resource.Description;
            }

            resource.Name = resourceReg.Name;
            resource.Description = resourceReg.Description;

            resource.DNSNameOrIP = resourceReg.ProxyParameter?.DnsNameOrIp ?? resourceReg.DNSNameOrIP;
            // Rebuilt from the registration id on every update, which on this path always equals
            // the stored id, so the startup proxy key stays the id text.
            resource.ProxyPath = $"/{resourceReg.Id}";
            resource.Port = resourceReg.ProxyParameter?.Port ?? resource.Port;
            resource.UseHttps = resourceReg.ProxyParameter?.UseHttps ?? resource.UseHttps;



            var resourceRepo = work.GetRepository<GenericResourceEntity, Guid>();
            resourceRepo.Update(resource);
        }

        // --- Service Discovery Logic ---

        private async Task UpdateParentHealthStateAsync(Guid parentId)
        {
            // Re-evaluates one parent in its own unit of work. A Connected parent with any child
            // that is not Connected becomes Warning. A Warning parent whose children are all
            // Connected, or which has no children, goes back to Connected. Parents in any other
            // state, such as Disconnected, are left unchanged, and an id that no longer exists is
            // ignored. Example: children in Connected and Disconnected turn a Connected parent
            // into Warning. Subscribers are notified before CompleteAsync runs.
            await _dbExecutor.ExecuteAsync(async work =>
            {
                // Children are required to compute the parent's health — eager-load them inline.
                var parent = await BaseResourceQuery(work)
                    .Include(r => r.ChildRelationships).ThenInclude(cr => cr.Child).ThenInclude(c => c.HealthState)
                    .FirstOrDefaultAsync(r => r.Id == parentId);

                if (parent != null)
                {
                    if (parent.ChildRelationships.Any(cr => cr.Child.HealthState.State != ResourceHealthState.Connected))
                    {
                        if (parent.HealthState.State == ResourceHealthState.Connected)
                        {
                            await InternalUpdateHealthStateAsync(work, parent, new ResourceStateMessage(ResourceHealthState.Warning));
                            var resourceDto = _mapper.ToGenericResourceDto(parent);
                            NotifyResourceSubscribers(resourceDto.Tags.ToList(), "warning", resourceDto);
                        }
                    }
                    else if (parent.HealthState.State == ResourceHealthState.Warning)
                    {
                        await InternalUpdateHealthStateAsync(work, parent, new ResourceStateMessage(ResourceHealthState.Connected));
                        var resourceDto = _mapper.ToGenericResourceDto(parent);
                        NotifyResourceSubscribers(resourceDto.Tags.ToList(), "connected", resourceDto);
                    }

                }

                await work.CompleteAsync();
            });
        }

        // --- CRUD Methods ---

        private async Task<bool> InternalConnectResourceAsync(IUnitOfWork work, ResourceRegistration resourceReg, List<Guid> parentList)
        {
            // Finds an existing resource by Id or, when Id is absent, by LocalId under
            // ParentResourceId, and then either updates it or creates it. Returns false only when
            // a new resource fails the Global…Id duplicate check; other failures throw. Parents of
            // an updated resource are added to parentList for a later health pass, while a new
            // resource adds nothing there. On success it registers a proxy route when
            // ProxyParameter is present and sends a "connected" notification.
            GenericResourceDto? resourceDto = null;
            var baseQuery = BaseResourceQuery(work);
            GenericResourceEntity? resource;
            if (resourceReg.Id != null)
            {
                resource = await baseQuery.FirstOrDefaultAsync(r => r.Id == resourceReg.Id);
                if (resource == null)
                {
                    // Validate for duplicate Global<Tag>Id before creating new resource
                    if (!await ValidateGlobalResourceIdAsync(work, resourceReg))
                    {
                        _logger.LogWarning($"Resource validation failed for {resourceReg.Name} (Id: {resourceReg.Id}): Duplicate Global<Tag>Id found");
                        return false;
                    }

                    // Create new ResourceEntity
                    resourceDto = await InternalAddResourceAsync(work, resourceReg);
                }
                else
                {
                    // Parents are recorded because a reconnect can turn a Warning parent back to
                    // Connected once UpdateParentHealthStateAsync runs.
                    parentList.AddRange(resource.ParentRelationships.Select(pr => pr.ParentId).ToList());
                    await InternalUpdateResourceAsync(work, resource, resourceReg);
                    await InternalUpdateHealthStateAsync(work, resource, new ResourceStateMessage(ResourceHealthState.Connected));
                    resourceDto = _mapper.ToGenericResourceDto(resource!);
                }

            }
            else
            {
                // try to find existing resource by local id and parent id
                resource = await baseQuery.FirstOrDefaultAsync(r => r.ParentRelationships.Any(pr => pr.ParentId == resourceReg.ParentResourceId) && r.LocalId == resourceReg.LocalId);

                // Matching by LocalId is limited to the given parent, so the same LocalId under
                // two different parents gives two separate resources.
                if (resource == null)
                {
                    // Try create id
                    resourceReg.Id = Guids.CreateResourceId(string.Join("", resourceReg.Tags));

                    // Validate for duplicate Global<Tag>Id before creating new resource
                    if (!await ValidateGlobalResourceIdAsync(work, resourceReg))
                    {
                        _logger.LogWarning($"Resource validation failed for {resourceReg.Name} (Id: {resourceReg.Id}): Duplicate Global<Tag>Id found");
                        return false;
                    }

                    // Create new ResourceEntity
                    resourceDto = await InternalAddResourceAsync(work, resourceReg);
                }
                else
                {
                    // resource found, update ResourceEntity
                    resourceReg.Id = resource.Id;
                    parentList.AddRange(resource!.ParentRelationships.Select(pr => pr.ParentId).ToList());
                    await InternalUpdateResourceAsync(work, resource, resourceReg);
                    await InternalUpdateHealthStateAsync(work, resource, new ResourceStateMessage(ResourceHealthState.Connected));
                    resourceDto = _mapper.ToGenericResourceDto(resource!);
                }
            }

            if (resourceDto != null)
            {
                if (resourceReg.ProxyParameter != null)
                {
                    // Added for any resource that has proxy parameters, not only for
                    // service-tagged ones, and keyed by the id text of the DTO.
                    _reverseProxyService.AddService(resourceDto.Id.ToString(), GetProxyUrl(resourceReg.ProxyParameter));
                }
                NotifyResourceSubscribers(resourceDto.Tags.ToList(), "connected", resourceDto);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Marks the resource Disconnected, notifies subscribers, and then recurses depth-first
        /// into each child found in its link rows, so a whole subtree is disconnected in one unit
        /// of work. A missing id at any depth throws ArgumentException and stops the walk. A
        /// service-tagged resource also loses its proxy route.
        /// </summary>
        private async Task InternalDisconnectResourceAsync(IUnitOfWork work, IQueryable<GenericResourceEntity> query, Guid resourceId, List<Guid> parentList)
        {
            var childIds = new List<Guid>();
            var resource = await query.FirstOrDefaultAsync(r => r.Id == resourceId);
            if (resource == null)
            {
                // Resource with the specified ID was not found
                throw new ArgumentException($"Resource with ID {resourceId} not found");
            }

            // Parents inside the disconnected subtree also end up in parentList, but the later
            // health pass leaves them alone because by then they are Disconnected.
            await InternalUpdateHealthStateAsync(work, resource, new ResourceStateMessage(ResourceHealthState.Disconnected));

            childIds = resource.ChildRelationships.Select(pr => pr.ChildId).ToList();

            var resourceDto = _mapper.ToGenericResourceDto(resource);
            if (resourceDto != null)
            {
                NotifyResourceSubscribers(resourceDto.Tags.ToList(), "disconnected", resourceDto);
            }

            foreach (var childId in childIds)
            {
                await InternalDisconnectResourceAsync(work, query, childId, parentList);
            }

            parentList.AddRange(resource.ParentRelationships.Select(pr => pr.ParentId).ToList());

            var serviceTagId = PredefinedTags.Service.Key;
            if (resource.ResourceTags.Any(rt => rt.TagId == serviceTagId))
            { //it's a service, remove proxy
                _reverseProxyService.RemoveService(resource.Id.ToString());
            }


        }

        /// <summary>
        /// Finds the link between one resource and one tag with the given system flag. It queries
        /// the database rather than the tracked entity, so a link must be saved before it is found
        /// here.
        /// </summary>
        private ResourceTagEntity? GetResourceTag(IUnitOfWork work, Guid resourceId, Guid tagId, bool isSystemDefined)
        {
            var resourceTagQuery = work.Query<ResourceTagEntity>();
            return resourceTagQuery
                .Where(rt => rt.ResourceId == resourceId && rt.TagId == tagId && rt.IsSystemDefined == isSystemDefined)
                .FirstOrDefault();
        }
        /// <summary>
        /// Unlike GetResourceTag, ignores IsSystemDefined and only reports whether any link exists.
        /// </summary>
        private bool CheckResourceTag(IUnitOfWork work, Guid resourceId, Guid tagId)
        {
            var resourceTagQuery = work.Query<ResourceTagEntity>();
            var resourceTag = resourceTagQuery.Where(rt => rt.ResourceId == resourceId && rt.TagId == tagId).FirstOrDefault();
            if (resourceTag == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Synchronises the stored attributes with the registration by key. Keys with a value are
        /// updated or added, keys missing from the registration are deleted, and a key present with
        /// a null value keeps its stored value. Example: registration A = "1", B = null against
        /// stored B = "x", C = "y" adds A, keeps B as "x" and deletes C. Keys are compared
        /// case-sensitively, and two stored attributes with the same key make ToDictionary throw.
        /// </summary>
        private async Task InternalUpdateResourceAttributesAsync(IUnitOfWork work, GenericResourceEntity resource, ResourceRegistration resourceReg, bool isSystemDefined)
        {

            var attributeRepo = work.GetRepository<AttributeEntity, long>();
            var existingAttributes = resource.Attributes.ToDictionary(a => a.Key, a => a);


            foreach (var attribute in resourceReg.Attributes)
            {
                if (attribute.Value != null)
                {
                    if (existingAttributes.TryGetValue(attribute.Key, out var existingAttribute))
                    {
                        existingAttribute.Value = attribute.Value;
                        attributeRepo.Update(existingAttribute);
                    }
                    else
                    {
                        var newAttribute = new AttributeEntity
                        {
                            ResourceId = resource.Id,
                            Key = attribute.Key,
                            Value = attribute.Value,
                            IsSystemDefined = isSystemDefined
                        };
                        await attributeRepo.AddAsync(newAttribute);
                        resource.Attributes.Add(newAttribute);
                        // Also added to the lookup, so the delete pass below sees it as existing
                        // and keeps it, because its key is in the registration.
                        existingAttributes.Add(newAttribute.Key, newAttribute);
                    }
                }
            }
            var newKeys = resourceReg.Attributes.Select(kvp => kvp.Key).ToList();
            foreach (var existingAttribute in existingAttributes)
            {
                if (!newKeys.Contains(existingAttribute.Key))
                {
                    await attributeRepo.DeleteAsync(existingAttribute.Value.Id);
                }
            }

        }

        /// <summary>
        /// Links the child under parentId and throws ArgumentException when the parent does not
        /// exist. If the child's loaded ParentRelationships already contain that parent, the
        /// existing link is returned unchanged. Otherwise a new link is registered but not saved,
        /// which leaves persistence to a later CompleteAsync.
        /// </summary>
        private async Task<ResourceRelationshipEntity> InternalLinkResourcesAsync(IUnitOfWork work, Guid parentId, GenericResourceEntity child, bool isSystemDefined)
        {


            var resourceQuery = work.Query<GenericResourceEntity>().Include(r => r.ParentRelationships);

            // Check if parent resource exists
            var parentResource = await resourceQuery.FirstOrDefaultAsync(r => r.Id == parentId);
            if (parentResource == null)
            {
                throw new ArgumentException($"Parent resource with ID {parentId} not found");
            }

            var relationshipRepo = work.GetRepository<ResourceRelationshipEntity, int>();

            // Check if relationship already exists
            var existingRelationship = child.ParentRelationships.Where(p => p.ParentId == parentId).FirstOrDefault();

            if (existingRelationship != null)
            {
                return existingRelationship;
            }

            // Create a direct reference to both entities
            var relationship = new ResourceRelationshipEntity
            {
                ParentId = parentId,
                ChildId = child.Id,
                RelationshipType = "",
                IsSystemDefined = isSystemDefined
            };
            relationshipRepo.Add(relationship);
            return relationship;
        }

        /// <summary>
        /// Reloads the resource in a fresh unit of work and sends a notification with the given
        /// operation to "resources" and to each of its tag channels. A null id or a missing
        /// resource sends nothing. Every exception is logged and swallowed, so callers never see a
        /// failure from this method.
        /// </summary>
        public async Task TriggerResourceNotificationsAsync(Guid? resourceId, string operationType)
        {
            try
            {
                _logger.LogDebug("ResourcesService: Trigger resource notifications for resource with Id {0} and operation {1}", resourceId, operationType);
                if (resourceId == null)
                {
                    _logger.LogWarning("ResourcesService: ResourceId is null, skipping notification trigger.");
                    return;
                }

                // Reload the resource as GenericResourceDto
                GenericResourceDto? resourceDto = null;
                await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
                {
                    var baseQuery = BaseResourceQuery(work);
                    var reloadedEntity = await baseQuery.FirstOrDefaultAsync(r => r.Id == resourceId);
                    if (reloadedEntity != null)
                    {
                        resourceDto = _mapper.ToGenericResourceDto(reloadedEntity);
                    }

                    // Trigger notifications
                    if (resourceDto != null)
                    {
                        NotifyResourceSubscribers(resourceDto.Tags.ToList(), operationType, resourceDto);
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ResourcesService: Error while triggering resource notifications");
            }
        }

        /// <summary>
        /// Returns the resources the caller may see, optionally filtered by tag; the filter from
        /// _authService is applied first. Tag names are lower-cased, trimmed and deduplicated. With
        /// UseANDComparing a resource needs a link to every tag, otherwise to at least one, and
        /// OnlySystemTags counts only system-defined links. Example: tags "A" and "b" with AND need
        /// links to both "a" and "b". Null or empty tags return everything the caller may see.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<Guid, GenericResourceDto>>> GetResourcesAsync(
            List<string> tags,
            bool OnlySystemTags,
            bool UseANDComparing,
            PermissionProfile callerProfile)
        {
           List<GenericResourceEntity> resources = [];

            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {
                var query = _authService.ApplyFilter(BaseResourceQuery(work), callerProfile);
                if (tags == null || tags.Count == 0)
                {
                    resources = await query.ToListAsync();
                }
                else
                {
                    var tagList = tags.Select(t => t.ToLower().Trim()).Distinct().ToList();

                    resources = await query.Where(r =>
                            UseANDComparing
                                ? tagList.All(tagName =>
                                    r.ResourceTags.Any(rt =>
                                        rt.Tag.Name == tagName &&
                                        (!OnlySystemTags || rt.IsSystemDefined)))
                                : r.ResourceTags.Any(rt =>
                                    tagList.Contains(rt.Tag.Name) &&
                                    (!OnlySystemTags || rt.IsSystemDefined)))
                        .ToListAsync();
                }
            });
            
            return resources.Select(resource => new KeyValuePair<Guid, GenericResourceDto>(resource.Id, _mapper.ToGenericResourceDto(resource)));
        }

        /// <summary>
        /// Filters by two independent tag lists, one system-defined and one user-defined, and both
        /// conditions must hold. An empty list passes every resource when its AND flag is set,
        /// because All over no tags is true, and passes none when the flag is off, because Any over
        /// no tags is false. Example: empty system tags with SystemTagsUseAND off and user tags "x"
        /// return nothing. The tag filter is skipped only when both lists are empty.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<Guid, GenericResourceDto>>> GetResourcesExtendedAsync(
            List<string> systemTags,
            List<string> userTags,
            bool SystemTagsUseAND,
            bool UserTagsUseAND,
            PermissionProfile callerProfile)
        {
            List<GenericResourceEntity> resources = new List<GenericResourceEntity>();

            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {var query = _authService.ApplyFilter(BaseResourceQuery(work), callerProfile);
                if ((systemTags == null || systemTags.Count == 0) && (userTags == null || userTags.Count == 0))
                {
                    resources = await query.ToListAsync();
                }
                else
                {
                    var systemTagList = (systemTags ?? new List<string>()).Select(t => t.ToLower().Trim()).Distinct().ToList();
                    var userTagList = (userTags ?? new List<string>()).Select(t => t.ToLower().Trim()).Distinct().ToList();

                    resources = await query.Where(r =>
                            (SystemTagsUseAND
                                ? systemTagList.All(tagName =>
                                    r.ResourceTags.Any(rt =>
                                        rt.Tag.Name == tagName &&
                                        rt.IsSystemDefined))
                                : r.ResourceTags.Any(rt =>
                                    systemTagList.Contains(rt.Tag.Name) &&
                                    rt.IsSystemDefined))
                            &&
                            (UserTagsUseAND
                                ? userTagList.All(tagName =>
                                    r.ResourceTags.Any(rt =>
                                        rt.Tag.Name == tagName &&
                                        !rt.IsSystemDefined))
                                : r.ResourceTags.Any(rt =>
                                    userTagList.Contains(rt.Tag.Name) &&
                                    !rt.IsSystemDefined))
                        ).ToListAsync();
                }
            });
            
            return resources.Select(resource => new KeyValuePair<Guid, GenericResourceDto>(resource.Id, _mapper.ToGenericResourceDto(resource)));
        }

        /// <summary>
        /// Returns the resources the caller may see that have an attribute with the exact key
        /// "UIParams", whatever its value.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<Guid, GenericResourceDto>>> GetResourcesWithUIAsync(PermissionProfile callerProfile)
        {
           List<GenericResourceEntity> resources = [];

            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {
                resources = await _authService.ApplyFilter(BaseResourceQuery(work), callerProfile)
                    .Where(r => r.Attributes.Any(a => a.Key == "UIParams"))
                    .ToListAsync();
            });
            
            return resources.Select(resource => new KeyValuePair<Guid, GenericResourceDto>(resource.Id, _mapper.ToGenericResourceDto(resource)));
        }

        /// <summary>
        /// Keeps the permitted resources that have an attribute whose key and value both match
        /// exactly, then applies the same tag rules as GetResourcesAsync.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<Guid, GenericResourceDto>>> GetResourcesByAttributeAsync(
            string attributeKey,
            string attributeValue,
            List<string> tags,
            bool OnlySystemTags,
            bool UseANDComparing,
            PermissionProfile callerProfile)
        {
            List<GenericResourceEntity> resources = new List<GenericResourceEntity>();

            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {var query = _authService.ApplyFilter(BaseResourceQuery(work), callerProfile)
                    .Where(r => r.Attributes.Any(a => a.Key == attributeKey && a.Value == attributeValue));
                if (tags == null || tags.Count == 0)
                {
                    resources = await query.ToListAsync();
                }
                else
                {
                    var tagList = tags.Select(t => t.ToLower().Trim()).Distinct().ToList();

                    resources = await query.Where(r =>
                            UseANDComparing
                                ? tagList.All(tagName =>
                                    r.ResourceTags.Any(rt =>
                                        rt.Tag.Name == tagName &&
                                        (!OnlySystemTags || rt.IsSystemDefined)))
                                : r.ResourceTags.Any(rt =>
                                    tagList.Contains(rt.Tag.Name) &&
                                    (!OnlySystemTags || rt.IsSystemDefined)))
                        .ToListAsync();
                }
            });
            
            return resources.Select(resource => new KeyValuePair<Guid, GenericResourceDto>(resource.Id, _mapper.ToGenericResourceDto(resource)));
        }

        /// <summary>
        /// Returns only the direct children of parentId, not deeper descendants, after the
        /// permission filter. With tags, every normalised tag must be linked, always combined with
        /// AND. Stored names are lower-cased again before comparison, and OnlySystemTags limits
        /// matches to system-defined links.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<Guid, GenericResourceDto>>> GetChildResourcesAsync(
            Guid parentId,
            List<string> tags,
            bool OnlySystemTags,
            PermissionProfile callerProfile)
        {
            List<GenericResourceEntity> resources = new List<GenericResourceEntity>();

            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {
                var query = _authService.ApplyFilter(BaseResourceQuery(work)
                                .Where(r => r.ParentRelationships.Any(pr => pr.ParentId == parentId)), callerProfile);
                if (tags == null || tags.Count == 0)
                {
                    resources = await query.ToListAsync();
                }
                else
                {
                    var tagList = tags.Select(t => t.ToLower().Trim()).Distinct().ToList();

                    resources = await query.Where(r =>
                        tagList.All(tagName =>
                            r.ResourceTags.Any(rt =>
                                rt.Tag.Name.ToLower() == tagName &&
                                (OnlySystemTags == false || rt.IsSystemDefined))))
                        .ToListAsync();
                }
            });
            
            return resources.Select(resource => new KeyValuePair<Guid, GenericResourceDto>(resource.Id, _mapper.ToGenericResourceDto(resource)));
        }

        /// <summary>
        /// Returns the permitted resources among the given ids. Ids that do not exist or that the
        /// caller may not see are left out without an error. A null or empty list throws
        /// ArgumentNullException from inside the executor.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<Guid, GenericResourceDto>>> GetResourcesByIdsAsync(
            List<Guid> resourceIds, PermissionProfile callerProfile)
        {
            List<GenericResourceEntity> resources = new List<GenericResourceEntity>();

            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {
                if (resourceIds == null || !resourceIds.Any())
                {
                    throw new ArgumentNullException(nameof(resourceIds));
                }

                resources = await _authService.ApplyFilter(BaseResourceQuery(work), callerProfile)
                        .Where(r => resourceIds.Contains(r.Id))
                        .ToListAsync();
            });
            
            return resources.Select(resource => new KeyValuePair<Guid, GenericResourceDto>(resource.Id, _mapper.ToGenericResourceDto(resource)));
        }

        /// <summary>
        /// Checks access on the profile itself rather than through _authService: HasAll,
        /// HasAllResources or the id in Resources grants access. The check runs before the lookup,
        /// so a caller without access always gets UnauthorizedAccessException, and an allowed
        /// caller gets null for an unknown id.
        /// </summary>
        public async Task<GenericResourceDto?> GetResourceByIdAsync(Guid resourceId, PermissionProfile callerProfile)
        {
            // Check resource access
            if (!callerProfile.HasAll && !callerProfile.HasAllResources && !callerProfile.Resources.Contains(resourceId))
            {
                _logger.LogWarning("ResourcesService: Access denied to resource with Id {0}", resourceId);
                throw new UnauthorizedAccessException($"Access denied to resource with Id {resourceId}");
            }

            GenericResourceEntity? resource = null;
            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {
                resource = await BaseResourceQuery(work).Where(r => r.Id == resourceId).FirstOrDefaultAsync();
            });

            if (resource != null)
            {
                return _mapper.ToGenericResourceDto(resource);
            }

            _logger.LogWarning("ResourcesService: Resource with Id {0} not found", resourceId);
            return null;
        }

        /// <summary>
        /// Unlike GetResourceByIdAsync, uses the permission filter. An id the caller may not see,
        /// an id that does not exist and a resource without a health row all return null.
        /// </summary>
        public async Task<ResourceStateDto?> GetResourceStateAsync(Guid resourceId, PermissionProfile callerProfile)
        {
            GenericResourceEntity? resource = null;
            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {
                resource = await _authService.ApplyFilter(BaseResourceQuery(work), callerProfile).Where(r => r.Id == resourceId).FirstOrDefaultAsync();
            });

            if (resource != null && resource.HealthState != null)
            {
                return _mapper.ToResourceStateDto(resource.HealthState);
            }

            _logger.LogWarning("ResourcesService: Resource with Id {0} not found", resourceId);
            return null;
        }

        /// <summary>
        /// Lists every stored tag with no permission filter.
        /// </summary>
        public async Task<IEnumerable<TagDto>> GetTagsAsync()
        {
            List<TagEntity> tags = [];

            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {
                var tagQuery = work.Query<TagEntity>();
                tags = await tagQuery.ToListAsync();
            });

            return tags.Select(t => _mapper.ToTagDto(t)).ToList();
        }

        /// <summary>
        /// Disconnects each id and its subtree in one unit of work; an unknown id throws before
        /// CompleteAsync is reached. Parents collected from all the subtrees are deduplicated and
        /// re-evaluated afterwards, each in its own unit of work.
        /// </summary>
        public async Task DisconnectResourcesAsync(List<Guid> resourceIds)
        {
            var parentList = new List<Guid>();
            await _dbExecutor.ExecuteAsync(async work =>
            {
                var query = ResourceQueryWithChildren(work);
                // Process disconnection
                foreach (var resourceId in resourceIds)
                {
                    await InternalDisconnectResourceAsync(work, query, resourceId, parentList);
                }

                await work.CompleteAsync();
            });

            parentList = parentList.Distinct().ToList();
            if (parentList.Count > 0)
            {
                foreach (var parentId in parentList)
                {
                    await UpdateParentHealthStateAsync(parentId);
                }
            }
        }

        /// <summary>
        /// Applies a health state to one resource and commits, then reloads the resource and sends
        /// a "resourcestatechanged" notification. A missing id throws InvalidOperationException,
        /// and no notification is sent. Parent health is not re-evaluated here.
        /// </summary>
        public async Task UpdateResourceStateAsync(Guid resourceId, ResourceStateMessage resourceState)
        {
            await _dbExecutor.ExecuteAsync(async work =>
            {
                // Find the resource entity
                var resourceEntity = await work.Query<GenericResourceEntity>()
                    .Include(r => r.HealthState)
                    .Where(r => r.Id == resourceId)
                    .FirstOrDefaultAsync();

                if (resourceEntity != null)
                {
                    await InternalUpdateHealthStateAsync(work, resourceEntity, resourceState);
                    _logger.LogDebug("ResourcesService: Resource with Id {0} set to disconnected", resourceId);
                }
                else
                {
                    _logger.LogWarning("ResourcesService: Resource with Id {0} not found", resourceId);
                    throw new InvalidOperationException($"Resource with Id {resourceId} not found");
                }

                await work.CompleteAsync();
            });
            await TriggerResourceNotificationsAsync(resourceId, "resourcestatechanged");
        }

        /// <summary>
        /// Adds user-defined links for the given tag names; InternalAddTagsToResourceAsync handles
        /// the normalisation and the exclusion of the service tag. A missing resource throws
        /// InvalidOperationException.
        /// </summary>
        public async Task AddUserdefinedTagsToResourceAsync(Guid resourceId, List<string> tags)
        {
            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {

                // Find the resource entity
                var resourceEntity = await work.GetRepository<GenericResourceEntity, Guid>().GetAsync(resourceId);
                if (resourceEntity != null)
                {
                    await InternalAddTagsToResourceAsync(work, resourceEntity, tags, isSystemDefined: false);
                    _logger.LogDebug("ResourcesService: Tags added to resource with Id {0}", resourceId);
                }
                else
                {
                    _logger.LogWarning("ResourcesService: Resource with Id {0} not found", resourceId);
                    throw new InvalidOperationException($"Resource with Id {resourceId} not found");
                }

                await work.CompleteAsync();
            });

        }
        /// <summary>
        /// Removes only the user-defined link to the tag; a system-defined link to the same tag
        /// stays in place. A missing resource, tag or link each throws InvalidOperationException.
        /// </summary>
        public async Task DeleteUserdefinedTagFromResourceAsync(Guid resourceId, string tag)
        {
            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {
                _logger.LogDebug("ResourcesService: Delete tag from resource with Id {0}", resourceId);
                // Find the resource entity
                var resourceEntity = await work.GetRepository<GenericResourceEntity, Guid>().GetAsync(resourceId);
                if (resourceEntity != null)
                {
                    InternalDeleteTagFromResource(work, resourceEntity, tag, isSystemDefined: false);
                    _logger.LogDebug("ResourcesService: Tag deleted from resource with Id {0}", resourceId);

                }
                else
                {
                    _logger.LogWarning("ResourcesService: Resource with Id {0} not found", resourceId);
                    throw new InvalidOperationException($"Resource with Id {resourceId} not found");
                }

                await work.CompleteAsync();
            });

        }

        /// <summary>
        /// Deletes resources together with all their descendants, but only when every one of them
        /// is Disconnected. In one unit of work it collects the subtree, validates it, captures
        /// DTOs, service ids and outside parents, and then deletes. After the commit it
        /// re-evaluates the outside parents, removes the proxy routes of deleted services and sends
        /// a "deleted" notification for each resource. Returns the number removed, descendants
        /// included; deleting R whose child C has a child G returns 3.
        /// </summary>
        public async Task<int> DeleteResourcesAsync(List<Guid> resourceIds)
        {
            if (resourceIds.Count == 0) return 0;
            var allIdsToDelete = new List<Guid>();
            // The DTOs are built before deletion because the entities cannot be loaded once they
            // are gone.
            var notificationDtos = new List<GenericResourceDto>();
            var serviceIds = new HashSet<Guid>();
            var parentIdsToUpdate = new HashSet<Guid>();

            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {
                allIdsToDelete = await CollectSubtreeAsync(work, resourceIds);
                var resourceLookup = await LoadAndValidateResourcesAsync(work, allIdsToDelete);

                // A parent that is itself being deleted is skipped, since nothing is left of it to
                // re-evaluate.
                var deleteIdSet = new HashSet<Guid>(allIdsToDelete);
                var serviceTagId = PredefinedTags.Service.Key;

                foreach (var id in allIdsToDelete)
                {
                    // Every id is found here, because LoadAndValidateResourcesAsync throws for any
                    // id it cannot load.
                    if (resourceLookup.TryGetValue(id, out var entity))
                    {
                        notificationDtos.Add(_mapper.ToGenericResourceDto(entity));
                        if (entity.ResourceTags.Any(rt => rt.TagId == serviceTagId))
                        {
                            serviceIds.Add(id);
                        }

                        var parentIds = entity.ParentRelationships?.Select(pr => pr.ParentId).ToList() ?? new List<Guid>();
                        if (parentIds.Count > 0)
                        {
                            foreach (var parentId in parentIds)
                            {
                                if (!deleteIdSet.Contains(parentId))
                                {
                                    parentIdsToUpdate.Add(parentId);
                                }
                            }
                        }
                    }
                }

                // Runs in the same unit of work once everything needed for the notifications has
                // been captured; DeleteEntitiesAsync commits with its own CompleteAsync.
                await DeleteEntitiesAsync(work, allIdsToDelete);
            });

            // Parent re-evaluation, proxy removal and notifications all follow the commit, so a
            // delete that throws produces none of them.
            foreach (var parentId in parentIdsToUpdate)
            {
                await UpdateParentHealthStateAsync(parentId);
            }

            if (serviceIds.Count > 0)
            {
                _reverseProxyService.RemoveServices(serviceIds.Select(id => id.ToString()));
            }

            foreach (var resourceDto in notificationDtos)
            {
                NotifyResourceSubscribers(resourceDto.Tags.ToList(), "deleted", resourceDto);
            }

            return allIdsToDelete.Count;
        }

        /// <summary>
        /// BFS traversal that collects every resource ID reachable from <paramref name="rootIds"/> via
        /// child relationships. Each BFS level is queried in batches, so the number of
        /// database round-trips grows with the tree depth rather than the number of resources.
        /// </summary>
        private async Task<List<Guid>> CollectSubtreeAsync(IUnitOfWork work, List<Guid> rootIds)
        {
            // Lists each node once, level by level from the roots. The list is reversed before it
            // is returned, so the deepest nodes come first and every child comes before its
            // parents. Example: R with children C1 and C2, where C1 has child G, is collected as
            // R, C1, C2, G and returned as G, C2, C1, R. A duplicate root id counts once.
            var result = new List<Guid>();
            var visited = new HashSet<Guid>();

            // Each queue entry carries its depth so we can enforce MaxDeleteDepth
            // across non‑contiguous tree levels when the frontier is sparse.
            var levelQueue = new List<(Guid Id, int Depth)>();
            foreach (var rootId in rootIds)
            {
                if (visited.Add(rootId))
                    levelQueue.Add((rootId, 0));
            }

            while (levelQueue.Count > 0)
            {
                foreach (var id in levelQueue.Select(f => f.Id))
                {
                    result.Add(id);
                }

                // Checked after a whole level has been added, so the total can pass the limit by
                // up to one level before the abort. For example, 4990 earlier nodes plus a level
                // of 20 gives 5010 and throws, while exactly 5000 passes.
                if (result.Count > MaxDeleteNodes)
                {
                    _logger.LogError("ResourcesService: Delete aborted - subtree exceeds {MaxNodes} nodes", MaxDeleteNodes);
                    throw new InvalidOperationException($"Delete operation exceeds maximum of {MaxDeleteNodes} total nodes.");
                }

                // Maps each id of the current level to its depth, so a child's depth is its
                // parent's depth plus one. Every ParentId returned below belongs to this level,
                // because the query filters on these ids.
                var nextLevelLookup = levelQueue.ToDictionary(f => f.Id, f => f.Depth);

                var nextLevel = new List<(Guid ChildId, int ParentDepth)>();
                // One query runs per chunk of the current level; for example, a level of 700 ids
                // takes two queries.
                foreach (var chunk in levelQueue.Select(f => f.Id).Chunk(QueryBatchSize))
                {
                    var chunkList = chunk.ToList();
                    foreach (var rel in await work.Query<ResourceRelationshipEntity>()
                        .Where(r => chunkList.Contains(r.ParentId))
                        .Select(r => new { r.ParentId, r.ChildId })
                        .ToListAsync())
                    {
                        // A child that was already visited is not queued again. This covers real
                        // cycles and also a child shared by two parents, which is logged the same
                        // way.
                        if (visited.Add(rel.ChildId))
                        {
                            var depth = nextLevelLookup[rel.ParentId] + 1;
                            // A root at depth 0 allows descendants down to depth 50; a child found
                            // at depth 51 aborts the delete before any row is removed.
                            if (depth > MaxDeleteDepth)
                            {
                                _logger.LogError("ResourcesService: Delete aborted - subtree exceeds maximum depth of {MaxDepth}", MaxDeleteDepth);
                                throw new InvalidOperationException(
                                    $"Resource graph exceeds maximum allowed depth of {MaxDeleteDepth}.");
                            }

                            nextLevel.Add((rel.ChildId, depth));
                        }
                        else
                        {
                            _logger.LogWarning("ResourcesService: Cycle detected in resource graph at {ChildId} (parent {ParentId}), skipping",
                                rel.ChildId, rel.ParentId);
                        }
                    }
                }

                levelQueue = nextLevel;
            }
            result.Reverse();
            return result;
        }

        /// <summary>
        /// Fetches resources (with children) in batches and validates they are disconnected.
        /// Returns a lookup keyed by resource ID for use during notification building.
        /// </summary>
        private async Task<Dictionary<Guid, GenericResourceEntity>> LoadAndValidateResourcesAsync(IUnitOfWork work, List<Guid> idsToDelete)
        {
            // Loads all ids chunk by chunk, then validates them in the given order, so the first
            // missing or still-connected id in that order decides the error. A resource without a
            // health row passes the state check. Either error is thrown before anything is
            // deleted.
            var resourceLookup = new Dictionary<Guid, GenericResourceEntity>(idsToDelete.Count);
            foreach (var chunk in idsToDelete.Chunk(QueryBatchSize))
            {
                var chunkList = chunk.ToList();
                var loaded = await ResourceQueryWithChildren(work)
                    .Where(r => chunkList.Contains(r.Id))
                    .ToListAsync();
                foreach (var resource in loaded)
                {
                    resourceLookup[resource.Id] = resource;
                }
            }

            foreach (var resourceId in idsToDelete)
            {
                if (!resourceLookup.TryGetValue(resourceId, out var resource))
                {
                    _logger.LogWarning("ResourcesService: Resource with Id {0} not found", resourceId);
                    throw new InvalidOperationException($"Resource with Id {resourceId} not found");
                }

                if (resource.HealthState != null && resource.HealthState.State != ResourceHealthState.Disconnected)
                {
                    _logger.LogWarning("ResourcesService: Resource with Id {0} is not disconnected (State: {1}), cannot delete",
                        resourceId, resource.HealthState.State);
                    throw new InvalidOperationException($"Resource with Id {resourceId} is not disconnected. Disconnect the resource before deleting it.");
                }
            }

            return resourceLookup;
        }

        /// <summary>
        /// Removes rows in dependency order: first the relationship rows whose parent is being
        /// deleted, then the assigned-resource rows that point at the deleted resources, then the
        /// resources themselves. One CompleteAsync at the end saves all of it. Because the caller
        /// passes the reversed subtree list, resources are deleted deepest first.
        /// </summary>
        private async Task DeleteEntitiesAsync(IUnitOfWork work, List<Guid> idsToDelete)
        {
            // Batch-delete ResourceRelationshipEntity rows by ParentId (FK referenced by ParentId).
            // ChildId rows are handled automatically by EF cascade delete from GenericResourceEntity.
            var relationshipRepo = work.GetRepository<ResourceRelationshipEntity, int>();
            foreach (var chunk in idsToDelete.Chunk(QueryBatchSize))
            {
                var chunkList = chunk.ToList();
                var toDelete = await work.Query<ResourceRelationshipEntity>()
                    .Where(r => chunkList.Contains(r.ParentId))
                    .ToListAsync();
                foreach (var r in toDelete)
                {
                    relationshipRepo.Delete(r.Id);
                }
            }

            // Explicitly delete AssignedResourceEntity rows that reference the deleted resources.
            // There is no cascade-delete wiring in the Identity schema, so the orphaned rows would block
            // the GenericResourceEntity delete (FK constraint). We iterate over chunks to keep EF queries small.
            var assignedResourceRepo = work.GetRepository<AssignedResourceEntity, Guid>();
            foreach (var chunk in idsToDelete.Chunk(QueryBatchSize))
            {
                var chunkList = chunk.ToList();
                var toRemove = await work.Query<AssignedResourceEntity>()
                    .Where(ar => chunkList.Contains(ar.ResourceId))
                    .ToListAsync();
                foreach (var ar in toRemove)
                {
                    assignedResourceRepo.Delete(ar.Id);
                }
            }

            // Delete individual resource entities (cascades to tags, attributes, state via EF cascade or DB cascade)
            var resourceRepo = work.GetRepository<GenericResourceEntity, Guid>();
            foreach (var id in idsToDelete)
            {
                resourceRepo.Delete(id);
            }

            await work.CompleteAsync();
        }

        /// <summary>
        /// Validates the resource or device name against allowed constraints.
        /// </summary>
        /// <param name="name">The name to validate.</param>
        /// <returns>A standardized, trimmed version of the name if valid.</returns>
        /// <exception cref="InvalidDataException">Thrown if the name fails validation.</exception>
        private string ValidateServiceName(string name)
        {
            // Trims before checking, so surrounding spaces neither count toward the length nor
            // fail the pattern. "  Pump 1  " becomes "Pump 1", six characters, and passes, while "
            // ab " becomes "ab" and throws. The pattern accepts spaces inside the name.
            name = name.Trim();

            // Length validation (Allowing 5 to 100 characters)
            if (string.IsNullOrEmpty(name) || name.Length < 5 || name.Length > 100)
            {
                throw new InvalidDataException("Name must be between 5 and 100 characters.");
            }

            // Security validation. Allowed chars: alphanumeric, spaces, hyphens, underscores, and dots.
            if (!Regex.IsMatch(name, @"^[A-Za-z0-9._\- ]+$"))
            {
                throw new InvalidDataException("Name contains invalid characters. Only letters, numbers, hyphens (-), underscores (_), and dots (.) are allowed.");
            }

            return name;
        }

        /// <summary>
        /// Adds health, attributes, tags and parent links to whatever query it is given and runs it
        /// synchronously; child links are not loaded.
        /// </summary>
        private GenericResourceEntity? GetResourceById(Guid resourceId, IQueryable<GenericResourceEntity> query)
        {
            return query.Where(res => res.Id == resourceId)
                .Include(res => res.HealthState)
                .Include(res => res.Attributes)
                .Include(res => res.ResourceTags).ThenInclude(res => res.Tag)
                .Include(res => res.ParentRelationships)
                .FirstOrDefault();
        }


        /// <summary>
        /// Gets an existing service by its ID
        /// </summary>
        /// <param name="serviceId">ID of the service</param>
        /// <exception cref="InvalidOperationException">Thrown when the resource is not found or is not a service</exception>
        private GenericResourceEntity GetServiceById(Guid serviceId, IUnitOfWork work, IQueryable<GenericResourceEntity> query)
        {
            var resource = GetResourceById(serviceId, query);

            if (resource == null)
            {
                throw new InvalidOperationException($"Resource with id {serviceId} not found");
            }

            // Decides whether the resource is a service by loading the ids of all resources linked
            // to the service tag, with either system flag, and checking whether this id is among
            // them.
            var serviceIds = work.Query<ResourceTagEntity>()
                .Where(rt => Equals(rt.TagId, PredefinedTags.Service.Key))
                .Select(rt => rt.ResourceId)
                .ToList();
            if (!serviceIds.Contains(serviceId))
            {
                throw new InvalidOperationException($"Resource with id {serviceId} is not a service");
            }

            return resource;

        }

        /// <summary>
        /// Counts a name as taken only when a resource with that exact name also carries the
        /// service tag, so resources that are not services may share the name. The query compares
        /// names exactly, and case handling follows the database collation.
        /// </summary>
        private bool IsServiceNameUnique(string name, IQueryable<GenericResourceEntity> query)
        {
            var resources = query.Where(resource => resource.Name == name).Include(r => r.ResourceTags);
            return !resources.Any(r => r.ResourceTags.Any(rt => rt.TagId == PredefinedTags.Service.Key));
        }


        /// <summary>
        /// Sends an "update" notification to "resources" and to the channel of the service tag
        /// only, taken from the entity's Tags; the service's other tags are not notified.
        /// </summary>
        private void NotifyServiceUpdate(GenericResourceEntity service)
        {
            var res = _mapper.ToGenericResourceDto(service);

            var tagEntity = service.Tags.Where(tag => tag.Id == PredefinedTags.Service.Key).FirstOrDefault();
            var tag = tagEntity != null ? _mapper.ToTagDto(tagEntity) : null;

            NotifyResourceSubscribers([tag], "update", res);
        }

        /// <summary>
        /// Updates the name of an existing service by its ID
        /// </summary>
        /// <param name="serviceId">ID of the service to update</param>
        /// <param name="name">New name for the service</param>
        /// <exception cref="ArgumentException">Thrown when a service with the name already exists</exception>
        /// <exception cref="InvalidOperationException">Thrown when service with the specified ID is not found</exception>
        public async Task UpdateServiceName(Guid serviceId, string name)
        {
            // The service is looked up first, so an unknown id or a resource that is not a service
            // throws InvalidOperationException before the name is examined. ValidateServiceName
            // trims and validates the name next, then the trimmed name is checked for uniqueness.
            // Subscribers are notified only after CompleteAsync.
            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {
                var resourceRepo = work.GetRepository<GenericResourceEntity, Guid>();
                var resourceQuery = work.Query<GenericResourceEntity>();
                var resource = GetServiceById(serviceId, work, resourceQuery);

                var newName = ValidateServiceName(name);
                if (!IsServiceNameUnique(newName, resourceQuery))
                {
                    throw new ArgumentException($"Service with name {newName} already exists");
                }

                resource.Name = newName;

                resourceRepo.Update(resource);
                await work.CompleteAsync();
                NotifyServiceUpdate(resource);
            });
        }


        /// <summary>
        /// Updates the description of an existing service by its ID
        /// </summary>
        /// <param name="serviceId">ID of the service to update</param>
        /// <param name="description">New description for the service</param>
        /// <exception cref="InvalidOperationException">Thrown when service with the specified ID is not found</exception>
        public async Task UpdateServiceDescription(Guid serviceId, string description)
        {

            // Descriptions get no format or uniqueness check, and the notification follows the
            // commit.
            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {

                var resourceRepo = work.GetRepository<GenericResourceEntity, Guid>();
                var resourceQuery = work.Query<GenericResourceEntity>();
                var resource = GetServiceById(serviceId, work, resourceQuery);
                resource.Description = description;

                resourceRepo.Update(resource);
                await work.CompleteAsync();
                NotifyServiceUpdate(resource);
            });
        }

        /// <summary>
        /// Keeps one counter row per root: the first call for a root creates the row with 1, and
        /// each later call adds 1 and saves.
        /// </summary>
        private async Task<int> IncLastTransactionId(string root)
        {
            var lastTransactionId = -1;


            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {
                // Check if a transaction entry exists
                var transactionEntity = await work.Query<TransactionEntity>().Where(x => x.Root == root).FirstOrDefaultAsync();

                if (transactionEntity == null)
                {
                    // Create new TransactionEntity
                    var transactionRepo = work.GetRepository<TransactionEntity, Guid>();
                    await transactionRepo.AddAsync(new TransactionEntity
                    {
                        Id = Alvezo.MibeNex.Sdk.Models.Guids.CreateGenericId("RTAN"),
                        Root = root,
                        LastTransactionId = 1
                    });
                    work.Complete();
                    lastTransactionId = 1;
                }
                else
                {
                    var transactionRepo = work.GetRepository<TransactionEntity, Guid>();
                    transactionEntity.LastTransactionId += 1;
                    lastTransactionId = transactionEntity.LastTransactionId;
                    transactionRepo.Update(transactionEntity);
                    work.Complete();
                }
            });
            return lastTransactionId;
        }
        /// <summary>
        /// Returns the stored counter for root, or -1 when no row exists for that root.
        /// </summary>
        public async Task<int> GetLastTransactionIdAsync(string root)
        {
            var lastTransactionId = -1;
            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {

                // Log the root for debugging purposes
                _logger.LogDebug("ResourcesService: Get last transcactionId of root " + root);

                // Check if a transaction entry exists
                var transactionEntity = await work.Query<TransactionEntity>().Where(x => x.Root == root).FirstOrDefaultAsync();

                lastTransactionId = transactionEntity?.LastTransactionId ?? -1;
                work.Complete();
            });

            return lastTransactionId;
        }
        /// <summary>
        /// Liveness ping: for a resource in any state other than Unknown or Disconnected, it
        /// refreshes LastPing and returns true. For an Unknown or Disconnected resource it returns
        /// false without touching the row, so the resource stays down until it connects again. An
        /// id without a health row throws NotFoundException.
        /// </summary>
        public async Task<bool> PingService(Guid resourceId)
        {
            var isAlive = false;
            await _dbExecutor.ExecuteAsync(async (IUnitOfWork work) =>
            {
                _logger.LogDebug("ResourcesService: Lifecheck for resource with Id {0}", resourceId);

                var resourceStateRepo = work.GetRepository<ResourceStateEntity, int>();
                var resourceStateEntity = await resourceStateRepo.Query()
                    .Where(rs => rs.ResourceId == resourceId)
                    .FirstOrDefaultAsync();

                if (resourceStateEntity == null)
                {
                    _logger.LogWarning("ResourcesService: Resource with Id {0} not found", resourceId);
                    throw new Identity.Core.Exceptions.NotFoundException("Service", resourceId);
                }


                if (resourceStateEntity.State == ResourceHealthState.Unknown || resourceStateEntity.State == ResourceHealthState.Disconnected)
                {
                    _logger.LogWarning("ResourcesService: Resource with Id {0} disconnected due to service timeout", resourceId);
                    return; // Ressource ist nach Disconnect nicht mehr verfügbar
                }
                resourceStateEntity.LastPing = DateTimeOffset.Now;
                resourceStateRepo.Update(resourceStateEntity);
                await work.CompleteAsync();

                isAlive = true;
            });

            return isAlive;
        }
    }
}
