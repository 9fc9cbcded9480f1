/*
 * Declares operations that keep reverse-proxy routes, each mapping a unique service route to a
 * URL, which can be renamed or removed.
 */
using Microsoft.AspNetCore.Http.Features;

namespace MibeNex.ResourceDiscovery.Interfaces
{
    public interface IReverseProxyService
    {
        void AddService(string uniqueServiceRoute, string url);
        void RemoveService(string uniqueServiceRoute);
        void RemoveServices(IEnumerable<string> serviceRoutes);
        void UpdateServiceRoute(string oldRoute, string newRoute);
    }
}
