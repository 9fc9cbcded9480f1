/*
 * Trades a refresh token for a new pair of access and refresh tokens.
 */
using Alvezo.MibeNex.Sdk.Models;

namespace Alvezo.MibeNex.Sdk.Interfaces;

public interface IRefreshTokenService
{
    Task<TokenResponse?> RefreshTokenAsync(string refreshToken);
}
