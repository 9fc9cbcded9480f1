/*
 * Resource discovery through the hub: services and resources register, are queried through the
 * caller's permission profile, change state, tags and names, are deleted, notify subscribers and
 * are reached through the reverse proxy.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace MibeNex.Tests;

/// <summary>
/// Exercises the resource-discovery HTTP API end to end against one hub process shared through
/// AdminHubFixture, calling it with the fixture's administrator token. CallAsync is used where the
/// JSON result is read, and SendAsync where the status code or raw body is checked. The helpers
/// register a service through ServiceConnect and attach children through ConnectResources, with
/// fresh GUIDs so tests on the shared hub cannot collide. ServeOnce supplies a one-request HTTP
/// backend that the proxy tests register as a service's target. ProxyRestartTests and WatchdogTests
/// each start their own hub: one to reuse a data directory across a restart, one to shorten the
/// watchdog timings.
/// </summary>
public sealed class ResourceDiscoveryTests : IClassFixture<AdminHubFixture>
{
    private const string Resources = "api/1.0/Resources/";
    private readonly HubProcess _hub;
    private readonly string _admin;

    public ResourceDiscoveryTests(AdminHubFixture hub)
    {
        _hub = hub.Process;
        _admin = hub.AdminToken;
    }

    private async Task<Guid> ConnectServiceAsync(int proxyPort = 0, string? name = null)
    {
        var id = Guid.NewGuid();
        var proxy = proxyPort == 0 ? null : new { useHttps = false, dnsNameOrIp = "127.0.0.1", port = proxyPort };
        await _hub.CallAsync(HttpMethod.Post, Resources + "ServiceConnect", _admin, new
        {
            id, name = name ?? "Service " + id, description = "d", dnsNameOrIP = "127.0.0.1", version = "1",
            tags = new[] { "service" }, attributes = new Dictionary<string, string> { ["vendor"] = "acme" }, proxyParameter = proxy
        });
        return id;
    }

    /// <summary>
    /// Registers count children under parent in one ConnectResources batch and returns their ids.
    /// The response lists the entries that failed, so an empty array means all were stored. Each
    /// child's serial attribute is its own id, which gives the attribute query exactly one match.
    /// </summary>
    private async Task<Guid[]> ConnectChildrenAsync(Guid parent, int count)
    {
        var children = Enumerable.Range(0, count).Select(_ => Guid.NewGuid()).ToArray();
        var failed = await _hub.CallAsync(HttpMethod.Post, Resources + "ConnectResources", _admin, children.Select(c => new
        {
            id = c, name = "cam " + c, tags = new[] { "device" }, parentResourceId = parent,
            attributes = new Dictionary<string, string> { ["serial"] = c.ToString() }
        }));
        Assert.Empty(failed!.AsArray());
        return children;
    }

    /// <summary>
    /// Reads the numeric state of a resource from GetResourceState.
    /// </summary>
    private async Task<int> StateOf(Guid id)
        => (int)(await _hub.CallAsync(HttpMethod.Get, Resources + $"GetResourceState/{id}", _admin))!["state"]!;

    [Fact]
    public async Task A_service_registers_with_children_and_disconnecting_one_turns_the_parent_to_warning()
    {
        var service = await ConnectServiceAsync();
        var children = await ConnectChildrenAsync(service, 2);
        var listed = await _hub.CallAsync(HttpMethod.Get, Resources + $"GetChildResources/{service}", _admin);
        // GetChildResources returns key/value objects; both sides are sorted because only the set
        // of ids is checked.
        Assert.Equal(children.Order(), listed!.AsArray().Select(kv => Guid.Parse((string)kv!["key"]!)).Order());
        Assert.Equal(2, await StateOf(service));

        // Disconnecting one of the two children gives it state 4 and moves the parent from 2 to 3,
        // while the other child stays connected.
        await _hub.CallAsync(HttpMethod.Post, Resources + "DisconnectResources", _admin, new[] { children[1] });
        Assert.Equal(4, await StateOf(children[1]));
        Assert.Equal(3, await StateOf(service));

        await _hub.CallAsync(HttpMethod.Post, Resources + "Ping", _admin, service);
        await _hub.CallAsync(HttpMethod.Post, Resources + "ServiceDisconnect", _admin, service);
        // Once the service is disconnected, a further Ping is refused with 409 Conflict, so
        // SendAsync is used to read the status.
        Assert.Equal(HttpStatusCode.Conflict, (await _hub.SendAsync(HttpMethod.Post, Resources + "Ping", _admin, service)).StatusCode);
    }

    [Fact]
    public async Task Queries_find_resources_by_tag_attribute_and_id()
    {
        var service = await ConnectServiceAsync();
        var child = (await ConnectChildrenAsync(service, 1))[0];
        // The tag is added as Outdoor; the checks below find it as lowercase outdoor, not
        // system-defined, beside the tag device given at registration.
        await _hub.CallAsync(HttpMethod.Post, Resources + $"AddTagsToResource?resourceId={child}", _admin, new[] { "Outdoor" });

        // Runs a GET and returns the key of every returned pair as a Guid.
        async Task<List<Guid>> Ids(string query) => (await _hub.CallAsync(HttpMethod.Get, Resources + query, _admin))!.AsArray()
            .Select(kv => Guid.Parse((string)kv!["key"]!)).ToList();
        Assert.Contains(child, await Ids("GetResources?tags=device"));
        // The service is tagged only service, so a device query must skip it.
        Assert.DoesNotContain(service, await Ids("GetResources?tags=device"));
        Assert.Equal([child], await Ids($"GetResourcesByAttribute?attributeKey=serial&attributeValue={child}"));
        Assert.Equal([child], (await Ids($"GetResourcesByIds?resourceIds={child}")));
        // GetResourcesExtended filters on the registration tag and the user-added tag separately.
        Assert.Contains(child, await Ids("GetResourcesExtended?systemTags=device&userTags=outdoor"));
        Assert.DoesNotContain(child, await Ids("GetResourcesWithUI"));

        var resource = await _hub.CallAsync(HttpMethod.Get, Resources + $"GetResource/{child}", _admin);
        Assert.Equal(service.ToString(), (string)resource!["parentIds"]![0]!);
        Assert.Contains(resource["tags"]!.AsArray(), t => (string)t!["name"]! == "outdoor" && !(bool)t["isSystemDefined"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await _hub.SendAsync(HttpMethod.Get, Resources + $"GetResource/{Guid.NewGuid()}", _admin)).StatusCode);
    }

    [Fact]
    public async Task A_user_whose_role_holds_one_resource_sees_only_that_one()
    {
        var service = await ConnectServiceAsync();
        var children = await ConnectChildrenAsync(service, 2);
        // A fresh email per run keeps repeated user creation on the shared hub from clashing.
        string email = $"viewer-{Guid.NewGuid():N}@hub.example";
        var user = await _hub.CreateRegisteredUserAsync(_admin, email, "Viewer-Password-1");
        var group = await _hub.CallAsync(HttpMethod.Post, "api/v1/Groups", _admin, new { name = "G" + Guid.NewGuid(), description = "d" });
        var role = await _hub.CallAsync(HttpMethod.Post, "api/v1/Roles", _admin, new { name = "R" + Guid.NewGuid(), description = "d" });
        var resources = await _hub.CallAsync(HttpMethod.Post, "api/v1/ResourceGroups", _admin, new { name = "RG" + Guid.NewGuid(), description = "d", hasAllResources = false });
        // Permission chain built by the admin: a resource group holding children[0] alone, granted
        // to a role, the role granted to a group, and the viewer added to the group.
        await _hub.CallAsync(HttpMethod.Post, $"api/v1/ResourceGroups/{resources!["id"]}/resources", _admin, new[] { new { resourceId = children[0], name = "cam" } });
        await _hub.CallAsync(HttpMethod.Post, $"api/v1/Roles/{role!["id"]}/resourceGroups", _admin, new[] { resources["id"] });
        await _hub.CallAsync(HttpMethod.Post, $"api/v1/Groups/{group!["id"]}/roles", _admin, new[] { role["id"] });
        await _hub.CallAsync(HttpMethod.Post, $"api/v1/Groups/{group["id"]}/users", _admin, new[] { user });
        string token = await _hub.AccessTokenAsync(email, "Viewer-Password-1");

        // Listing through the viewer's token returns exactly one entry, the granted child, and
        // neither the service nor the other child.
        var seen = (await _hub.CallAsync(HttpMethod.Get, Resources + "GetResources", token))!.AsArray();
        Assert.Equal(children[0].ToString(), (string)seen.Single()!["key"]!);
        // A direct read of the ungranted child answers 403 rather than 404, and deleting even the
        // granted child is refused too.
        Assert.Equal(HttpStatusCode.Forbidden, (await _hub.SendAsync(HttpMethod.Get, Resources + $"GetResource/{children[1]}", token)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await _hub.SendAsync(HttpMethod.Delete, Resources + "DeleteResources", token, new[] { children[0] })).StatusCode);
    }

    [Fact]
    public async Task Resource_state_tags_and_service_metadata_change()
    {
        var service = await ConnectServiceAsync();
        var child = (await ConnectChildrenAsync(service, 1))[0];
        // State 3 is set together with a message, and only the message is read back.
        await _hub.CallAsync(HttpMethod.Post, Resources + $"UpdateResourceState?resourceId={child}", _admin, new { state = 3, message = "lens dirty" });
        var state = await _hub.CallAsync(HttpMethod.Get, Resources + $"GetResourceState/{child}", _admin);
        Assert.Equal("lens dirty", (string)state!["stateMessage"]!);

        await _hub.CallAsync(HttpMethod.Post, Resources + $"AddTagsToResource?resourceId={child}", _admin, new[] { "garage" });
        Assert.Contains((await _hub.CallAsync(HttpMethod.Get, Resources + "GetTags", _admin))!.AsArray(), t => (string)t!["name"]! == "garage");
        // The tag to remove is sent as the request body, not as a query parameter.
        await _hub.CallAsync(HttpMethod.Delete, Resources + $"DeleteTagFromResource?resourceId={child}", _admin, "garage");
        Assert.DoesNotContain((await _hub.CallAsync(HttpMethod.Get, Resources + $"GetResource/{child}", _admin))!["tags"]!.AsArray(), t => (string)t!["name"]! == "garage");

        string name = "Renamed " + service;
        // The new name contains spaces, so it is escaped for the query string.
        await _hub.CallAsync(HttpMethod.Put, Resources + $"UpdateServiceName?serviceId={service}&serviceName={Uri.EscapeDataString(name)}", _admin);
        // The description travels in the parameter named serviceName; the readback shows it
        // landing in description, not in the name.
        await _hub.CallAsync(HttpMethod.Put, Resources + $"UpdateServiceDescription?serviceId={service}&serviceName=described", _admin);
        var renamed = await _hub.CallAsync(HttpMethod.Get, Resources + $"GetResource/{service}", _admin);
        Assert.Equal(name, (string)renamed!["name"]!);
        Assert.Equal("described", (string)renamed["description"]!);
    }

    [Fact]
    public async Task Deleting_resources_removes_them()
    {
        var service = await ConnectServiceAsync();
        var child = (await ConnectChildrenAsync(service, 1))[0];
        // A delete while the child is still connected fails with a body containing "is not
        // disconnected", so the child is disconnected first and only then deleted.
        var connected = await _hub.SendAsync(HttpMethod.Delete, Resources + "DeleteResources", _admin, new[] { child });
        Assert.Contains("is not disconnected", await connected.Content.ReadAsStringAsync());
        await _hub.CallAsync(HttpMethod.Post, Resources + "DisconnectResources", _admin, new[] { child });
        await _hub.CallAsync(HttpMethod.Delete, Resources + "DeleteResources", _admin, new[] { child });
        Assert.Equal(HttpStatusCode.NotFound, (await _hub.SendAsync(HttpMethod.Get, Resources + $"GetResource/{child}", _admin)).StatusCode);
    }

    [Fact]
    public async Task WebSocket_and_event_stream_subscribers_receive_notifications()
    {
        using var socket = new ClientWebSocket();
        // The bearer token goes in a header of the WebSocket handshake request.
        socket.Options.SetRequestHeader("Authorization", "Bearer " + _admin);
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{_hub.HttpPort}/api/1.0/Subscription/WebSocketSubscription?resourcePath=resources"), default);
        // The event-stream subscriber is registered separately: Subscribe returns an id, and the
        // Subscription request with that id streams the events.
        string subscription = (string)(await _hub.CallAsync(HttpMethod.Get, "api/1.0/Subscription/Subscribe?resourcePath=resources", _admin))!["subscriptionId"]!;
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/1.0/Subscription/Subscription?subscriptionId={subscription}");
        request.Headers.Authorization = new("Bearer", _admin);
        // The event stream answers with its first event (queued since Subscribe), so it is awaited
        // after the registration.
        var streaming = _hub.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

        // Registering a service is the event both subscribers must report.
        var service = await ConnectServiceAsync();
        using var stream = await streaming;
        using var events = new StreamReader(await stream.Content.ReadAsStreamAsync());

        var buffer = new byte[65536];
        // One 10 s token bounds every socket receive and stream read, so a missing notification
        // fails the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        JsonNode message;
        do
        {
            // Each receive is parsed on its own as one JSON message; notifications about other
            // resources, from other tests on the shared hub, are skipped until the one for this
            // service arrives.
            var received = await socket.ReceiveAsync(buffer, timeout.Token);
            message = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count))!;
        } while ((string)message["resource"]!["id"]! != service.ToString());
        Assert.Equal("connected", (string)message["operation"]!);
        string line;
        // Reads the event stream line by line until one names the service; the six-character
        // "data: " prefix is cut off before parsing.
        do
            line = (await events.ReadLineAsync(timeout.Token))!;
        while (!line.Contains(service.ToString()));
        Assert.StartsWith("data: ", line);
        Assert.Equal("connected", (string)JsonNode.Parse(line[6..])!["operation"]!);
    }

    /// <summary>
    /// A service on a free loopback port that answers one request with the path it was asked for.
    /// </summary>
    internal static (HttpListener Listener, int Port, Task Served) ServeOnce()
    {
        int port = HubProcess.FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers one request, then the task ends; callers await Served to confirm the backend was
        // reached, and dispose Listener.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            // Echoing the path shows what the proxy forwarded: a request for {service}/video/1
            // arrives as /video/1.
            var body = Encoding.UTF8.GetBytes("served " + context.Request.Url!.AbsolutePath);
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        return (listener, port, serve);
    }

    [Fact]
    public async Task The_proxy_reaches_a_registered_service_and_an_unknown_guid_path_answers_503()
    {
        // A proxy host containing a space makes ServiceConnect fail with 500.
        var bad = await _hub.SendAsync(HttpMethod.Post, Resources + "ServiceConnect", _admin, new
        {
            id = Guid.NewGuid(), name = "Bad address", dnsNameOrIP = "127.0.0.1", tags = new[] { "service" },
            proxyParameter = new { dnsNameOrIp = "bad host", port = 8000 }
        });
        Assert.Equal(HttpStatusCode.InternalServerError, bad.StatusCode);
        Assert.Equal("", (string)JsonNode.Parse(await bad.Content.ReadAsStringAsync())!["ErrorStack"]!);

        var (listener, port, serve) = ServeOnce();
        using var _ = listener;
        var service = await ConnectServiceAsync(port);

        // A path that starts with a registered service id, not the API prefix, is forwarded by the
        // hub to that service's proxy target, and the backend's text comes back as the result.
        var proxied = await _hub.CallAsync(HttpMethod.Get, $"{service}/video/1", _admin);
        Assert.Equal("served /video/1", (string)proxied!);
        await serve;

        // A GUID with no registered service answers 503 with the JSON error service_unavailable.
        var unknown = await _hub.SendAsync(HttpMethod.Get, $"{Guid.NewGuid()}/video/1", _admin);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, unknown.StatusCode);
        Assert.Equal("service_unavailable", (string)JsonNode.Parse(await unknown.Content.ReadAsStringAsync())!["error"]!);
    }

    [Fact]
    public async Task Health_state_settings_are_read_and_written()
    {
        // Reads the default 30, writes 45 and reads it back, then writes 30 again so the other
        // tests on the shared hub see the default.
        Assert.Equal(30, (int)(await _hub.CallAsync(HttpMethod.Get, "api/1.0/HealthStates/Settings", _admin))!["timeout"]!);
        await _hub.CallAsync(HttpMethod.Post, "api/1.0/HealthStates/Settings", _admin, new { timeout = 45 });
        Assert.Equal(45, (int)(await _hub.CallAsync(HttpMethod.Get, "api/1.0/HealthStates/Settings", _admin))!["timeout"]!);
        await _hub.CallAsync(HttpMethod.Post, "api/1.0/HealthStates/Settings", _admin, new { timeout = 30 });
    }

    [Fact]
    public async Task Each_batch_of_a_service_moves_its_transaction_id_on()
    {
        var service = await ConnectServiceAsync();
        // Reads the current transaction id of the batches registered under a root resource.
        async Task<int> TransactionId(object root) => (int)(await _hub.CallAsync(HttpMethod.Get, Resources + $"RegisterResources/{root}/TransactionId", _admin))!;
        await ConnectChildrenAsync(service, 1);
        // Each ConnectResources batch moves the id on by one, from 1 after the first to 2 after
        // the second; a root the hub does not know answers -1.
        Assert.Equal(1, await TransactionId(service));
        await ConnectChildrenAsync(service, 1);
        Assert.Equal(2, await TransactionId(service));
        Assert.Equal(-1, await TransactionId(Guid.NewGuid()));
    }

    [Fact]
    public async Task A_child_of_an_unknown_parent_fails_and_stores_nothing()
    {
        var service = await ConnectServiceAsync();
        Guid good = Guid.NewGuid(), bad = Guid.NewGuid();
        // One batch holds a child of the service and a child of a random, unregistered parent;
        // only the second comes back as failed.
        var failed = await _hub.CallAsync(HttpMethod.Post, Resources + "ConnectResources", _admin, new[]
        {
            new { id = good, name = "cam " + good, tags = new[] { "device" }, parentResourceId = service },
            new { id = bad, name = "cam " + bad, tags = new[] { "device" }, parentResourceId = Guid.NewGuid() }
        });
        Assert.Equal(bad.ToString(), (string)failed!.AsArray().Single()!["id"]!);
        // The good child is still stored despite the failure beside it in the batch, while the
        // failed one has neither a resource nor a state.
        Assert.Contains(good.ToString(), (await _hub.CallAsync(HttpMethod.Get, Resources + "GetResources", _admin))!.ToJsonString());
        Assert.Equal(HttpStatusCode.NotFound, (await _hub.SendAsync(HttpMethod.Get, Resources + $"GetResource/{bad}", _admin)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _hub.SendAsync(HttpMethod.Get, Resources + $"GetResourceState/{bad}", _admin)).StatusCode);
    }
}

/// <summary>
/// Two hub processes are started one after the other over the same temporary data directory, so
/// whatever the hub persists there outlives the first process.
/// </summary>
public sealed class ProxyRestartTests
{
    [Fact]
    public async Task After_a_restart_the_proxy_reaches_a_connected_service_over_its_own_scheme()
    {
        string data = Directory.CreateTempSubdirectory("hub").FullName;
        var (listener, port, serve) = ResourceDiscoveryTests.ServeOnce();
        using var _ = listener;
        var id = Guid.NewGuid();
        // First run: create the administrator and register a service with a plain-http proxy
        // target, then stop the hub at the end of the block.
        using (var hub = new HubProcess(null, data))
        {
            await hub.CreateAdministratorAsync();
            await hub.CallAsync(HttpMethod.Post, "api/1.0/Resources/ServiceConnect", await hub.AccessTokenAsync(), new
            {
                id, name = "Plain http", dnsNameOrIP = "127.0.0.1", tags = new[] { "service" },
                proxyParameter = new { useHttps = false, dnsNameOrIp = "127.0.0.1", port }
            });
        }
        // The second run neither creates the administrator nor reconnects the service, yet gets a
        // token and proxies {id}/live to the backend.
        using var restarted = new HubProcess(null, data);
        Assert.Equal("served /live", (string)(await restarted.CallAsync(HttpMethod.Get, $"{id}/live", await restarted.AccessTokenAsync()))!);
        await serve;
    }
}

/// <summary>
/// Starts its own hub with a 2 s service timeout and a 1 s health check interval, short enough to
/// see the watchdog act within the test.
/// </summary>
public sealed class WatchdogTests
{
    [Fact]
    public async Task The_watchdog_disconnects_a_service_whose_pings_stop()
    {
        using var hub = new HubProcess(new Dictionary<string, string>
        {
            ["WatchdogService:ServiceTimeoutSeconds"] = "2",
            ["WatchdogService:HealthCheckIntervalSeconds"] = "1"
        });
        await hub.CreateAdministratorAsync();
        string admin = await hub.AccessTokenAsync();
        var id = Guid.NewGuid();
        await hub.CallAsync(HttpMethod.Post, "api/1.0/Resources/ServiceConnect", admin, new { id, name = "Quiet", dnsNameOrIP = "127.0.0.1", tags = new[] { "service" } });
        // Pinging about once a second keeps each gap under the 2 s timeout, so the service still
        // reports 2.
        for (int i = 0; i < 3; i++)
        {
            await Task.Delay(1000);
            await hub.CallAsync(HttpMethod.Post, "api/1.0/Resources/Ping", admin, id);
        }
        Assert.Equal(2, (int)(await hub.CallAsync(HttpMethod.Get, $"api/1.0/Resources/GetResourceState/{id}", admin))!["state"]!);
        // With the pings stopped, polls every 200 ms, up to 50 times, for state 4, the value
        // disconnected children report in the discovery tests.
        int state = 0;
        for (int i = 0; i < 50 && state != 4; i++)
        {
            await Task.Delay(200);
            state = (int)(await hub.CallAsync(HttpMethod.Get, $"api/1.0/Resources/GetResourceState/{id}", admin))!["state"]!;
        }
        Assert.Equal(4, state);
    }
}
