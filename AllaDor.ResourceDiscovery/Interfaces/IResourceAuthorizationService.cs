using Alvezo.MibeNex.Sdk.Models;
using MibeNex.ResourceDiscovery.Entities;

namespace MibeNex.ResourceDiscovery.Interfaces
{
    /// <summary>
    /// Applies per-resource read authorization to a generic resource query.
    /// </summary>
    public interface IResourceAuthorizationService
    {
        /// <summary>
        /// Restricts the query to the subset of rows the caller is allowed to read
        /// according to the caller's <see cref="PermissionProfile"/>.
        /// </summary>
        IQueryable<GenericResourceEntity> ApplyFilter(IQueryable<GenericResourceEntity> query, PermissionProfile callerProfile);
    }
}
