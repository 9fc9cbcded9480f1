/*
 * Calls on a running hub as a client does: the first administrator, password sign-in with the
 * tokens in the body, and JSON requests with a bearer token.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MibeNex.Tests;

public static class HubApi
{
    public const string AdminEmail = "admin@hub.example";
    public const string AdminPassword = "Admin-Password-1";

    public static async Task CreateAdministratorAsync(this HubProcess hub)
    {
        var response = await hub.Client.PostAsJsonAsync("api/v1/Users/administrator",
            new { email = AdminEmail, firstName = "Ada", lastName = "Admin", password = AdminPassword });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    public static async Task<JsonObject> SignInAsync(this HubProcess hub, string email = AdminEmail, string password = AdminPassword)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/OAuth/token")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = email, ["password"] = password, ["client_id"] = "hub" })
        };
        request.Headers.Add("X-MibeNex-Token-Transport", "body");
        var response = await hub.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    public static async Task<string> AccessTokenAsync(this HubProcess hub, string email = AdminEmail, string password = AdminPassword)
        => (string)(await hub.SignInAsync(email, password))["access_token"]!;

    public static async Task<HttpResponseMessage> SendAsync(this HubProcess hub, HttpMethod method, string path, string? token, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (token != null)
            request.Headers.Authorization = new("Bearer", token);
        if (body != null)
            request.Content = JsonContent.Create(body);
        return await hub.Client.SendAsync(request);
    }

    /// <summary>
    /// Sends a request that must succeed and returns its JSON answer.
    /// </summary>
    public static async Task<JsonNode?> CallAsync(this HubProcess hub, HttpMethod method, string path, string? token, object? body = null)
    {
        var response = await hub.SendAsync(method, path, token, body);
        string text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        return response.Content.Headers.ContentType?.MediaType == "application/json" ? JsonNode.Parse(text) : JsonValue.Create(text);
    }

    /// <summary>
    /// Creates a user and sets its password through the registration link, as a new user does.
    /// </summary>
    public static async Task<Guid> CreateRegisteredUserAsync(this HubProcess hub, string adminToken, string email, string password)
    {
        var created = (await hub.CallAsync(HttpMethod.Post, "api/v1/Users", adminToken, new { email, firstName = "Bob", lastName = "User", phone = "1" }))!;
        var id = Guid.Parse((string)created["id"]!);
        await hub.CallAsync(HttpMethod.Post, "api/v1/Users/set-password", null, new { id, token = RegistrationToken(created), password });
        return id;
    }

    /// <summary>
    /// The registration token carried base64-encoded in the req parameter of a user's link.
    /// </summary>
    public static string RegistrationToken(JsonNode user)
    {
        var link = new Uri((string)user["passwordToken"]!);
        string req = Uri.UnescapeDataString(link.Query.Split("req=")[1]);
        return System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(req));
    }
}

/// <summary>
/// A hub shared by the tests of a class, with the first administrator created and signed in.
/// </summary>
public sealed class AdminHubFixture : IAsyncLifetime
{
    public HubProcess Process { get; } = new();
    public string AdminToken { get; private set; } = string.Empty;
    public HttpStatusCode HasAdministratorBefore { get; private set; }

    public async Task InitializeAsync()
    {
        HasAdministratorBefore = (await Process.Client.GetAsync("api/v1/Users/has-administrator")).StatusCode;
        await Process.CreateAdministratorAsync();
        AdminToken = await Process.AccessTokenAsync();
    }

    public Task DisposeAsync()
    {
        Process.Dispose();
        return Task.CompletedTask;
    }
}
