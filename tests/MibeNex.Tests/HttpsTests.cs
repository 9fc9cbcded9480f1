/*
 * HTTPS from a store certificate named in the settings.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MibeNex.Tests;

public sealed class HttpsTests
{
    [Fact]
    public async Task Https_addresses_use_the_store_certificate()
    {
        // A fresh subject per run, so the hub can only pick the certificate made here and not one
        // left in the store.
        string subject = "CN=hub-https-" + Guid.NewGuid().ToString("N");
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day back to a day ahead, so small clock differences don't make it not yet
        // valid.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // Reloaded from PFX with PersistKeySet so the private key is kept with the store entry,
        // where the separate hub process can reach it.
        using var stored = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet);
        store.Add(stored);
        try
        {
            int port = HubProcess.FreePort();
            // The Urls setting replaces the plain HTTP address that HubProcess sets by default.
            using var hub = new HubProcess(new Dictionary<string, string>
            {
                ["Urls"] = $"https://127.0.0.1:{port}",
                ["HttpsCertificate:Subject"] = subject
            });
            X509Certificate2? served = null;
            using var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, cert, _, _) => { served = new X509Certificate2(cert!); return true; }
            };
            using var client = new HttpClient(handler);
            // A UI path, which the fallback answers without sign-in.
            var response = await client.GetAsync($"https://127.0.0.1:{port}/users/5");
            Assert.True(response.IsSuccessStatusCode);
            Assert.Equal(certificate.Thumbprint, served!.Thumbprint);
        }
        finally
        {
            // Removed in finally, so failed runs do not leave certificates in CurrentUser/My.
            store.Remove(stored);
        }
    }
}
