/*
 * Holds the JSON Web Keys used to check access-token signatures. The constructor seeds the list
 * with the key derived from the access-token validation credentials, AddSigningKeyAsync appends
 * more keys, and GetSigningKeysAsync hands the list itself to callers. If either lookup in the
 * constructor yields null, an error is logged and the provider starts with an empty list instead
 * of failing.
 */
using AllaDor.Identity.Api.Interfaces;
using MibeNex.Identity.Api.Services;
using MibeNex.Identity.Interfaces;
using Alvezo.Modules.Feature.Authentication;
using Microsoft.IdentityModel.Tokens;
using System.Collections.Concurrent;

namespace AllaDor.Identity.Api.Services;

public class InternalSigningKeyProvider : ISigningKeyProvider
{
    private List<JsonWebKey> jsonWebKeys = [];

    private readonly ILogger logger;

    public InternalSigningKeyProvider(ISigningCredentialsProviderService signingKeyProviderService, ILogger<InternalSigningKeyProvider> logger)
    {

        if (signingKeyProviderService == null)
            throw new ArgumentNullException(nameof(signingKeyProviderService));
        if (logger == null)
            throw new ArgumentNullException(nameof(logger));

        this.logger = logger;


        // Only the ValidateSigningCredentials are used for this validator 
        var validateCredentials = signingKeyProviderService.GetSignValidateCredentials(MibeNex.Identity.Interfaces.TokenType.Access);

        if (validateCredentials == null)
        {
            logger.LogError("No public key to validate Access Tokens");
            return;
        }

        var jsonWebKey = CertificateHelper.GetJWK(validateCredentials);

        if (jsonWebKey == null)
        {
            logger.LogError("Not possible to get Json Web Key from signValidateCredentials");
            return;
        }

        jsonWebKeys.Add(jsonWebKey);
    }

    /// <summary>
    /// Appends without checking for an existing Kid, so adding the same key twice leaves two
    /// entries.
    /// </summary>
    public void AddSigningKeyAsync(JsonWebKey key)
    {
        jsonWebKeys.Add(key);
        logger.LogInformation("Json Web Key is added. Kid: " + key.Kid);
    }

    /// <summary>
    /// Returns the live list, so keys added later also show up in a collection obtained earlier.
    /// </summary>
    public async Task<ICollection<JsonWebKey>> GetSigningKeysAsync() =>
                                await ValueTask.FromResult(jsonWebKeys);
}
