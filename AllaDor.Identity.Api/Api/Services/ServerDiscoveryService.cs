/*
 * Works out the URL other parties should use to reach this server. It combines the scheme and port
 * the server actually listens on with an externally configured host name from the system settings.
 * A new scope is created so ISystemSettingService can be resolved even if it is registered as
 * scoped. Each missing piece (no listening address, no settings service, an empty setting) is
 * logged as an error and yields an empty string.
 */

using MibeNex.Identity.Services;

using MibeNex.Identity.Core.Models;

using MibeNex.Identity.Interfaces;

using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace MibeNex.Identity.Api.Services;

public class ServerDiscoveryService : IServerDiscovery
{
    private readonly IServer server;
    private readonly IServiceProvider serviceProvider;
    private readonly ILogger<ServerDiscoveryService> logger;

    public ServerDiscoveryService(IServer server, 
                                  IServiceProvider serviceProvider,
                                  ILogger<ServerDiscoveryService> logger)
    {
        this.server = server ?? throw new ArgumentNullException(nameof(server));

        this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));


        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<string> GetServerUri()
    {
        string serverUrl = string.Empty;

        using (var scope = serviceProvider.CreateScope())
        {
            var serverAddressFeature = server.Features.Get<IServerAddressesFeature>();

            if (serverAddressFeature == null || !serverAddressFeature.Addresses.Any())
            {
                logger.LogError("Server listened address is unknown");
                return string.Empty;
            }

            var settingAPI = scope.ServiceProvider.GetService<ISystemSettingService>();

            if (settingAPI == null)
            {
                logger.LogError("ISystemSettingService is not registered");
                return string.Empty;
            }

            var externalUrlSetting = await settingAPI.GetByIdAsync(ManagementConstants.MibeNexExternalAddressKey);

            if (externalUrlSetting == null || string.IsNullOrEmpty(externalUrlSetting.Value))
            {
                logger.LogError("Server address is not configured");
                return string.Empty;
            }

            var address = serverAddressFeature.Addresses.First();

            // example https://0.0.0.0:5102
            if (System.Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                // like this "http://" + "127.0.0.1" + ":15257"               
                serverUrl = new UriBuilder(uri.Scheme, externalUrlSetting.Value, uri.Port).ToString();

                // UriBuilder.ToString ends with a slash for an empty path; it is removed so the
                // result never ends in a slash.
                if (serverUrl.EndsWith("/"))
                {
                    // like this "http://" + "127.0.0.1" + ":15257"    
                    serverUrl = serverUrl.Substring(0, serverUrl.Length - 1);
                }
            }           

            // If the listening address does not parse as an absolute URI, serverUrl stays empty,
            // and that empty value is logged and returned.
            this.logger.LogInformation("Server address is " + serverUrl);
        }

        return serverUrl;
    }
}
