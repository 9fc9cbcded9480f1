/*
 * A password sign-in, posted as a form with the OAuth field names: user name and password, the
 * scope asked for and the client (client_id, the audience of the tokens).
 */
using Microsoft.AspNetCore.Mvc;

namespace Alvezo.MibeNex.Sdk.Models;

public class TokenRequest
{
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string Scope { get; set; } = string.Empty;
    [FromForm(Name = "client_id")]
    public string ClientId { get; set; } = string.Empty;
}
