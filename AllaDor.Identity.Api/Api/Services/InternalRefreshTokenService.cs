/*
 * Refreshes tokens by passing a refresh token to ITokenAuthenticationService, resolved from a new
 * DI scope on every call, and returns its TokenResponse. A null response becomes an exception.
 * Every failure is logged at a level chosen by its exception type and then rethrown unchanged, so
 * callers still receive the original exception.
 */
using MibeNex.Identity.Interfaces;
using Alvezo.MibeNex.Sdk.Interfaces;
using Alvezo.MibeNex.Sdk.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using MibeNex.Identity.Core.Exceptions;

namespace AllaDor.Identity.Api.Services;

public class InternalRefreshTokenService(
    ILogger<InternalRefreshTokenService> logger,
    IServiceProvider provider) : IRefreshTokenService
{
    /// <summary>
    /// Interne Authenticate Methode. Da diese intern aufgerufen wird, wird keine Autorisierung benötigt.
    /// </summary>
    public async Task<TokenResponse?> RefreshTokenAsync(string refreshToken)
    {
        try
        {
            // The scope is disposed when the block ends, together with any scoped services
            // resolved from it.
            using (var scope = provider.CreateScope())
            {
                var tokenAuthenticationService = scope.ServiceProvider.GetRequiredService<ITokenAuthenticationService>();

                var response = await tokenAuthenticationService.AuthenticateAsync(refreshToken);

                if (response == null)
                {
                    logger.LogError("[InternalRefreshTokenService] Token refresh returned null response");
                    // This exception is thrown inside the try, so the general handler below also
                    // catches it and logs it a second time before it propagates.
                    throw new Exception("Tokenresponse is empty");
                }

                return response;
            }
        }
        catch (SecurityTokenSignatureKeyNotFoundException)
        {
            logger.LogWarning("[InternalRefreshTokenService] Token refresh failed due to key rotation (service restart)");
            throw;
        }
        catch (ValidationException)
        {
            logger.LogWarning("[InternalRefreshTokenService] Token refresh validation failed");
            throw;
        }
        catch (Exception)
        {
            logger.LogError("[InternalRefreshTokenService] Unexpected error refreshing tokens.");
            throw;
        }
    }
}
