/*
 * Registers an external OAuth login handler for one configured provider. A provider named exactly
 * "GitHub" uses the GitHub handler, and any other name uses the generic OAuth handler, whose
 * endpoints are built from the Realm. Both handlers share the callback path, map the id, name and
 * email fields to claims, and run CreatingTicketAsync when a ticket is created. That callback
 * fetches the user-info document, applies the claim mappings, and adds access-token and provider
 * claims.
 */
using AspNet.Security.OAuth.GitHub;
using MibeNex.Identity.Api.Options;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Json;

public class OAuthProviderHelper
{
    private static readonly string _callbackPath = "/signin-oauth";

    private static void AddGitHub(
       AuthenticationBuilder builder, OAuthProviderOptions provider,
       Func<OAuthCreatingTicketContext, Task> onCreateTicket
    )
    {
        builder.AddGitHub(provider.Provider, options =>
        {
            // These option lambdas run when the handler's options are first built, not during
            // registration, so a missing ClientId or ClientSecret throws at that point.
            options.ClientId = provider.ClientId ?? throw new Exception(provider.Provider + " credentials required");
            options.ClientSecret = provider.ClientSecret ?? throw new Exception(provider.Provider + " credentials required");
            options.CallbackPath = _callbackPath;

            options.ClaimActions.MapJsonKey(ClaimTypes.NameIdentifier, "id");
            options.ClaimActions.MapJsonKey(ClaimTypes.Name, "name");
            options.ClaimActions.MapJsonKey(ClaimTypes.Email, "email");

            options.Events.OnCreatingTicket += onCreateTicket;
        });
    }

    public static void AddProvider(AuthenticationBuilder builder, OAuthProviderOptions providerOptions)
    {

        // The comparison is ordinal and case-sensitive, so "github" takes the generic branch.
        if (providerOptions.Provider == "GitHub")
        {
            AddGitHub(builder, providerOptions,
            CreatingTicketAsync
            );
        }
        else
        {
            builder.AddOAuth(providerOptions.Provider, options =>
            {
                var loginRealm = providerOptions.Realm;

                options.ClientId = providerOptions.ClientId ?? throw new Exception(providerOptions.Provider + " credentials required");
                options.ClientSecret = providerOptions.ClientSecret ?? throw new Exception(providerOptions.Provider + " credentials required");
                options.CallbackPath = _callbackPath;

                // For a Realm R the endpoints are R/authorize, R/token and R/userinfo. A null
                // Realm leaves only the relative suffixes.
                options.AuthorizationEndpoint = loginRealm + "/authorize";
                options.TokenEndpoint = loginRealm + "/token";
                options.UserInformationEndpoint = loginRealm + "/userinfo";

                options.SaveTokens = true;

                options.ClaimActions.MapJsonKey(ClaimTypes.NameIdentifier, "id");
                options.ClaimActions.MapJsonKey(ClaimTypes.Name, "name");
                options.ClaimActions.MapJsonKey(ClaimTypes.Email, "email");

                options.Events.OnCreatingTicket += CreatingTicketAsync;
            });
        }
    }

    internal static async Task CreatingTicketAsync(OAuthCreatingTicketContext context)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, context.Options.UserInformationEndpoint);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.AccessToken);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // ResponseHeadersRead returns as soon as the headers arrive, and the request is cancelled
        // if the client aborts. EnsureSuccessStatusCode throws on a non-success status, which ends
        // this callback with an exception.
        using var response = await context.Backchannel.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, context.HttpContext.RequestAborted);
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync();

        using var userInfo = JsonDocument.Parse(content);
        context.RunClaimActions(userInfo.RootElement);

        if (context.AccessToken != null)
            context.Identity?.AddClaim(new Claim("access_token", context.AccessToken));

        // The provider claim is always "GitHub", including for handlers registered through the
        // generic OAuth branch.
        context.Identity?.AddClaim(new Claim("provider", "GitHub"));
    }
}
