/*
 * Names a certificate in an X509 store by subject or thumbprint (the thumbprint wins when both are
 * set); a case-insensitive substring match, first hit in store order.
 */
using System.Security.Cryptography.X509Certificates;

namespace Alvezo.Modules.Feature.Https.Configs;

public class HttpsStoreCertConfig
{
    public static readonly string DefaultRootKey = "HttpsCertificate";

    public string Subject { get; set; } = string.Empty;

    public string Thumbprint { get; set; } = string.Empty;

    public StoreName Store { get; set; } = StoreName.My;

    public StoreLocation Location { get; set; } = StoreLocation.CurrentUser;

    public bool IsConfigured => !string.IsNullOrEmpty(Subject) || !string.IsNullOrEmpty(Thumbprint);

    public X509Certificate2? FindCertificate()
    {
        using var store = new X509Store(Store, Location, OpenFlags.ReadOnly);
        bool byThumbprint = !string.IsNullOrEmpty(Thumbprint);
        string searchValue = (byThumbprint ? Thumbprint : Subject).ToLowerInvariant();
        return store.Certificates.FirstOrDefault(c => (byThumbprint ? c.Thumbprint : c.Subject).ToLowerInvariant().Contains(searchValue));
    }
}
