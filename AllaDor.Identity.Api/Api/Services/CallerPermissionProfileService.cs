/*
 * Builds the permission profile of an HTTP request's caller from its access token. The token is
 * checked as an access token: a missing or invalid token gets the empty profile, and a service
 * token gets the service profile without any role lookup. A user token gets the permissions and
 * resources collected from its roles. Any exception is logged and also ends in the empty profile,
 * so callers never see a throw.
 */
using Alvezo.MibeNex.Sdk.Interfaces;
using Alvezo.MibeNex.Sdk.Models;

using MibeNex.Identity.Core.Extensions;
using Microsoft.AspNetCore.Http;

namespace MibeNex.Identity.Api.Services;

public class CallerPermissionProfileService : ICallerPermissionProfileService
{
    private readonly ILogger<CallerPermissionProfileService> logger;
    private readonly MibeNex.Identity.Interfaces.ITokenService tokenService;
    private readonly MibeNex.Identity.Interfaces.IRoleService roleService;

    public CallerPermissionProfileService(
        ILogger<CallerPermissionProfileService> logger,
        MibeNex.Identity.Interfaces.ITokenService tokenService,
        MibeNex.Identity.Interfaces.IRoleService roleService)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

        this.tokenService = tokenService ?? throw new ArgumentNullException(nameof(tokenService));

        this.roleService = roleService ?? throw new ArgumentNullException(nameof(roleService));
    }

    public async Task<PermissionProfile> GetCallerPermissionProfileAsync(HttpRequest httpRequest)
    {
        try
        {
            string accessToken = httpRequest.GetAccessToken();

            if (string.IsNullOrEmpty(accessToken))
            {
                logger.LogError("No Access Token");
                return PermissionProfile.EmptyPermissionProfile();
            }

            var tokenInfo = tokenService.GetTokenInfo(accessToken, MibeNex.Identity.Interfaces.TokenType.Access);

            if (!tokenInfo.isValid)
            {
                return PermissionProfile.EmptyPermissionProfile();
            }

            if (tokenInfo.isService)
            {
                return PermissionProfile.ServicePermissionProfile();
            }

            // The three role queries run one after another on the same role ids; hasAllResources
            // is passed to UserPermissionProfile alongside the explicit resource list.
            IEnumerable<Guid> permissions = await roleService.GetPermissionsFromRolesByIdsAsync(tokenInfo.Roles);
            bool hasAllResources = await roleService.HasAllResourcesForRolesAsync(tokenInfo.Roles);

            IEnumerable<Guid> resources = await roleService.GetResourcesFromRolesByIdsAsync(tokenInfo.Roles, t => t.ResourceId);

            return PermissionProfile.UserPermissionProfile(permissions, resources, hasAllResources);
        }
        catch (Exception exc)
        {
            // The full exception text is logged, and the method then falls through to the empty
            // profile below.
            logger.LogError($"GetCallerPermissionProfile failed. {exc}");
        }

        return PermissionProfile.EmptyPermissionProfile();
    }
}
