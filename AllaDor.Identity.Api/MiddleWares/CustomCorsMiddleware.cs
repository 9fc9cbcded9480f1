/*
 * Adds a middleware step that forwards every request unchanged to the next component. It reads and
 * writes no headers, so UseCustomCors only adds a pass-through step to the pipeline.
 */
using Microsoft.AspNetCore.Http;

namespace MibeNex.Identity.MiddleWares
{
    public class CustomCorsMiddleware
    {
        private readonly RequestDelegate _next;

        public CustomCorsMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            await _next(context);
        }
    }

    public static class CustomCorsMiddlewareExtensions
    {
        public static IApplicationBuilder UseCustomCors(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<CustomCorsMiddleware>();
        }
    }
}
