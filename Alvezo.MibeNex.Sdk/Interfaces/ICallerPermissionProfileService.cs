/*
 * Works out the permission profile of the caller of a request from its access token.
 */
using Alvezo.MibeNex.Sdk.Models;
using Microsoft.AspNetCore.Http;

namespace Alvezo.MibeNex.Sdk.Interfaces;

public interface ICallerPermissionProfileService
{
    Task<PermissionProfile> GetCallerPermissionProfileAsync(HttpRequest httpRequest);
}
