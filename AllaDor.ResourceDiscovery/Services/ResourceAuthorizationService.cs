using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using MibeNex.ServiceDiscovery.Entities;

using Alvezo.MibeNex.Sdk.Models;
using Alvezo.MibeNex.Sdk.Utils;
using MibeNex.ResourceDiscovery.Entities;
using MibeNex.ResourceDiscovery.Interfaces;
using Microsoft.Extensions.Logging;

namespace MibeNex.ResourceDiscovery.Services;

/// <summary>
/// Service for managing resource authorization and permissions.
/// </summary>
public class ResourceAuthorizationService : IResourceAuthorizationService
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ResourceAuthorizationService"/> class.
    /// </summary>
    public ResourceAuthorizationService()
    {
    }

    /// <summary>
    /// A caller with all rights or all resources sees every resource; any other caller only the
    /// resources its profile names.
    /// </summary>
    public IQueryable<GenericResourceEntity> ApplyFilter(IQueryable<GenericResourceEntity> query, PermissionProfile callerProfile)
    {
        if (callerProfile.HasAll || callerProfile.HasAllResources)
            return query;
        var resources = callerProfile.Resources;
        return query.Where(r => resources.Contains(r.Id));
    }
}
