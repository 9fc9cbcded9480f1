/*
 * Helps register a service under a name built from the host it runs on. ResolveDNSNameAndIP takes
 * the caller's remote address and swaps a loopback address for the machine's own IPv4 address from
 * GetNetworkIPAddress. For registrations carrying the predefined service tag, it then stores that
 * address and appends it to the name. GetNetworkIPAddress first scans active network interfaces
 * and then tries resolving the host name. It returns an empty string when both find nothing or
 * throw.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using MibeNex.ServiceDiscovery.Entities;

using Alvezo.MibeNex.Sdk.Models;
using Alvezo.MibeNex.Sdk.Utils;
using MibeNex.ResourceDiscovery.Interfaces;
using Alvezo.MibeNex.Sdk.Interfaces;

namespace MibeNex.ResourceDiscovery.Services;

/// <summary>
/// Keeps no state but the logger; every method works from its arguments and the machine's current
/// network setup.
/// </summary>
public class ResourceHelperService
{
    private readonly ILogger<ResourceHelperService> _logger;

    public ResourceHelperService(ILogger<ResourceHelperService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Checks if an IP address represents localhost (127.0.0.1 for IPv4 or ::1 for IPv6).
    /// </summary>
    public bool IsLocalhostAddress(string? ipAddress)
    {
        // Null or empty input counts as not localhost rather than throwing.
        if (string.IsNullOrEmpty(ipAddress))
            return false;

        try
        {
            if (System.Net.IPAddress.TryParse(ipAddress, out var ip))
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    var bytes = ip.GetAddressBytes();
                    return bytes[0] == 127; // 127.x.x.x
                }
                else if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    // For IPv6 only the loopback address qualifies; other addresses and strings
                    // that fail to parse fall through to false.
                    return System.Net.IPAddress.IsLoopback(ip);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Error checking if address is localhost: " + ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Gets the machine's actual network IP address (not hostname resolution).
    /// Returns the first non-loopback IPv4 address found.
    /// </summary>
    public string GetNetworkIPAddress()
    {
        try
        {
            // Interfaces are taken in the order the platform reports them. Interfaces that are
            // down, loopback or tunnel adapters are never picked.
            var networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                        ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel);

            foreach (var networkInterface in networkInterfaces)
            {
                var ipProperties = networkInterface.GetIPProperties();
                var address = ipProperties.UnicastAddresses
                    .Where(ua => ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Where(ua => !System.Net.IPAddress.IsLoopback(ua.Address))
                    .Where(ua => ua.Address != System.Net.IPAddress.Any && ua.Address != System.Net.IPAddress.None)
                    .FirstOrDefault();

                if (address != null)
                {
                    return address.Address.ToString();
                }
            }

            // Fallback: Try hostname resolution
            _logger.LogWarning("No network IP address found, falling back to hostname resolution");
            // Runs only when no interface qualified. A resolution failure jumps to the catch
            // below, and the method then returns an empty string.
            var hostname = System.Net.Dns.GetHostName();
            var hostEntry = System.Net.Dns.GetHostEntry(hostname);

            var fallbackIP = hostEntry.AddressList
                .Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Where(ip => !System.Net.IPAddress.IsLoopback(ip))
                .Where(ip => ip != System.Net.IPAddress.Any && ip != System.Net.IPAddress.None)
                .FirstOrDefault();

            if (fallbackIP != null)
            {
                return fallbackIP.ToString();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error getting network IP address: " + ex.Message);
        }

        // Last resort fallback
        return string.Empty;
    }

    /// <summary>
    /// Returns false and leaves serviceData untouched when the service tag is missing. Otherwise it
    /// fills DNSNameOrIP if empty, renames the registration and returns true. The name grows on
    /// every call, so it must run only once per registration.
    /// </summary>
    public bool ResolveDNSNameAndIP(string remoteIpAddress, ResourceRegistration serviceData, bool useNetworkIPForLocalhost = true)
    {
        var resolvedIpAddress = remoteIpAddress;
        if (useNetworkIPForLocalhost && IsLocalhostAddress(remoteIpAddress))
        {
            var networkIP = GetNetworkIPAddress();
            if (!string.IsNullOrEmpty(networkIP))
            {
                resolvedIpAddress = networkIP;
            }
        }

        // The tag match ignores case, so any casing of the predefined service tag is accepted.
        if (serviceData.Tags.Any(tag =>
                        tag.Equals(PredefinedTags.Service.Value,
                                StringComparison.OrdinalIgnoreCase)))
        {
            if (string.IsNullOrEmpty(serviceData.DNSNameOrIP))
            {
                // A DNSNameOrIP already supplied in the registration wins over the resolved
                // address.
                serviceData.DNSNameOrIP = !string.IsNullOrEmpty(resolvedIpAddress) ? resolvedIpAddress : string.Empty;
            }

            if (!string.IsNullOrEmpty(serviceData.DNSNameOrIP))
            {
                serviceData.Name = serviceData.Name + "_" + serviceData.DNSNameOrIP;
                if (serviceData.ProxyParameter != null)
                {
                    serviceData.ProxyParameter.DnsNameOrIp = serviceData.DNSNameOrIP;
                }
            }
            else
            {
                // With no address at all, the registration id still makes the name distinct,
                // giving cam1_ followed by the id.
                serviceData.Name = serviceData.Name + "_" + serviceData.Id.ToString();
            }

            return true;
        }


        _logger.LogError("Service tags does not contain tag: " + PredefinedTags.Service.Value);
        return false;
    }
}
