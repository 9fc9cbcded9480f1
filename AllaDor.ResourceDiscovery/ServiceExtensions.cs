using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Alvezo.MibeNex.Sdk.Models;
using MibeNex.ServiceDiscovery.Entities;

namespace MibeNex.ResourceDiscovery;

/// <summary>
/// Extension methods for converting between DTOs and model objects.
/// </summary>
public static class ServiceExtensions
{
    /// <summary>
    /// Parses a string as a GUID, returning Guid.Empty if invalid.
    /// </summary>
    public static Guid ParseGuid(string guid)
    {
        Guid result = Guid.Empty;
        // TryParse writes Guid.Empty into result on failure and its return value is ignored, so an
        // input like abc, or null, yields Guid.Empty instead of an exception.
        Guid.TryParse(guid, out result);
        return result;
    }

    /// <summary>
    /// Validates a URI string, returning false if it's null, empty, whitespace or not an absolute HTTP(S) URI.
    /// </summary>
    public static bool IsValidUri([NotNullWhen(true)] string? uri) =>
        !string.IsNullOrWhiteSpace(uri) &&
        Uri.TryCreate(uri, UriKind.Absolute, out var result) &&
        (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Converts a ServiceRegistration DTO into a Service object for internal use.
    /// Parses the id and keeps only valid HTTP(S) endpoints.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ServiceInfo ToServiceInfo(this ServiceRegistration service) => new()
    {
        Id = ParseGuid(service.Id),
        Name = service.Name ?? service.Id,
        Type = service.Type,
        Version = service.Version,
        ApiEndpoint = IsValidUri(service.Api_Uri) ? new Uri(service.Api_Uri) : null,
        UiEndpoint = IsValidUri(service.Ui_Uri) ? new Uri(service.Ui_Uri) : null,
    };

    /// <summary>
    /// Converts a Resource entity from database to a ResourceInfo DTO.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ResourceInfo ToResourceInfo(this ResourceEntity resource) => new()
    {
        Id = resource.Id,
        ServiceId = resource.ServiceId,
        Key = resource.Key,
        Root = resource.Root,
        ResourceJSonData = resource.ResourceJSonData,
        State = Alvezo.MibeNex.Sdk.Utils.ResourceHealthState.Pending,
        Name = resource.Name
    };
}
