/*
 * The config store through the hub: JSON and binary configs per user and per service.
 */
using System.Text.Json.Nodes;

namespace MibeNex.Tests;

/// <summary>
/// The class fixture shares one hub and one admin token with both tests, so configs left by one
/// test, such as billing.theme, are still there in the other.
/// </summary>
public sealed class ConfigStoreTests : IClassFixture<AdminHubFixture>
{
    private const string Store = "api/1.0/ConfigStore/";
    private readonly HubProcess _hub;
    private readonly string _admin;

    public ConfigStoreTests(AdminHubFixture hub)
    {
        _hub = hub.Process;
        _admin = hub.AdminToken;
    }

    [Fact]
    public async Task A_user_writes_lists_reads_updates_and_deletes_json_and_binary_configs()
    {
        // The key is the owner's id in square brackets followed by the name, for example
        // "[id]theme"; the pattern accepts any 36 hex digits and hyphens.
        string key = (string)(await _hub.CallAsync(HttpMethod.Post, Store + "Configs/JsonValue/theme", _admin, new { color = "blue" }))!;
        Assert.Matches(@"^\[[0-9a-f-]{36}\]theme$", key);
        await _hub.CallAsync(HttpMethod.Post, Store + "Configs/BinaryValue/blob", _admin, new byte[] { 1, 2, 3 });

        var list = (await _hub.CallAsync(HttpMethod.Get, Store + "Configs", _admin))!.AsArray();
        Assert.Equal(["blob", "theme"], list.Select(c => (string)c!["configName"]!).Order());
        Assert.Equal("blue", (string)(await _hub.CallAsync(HttpMethod.Get, Store + "Configs/JsonValue/theme", _admin))!["value"]!["color"]!);
        // Binary values come back as base64: bytes 1, 2, 3 give "AQID", and the single byte 4
        // later gives "BA==".
        Assert.Equal("AQID", (string)(await _hub.CallAsync(HttpMethod.Get, Store + "Configs/BinaryValue/blob", _admin))!["value"]!);

        // JSON values are updated with PUT on the same path, binary ones through a separate update
        // route. After one update the counter reads 1.
        await _hub.CallAsync(HttpMethod.Put, Store + "Configs/JsonValue/theme", _admin, new { color = "red" });
        await _hub.CallAsync(HttpMethod.Put, Store + "Configs/update/BinaryValue/blob", _admin, new byte[] { 4 });
        var theme = await _hub.CallAsync(HttpMethod.Get, Store + "Configs/JsonValue/theme", _admin);
        Assert.Equal("red", (string)theme!["value"]!["color"]!);
        Assert.Equal(1, (int)theme["counter"]!);
        Assert.Equal("BA==", (string)(await _hub.CallAsync(HttpMethod.Get, Store + "Configs/BinaryValue/blob", _admin))!["value"]!);

        // With serviceName the same name is stored as a separate config, listed as
        // "billing.theme", which deleting "theme" below leaves in place.
        await _hub.CallAsync(HttpMethod.Post, Store + "Configs/JsonValue/theme?serviceName=billing", _admin, new { invoice = "pdf" });
        Assert.Equal("pdf", (string)(await _hub.CallAsync(HttpMethod.Get, Store + "Configs/JsonValue/theme?serviceName=billing", _admin))!["value"]!["invoice"]!);

        await _hub.CallAsync(HttpMethod.Delete, Store + "Config/theme", _admin);
        await _hub.CallAsync(HttpMethod.Delete, Store + "Config/blob", _admin);
        var left = (await _hub.CallAsync(HttpMethod.Get, Store + "Configs", _admin))!.AsArray();
        Assert.Equal("billing.theme", (string)left.Single()!["configName"]!);
    }

    [Fact]
    public async Task A_service_keeps_its_own_configs_and_a_key_of_another_owner_is_refused()
    {
        // The admin obtains a service token for the audience "cameras"; requests that carry it act
        // as a service rather than as the user.
        string service = (string)(await _hub.CallAsync(HttpMethod.Get, "api/v1/OAuth/serviceToken?audience=cameras", _admin))!;
        var serviceId = Guid.NewGuid();

        async Task<JsonNode?> AsService(HttpMethod method, string path, object? body = null)
        {
            using var request = new HttpRequestMessage(method, path) { Content = body == null ? null : System.Net.Http.Json.JsonContent.Create(body) };
            request.Headers.Authorization = new("Bearer", service);
            // The service-id cookie carries a new GUID, and that GUID becomes the owner part of
            // the keys the service creates.
            request.Headers.Add("Cookie", "service-id=" + serviceId);
            var response = await _hub.Client.SendAsync(request);
            Assert.True(response.IsSuccessStatusCode);
            // Only a JSON response is parsed; anything else gives null.
            return response.Content.Headers.ContentType?.MediaType == "application/json" ? JsonNode.Parse(await response.Content.ReadAsStringAsync()) : null;
        }

        await AsService(HttpMethod.Post, Store + "Configs/JsonValue/layout", new { rows = 2 });
        var own = (await AsService(HttpMethod.Get, Store + "Configs"))!.AsArray();
        Assert.Equal($"[{serviceId}]layout", (string)own.Single()!["key"]!);
        // The user's list (404 while the user has no configs) holds none of the service's.
        var users = await _hub.SendAsync(HttpMethod.Get, Store + "Configs", _admin);
        Assert.DoesNotContain("layout", await users.Content.ReadAsStringAsync());

        // The user asks for the service's config by its full escaped key, owner part included, and
        // the store has to refuse it.
        var foreign = await _hub.SendAsync(HttpMethod.Get, Store + $"Configs/JsonValue/{Uri.EscapeDataString($"[{serviceId}]layout")}", _admin);
        Assert.False(foreign.IsSuccessStatusCode);
    }
}
