/*
 * Sign-in through an external OAuth provider (the stand-in of stubs/OAuthProvider): the sign-in
 * page, the provider list, the challenge, the callback and a request signed in by the cookie.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;

namespace MibeNex.Tests;

/// <summary>
/// Each test starts its own provider process on a free port and a hub pointed at it; Dispose stops
/// both.
/// </summary>
public sealed class ExternalSignInTests : IDisposable
{
    private readonly Process _provider;
    private readonly HubProcess _hub;
    /// <summary>
    /// Cookies and redirects are handled by hand, so each Location and Set-Cookie can be checked
    /// and passed on one step at a time.
    /// </summary>
    private readonly HttpClient _browser = new(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });

    public ExternalSignInTests()
    {
        int port = HubProcess.FreePort();
        // The provider's path is read from the test assembly's "OAuthProviderAssembly" metadata
        // entry.
        var stub = typeof(HubProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "OAuthProviderAssembly").Value!;
        var start = new ProcessStartInfo("dotnet", [stub, $"--urls=http://127.0.0.1:{port}"])
        {
            WorkingDirectory = Path.GetDirectoryName(stub)!,
            RedirectStandardOutput = true
        };
        _provider = Process.Start(start)!;
        // Reads output until "Now listening", so the hub is only started once the provider is up;
        // the loop also ends if output closes first.
        while (_provider.StandardOutput.ReadLine() is string line && !line.Contains("Now listening")) { }
        // Provider 0 is named "Stub" with its realm at the local port; the provider compares the
        // client id and secret with its Client settings.
        _hub = new HubProcess(new Dictionary<string, string>
        {
            ["OAuthProviders:0:Provider"] = "Stub",
            ["OAuthProviders:0:Realm"] = $"http://127.0.0.1:{port}",
            ["OAuthProviders:0:ClientId"] = "hub",
            ["OAuthProviders:0:ClientSecret"] = "hub-secret"
        });
    }

    [Fact]
    public async Task A_user_signs_in_through_the_provider_and_the_cookie_authenticates_requests()
    {
        Assert.Contains("action=\"/api/v1/OAuth/signin\"", await _hub.Client.GetStringAsync("api/v1/OAuth/signin"));
        Assert.Equal("[\"Stub\"]", await _hub.Client.GetStringAsync("api/v1/OAuth/Providers"));
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("api/v1/OAuth/signin", "Provider=Other")).StatusCode);

        var challenge = await Post("api/v1/OAuth/signin", "Provider=Stub");
        Assert.Equal(HttpStatusCode.Redirect, challenge.StatusCode);
        // The challenge redirects to the provider's /authorize, which approves at once and sends
        // back a redirect to signin-oauth carrying a code.
        var approved = await _browser.GetAsync(challenge.Headers.Location);
        Assert.StartsWith(_hub.BaseAddress + "signin-oauth?code=", approved.Headers.Location!.ToString());

        using var callback = new HttpRequestMessage(HttpMethod.Get, approved.Headers.Location);
        // The callback only succeeds with the cookies the hub set on the challenge.
        callback.Headers.Add("Cookie", Cookies(challenge));
        var signedIn = await _browser.SendAsync(callback);
        Assert.Equal("/swagger/index.html", signedIn.Headers.Location!.ToString());

        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_hub.BaseAddress, "api/1.0/AlvezoHubInfo/applicationversion"));
        request.Headers.Add("Cookie", Cookies(signedIn));
        // The cookie from the callback alone authenticates this call; the same call without it
        // gets 401.
        Assert.Equal(HttpStatusCode.OK, (await _browser.SendAsync(request)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _hub.Client.GetAsync("api/1.0/AlvezoHubInfo/applicationversion")).StatusCode);
    }

    private Task<HttpResponseMessage> Post(string path, string form)
        => _browser.PostAsync(new Uri(_hub.BaseAddress, path), new StringContent(form, null, "application/x-www-form-urlencoded"));

    /// <summary>
    /// Keeps only the name=value part of each Set-Cookie, dropping attributes such as path, and
    /// joins them into one Cookie header.
    /// </summary>
    private static string Cookies(HttpResponseMessage response)
        => string.Join("; ", response.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));

    public void Dispose()
    {
        _hub.Dispose();
        // Kill(true) ends the provider's whole process tree.
        _provider.Kill(true);
        _provider.Dispose();
        _browser.Dispose();
    }
}
