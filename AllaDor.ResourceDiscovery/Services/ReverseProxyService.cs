/*
 * Keeps a concurrent map of route names to backend URLs and turns it into a YARP proxy
 * configuration. Every change to the map goes through AddService, RemoveService, RemoveServices or
 * UpdateServiceRoute, and each of them ends by calling RefreshMapping. RefreshMapping builds one
 * cluster and one route per entry, publishes a new immutable ProxyConfig, and then cancels the old
 * snapshot's change token. YARP reads the current snapshot through GetConfig. Because the field is
 * volatile and each snapshot is fully built before it is assigned, readers get either the old
 * complete snapshot or the new one.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using MibeNex.ResourceDiscovery.Interfaces;
using Microsoft.Extensions.Primitives;
using Yarp.ReverseProxy.Configuration;

namespace MibeNex.ResourceDiscovery.Services
{
    public class ReverseProxyService: IProxyConfigProvider, IReverseProxyService
    {
        /// <summary>
        /// Holds the state that every refresh rebuilds from: the route name, used as the first path
        /// segment, maps to the destination URL. A second AddService call for the same route
        /// replaces its URL.
        /// </summary>
        private ConcurrentDictionary<string, string> _proxyConfig = new ConcurrentDictionary<string, string>();
        private volatile ProxyConfig _config;
        private readonly ILogger<ReverseProxyService> _logger;
        /// <summary>
        /// Serialises the refreshes, so a snapshot built from an older map is never published after
        /// a newer one.
        /// </summary>
        private readonly object _refreshLock = new();

        public ReverseProxyService(ILogger<ReverseProxyService> logger)
        {
            // Starting with empty lists means GetConfig returns a usable configuration before any
            // service has registered.
            _config = new ProxyConfig(new List<RouteConfig>(), new List<ClusterConfig>());
            _logger = logger;
        }
        
        public IProxyConfig GetConfig()
        {
            return _config;
        }

        public void RefreshMapping()
        {
            lock (_refreshLock)
            {
                var endpoints = new List<ClusterConfig>();
                var routes = new List<RouteConfig>();
                // Entries are read as pairs, so a route removed meanwhile is simply not seen.
                foreach (var (serviceRoute, url) in _proxyConfig)
                {
                    // Every URL is checked again on each rebuild. AddService checks a URL before it
                    // enters the map, so an invalid one never stays there to abort later refreshes.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var destUri))
                    {
                        throw new InvalidDataException($"No valid URI for proxy configuration of {serviceRoute} with URI {url}");
                    }

                    // Each cluster has exactly one destination, so reusing the key "destination1" in
                    // every cluster causes no clash.
                    var destinations = new Dictionary<string, DestinationConfig>(StringComparer.OrdinalIgnoreCase) { { "destination1", new DestinationConfig { Address = url } } };
                    var cluster = new ClusterConfig { ClusterId = serviceRoute, Destinations = destinations };
                    endpoints.Add(cluster);
                    // Example: the route "orders" matches /orders/{**catch-all}, so /orders/api/items
                    // is forwarded as /api/items. Request headers are copied, X-Forwarded headers are
                    // set except Prefix, and X-Forwarded-Prefix is set to "/orders".
                    var route = new RouteConfig
                    {
                        RouteId = serviceRoute,
                        ClusterId = cluster.ClusterId,
                        Match = new RouteMatch
                        {
                            Path = $"/{serviceRoute}/{{**catch-all}}"
                        },
                        Transforms =
                        [
                            new Dictionary<string, string>
                            {
                                { "PathRemovePrefix", Uri.EscapeDataString(serviceRoute) }
                            },
                            new Dictionary<string, string>
                            {
                                { "RequestHeadersCopy", "true" }
                            },
                            new Dictionary<string, string>
                            {
                                { "X-Forwarded", "Set" },
                                { "Prefix", "Off" }
                            },
                            new Dictionary<string, string>
                            {
                                { "RequestHeader", "X-Forwarded-Prefix" },
                                { "Set", SanitizeForwardedPrefix(serviceRoute) }
                            },
                        ],
                    };
                    routes.Add(route);
                }

                if (_config == null)
                {
                    _config = new ProxyConfig(routes, endpoints);
                }
                else
                {
                    // The new snapshot is published before the old token is cancelled. This way, when
                    // YARP reacts to the change and calls GetConfig again, it already receives the new
                    // routes.
                    var oldConfig = _config;
                    _config = new ProxyConfig(routes, endpoints);
                    oldConfig.SignalChange();
                }
            }
        }
        
        /// <summary>
        /// Matches any character other than a letter, digit, slash, underscore or hyphen.
        /// </summary>
        private static readonly Regex InvalidPrefixChars = new(@"[^a-zA-Z0-9/_-]", RegexOptions.Compiled);

        private string SanitizeForwardedPrefix(string serviceRoute)
        {
            // Example: the route "my svc.v2" gives the prefix "/my svc.v2", which is stripped to
            // "/mysvcv2" and logged as a warning. The route match and PathRemovePrefix still use
            // the unchanged name.
            var prefix = $"/{serviceRoute}";
            if (InvalidPrefixChars.IsMatch(prefix))
            {
                _logger.LogWarning("Service route '{ServiceRoute}' contains invalid characters for X-Forwarded-Prefix. Sanitizing to allowed characters [a-zA-Z0-9/_-].", serviceRoute);
                prefix = InvalidPrefixChars.Replace(prefix, string.Empty);
            }
            return prefix;
        }

        public void AddService(string serviceRoute, string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                throw new InvalidDataException($"No valid URI for proxy configuration of {serviceRoute} with URI {url}");
            }
            _proxyConfig.AddOrUpdate(serviceRoute, url, (key, oldvalue) => url);
            RefreshMapping();
        }

        public void RemoveService(string serviceRoute)
        {
            _proxyConfig.TryRemove(serviceRoute, out _);
            RefreshMapping();
        }

        /// <summary>
        /// Removes all the routes first and refreshes once, so YARP sees a single change instead of
        /// one per route. Routes that are not in the map are ignored.
        /// </summary>
        public void RemoveServices(IEnumerable<string> serviceRoutes)
        {
            foreach (var serviceRoute in serviceRoutes)
            {
                _proxyConfig.TryRemove(serviceRoute, out _);
            }
            RefreshMapping();
        }
        
        public void UpdateServiceRoute(string oldRoute, string newRoute)
        {
            // If oldRoute is unknown, url is null, so nothing is added, but the refresh still
            // runs. TryAdd does not overwrite: if newRoute already exists, the old entry is
            // dropped and newRoute keeps its own URL.
            _proxyConfig.TryRemove(oldRoute, out var url);
            if (url != null)
            {
                _proxyConfig.TryAdd(newRoute, url);
            }
            RefreshMapping();
        }

        /// <summary>
        /// An immutable snapshot whose change token fires exactly once, when RefreshMapping
        /// replaces it with a newer snapshot.
        /// </summary>
        public class ProxyConfig: IProxyConfig
        {
            private readonly CancellationTokenSource _cts = new ();

            public ProxyConfig(IReadOnlyList<RouteConfig> routes,
                IReadOnlyList<ClusterConfig> clusters)
            {
                Routes = routes;
                Clusters = clusters;
                ChangeToken = new CancellationChangeToken(_cts.Token);
            }

            public IReadOnlyList<RouteConfig> Routes { get; }
            public IReadOnlyList<ClusterConfig> Clusters { get; }

            public IChangeToken ChangeToken { get; }
            
            internal void SignalChange()
            {
                // Cancelling the source triggers the callbacks registered on ChangeToken, which
                // tells YARP to reload.
                _cts.Cancel();
            }
        }
    }
}
