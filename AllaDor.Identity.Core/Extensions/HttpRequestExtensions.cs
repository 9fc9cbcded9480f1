/*
 * Reads the access token of a request: the bearer token of the Authorization header, else the
 * Authorization cookie.
 */
using Microsoft.AspNetCore.Http;

namespace MibeNex.Identity.Core.Extensions;

public static class HttpRequestExtensions
{
    public static string GetAccessToken(this HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return header["Bearer ".Length..].Trim();
        return request.Cookies["Authorization"] ?? string.Empty;
    }
}
