/*
 * A password sign-in, posted as a form: user name and password, the scope asked for and the
 * client (the audience of the tokens).
 */
namespace Alvezo.MibeNex.Sdk.Models;

public class TokenRequest
{
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string Scope { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
}
