/*
 * Renews a browser session on the fly: when a request carries the refresh cookie but its access
 * cookie (Authorization) is missing or expired, the middleware trades the refresh token through
 * IRefreshTokenService, writes both new cookies to the response and lets the request go on
 * authenticated with the new access token. Endpoints open to anonymous callers (sign-in, the
 * refresh endpoint itself) are left alone, and a refresh that fails leaves the request as it is.
 */
using Alvezo.MibeNex.Sdk.Interfaces;
using Alvezo.Shared.Modules.Enumerations;
using Alvezo.Shared.Modules.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;

namespace Alvezo.MibeNex.Sdk.Extensions;

public class RefreshTokenMiddleware(IRefreshTokenService refreshTokenService, ILogger<RefreshTokenMiddleware> logger) : IMiddleware
{
    public const string AccessTokenCookie = "Authorization";
    public const string RefreshTokenCookie = "refresh";

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        var refreshToken = context.Request.Cookies[RefreshTokenCookie];
        if (!string.IsNullOrEmpty(refreshToken) && !context.Request.Headers.ContainsKey("Authorization")
            && context.GetEndpoint()?.Metadata.GetMetadata<IAllowAnonymous>() == null
            && IsMissingOrExpired(context.Request.Cookies[AccessTokenCookie]))
        {
            try
            {
                var response = await refreshTokenService.RefreshTokenAsync(refreshToken);
                if (response != null)
                {
                    AppendCookie(context, AccessTokenCookie, response.access_token, response.expires_in);
                    AppendCookie(context, RefreshTokenCookie, response.refresh_token, response.refresh_token_expires_in);
                    context.Request.Headers.Authorization = "Bearer " + response.access_token;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Access token could not be renewed from the refresh cookie.");
            }
        }
        await next(context);
    }

    private static bool IsMissingOrExpired(string? accessToken)
    {
        if (string.IsNullOrEmpty(accessToken))
            return true;
        try
        {
            return new JsonWebToken(accessToken).ValidTo <= DateTime.UtcNow;
        }
        catch (ArgumentException)
        {
            return true;
        }
    }

    private static void AppendCookie(HttpContext context, string key, string value, int expiresInSeconds)
    {
        context.Response.Cookies.Append(key, value, new CookieOptions
        {
            HttpOnly = true,
            Secure = true,
            SameSite = SameSiteMode.Lax,
            Expires = DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds)
        });
    }
}

public static class RefreshTokenMiddlewareExtensions
{
    public static void RegisterRefreshTokenMiddleWare(this IServiceRegistration registration)
    {
        registration.Services.AddTransient<RefreshTokenMiddleware>();
    }

    /// <summary>
    /// Places the middleware the given number of steps before authentication, so the renewed
    /// token is what authentication reads.
    /// </summary>
    public static void UseCustomTokenRefresh(this IRequestPipelineBuilder pipeline, int stepsBeforeAuthentication)
    {
        pipeline.Insert(PipelinePriority.High.Before(stepsBeforeAuthentication), app => app.UseMiddleware<RefreshTokenMiddleware>());
    }
}
