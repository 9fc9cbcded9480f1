/*
 * Resource group management over the shared Guid-keyed list operations, plus three membership
 * calls: removal takes resource ids, while add and set take resource create models.
 */
using MibeNex.Identity.Core.Models;

namespace AllaDor.Identity.Interfaces
{
    public interface IResourceGroupService :
        MibeNex.Identity.Interfaces.IListService<ResourceGroupCreate, ResourceGroupUpdate, MibeNex.Identity.Models.ResourceGroupEntity, ResourceGroupCreateOrUpdate, Guid>
    {
        Task DeleteResourcesFromGroupAsync(Guid id, IEnumerable<Guid> resourceIds);
        Task AddResourcesToGroupAsync(Guid id, IEnumerable<ResourceCreate> resources);
        Task SetResourcesToGroupAsync(Guid id, IEnumerable<ResourceCreate> resources);
    }
}
