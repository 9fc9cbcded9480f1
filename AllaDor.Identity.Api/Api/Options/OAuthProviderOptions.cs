/*
 * Settings for an external OAuth provider: a provider name and realm with defaults, plus a client
 * id and secret that start empty. RootKey holds the section name as a static value.
 */
namespace MibeNex.Identity.Api.Options;

public class OAuthProviderOptions
{
    public static readonly string RootKey = "OAuthProviders";
    /// <summary>
    /// {
    ///     "Provider" : "GitHub",
    ///     "Realm" : "https://www.github.com/oauth"
    /// }
    /// </summary>
    public string Provider { get; set; } = "GitHub";
    /// <summary>
    /// required for provider GitHub
    /// </summary>
    public string Realm { get; set; } = "https://www.github.com/oauth";
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
}
