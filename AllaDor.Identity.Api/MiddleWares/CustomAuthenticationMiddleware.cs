using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace MibeNex.Identity.MiddleWares;

public class CustomAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public CustomAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // First, check if the request contains a valid bearer token in the Authorization header
        if (context.Request.Headers.ContainsKey("Authorization"))
        {
            var result = await context.AuthenticateAsync("Bearer");
            if (result.Succeeded)
            {
                // If the bearer token is valid, set the user principal
                context.User = result.Principal;
            }
        }
        // If not, check if the request contains a valid cookie .AspNetCore.Cookies
        else if (context.Request.Cookies.ContainsKey(".AspNetCore.Cookies"))
        {
            var result = await context.AuthenticateAsync("Cookies");
            if (result.Succeeded)
            {
                // If the cookie is valid, set the user principal
                context.User = result.Principal;
            }
        }

        await _next(context);
    }
}

public static class CustomAuthenticationMiddlewareExtensions
{
    public static IApplicationBuilder UseCustomAuthentication(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<CustomAuthenticationMiddleware>();
    }
}
