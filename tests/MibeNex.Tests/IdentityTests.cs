/*
 * Identity through the hub: the first administrator, sign-in and tokens, permissions, user
 * management and its links, OpenID, service tokens and the error answers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace MibeNex.Tests;

/// <summary>
/// All tests share one hub and one administrator token from AdminHubFixture and run in no fixed
/// order, so each test makes its own users, groups and roles under unique names and reads only what
/// it made or what the seed holds.
/// </summary>
public sealed class IdentityTests : IClassFixture<AdminHubFixture>
{
    private readonly HubProcess _hub;
    private readonly string _admin;
    private readonly HttpStatusCode _hadAdministrator;

    public IdentityTests(AdminHubFixture hub)
    {
        _hub = hub.Process;
        _admin = hub.AdminToken;
        _hadAdministrator = hub.HasAdministratorBefore;
    }

    /// <summary>
    /// Ids of permissions created by
    /// Permissions_are_seeded_and_new_ones_join_the_administrator_set. The field is static because
    /// xUnit makes a new instance per test. The 17-permission check leaves these ids out, since new
    /// permissions join the administrator's set and that test may run first.
    /// </summary>
    private static readonly List<string> _customPermissions = [];

    /// <summary>
    /// Appends a GUID as 32 hex digits, e.g. "carol" gives "carol-" followed by 32 hex digits, so
    /// repeated runs never clash in the shared database.
    /// </summary>
    private static string Unique(string name) => $"{name}-{Guid.NewGuid():N}";

    [Fact]
    public async Task The_first_administrator_is_created_once()
    {
        // The fixture read has-administrator before creating the account, when it answered 404.
        Assert.Equal(HttpStatusCode.NotFound, _hadAdministrator);
        Assert.Equal("true", await _hub.Client.GetStringAsync("api/v1/Users/has-administrator"));
        var again = await _hub.Client.PostAsJsonAsync("api/v1/Users/administrator",
            new { email = "second@hub.example", firstName = "S", lastName = "A", password = HubApi.AdminPassword });
        // A second administrator is refused once one exists, whatever its email.
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Equal("Administrator account already created", (string)(await again.Content.ReadFromJsonAsync<JsonObject>())!["ErrorMessage"]!);
    }

    [Fact]
    public async Task Sign_in_sets_cookies_by_default_and_returns_tokens_in_the_body_on_request()
    {
        // Without the token-transport header, the tokens go to cookies.
        var response = await _hub.Client.PostAsync("api/v1/OAuth/token", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["username"] = HubApi.AdminEmail, ["password"] = HubApi.AdminPassword, ["client_id"] = "hub" }));
        var cookies = response.Headers.GetValues("Set-Cookie").ToList();
        // A JWT starts with "ey", the base64url form of its opening '{"'.
        Assert.Contains(cookies, c => c.StartsWith("Authorization=ey"));
        Assert.Contains(cookies, c => c.StartsWith("refresh=ey"));
        // In cookie mode the body still has access_token, but empty.
        Assert.Equal("", (string)(await response.Content.ReadFromJsonAsync<JsonObject>())!["access_token"]!);
        using var withCookie = new HttpRequestMessage(HttpMethod.Get, "api/1.0/AlvezoHubInfo/applicationversion");
        // Only the name=value part of the Set-Cookie line is sent back, without its attributes.
        withCookie.Headers.Add("Cookie", cookies.First(c => c.StartsWith("Authorization=")).Split(';')[0]);
        Assert.Equal(HttpStatusCode.OK, (await _hub.Client.SendAsync(withCookie)).StatusCode);

        var body = await _hub.SignInAsync();
        Assert.StartsWith("ey", (string)body["access_token"]!);
        Assert.Equal("Ada Admin", (string)body["loginInformation"]!["userName"]!);

        // No client_id here; the wrong password alone gives the InvalidPassword answer.
        var wrong = await _hub.Client.PostAsync("api/v1/OAuth/token", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["username"] = HubApi.AdminEmail, ["password"] = "wrong" }));
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal("InvalidPassword", (string)(await wrong.Content.ReadFromJsonAsync<JsonObject>())!["AdditionalInfo"]!);
    }

    [Fact]
    public async Task A_refresh_token_renews_the_tokens_once()
    {
        string refresh = (string)(await _hub.SignInAsync())["refresh_token"]!;
        // Sends the token as a cookie and asks for the new tokens in the body.
        var renewed = await Refresh(refresh);
        Assert.Equal(HttpStatusCode.OK, renewed.StatusCode);
        Assert.StartsWith("ey", (string)(await renewed.Content.ReadFromJsonAsync<JsonObject>())!["access_token"]!);
        // A second use of the same refresh token must fail.
        await AssertSpent(refresh);
    }

    [Fact]
    public async Task The_refresh_middleware_renews_a_missing_access_cookie()
    {
        string refresh = (string)(await _hub.SignInAsync())["refresh_token"]!;
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/1.0/AlvezoHubInfo/applicationversion");
        // Only the refresh cookie is sent, with no access token; the middleware issues a new
        // Authorization cookie and lets the request through, which spends the refresh token.
        request.Headers.Add("Cookie", "refresh=" + refresh);
        var response = await _hub.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("1.1.2+3.3", (string)(await response.Content.ReadFromJsonAsync<JsonObject>())!["backendVersion"]!);
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith("Authorization=ey"));
        await AssertSpent(refresh);
    }

    [Fact]
    public async Task Sign_out_clears_the_cookies_and_spends_the_refresh_token()
    {
        var tokens = await _hub.SignInAsync();
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/OAuth/signout");
        // Sign-out gets both the bearer token and the refresh cookie, and it spends the refresh
        // token.
        request.Headers.Authorization = new("Bearer", (string)tokens["access_token"]!);
        request.Headers.Add("Cookie", "refresh=" + (string)tokens["refresh_token"]!);
        var response = await _hub.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Authorization is answered with an empty value.
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith("Authorization=;"));
        await AssertSpent((string)tokens["refresh_token"]!);
    }

    [Fact]
    public async Task Change_password_refuses_a_weak_password_with_the_requirements()
    {
        string email = Unique("carol") + "@hub.example";
        // The user sets a password through the registration link, so it can sign in at once.
        await _hub.CreateRegisteredUserAsync(_admin, email, "Carol-Password-1");
        string token = await _hub.AccessTokenAsync(email, "Carol-Password-1");

        // Gives 409 with the policy in the body; its minPasswordLength of 14 matches the
        // minPasswordLength system setting read in another test.
        var weak = await _hub.SendAsync(HttpMethod.Post, "api/v1/OAuth/change-password", token, new { currentPassword = "Carol-Password-1", newPassword = "short" });
        Assert.Equal(HttpStatusCode.Conflict, weak.StatusCode);
        Assert.Equal(14, (int)(await weak.Content.ReadFromJsonAsync<JsonObject>())!["minPasswordLength"]!);

        // CallAsync asserts success; the sign-in after it confirms the new password.
        await _hub.CallAsync(HttpMethod.Post, "api/v1/OAuth/change-password", token, new { currentPassword = "Carol-Password-1", newPassword = "Carol-Password-2" });
        await _hub.AccessTokenAsync(email, "Carol-Password-2");
    }

    [Fact]
    public async Task The_administrator_holds_all_17_permissions_and_reads_the_hub_version()
    {
        var profile = await _hub.CallAsync(HttpMethod.Get, "api/v1/OAuth/permission-profile", _admin);
        // Custom permissions made by other tests are left out of the count.
        Assert.Equal(17, profile!["permissions"]!.AsArray().Count(p => !_customPermissions.Contains((string)p!)));
        Assert.True((bool)profile["hasAllResources"]!);
        var version = await _hub.CallAsync(HttpMethod.Get, "api/1.0/AlvezoHubInfo/applicationversion", _admin);
        Assert.Equal("1.1.1", (string)version!["hubFrontendVersion"]!);
    }

    [Fact]
    public async Task A_permission_reaches_a_user_through_group_role_and_permission_set()
    {
        string email = Unique("dave") + "@hub.example";
        var userId = await _hub.CreateRegisteredUserAsync(_admin, email, "Dave-Password-1");
        string token = await _hub.AccessTokenAsync(email, "Dave-Password-1");
        // A token without the permission gets 403; a request without a token gets 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await _hub.SendAsync(HttpMethod.Get, "api/v1/Users", token)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _hub.SendAsync(HttpMethod.Get, "api/v1/Users", null)).StatusCode);

        var group = await _hub.CallAsync(HttpMethod.Post, "api/v1/Groups", _admin, new { name = Unique("Readers"), description = "d" });
        var role = await _hub.CallAsync(HttpMethod.Post, "api/v1/Roles", _admin, new { name = Unique("Reader"), description = "d" });
        // One permission id; the role later reports it as List Users.
        var set = await _hub.CallAsync(HttpMethod.Post, "api/v1/PermissionSets/with-permissions", _admin,
            new { name = Unique("List users"), description = "d", permissions = new[] { "eb632c8a-0198-7001-8c69-735573650000" } });
        // The link bodies are arrays of ids, so several items can be linked in one call.
        await _hub.CallAsync(HttpMethod.Post, $"api/v1/Groups/{group!["id"]}/users", _admin, new[] { userId });
        await _hub.CallAsync(HttpMethod.Post, $"api/v1/Groups/{group["id"]}/roles", _admin, new[] { role!["id"] });
        await _hub.CallAsync(HttpMethod.Post, $"api/v1/Roles/{role["id"]}/permissionSets", _admin, new[] { set!["id"] });

        // A fresh token is taken after the links are made; the test then expects it to list users.
        token = await _hub.AccessTokenAsync(email, "Dave-Password-1");
        Assert.Equal(HttpStatusCode.OK, (await _hub.SendAsync(HttpMethod.Get, "api/v1/Users", token)).StatusCode);
        // The chain grants only that permission, so listing roles stays forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await _hub.SendAsync(HttpMethod.Get, "api/v1/Roles", token)).StatusCode);
        var rolePermissions = await _hub.CallAsync(HttpMethod.Get, $"api/v1/Roles/{role["id"]}/permissions", _admin);
        // The role's permissions are resolved through its permission sets; Single fails if there
        // is more than one.
        Assert.Equal("List Users", (string)rolePermissions!.AsArray().Single()!["name"]!);
    }

    [Fact]
    public async Task Users_are_created_found_listed_updated_and_deleted()
    {
        string email = Unique("eve") + "@hub.example";
        var created = await _hub.CallAsync(HttpMethod.Post, "api/v1/Users", _admin, new { email, firstName = "Eve", lastName = "E", phone = "1" });
        string id = (string)created!["id"]!;
        // The answer for a new user carries a password link with a req parameter.
        Assert.Contains("/setpassword?req=", (string)created["passwordToken"]!);
        // A batch of one gives back an array of one.
        var batch = await _hub.CallAsync(HttpMethod.Post, "api/v1/Users/batch", _admin, new[] { new { email = Unique("f") + "@hub.example", firstName = "F", lastName = "F", phone = "1" } });
        Assert.Single(batch!.AsArray());

        Assert.Equal(email, (string)(await _hub.CallAsync(HttpMethod.Get, $"api/v1/Users/{id}", _admin))!["email"]!);
        Assert.Equal(id, (string)(await _hub.CallAsync(HttpMethod.Get, $"api/v1/Users/find/{email}", _admin))!["id"]!);
        await _hub.CallAsync(HttpMethod.Put, $"api/v1/Users/{id}", _admin, new { email, firstName = "Evelyn", lastName = "E", phone = "2" });
        var list = await _hub.CallAsync(HttpMethod.Get, "api/v1/Users", _admin);
        Assert.Contains(list!.AsArray(), u => (string)u!["firstName"]! == "Evelyn");

        // The same email again is refused with 400.
        var duplicate = await _hub.SendAsync(HttpMethod.Post, "api/v1/Users", _admin, new { email, firstName = "X", lastName = "X", phone = "1" });
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);

        await _hub.CallAsync(HttpMethod.Delete, $"api/v1/Users/{id}", _admin);
        var gone = await _hub.SendAsync(HttpMethod.Get, $"api/v1/Users/{id}", _admin);
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
        // The error body uses the ErrorMessage key, as other error answers in these tests do.
        Assert.Contains("not found", (string)(await gone.Content.ReadFromJsonAsync<JsonObject>())!["ErrorMessage"]!);
    }

    [Fact]
    public async Task A_new_user_sets_a_password_by_the_registration_link_and_a_reset_issues_a_new_one()
    {
        string email = Unique("gina") + "@hub.example";
        var created = await _hub.CallAsync(HttpMethod.Post, "api/v1/Users", _admin, new { email, firstName = "Gina", lastName = "G", phone = "1" });
        var id = (string)created!["id"]!;
        // The token decoded from the link's req parameter by HubApi.RegistrationToken.
        string link = HubApi.RegistrationToken(created);

        // The link works without a bearer token; a weak password gives 409 and leaves the link
        // usable for the next call.
        var weak = await _hub.SendAsync(HttpMethod.Post, "api/v1/Users/set-password", null, new { id, token = link, password = "short" });
        Assert.Equal(HttpStatusCode.Conflict, weak.StatusCode);
        await _hub.CallAsync(HttpMethod.Post, "api/v1/Users/set-password", null, new { id, token = link, password = "Gina-Password-1" });
        await _hub.AccessTokenAsync(email, "Gina-Password-1");
        // After a successful use the same link is refused, so it works once.
        Assert.Equal(HttpStatusCode.BadRequest, (await _hub.SendAsync(HttpMethod.Post, "api/v1/Users/set-password", null, new { id, token = link, password = "Gina-Password-2" })).StatusCode);

        // A reset answers with the user and a new passwordToken, which is used the same way as the
        // registration link.
        var reset = await _hub.CallAsync(HttpMethod.Post, $"api/v1/Users/ResetPassword?userId={id}", _admin);
        await _hub.CallAsync(HttpMethod.Post, "api/v1/Users/set-password", null, new { id, token = HubApi.RegistrationToken(reset!), password = "Gina-Password-3" });
        await _hub.AccessTokenAsync(email, "Gina-Password-3");
        // A user who has set a password gets no new registration link; in IdentityStartTests an
        // expired registration does get one.
        Assert.Equal(HttpStatusCode.BadRequest, (await _hub.SendAsync(HttpMethod.Post, $"api/v1/Users/refresh-registertoken/{id}", _admin)).StatusCode);
    }

    [Fact]
    public async Task Groups_roles_and_permission_sets_are_managed_with_their_links()
    {
        var group = await _hub.CallAsync(HttpMethod.Post, "api/v1/Groups", _admin, new { name = Unique("Ops"), description = "d" });
        var role = await _hub.CallAsync(HttpMethod.Post, "api/v1/Roles", _admin, new { name = Unique("Op"), description = "d" });
        var set = await _hub.CallAsync(HttpMethod.Post, "api/v1/PermissionSets", _admin, new { name = Unique("Set"), description = "d" });
        string g = (string)group!["id"]!, r = (string)role!["id"]!, s = (string)set!["id"]!;

        // PUT replaces the set's permissions with this one id; reading the set back names it List
        // Groups.
        await _hub.CallAsync(HttpMethod.Put, $"api/v1/PermissionSets/{s}/permissions", _admin, new[] { "eb632c8b-0198-7001-8c69-7347726f0000" });
        await _hub.CallAsync(HttpMethod.Put, $"api/v1/Roles/{r}/permissionSets", _admin, new[] { s });
        await _hub.CallAsync(HttpMethod.Post, $"api/v1/Groups/{g}/roles", _admin, new[] { r });
        Assert.Equal(r, (string)(await _hub.CallAsync(HttpMethod.Get, $"api/v1/Groups/{g}", _admin))!["roles"]![0]!["id"]!);
        Assert.Equal(s, (string)(await _hub.CallAsync(HttpMethod.Get, $"api/v1/Roles/{r}", _admin))!["permissionSets"]![0]!["id"]!);
        var setEx = await _hub.CallAsync(HttpMethod.Get, $"api/v1/PermissionSets/{s}", _admin);
        // Permissions of a set come as pairs, with item1 the id and item2 the name.
        Assert.Equal("List Groups", (string)setEx!["permissions"]![0]!["item2"]!);

        var renamed = Unique("Renamed");
        await _hub.CallAsync(HttpMethod.Put, $"api/v1/Roles/{r}", _admin, new { name = renamed, description = "d" });
        Assert.Equal(renamed, (string)(await _hub.CallAsync(HttpMethod.Get, $"api/v1/Roles/find/{renamed}", _admin))!["name"]!);
        // Links are removed first, then the set, the role and the group are deleted.
        await _hub.CallAsync(HttpMethod.Delete, $"api/v1/Groups/{g}/roles", _admin, new[] { r });
        await _hub.CallAsync(HttpMethod.Delete, $"api/v1/Roles/{r}/permissionSets", _admin, new[] { s });
        await _hub.CallAsync(HttpMethod.Delete, $"api/v1/PermissionSets/{s}", _admin);
        await _hub.CallAsync(HttpMethod.Delete, $"api/v1/Roles/{r}", _admin);
        await _hub.CallAsync(HttpMethod.Delete, $"api/v1/Groups/{g}", _admin);
        // The seeded Administrators group cannot be deleted.
        Assert.Equal(HttpStatusCode.BadRequest, (await _hub.SendAsync(HttpMethod.Delete, "api/v1/Groups/" + await IdOf("api/v1/Groups/find/Administrators"), _admin)).StatusCode);
        string administrator = await IdOf("api/v1/Roles/find/Administrator");
        // Emptying the seeded Administrator role's permission sets is refused, and the role still
        // has sets afterwards.
        Assert.Equal(HttpStatusCode.BadRequest, (await _hub.SendAsync(HttpMethod.Put, $"api/v1/Roles/{administrator}/permissionSets", _admin, Array.Empty<string>())).StatusCode);
        Assert.NotEmpty((await _hub.CallAsync(HttpMethod.Get, $"api/v1/Roles/{administrator}", _admin))!["permissionSets"]!.AsArray());
    }

    [Fact]
    public async Task Permissions_are_seeded_and_new_ones_join_the_administrator_set()
    {
        var permissions = await _hub.CallAsync(HttpMethod.Get, "api/v1/Permissions", _admin);
        Assert.Contains(permissions!.AsArray(), p => (string)p!["name"]! == "Access Audit");
        string name = Unique("Custom");
        var created = await _hub.CallAsync(HttpMethod.Post, "api/v1/Permissions", _admin, new { name, description = "d", path = "Custom/" + name });
        // Recorded so the 17-permission test can leave it out.
        _customPermissions.Add((string)created!["id"]!);
        var adminSet = await _hub.CallAsync(HttpMethod.Get, "api/v1/PermissionSets/find/Default Administrator Permissions", _admin);
        // A new permission joins the seeded administrator set at once, found by its id in item1.
        Assert.Contains(adminSet!["permissions"]!.AsArray(), p => (string)p!["item1"]! == (string)created!["id"]!);
    }

    [Fact]
    public async Task Resource_groups_hold_resources_that_roles_grant()
    {
        // With hasAllResources false, the group grants only the resources added to it.
        var group = await _hub.CallAsync(HttpMethod.Post, "api/v1/ResourceGroups", _admin, new { name = Unique("Cams"), description = "d", hasAllResources = false });
        var role = await _hub.CallAsync(HttpMethod.Post, "api/v1/Roles", _admin, new { name = Unique("CamRole"), description = "d" });
        var resource = Guid.NewGuid();
        // Any GUID serves as a resource id; it is added together with a name.
        await _hub.CallAsync(HttpMethod.Post, $"api/v1/ResourceGroups/{group!["id"]}/resources", _admin, new[] { new { resourceId = resource, name = "cam 1" } });
        await _hub.CallAsync(HttpMethod.Post, $"api/v1/Roles/{role!["id"]}/resourceGroups", _admin, new[] { group["id"] });
        // The role's resources are resolved through its resource groups.
        var resources = await _hub.CallAsync(HttpMethod.Get, $"api/v1/Roles/{role["id"]}/resources", _admin);
        Assert.Equal(resource.ToString(), (string)resources![0]!["resourceId"]!);
        // Resources are removed by id alone.
        await _hub.CallAsync(HttpMethod.Delete, $"api/v1/ResourceGroups/{group["id"]}/resources", _admin, new[] { resource });
        Assert.Empty((await _hub.CallAsync(HttpMethod.Get, $"api/v1/ResourceGroups/{group["id"]}", _admin))!["resources"]!.AsArray());
    }

    [Fact]
    public async Task System_settings_hold_the_password_policy_token_leases_and_external_address()
    {
        // Setting values are strings, so 14 is compared as "14".
        Assert.Equal("14", (string)(await _hub.CallAsync(HttpMethod.Get, "api/v1/SystemSettings/minPasswordLength", _admin))!["value"]!);
        Assert.Equal("30", (string)(await _hub.CallAsync(HttpMethod.Get, "api/v1/SystemSettings/UserTokenLease", _admin))!["value"]!);
        // Only checks that the setting exists and can be read.
        await _hub.CallAsync(HttpMethod.Get, "api/v1/SystemSettings/AlvezoHubExternalAddress", _admin);
        // A new setting is created, changed with PUT and read back.
        await _hub.CallAsync(HttpMethod.Post, "api/v1/SystemSettings", _admin, new { id = "custom", value = "1" });
        await _hub.CallAsync(HttpMethod.Put, "api/v1/SystemSettings/custom", _admin, new { value = "2" });
        Assert.Equal("2", (string)(await _hub.CallAsync(HttpMethod.Get, "api/v1/SystemSettings/custom", _admin))!["value"]!);
    }

    [Fact]
    public async Task OpenId_publishes_its_configuration_the_public_key_and_user_info()
    {
        var configuration = JsonNode.Parse(await _hub.Client.GetStringAsync(".well-known/openid-configuration"));
        // jwks_uri ends in the certs path fetched next.
        Assert.EndsWith("/protocol/openid-connect/certs", (string)configuration!["jwks_uri"]!);
        var key = JsonNode.Parse(await _hub.Client.GetStringAsync("protocol/openid-connect/certs"))!["keys"]![0]!;
        Assert.Equal("RSA", (string)key["kty"]!);
        // The published key has no d member, which in a JWK is the RSA private exponent.
        Assert.Null(key["d"]);
        var info = await _hub.CallAsync(HttpMethod.Get, "protocol/openid-connect/userinfo", _admin);
        Assert.Equal(HubApi.AdminEmail, (string)info!["user"]!);
        // The userinfo answer gives the email as user, along with the role.
        Assert.Equal("Administrator", (string)info["role"]!);
    }

    [Fact]
    public async Task A_service_token_has_all_rights()
    {
        // CallAsync parses a JSON answer or wraps a plain-text one, so the cast reads the token
        // either way.
        string serviceToken = (string)(await _hub.CallAsync(HttpMethod.Get, "api/v1/OAuth/serviceToken?audience=camera-service", _admin))!;
        var profile = await _hub.CallAsync(HttpMethod.Get, "api/v1/OAuth/permission-profile", serviceToken);
        // hasAll is set for the service token, and with it the service token can list roles.
        Assert.True((bool)profile!["hasAll"]!);
        await _hub.CallAsync(HttpMethod.Get, "api/v1/Roles", serviceToken);
    }

    private async Task<string> IdOf(string path) => (string)(await _hub.CallAsync(HttpMethod.Get, path, _admin))!["id"]!;

    /// <summary>
    /// The hub's answer to a reused refresh token.
    /// </summary>
    private async Task AssertSpent(string refreshToken)
    {
        var response = await Refresh(refreshToken);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Refreshtoken was already used", (string)(await response.Content.ReadFromJsonAsync<JsonObject>())!["ErrorMessage"]!);
    }

    /// <summary>
    /// The token goes in the refresh cookie, and the new tokens come back in the body because of
    /// the token-transport header.
    /// </summary>
    private async Task<HttpResponseMessage> Refresh(string refreshToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/OAuth/refresh");
        request.Headers.Add("X-MibeNex-Token-Transport", "body");
        request.Headers.Add("Cookie", "refresh=" + refreshToken);
        return await _hub.Client.SendAsync(request);
    }
}
