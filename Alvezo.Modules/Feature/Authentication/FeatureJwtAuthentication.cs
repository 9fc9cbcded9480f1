/*
 * Authentication for the hub: the default scheme "Bearer" takes a JSON web token from the
 * Authorization header, or else from the Authorization cookie, and checks it against the keys of
 * the registered ISigningKeyProvider (none registered: every token is refused). The cookie scheme
 * "Cookies" serves sign-ins through external providers.
 */
using Alvezo.Shared.Modules.Interfaces;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace Alvezo.Modules.Feature.Authentication;

public class FeatureJwtAuthentication : IMainBase
{
    public const string AccessTokenCookie = "Authorization";

    public static void InitializeModule(IModuleInitialization init)
    {
        init.RegisterServices(RegisterServices);
    }

    private static void RegisterServices(IServiceRegistration s)
    {
        s.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, o =>
            {
                o.MapInboundClaims = false;
                o.Events = new JwtBearerEvents
                {
                    OnMessageReceived = context =>
                    {
                        if (string.IsNullOrEmpty(context.Token) && !context.Request.Headers.ContainsKey("Authorization"))
                            context.Token = context.Request.Cookies[AccessTokenCookie];
                        return Task.CompletedTask;
                    }
                };
            })
            .AddCookie(CookieAuthenticationDefaults.AuthenticationScheme);

        s.Services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme).Configure<IServiceProvider>((o, provider) =>
        {
            o.TokenValidationParameters = JwtToken.ValidationParameters();
            o.TokenValidationParameters.IssuerSigningKeyResolver = (_, _, _, _) =>
                (IEnumerable<SecurityKey>?)provider.GetService<ISigningKeyProvider>()?.GetSigningKeysAsync().GetAwaiter().GetResult()
                ?? [];
        });
    }
}
