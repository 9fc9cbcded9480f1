/*
 * Loads one certificate from the system certificate store at construction and turns it into
 * signing and validating credentials for every token type. Access tokens are signed with the
 * certificate's private key and checked with its public key. Refresh and custom tokens each share
 * one symmetric HMAC-SHA512 key, derived by HKDF from a base key that CertificateHelper computes
 * from the certificate. User tokens get a fresh HMAC-SHA256 key on every request, derived from the
 * stored base key and a caller-given salt. All state is filled once by the constructor, so a
 * failed load means the object is never created.
 */
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using MibeNex.Identity.Interfaces;

using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace MibeNex.Identity.Api.Services;

public class AppSettingsSigningCredentialsProviderService : ISigningCredentialsProviderService
{
    private readonly IOptions<TokenSignStoreCertConfig> tokenSignStoreCertConfigOptions;
    private readonly ILogger<AppSettingsSigningCredentialsProviderService> logger;

    /// <summary>
    /// Base64 form of the 64-byte base key. It is set only at the end of a successful load and is
    /// read on every User request.
    /// </summary>
    private string baseKey = String.Empty;

    /// <summary>
    /// Filled only by LoadSert. For Refresh and Custom both dictionaries hold the same credentials
    /// object, while for Access this one holds the private key and validatingCredentials the public
    /// key.
    /// </summary>
    private readonly Dictionary<TokenType, SigningCredentials> signingCredentials = [];

    private readonly Dictionary<TokenType, SigningCredentials> validatingCredentials  = [];

    public AppSettingsSigningCredentialsProviderService(
        IOptions<TokenSignStoreCertConfig> tokenSignStoreCertConfigOptions,
        ILogger<AppSettingsSigningCredentialsProviderService> logger)
    {
        this.tokenSignStoreCertConfigOptions = tokenSignStoreCertConfigOptions ?? throw new ArgumentNullException(nameof(tokenSignStoreCertConfigOptions));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Runs inside the constructor so every later call can assume the dictionaries and base key
        // are filled. Any load failure reaches the caller of the constructor as
        // InvalidOperationException.
        LoadSert();
    }

    /// <summary>
    /// User keys are never cached: each call rebuilds the key from the base key, so the same salt
    /// always yields the same 32-byte key and different salts give unrelated keys. Because this
    /// branch ignores the dictionary argument, signing and validating credentials for User are
    /// equal.
    /// </summary>
    private SigningCredentials GetCredentials(TokenType tokenType,
                                              Dictionary<TokenType, SigningCredentials> credentials,
                                              string salt = "")
    {
        if (tokenType == TokenType.User)
        {
            byte[] ikm = Convert.FromBase64String(baseKey);
            byte[] derived = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, outputLength: 32,
                salt: Encoding.UTF8.GetBytes(salt), info: Encoding.UTF8.GetBytes("user-token"));

            return new SigningCredentials(new SymmetricSecurityKey(derived), SecurityAlgorithms.HmacSha256Signature);
        }

        // Other types come only from what LoadSert stored (Access, Refresh, Custom); any other
        // value falls through to the ArgumentException.
        if (credentials.TryGetValue(tokenType, out SigningCredentials? value))
        {
            // Safety throat: if type is known but no credentials are found, throw an error
            return value;
        }

        throw new ArgumentException($"TokenType {tokenType} is unknown");
    }

    /// <summary>
    /// The salt only matters for TokenType.User and is ignored for every other type.
    /// </summary>
    public SigningCredentials GetSigningCredentials(TokenType tokenType, string salt = "") => GetCredentials(tokenType, signingCredentials, salt);

    public SigningCredentials GetSignValidateCredentials(TokenType tokenType, string salt = "") => GetCredentials(tokenType, validatingCredentials, salt);

    private void LoadSert()
    {
        try
        {
            var config = tokenSignStoreCertConfigOptions.Value;

            // At least one of Subject or Thumbprint must be set; when both are set, the thumbprint
            // is used for the search.
            if (string.IsNullOrEmpty(config.Subject) && string.IsNullOrEmpty(config.Thumbprint))
            {
                throw new InvalidOperationException("Token signing certificate configuration is missing (Subject and Thumbprint are both empty).");
            }

            X509Store store = new X509Store(config.Store, config.Location, OpenFlags.ReadOnly);
            X509Certificate2? certificate;

            try
            {
                store.Open(OpenFlags.ReadOnly);

                X509FindType findBy = X509FindType.FindBySubjectName;
                string searchValue = config.Subject.ToLowerInvariant();

                if (!string.IsNullOrEmpty(config.Thumbprint))
                {
                    findBy = X509FindType.FindByThumbprint;
                    searchValue = config.Thumbprint.ToLowerInvariant();
                }

                // Matching is a case-insensitive substring test on the chosen field, and the first
                // hit in store order is taken, so a short Subject value can match more than one
                // certificate.
                certificate = store.Certificates
                                       .Where(t => (findBy switch
                                       {
                                           // thumb print is a hash with the Sha1 algorithm and not configurable
                                           X509FindType.FindByThumbprint => t.Thumbprint,
                                           X509FindType.FindBySubjectName => t.Subject,
                                           _ => t.Subject
                                       }).ToLowerInvariant().Contains(searchValue))
                                       .FirstOrDefault();
            }
            finally
            {
                // Close the store to release its handle to the certificate and let you read the certificate now
                store.Dispose();
            }

            if (certificate == null)
            {
                throw new InvalidOperationException("Token signing certificate not found in certificate store.");
            }

            var algorithmn = certificate.GetSecurityAlgorithmName();

            // A certificate whose signature algorithm is not one of the six RSA or ECDSA SHA-2
            // names mapped by GetSecurityAlgorithmName is rejected here.
            if (algorithmn.Item1 == "none")
            {
                throw new InvalidOperationException("Token signing certificate uses unsupported algorithm: " + certificate.SignatureAlgorithm?.FriendlyName);
            }

            // derives the token base key that must derive int the ksm and used as 
            var baseKeyBytes = certificate.GetBaseKey();
            // Comes back as an ECDsaSecurityKey or an X509SecurityKey; null means the certificate
            // has neither an RSA nor an ECDSA private key.
            var key = certificate.GetPrivateKeyEx();

            if (key == null)
            {
                throw new InvalidOperationException("Token signing certificate has no private key or key derivation failed.");
            }

            // Asymmetric pair for access tokens: signing needs the private key, while validation
            // needs only the public key.
            signingCredentials.Add(TokenType.Access, new SigningCredentials(key, algorithmn.Item1));
            validatingCredentials.Add(TokenType.Access, new SigningCredentials(certificate.GetPublicKeyEx(), algorithmn.Item1));

            logger.LogInformation("Token signing certificate loaded. Thumbprint: {Thumbprint}, Subject: {Subject}", certificate.Thumbprint, certificate.Subject);

            // using the base key derive HS256 key passwords 
            byte[] refreshKeyBytes = HKDF.DeriveKey(HashAlgorithmName.SHA512, baseKeyBytes, 64, info: Encoding.UTF8.GetBytes("refresh-token"));
            // Same base key and hash with a different info label gives an independent 64-byte key,
            // so a refresh token's signature does not verify as a custom token and the reverse.
            byte[] customKeyBytes = HKDF.DeriveKey(HashAlgorithmName.SHA512, baseKeyBytes, 64, info: Encoding.UTF8.GetBytes("custom-token"));

            var refreshTokenCredentials = new SigningCredentials(new SymmetricSecurityKey(refreshKeyBytes), SecurityAlgorithms.HmacSha512Signature);
            // One credentials object goes into both dictionaries because HMAC signs and verifies
            // with the same key.
            signingCredentials.Add(TokenType.Refresh, refreshTokenCredentials);
            validatingCredentials.Add(TokenType.Refresh, refreshTokenCredentials);

            var customCredentials = new SigningCredentials(new SymmetricSecurityKey(customKeyBytes), SecurityAlgorithms.HmacSha512Signature);
            signingCredentials.Add(TokenType.Custom, customCredentials);
            validatingCredentials.Add(TokenType.Custom, customCredentials);

            // the token base key MUST not derive into the management logic (user services ect.) able to dispose. thats important for the use in key sharing for a multi node hub solution support
            this.baseKey = Convert.ToBase64String(baseKeyBytes);

            // After this only the Base64 copy of the base key stays in memory; the raw byte array
            // is wiped once the refresh and custom keys are derived.
            CryptographicOperations.ZeroMemory(baseKeyBytes);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // InvalidOperationException from the checks above passes the filter unlogged and
            // unwrapped. Every other exception is logged as critical and rethrown wrapped, so
            // callers only ever see InvalidOperationException.
            logger.LogCritical(ex, "Token signing certificate could not be loaded. Application cannot start securely.");
            throw new InvalidOperationException("Token signing certificate could not be loaded.", ex);
        }
    }
}
