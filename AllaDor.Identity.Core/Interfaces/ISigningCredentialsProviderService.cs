/*
 * Supplies signing credentials per token type, with one call for signing and one for validation,
 * each taking an optional salt. TokenService signs with the user id as salt and validates with the
 * salt its own caller passes.
 */
using Microsoft.IdentityModel.Tokens;

namespace MibeNex.Identity.Interfaces;

public interface ISigningCredentialsProviderService
{
    /// <summary>
    /// Get the SigningCredentials for the currently targeted TokenType
    /// </summary>
    /// <param name="tokenType">Token type</param>
    /// <returns>Returns SigningCredentials for the provided TokenType</returns>
    SigningCredentials GetSigningCredentials(TokenType tokenType, string salt = "");

    /// <summary>
    /// Get the SigningCredentials for validation for the targeted TokenType.<br>
    /// During validation the Mode (Registration to AccessToken) and Agent(User to Service) count as seperate/individual key.</br>
    /// </summary>
    /// <param name="tokenType">Token type</param>
    /// <returns>Returns SigningCredentials for validation for the provided TokenType</returns>
    SigningCredentials GetSignValidateCredentials(TokenType tokenType, string salt = "");

}

/// <summary>
/// Each member has an explicit number, so reordering members keeps those numbers.
/// </summary>
public enum TokenType
{
    Access = 0,
    Refresh = 1,
    Custom = 2,
    User = 3, // used for registration
}
