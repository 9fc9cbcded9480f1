/*
 * Token contract: GenerateToken issues a signed token, ValidateToken checks one and returns its
 * claims, and GetTokenInfo reduces one to a TokenInfo.
 */
using MibeNex.Identity.Core.Models;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;

namespace MibeNex.Identity.Interfaces;

public interface ITokenService
{
    /// <summary>
    /// Generate a specialized JWT token
    /// </summary>
    /// <param name="roles">For which roles is the user allowed to log in/claim a token for.</param>
    /// <param name="expireOffsetMinutes">Minutes until the token expires</param>
    /// <returns>Secure JWT Token</returns>
    string GenerateToken(Guid userId, string username, IEnumerable<Guid> roles, int expireOffsetMinutes, string issuer, string audience, TokenType tokenType, IEnumerable<Tuple<string, string>> settings = null);

    /// <summary>
    /// Validation of a are secure JTW token
    /// </summary>
    /// <param name="token">Token to validate</param>
    /// <param name="tokenType">Token type</param>
    /// <param name="validatedToken">Validated token output with validation information</param>
    /// <returns>An object describing parts of the contained and validated token information within ClaimsPrinicpal</returns>
    ClaimsPrincipal ValidateToken(string token, TokenType tokenType, out SecurityToken validatedToken, string salt = "");

    /// <summary>
    /// In TokenService this never throws for a bad token. A subject id equal to the empty Guid
    /// gives service info, any other valid token gives access info with its Guid role ids, and
    /// expired or failing tokens give invalid info.
    /// </summary>
    TokenInfo GetTokenInfo(string token, TokenType tokenType, string salt = "");

}
