/*
 * Declares sign-in by credentials or by refresh token, service secrets per audience, user info
 * read from a token, refresh-token bookkeeping, and password changes whose response carries
 * password requirements.
 */
using MibeNex.Identity.Core.Models;
using Alvezo.MibeNex.Sdk.Models;
using System;
using System.Threading.Tasks;

namespace MibeNex.Identity.Interfaces
{
    public interface ITokenAuthenticationService
    {
        Task<TokenResponse> AuthenticateAsync(TokenRequest request);
        Task<TokenResponse> AuthenticateAsync(string refreshToken);
        Task<string> RequestServiceSecretAsync(string audience);
        Task<AuthUserInfo> UserInfoAsync(string token);
        Task RemoveExpiredRefreshTokensAsync();
        Task AddRefreshTokenAsync(string refreshToken);
        Task<Response<PasswordRequirements>> ChangePasswordAsync(Guid userId, string CurrentPassword, string newPassword);
    }
}
