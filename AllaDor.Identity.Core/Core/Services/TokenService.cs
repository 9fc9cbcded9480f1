/*
 * Issues and checks signed tokens through a signing credentials provider that supplies keys by
 * token type. GenerateToken turns a user id, name, role ids and optional setting pairs into claims
 * and signs them with credentials fetched using the user id as salt. ValidateToken and
 * GetTokenInfo fetch validation credentials with the salt their caller passes. ValidateToken logs
 * any failure and rethrows it, while GetTokenInfo logs it and returns an invalid TokenInfo
 * instead.
 */
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using Microsoft.Extensions.Logging;
using Alvezo.Modules.Feature.Authentication;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;

namespace MibeNex.Identity.Core.Services;

public class TokenService : ITokenService
{
    readonly ISigningCredentialsProviderService signingKeyProviderService;
    readonly ILogger<TokenService> logger;

    public TokenService(ISigningCredentialsProviderService signingKeyProviderService, ILogger<TokenService> logger)
    {
        this.signingKeyProviderService = signingKeyProviderService ?? throw new ArgumentNullException(nameof(signingKeyProviderService));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Claims go in this order: user id, username, one role claim per role id, then each setting
    /// pair as claim type and value. For example, two roles and one setting give five claims.
    /// </summary>
    public string GenerateToken(Guid userId, string username, IEnumerable<Guid> roles, int expireOffsetMinutes, string issuer, string audience, TokenType tokenType, IEnumerable<Tuple<string, string>> settings = null)
    {
        logger.LogDebug($"Generate Token {tokenType} for UserID {userId} Expires after {expireOffsetMinutes} minutes");
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, userId.ToString()),
            new(ClaimTypes.Name, username)
        };

        // roles must not be null, and a repeated role id yields a repeated role claim.
        roles.ToList().ForEach(t => claims.Add(new Claim(ClaimTypes.Role, t.ToString())));
        if (settings != null)
        {
            foreach (var tuple in settings)
            {
                // A setting whose name matches a standard claim type adds a second claim of that
                // type rather than replacing the first one.
                claims.Add(new Claim(tuple.Item1, tuple.Item2));
            }
        }

        var key = signingKeyProviderService.GetSigningCredentials(tokenType, userId.ToString());
        var generatedToken = JwtToken.Generate(key, issuer, audience, claims, expireOffsetMinutes);
        logger.LogDebug("[TokenCreation] Token generated successfully.");
        return generatedToken;
    }

    public ClaimsPrincipal ValidateToken(string token, TokenType tokenType, out SecurityToken validatedToken, string salt = "")
    {
        try
        {
            var securityKey = signingKeyProviderService.GetSignValidateCredentials(tokenType, salt).Key;
            var claims = JwtToken.Validate(token, securityKey, out validatedToken);
            logger.LogDebug($"[TokenValidation] Token validated successfully. TokenType: {tokenType}");
            return claims;
        }
        catch (SecurityTokenSignatureKeyNotFoundException)
        {
            // This happens when the service restarted and generated a new signing key
            // The token was signed with a different key
            logger.LogWarning($"[TokenValidation] Signature key mismatch - token was likely signed with a different key (service restart?). TokenType: {tokenType}");
            throw;
        }
        catch (Exception)
        {
            logger.LogError($"[TokenValidation] Failed to validate token. TokenType: {tokenType}");
            throw;
        }
    }

    /// <summary>
    /// Any exception inside the try, including one from the credential lookup, ends in an invalid
    /// result, as does a null validatedToken. Only expiry is logged at debug level; everything else
    /// is logged as an error.
    /// </summary>
    public TokenInfo GetTokenInfo(string token, TokenType tokenType, string salt = "")
    {
        try
        {
            var claims = JwtToken.Validate(token,
                 signingKeyProviderService.GetSignValidateCredentials(tokenType, salt).Key,
                out SecurityToken validatedToken);

            if (validatedToken != null)
            {
                // Role claims whose value is not a Guid are skipped rather than failing the call.
                var roleIds = claims.Claims.Where(t => t.Type == ClaimTypes.Role && Guid.TryParse(t.Value, out _)).Select(t => Guid.Parse(t.Value)).ToList();
                // A subject id equal to the empty Guid marks a service token, and the role ids
                // gathered above are then discarded.
                var isService = claims.Claims.Any(t => t.Type == ClaimTypes.NameIdentifier && t.Value == Guid.Empty.ToString());

                return isService ? TokenInfo.ServiceTokenInfo() : TokenInfo.AccessTokenInfo(roleIds);
            }
        }
        // Handle expired tokens gracefully - this is expected when tokens naturally expire
        catch (SecurityTokenExpiredException ex)
        {
            logger.LogDebug("Token expired: {Message}", ex.Message);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"(GetTokenInfo)Token validation error " + ex.Message);
        }
        return TokenInfo.InvalidTokenInfo();
    }        
}
