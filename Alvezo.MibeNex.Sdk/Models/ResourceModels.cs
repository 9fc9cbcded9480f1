/*
 * The resource discovery models: what a service or resource sends to register (with the address
 * the hub's reverse proxy forwards to), what callers read back of a resource, its tags, attributes
 * and health, the health-state settings, and the service and resource descriptions.
 */
using Alvezo.MibeNex.Sdk.Utils;

namespace Alvezo.MibeNex.Sdk.Models;

/// <summary>
/// Tags and Attributes are plain strings and pairs here, while GenericResourceDto carries them as
/// TagDto and AttributeDto objects with a system-defined flag.
/// </summary>
public class ResourceRegistration
{
    /// <summary>
    /// Without an id the hub derives one from the tag names.
    /// </summary>
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string LocalId { get; set; } = string.Empty;
    public string DNSNameOrIP { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = [];
    /// <summary>
    /// Values may be null here, while AttributeDto.Value is a non-null string.
    /// </summary>
    public Dictionary<string, string?> Attributes { get; set; } = [];
    /// <summary>
    /// A registration names at most one parent, while GenericResourceDto carries parent ids, names,
    /// tags and addresses as lists.
    /// </summary>
    public Guid? ParentResourceId { get; set; }
    /// <summary>
    /// May be left null. It holds the same three values as ResourceProxy, but the host field is
    /// named DnsNameOrIp instead of IpAddressOrDnsName.
    /// </summary>
    public ProxyParameter? ProxyParameter { get; set; }
}

public class ProxyParameter
{
    public bool UseHttps { get; set; }
    public string DnsNameOrIp { get; set; } = string.Empty;
    public int Port { get; set; }
}

/// <summary>
/// The address the reverse proxy forwards a resource's path to.
/// </summary>
public class ResourceProxy
{
    public bool UseHttps { get; set; }
    public string IpAddressOrDnsName { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Url => $"{(UseHttps ? "https" : "http")}://{IpAddressOrDnsName}:{Port}";
}

public class GenericResourceDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string LocalId { get; set; } = string.Empty;
    public string DNSNameOrIP { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Version { get; set; } = string.Empty;
    public string ProxyPath { get; set; } = string.Empty;
    public List<TagDto> Tags { get; set; } = [];
    public List<AttributeDto> Attributes { get; set; } = [];
    /// <summary>
    /// The only nullable member of this class; the lists default to empty.
    /// </summary>
    public ResourceStateDto? HealthState { get; set; }
    public List<Guid> ParentIds { get; set; } = [];
    public List<string> ParentNames { get; set; } = [];
    /// <summary>
    /// Holds one read-only string list per entry, unlike the flat lists beside it.
    /// </summary>
    public ICollection<IReadOnlyList<string>> ParentTags { get; set; } = [];
    public List<string> ParentDNSNameOrIP { get; set; } = [];
}

public class TagDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TagCategory { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsSystemDefined { get; set; }
}

public class AttributeDto
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public bool IsSystemDefined { get; set; }
}

public class ResourceStateDto
{
    public Guid ResourceId { get; set; }
    public ResourceHealthState State { get; set; }
    public string StateMessage { get; set; } = string.Empty;
    public DateTimeOffset ConnectTime { get; set; }
    public DateTimeOffset LastPing { get; set; }
    /// <summary>
    /// Of the three times, only DisconnectTime can be null.
    /// </summary>
    public DateTimeOffset? DisconnectTime { get; set; }
}

/// <summary>
/// Message defaults to empty, so a state can be reported without text.
/// </summary>
public record ResourceStateMessage(ResourceHealthState State, string Message = "");

/// <summary>
/// Seconds without a ping after which a service counts as gone.
/// </summary>
public class HealthStateSettings
{
    public int Timeout { get; set; }
}

/// <summary>
/// The Id and the endpoints arrive as text here, while ServiceInfo holds them as Guid and Uri.
/// </summary>
public class ServiceRegistration
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Api_Uri and Ui_Uri are both nullable, so a service may register without either of them.
    /// </summary>
    public string? Api_Uri { get; set; }
    public string? Ui_Uri { get; set; }
}

public class ServiceInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public Uri? ApiEndpoint { get; set; }
    public Uri? UiEndpoint { get; set; }
}

public class ResourceInfo
{
    public Guid Id { get; set; }
    public Guid ServiceId { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Root { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The resource's data as one JSON string, next to the Id, Key and State that are kept as
    /// separate fields.
    /// </summary>
    public string ResourceJSonData { get; set; } = string.Empty;
    public ResourceHealthState State { get; set; }
}
