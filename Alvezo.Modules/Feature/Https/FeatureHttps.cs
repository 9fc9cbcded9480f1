/*
 * HTTPS for Kestrel: when the HttpsCertificate section names a store certificate, https addresses
 * of the host use it; without one Kestrel serves them with its default, the CN=localhost
 * development certificate.
 */
using Alvezo.Modules.Feature.Https.Configs;
using Alvezo.Shared.Modules.Interfaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace Alvezo.Modules.Feature.Https;

public class FeatureHttps : IMainBase
{
    public static void InitializeModule(IModuleInitialization init)
    {
        init.ConfigureHost(h => h.WebHost.ConfigureKestrel((context, kestrel) =>
        {
            var config = context.Configuration.GetSection(HttpsStoreCertConfig.DefaultRootKey).Get<HttpsStoreCertConfig>();
            if (config is null || !config.IsConfigured)
                return;
            var certificate = config.FindCertificate()
                ?? throw new InvalidOperationException("HTTPS certificate not found in certificate store.");
            kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate);
        }));
    }
}
