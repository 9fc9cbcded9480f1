/*
 * Certificate-store settings for token signing, with its own DefaultRootKey hiding the base one.
 */
using Alvezo.Modules.Feature.Https.Configs;

namespace MibeNex.Identity.Api.Services;

public class TokenSignStoreCertConfig : HttpsStoreCertConfig
{
    public static new readonly string DefaultRootKey = "TokenSignCertificate";
}
