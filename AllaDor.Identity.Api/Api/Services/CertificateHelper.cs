/*
 * Extension helpers that read a certificate's keys in the forms the token library and the signing
 * provider need. GetSecurityAlgorithmName maps the certificate's signature algorithm to a JWT
 * algorithm name. GetPrivateKeyEx and GetPublicKeyEx wrap the ECDSA or RSA key as a SecurityKey,
 * and GetJWK turns the resulting credentials into a JSON Web Key. GetBaseKey derives a stable
 * 64-byte secret from the private key, so the same certificate always gives the same symmetric
 * keys; DeriveBaseKeyFromEcdsa supplies that secret for ECDSA certificates.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Microsoft.IdentityModel.Tokens;

namespace MibeNex.Identity.Api.Services;

public static class CertificateHelper
{
    /// <summary>
    /// Item1 is the JWT algorithm name and Item2 the matching hash. Both fall back to "none" and a
    /// default hash when the signature algorithm is absent or unmapped. The name comes from the
    /// algorithm the certificate itself was signed with; for example, sha384ECDSA gives ES384 with
    /// SHA384.
    /// </summary>
    public static Tuple<string, HashAlgorithmName> GetSecurityAlgorithmName(this X509Certificate2 cert)
    {
        // get signature algorithmn 
        var algorithmn = cert.SignatureAlgorithm;

        if (algorithmn == null)
        {
            return new Tuple<string, HashAlgorithmName>("none", new HashAlgorithmName());
        }

        // detect secuirty algorithmn like https://learn.microsoft.com/en-us/windows/win32/seccrypto/alg-fundamentals
        return cert.SignatureAlgorithm.FriendlyName switch
        {
            "sha256RSA" => new Tuple<string, HashAlgorithmName>(SecurityAlgorithms.RsaSha256, HashAlgorithmName.SHA256),
            "sha384RSA" => new Tuple<string, HashAlgorithmName>(SecurityAlgorithms.RsaSha384, HashAlgorithmName.SHA384),
            "sha512RSA" => new Tuple<string, HashAlgorithmName>(SecurityAlgorithms.RsaSha512, HashAlgorithmName.SHA512),

            "sha256ECDSA" => new Tuple<string, HashAlgorithmName>(SecurityAlgorithms.EcdsaSha256, HashAlgorithmName.SHA256),
            "sha384ECDSA" => new Tuple<string, HashAlgorithmName>(SecurityAlgorithms.EcdsaSha384, HashAlgorithmName.SHA384),
            "sha512ECDSA" => new Tuple<string, HashAlgorithmName>(SecurityAlgorithms.EcdsaSha512, HashAlgorithmName.SHA512),

            _ => new Tuple<string, HashAlgorithmName>("none", new HashAlgorithmName()),
        };
    }
    /// <summary>
    /// Returns 64 bytes that depend only on the private key and the thumbprint, so any process
    /// holding the same certificate derives the same base key. RSA is tried first: PKCS#1 v1.5
    /// signing has no random padding, so signing the fixed seed always yields the same signature,
    /// which HKDF-SHA512 turns into 64 bytes. A certificate with neither an RSA nor an ECDSA
    /// private key throws.
    /// </summary>
    public static byte[] GetBaseKey(this X509Certificate2 cert)
    {
        // SHA-512 produces a 64-byte hash, which perfectly matches the 512-bit requirement of HS512
        byte[] seedBytes = Encoding.UTF8.GetBytes("allador-token-base-key:" + cert.Thumbprint);

        using (RSA? rsa = cert.GetRSAPrivateKey())
        {
            // RSA flow: deterministic signing is stable for the same key and salt.
            if (rsa != null)
            {
                var deterministicSignature = rsa.SignData(
                    seedBytes,
                    HashAlgorithmName.SHA512,
                    RSASignaturePadding.Pkcs1);

                return HKDF.DeriveKey(
                    ikm: deterministicSignature,
                    hashAlgorithmName: HashAlgorithmName.SHA512,
                    outputLength: 64,
                    salt: null,
                    info: Encoding.UTF8.GetBytes("allador-token-base-key"));
            }

            // ECDSA flow: RFC 6979 is deterministic but the platform API does not expose SignHash-only interop.
            // Therefore derive a stable 64-byte HMAC key directly from the local key material with HKDF.
            using ECDsa? ecdsa = cert.GetECDsaPrivateKey();

            if (ecdsa != null)
            {
                return DeriveBaseKeyFromEcdsa(ecdsa, cert.Thumbprint);
            }
        }

        throw new InvalidOperationException("Token signing certificate uses neither RSA nor ECDSA — cannot derive deterministic token base key.");
    }

    /// <summary>
    /// Feeds the exported private key into HKDF-SHA512 as input keying material, with the
    /// thumbprint as salt, and returns 64 bytes. Export fails for keys that cannot be exported, and
    /// that failure is rethrown as InvalidOperationException, which LoadSert lets through without
    /// wrapping.
    /// </summary>
    public static byte[] DeriveBaseKeyFromEcdsa(
        ECDsa ecdsa,
        string thumbprint)
    {
        byte[] privateKey;

        try
        {
            privateKey = ecdsa.ExportECPrivateKey();
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException(
                "ECDSA token-signing certificate must support deterministic private-key derivation.",
                ex);
        }

        try
        {
            return HKDF.DeriveKey(
                hashAlgorithmName: HashAlgorithmName.SHA512,

                ikm: privateKey,

                outputLength: 64,

                salt: Encoding.UTF8.GetBytes(thumbprint),

                info: Encoding.UTF8.GetBytes("allador-token-base-key"));
        }
        finally
        {
            // The exported key bytes are wiped on every path, including when HKDF throws.
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    /// <summary>
    /// ECDSA is checked first and wrapped directly; an RSA key is returned as an X509SecurityKey
    /// over the whole certificate. The ECDsa instance is not disposed here because the returned key
    /// keeps using it. Null means neither key type is present.
    /// </summary>
    public static SecurityKey? GetPrivateKeyEx(this X509Certificate2 cert)
    {
        ECDsa? ecdsa = cert.GetECDsaPrivateKey();

        if (ecdsa != null)
        {
            return new ECDsaSecurityKey(ecdsa);
        }

        RSA? rsa = cert.GetRSAPrivateKey();

        if (rsa != null)
        {
            // ECDSA is disable for X509SecurityKey key in dotnetcore.
            // thats why for X509SecurityKey we use the RSA (fix)
            return new X509SecurityKey(cert);
        }

        return null;
    }
    /// <summary>
    /// Counterpart of GetPrivateKeyEx for validation, built from the certificate's public key; for
    /// RSA it returns the same kind of X509SecurityKey.
    /// </summary>
    public static SecurityKey? GetPublicKeyEx(this X509Certificate2 cert)
    {
        ECDsa? ecdsa = cert.GetECDsaPublicKey();

        if (ecdsa != null)
        {
            return new ECDsaSecurityKey(ecdsa);
        }

        RSA? rsa = cert.GetRSAPublicKey();

        if (rsa != null)
        {
            // ECDSA is disable for X509SecurityKey key in dotnetcore.
            // thats why for X509SecurityKey we use the RSA (fix)
            // A copy of the certificate without its private key, so only the public key is handed on.
            return new X509SecurityKey(X509CertificateLoader.LoadCertificate(cert.RawData));
        }

        return null;
    }

    /// <summary>
    /// Only X509 and ECDSA keys produce a JWK; symmetric keys, such as the refresh and custom
    /// credentials, give null.
    /// </summary>
    public static JsonWebKey? GetJWK(this SigningCredentials credentials)
    {
        SecurityKey key = credentials.Key;

        JsonWebKey? jwk = null;

        if (key is X509SecurityKey c1)
        {
            jwk = JsonWebKeyConverter.ConvertFromX509SecurityKey(c1, true);
        }

        if (key is ECDsaSecurityKey c2)
        {
            jwk = JsonWebKeyConverter.ConvertFromECDsaSecurityKey(c2);
        }

        // signingCredentials key id have to be null
        if (jwk != null && jwk.KeyId == null)
        {
            jwk.KeyId = string.Empty;
        }

        return jwk;
    }
}
