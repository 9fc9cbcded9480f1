/*
 * Declares the operations of the resource registry. They cover connecting and disconnecting
 * services and resources, renaming services, updating resource state and user-defined tags, and
 * querying resources by tag, attribute, parent, id or UI. Every read of resources or resource
 * state takes the caller's PermissionProfile. Multi-resource queries return pairs keyed by
 * resource Guid.
 */
using Alvezo.MibeNex.Sdk;
using Alvezo.MibeNex.Sdk.Models;


namespace MibeNex.ResourceDiscovery.Interfaces
{
    public interface IResourcesService
    {
        Task<int> DeleteResourcesAsync(List<Guid> resourceIds);
        Task<int> GetLastTransactionIdAsync(string root);
        Task UpdateServiceName(Guid serviceId, string name);
        Task UpdateServiceDescription(Guid serviceId, string description);
        Task ConnectServiceAsync(ResourceRegistration resource);
        Task ServiceDisconnectAsync(Guid serviceId);
        Task<List<ResourceRegistration>> ConnectResourcesAsync(IEnumerable<ResourceRegistration> resources);
        Task DisconnectResourcesAsync(List<Guid> resourceIds);
        /// <summary>
        /// The nullable result type means a caller must handle null.
        /// </summary>
        Task<ResourceStateDto?> GetResourceStateAsync(Guid resourceId, PermissionProfile callerProfile);
        Task UpdateResourceStateAsync(Guid resourceId, ResourceStateMessage resourceState);
        Task AddUserdefinedTagsToResourceAsync(Guid resourceId, List<string> tags);
        Task DeleteUserdefinedTagFromResourceAsync(Guid resourceId, string tag);
        Task<IEnumerable<KeyValuePair<Guid, GenericResourceDto>>> GetResourcesAsync(List<string> tags, bool OnlySystemTags, bool UseANDComparing, PermissionProfile callerProfile);
        /// <summary>
        /// Unlike GetResourcesAsync, this takes system tags and user tags as separate lists, each
        /// with its own AND flag.
        /// </summary>
        Task<IEnumerable<KeyValuePair<Guid, GenericResourceDto>>> GetResourcesExtendedAsync(List<string> systemTags, List<string> userTags, bool SystemTagsUseAND, bool UserTagsUseAND, PermissionProfile callerProfile);
        Task<IEnumerable<KeyValuePair<Guid, GenericResourceDto>>> GetResourcesWithUIAsync(PermissionProfile callerProfile);
        /// <summary>
        /// Takes the same tag filters as GetResourcesAsync, plus a single attribute key and value.
        /// </summary>
        Task<IEnumerable<KeyValuePair<Guid, GenericResourceDto>>> GetResourcesByAttributeAsync(string attributeKey, string attributeValue, List<string> tags, bool OnlySystemTags, bool UseANDComparing, PermissionProfile callerProfile);
        Task<IEnumerable<KeyValuePair<Guid, GenericResourceDto>>> GetChildResourcesAsync(Guid parentId, List<string> tags, bool OnlySystemTags, PermissionProfile callerProfile);
        Task<GenericResourceDto?> GetResourceByIdAsync(Guid resourceId, PermissionProfile callerProfile);
        Task<IEnumerable<KeyValuePair<Guid, GenericResourceDto>>> GetResourcesByIdsAsync(List<Guid> resourceIds, PermissionProfile callerProfile);
        Task<IEnumerable<TagDto>> GetTagsAsync();
        Task<bool> PingService(Guid serviceId);
    }
}
