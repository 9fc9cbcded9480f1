/*
 * The tokens of a sign-in or refresh, their lifetimes in seconds, and who signed in. Property
 * names follow the OAuth token response.
 */
namespace Alvezo.MibeNex.Sdk.Models;

public class TokenResponse
{
    public string access_token { get; set; } = string.Empty;
    public int expires_in { get; set; }
    public string refresh_token { get; set; } = string.Empty;
    public int refresh_token_expires_in { get; set; }
    public string scope { get; set; } = string.Empty;
    public string session_state { get; set; } = string.Empty;
    public Login LoginInformation { get; set; } = new();
}

public class Login
{
    public string userName { get; set; } = string.Empty;
    public Guid userId { get; set; }
}
