/*
 * Signs users in and manages their tokens. A user name and password, or a valid refresh token,
 * leads to a new access and refresh token pair built by BuildTokenResponseAsync, which reads lease
 * times from system settings and the issuer from server discovery. A refresh token that validates
 * is handed to the used-token store, and sign-out does the same. RemoveExpiredRefreshTokensAsync
 * purges that store and is called by a background loop. The class also issues service tokens,
 * reports user info from an access token, and changes a user's own password after checking the
 * current one.
 */
using MibeNex.Identity.Services;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Alvezo.MibeNex.Sdk.Models;
using MibeNex.Identity.Api.Exceptions;
using MibeNex.Identity.Core.Exceptions;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace MibeNex.Identity.Api.Services;

public class TokenAuthenticationService : ITokenAuthenticationService
{
    private readonly ILogger<TokenAuthenticationService> _logger;
    private readonly IManagementService _managementService;
    private readonly IPasswordService _passwordService;
    private readonly ITokenService _tokenService;
    private readonly IOptions<TokenOptions> _options;
    private readonly AllaDor.Identity.Api.Interfaces.IRefreshTokenStoreService refreshTokenStoreService;
    private readonly IServerDiscovery _serverDiscovery;

    public TokenAuthenticationService(ILogger<TokenAuthenticationService> logger, IManagementService managementService,
        IPasswordService passwordService,
        ITokenService tokenService, IOptions<TokenOptions> options,
        AllaDor.Identity.Api.Interfaces.IRefreshTokenStoreService refreshTokenStoreService,
        IServerDiscovery serverDiscovery)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _managementService = managementService ?? throw new ArgumentNullException(nameof(managementService));
        _passwordService = passwordService ?? throw new ArgumentNullException(nameof(passwordService));
        _tokenService = tokenService ?? throw new ArgumentNullException(nameof(tokenService));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        this.refreshTokenStoreService = refreshTokenStoreService ?? throw new ArgumentNullException(nameof(refreshTokenStoreService));
        _serverDiscovery = serverDiscovery ?? throw new ArgumentNullException(nameof(serverDiscovery));
    }

    public async Task<TokenResponse> AuthenticateAsync(Alvezo.MibeNex.Sdk.Models.TokenRequest request)
    {
        try
        {
            // An empty or null name fails before any lookup, with code UserNameIsEmpty.
            if (string.IsNullOrEmpty(request.Username))
            {
                throw new AuthException(AuthErrorCode.UserNameIsEmpty);
            }

            var user = await _managementService.UserService.GetByNameAsync(request.Username);
            if (user is null)
            {
                throw new AuthException(AuthErrorCode.UserNotExists);
            }

            // Rehash-on-login: if the stored hash no longer meets the current policy,
            // re-hash the just-verified plaintext on this successful login.
            var verifyResult = _passwordService.VerifyPasswordWithRehashCheck(user.PasswordHash, request.Password ?? "");
            // A null password is checked as an empty string rather than passed on as null.
            if (!verifyResult.Verified)
            {
                throw new AuthException(AuthErrorCode.InvalidPassword);
            }

            // If storing the new hash throws, the catch below turns it into an Unknown
            // AuthException, so the login fails even though the password matched.
            if (verifyResult.NeedsRehash)
            {
                await _managementService.UserService.RehashPasswordAsync(user, request.Password ?? "");
            }

            // Only role ids go into the tokens, not role names.
            var roles = (await _managementService.UserService.GetUserRolesAsync(user.Id)).Select(t => t.Id).ToList();
            // The request's client id becomes the audience of both tokens.
            return await BuildTokenResponseAsync(user, roles, request.Scope, request.ClientId);
        }
        catch (AuthException)
        {
            // AuthException passes through unchanged so callers keep the specific code. Anything
            // else, including failures from settings or token generation, becomes Unknown with the
            // cause kept as the inner exception.
            throw;
        }
        catch (Exception ex)
        {
            throw new AuthException(AuthErrorCode.Unknown, ex);
        }
    }

    /// <summary>
    /// Swaps a refresh token for a new pair. Unlike the password overload, failures surface as
    /// ValidationException, NotFoundException or whatever ValidateToken throws, not as
    /// AuthException.
    /// </summary>
    public async Task<TokenResponse> AuthenticateAsync(string refreshToken)
    {
        if (string.IsNullOrEmpty(refreshToken))
        {
            throw new ValidationException("RefreshToken is null");
        }

        SecurityToken? token = null;
        // ValidateToken fills token through the out argument, and the claims below are read from
        // the returned principal.
        var principal = _tokenService.ValidateToken(refreshToken, TokenType.Refresh, out token);

        if (token is not JwtSecurityToken jwt)
        {
            throw new ValidationException("Invalid RefreshToken. Not a JwtSecurityToken");
        }

        // A JWT with no exp claim reports ValidTo as DateTime.MinValue, and such a token is stored
        // with the current time as its expiry. A real ValidTo is in UTC, hence the zero offset.
        var validTo = jwt.ValidTo == DateTime.MinValue
            ? DateTimeOffset.UtcNow
            : new DateTimeOffset(jwt.ValidTo, TimeSpan.Zero);

        // The token is recorded before the user checks below, so it is recorded even if the user
        // lookup then fails.
        await refreshTokenStoreService.AddUsedRefreshTokenAsync(refreshToken, validTo);

        var nameIdClaim = principal.FindFirst(ClaimTypes.NameIdentifier);
        if (nameIdClaim is null)
        {
            throw new ValidationException("Invalid RefreshToken. No NameIdentifier claim");
        }

        if (!Guid.TryParse(nameIdClaim.Value, out var userId))
        {
            throw new ValidationException("Invalid RefreshToken. NameIdentifier claim has wrong format");
        }

        var user = await _managementService.UserService.GetByIdAsync(userId);
        if (user is null)
        {
            throw new NotFoundException("User", userId);
        }

        // Roles are reloaded from the store rather than copied from the old token's claims, so
        // role changes since the last issue show up in the new tokens.
        var roles = (await _managementService.UserService.GetUserRolesAsync(user.Id)).Select(t => t.Id).ToList();
        var scope = principal.FindFirst("scope")?.Value ?? "";
        // The old token's first audience becomes the new pair's audience, keeping it tied to the
        // same client. A token with no audience is rejected.
        var audience = jwt.Audiences.FirstOrDefault() ?? throw new ValidationException("Invalid RefreshToken. No Audiences");

        return await BuildTokenResponseAsync(user, roles, scope, audience);
    }

    /// <summary>
    /// Issues an access token with no real user behind it: empty id, name "Service" and no roles.
    /// The lease comes from the ServiceTokenLease setting, with the configured
    /// ServiceTokenLeaseTime passed to the lookup.
    /// </summary>
    public async Task<string> RequestServiceSecretAsync(string audience)
    {
        var serviceTokenLease =
            await _managementService.SystemSettingService.GetByIdAsync<int>(ManagementConstants.ServiceTokenLeaseKey,
                _options.Value.ServiceTokenLeaseTime);
        var issuer = await _serverDiscovery.GetServerUri();
        return _tokenService.GenerateToken(Guid.Empty, ManagementConstants.ServiceName, Array.Empty<Guid>(), serviceTokenLease, issuer, audience, TokenType.Access);
    }

    /// <summary>
    /// Both tokens share subject, roles, issuer and audience and differ only in lease and
    /// TokenType. Leases are in minutes and become seconds in the response, so a lease of 15 gives
    /// expires_in 900.
    /// </summary>
    private async Task<TokenResponse> BuildTokenResponseAsync(UserEntity user, IEnumerable<Guid> roles, string scope, string audience)
    {
        var authTokenLeaseTime =
            await _managementService.SystemSettingService.GetByIdAsync<int>(ManagementConstants.UserTokenLeaseKey,
                _options.Value.UserTokenLeaseTime);

        var refreshTokenLeaseTime =
            await _managementService.SystemSettingService.GetByIdAsync<int>(ManagementConstants.UserRefreshTokenLeaseKey,
                _options.Value.UserRefreshTokenLeaseTime);

        var issuer = await _serverDiscovery.GetServerUri();

        // The null-forgiving operator assumes Email is set. The display name is first and last
        // name joined by a space.
        var access = _tokenService.GenerateToken(user.Id, user.Email!, roles, authTokenLeaseTime, issuer, audience, TokenType.Access);
        var refresh = _tokenService.GenerateToken(user.Id, user.Email!, roles, refreshTokenLeaseTime, issuer, audience, TokenType.Refresh);
        return new TokenResponse()
        {
            access_token = access,
            expires_in = authTokenLeaseTime * 60,
            refresh_token = refresh,
            refresh_token_expires_in = refreshTokenLeaseTime * 60,
            scope = scope,
            session_state = "rdy",
            LoginInformation = new Login()
            {
                userName = user.FirstName + " " + user.LastName,
                userId = user.Id
            }
        };
    }

    public async Task<AuthUserInfo> UserInfoAsync(string token)
    {
        SecurityToken? securityToken = null;
        // Only access tokens (TokenType.Access) are accepted here, and the user is then read
        // fresh from the store.
        var principal = _tokenService.ValidateToken(token, TokenType.Access, out securityToken);
        var nameIdClaim = principal.FindFirst(ClaimTypes.NameIdentifier);
        if (nameIdClaim is null)
        {
            throw new ValidationException("Invalid Token. No NameIdentifier claim");
        }

        if (!Guid.TryParse(nameIdClaim.Value, out var userId))
        {
            throw new ValidationException("Invalid Token. NameIdentifier claim value has wrong format");
        }

        var user = await _managementService.UserService.GetByIdAsync(userId);
        if (user is null)
        {
            throw new NotFoundException("User", userId);
        }

        // Role lists distinct role names across all the user's groups, comma-separated. Groups
        // holding Admin and Reader, and Reader again, give "Admin,Reader". A user with no groups
        // gets an empty string.
        return new AuthUserInfo() {
            User = user.Email!,
            Role = string.Join(',',user.Groups.SelectMany(t=>t.Roles).Select(t=>t.Name).Distinct().ToList())
        }; 
    }
    /// <summary>
    /// Records a refresh token as used so it can never be used to obtain new Access Tokens
    /// again — invoked on sign-out and evicted automatically once the token expires.
    /// </summary>
    public async Task AddRefreshTokenAsync(string refreshToken)
    {
        // Sign-out never throws: an empty token, a non-JWT token, an expired token and any other
        // validation error all end quietly, the last with a warning log.
        if (string.IsNullOrEmpty(refreshToken))
        {
            return;
        }

        try
        {
            SecurityToken? token = null;
            _tokenService.ValidateToken(refreshToken, TokenType.Refresh, out token);
            var jwt = token as JwtSecurityToken;
            if (jwt is null)
            {
                return;
            }

            // Same expiry rule as in the refresh path: a missing exp becomes the current time.
            var validTo = jwt.ValidTo == DateTime.MinValue
                ? DateTimeOffset.UtcNow
                : new DateTimeOffset(jwt.ValidTo, TimeSpan.Zero);

            await refreshTokenStoreService.AddUsedRefreshTokenAsync(refreshToken, validTo);
        }
        catch (SecurityTokenExpiredException)
        {
            // Already expired — nothing to record.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sign-out: refresh token could not be validated and will not be recorded as used.");
        }
    }
    /// <summary>
    /// Logs the store's count before and after the purge. The counts are read only for these log
    /// lines.
    /// </summary>
    public async Task RemoveExpiredRefreshTokensAsync()
    {
        _logger.LogDebug("[RemoveExpiredRefreshTokens] Starting cleanup. Total tokens in store: {Count}", refreshTokenStoreService.RefreshTokens.Count);
        await refreshTokenStoreService.RemoveExpiredByDateAsync();
        _logger.LogDebug("[RemoveExpiredRefreshTokens] Cleanup completed. Remaining tokens: {Count}", refreshTokenStoreService.RefreshTokens.Count);
    }
    /// <summary>
    /// Changes the calling user's own password.
    /// </summary>
    /// <remarks>
    /// The user's current password is checked first. Throws <see cref="InvalidOperationException"/>
    /// when the user no longer exists or is not registered, and <see cref="AuthException"/> with
    /// <see cref="AuthErrorCode.InvalidPassword"/> when the current password doesn't match.
    /// Otherwise returns the result of setting the new password, including any failing
    /// <c>PasswordRequirements</c>.
    /// </remarks>
    public async Task<Response<PasswordRequirements>> ChangePasswordAsync(
        Guid userId, string CurrentPassword, string newPassword)
    {
        var user = await _managementService.UserService.GetByIdAsync(userId);
        if (user is null)
        {
            throw new InvalidOperationException(
                $"Authenticated user {userId} no longer exists.");
        }

        if (user.Status != UserStatus.Registered)
        {
            throw new InvalidOperationException(
                $"Authenticated user {userId} is not in a registered state.");
        }

        // The rehash flag is ignored here because the password is about to be replaced.
        var verify = _passwordService.VerifyPasswordWithRehashCheck(user.PasswordHash, CurrentPassword);
        if (!verify.Verified)
        {
            throw new AuthException(AuthErrorCode.InvalidPassword);
        }

        return await _managementService.UserService.SetUserPasswordAsync(user, newPassword);
    }
}
