/*
 * Stand-in for an external OAuth 2.0 provider (the generic realm the hub's OAuthProviders name),
 * for runs where no real provider can be reached. /authorize approves at once for the one
 * configured user and sends an authorization code back to the redirect URI; /token trades a code
 * for an access token when client id and secret match; /userinfo answers the user for a valid
 * access token. Settings: Client:Id, Client:Secret, User:Id, User:Name, User:Email, Urls.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;

var app = WebApplication.CreateBuilder(args).Build();
var config = app.Configuration;
var codes = new ConcurrentDictionary<string, string>();
var tokens = new ConcurrentDictionary<string, bool>();

app.MapGet("/authorize", (string client_id, string redirect_uri, string? state) =>
{
    if (client_id != config["Client:Id"])
        return Results.BadRequest(new { error = "unauthorized_client" });
    string code = RandomNumberGenerator.GetHexString(32);
    codes[code] = client_id;
    return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri, new Dictionary<string, string?> { ["code"] = code, ["state"] = state }));
});

app.MapPost("/token", (HttpRequest request) =>
{
    var form = request.Form;
    if (!codes.TryRemove(form["code"].ToString(), out var clientId) || clientId != form["client_id"] || form["client_secret"] != config["Client:Secret"])
        return Results.BadRequest(new { error = "invalid_grant" });
    string token = RandomNumberGenerator.GetHexString(40);
    tokens[token] = true;
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
});

app.MapGet("/userinfo", (HttpRequest request) =>
{
    string token = request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty);
    return tokens.ContainsKey(token)
        ? Results.Json(new { id = config["User:Id"], name = config["User:Name"], email = config["User:Email"] })
        : Results.Unauthorized();
});

app.Run();
