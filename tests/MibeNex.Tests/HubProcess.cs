/*
 * Starts the built hub as its own process, as the README starts it (from its output folder), with
 * new databases in a fresh data folder, on free loopback ports, and stops it again. Settings are
 * handed in as environment variables, which override appsettings.json. The token-signing
 * certificate is one the tests make in the CurrentUser/My store.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MibeNex.Tests;

public sealed class HubProcess : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Collects stdout and stderr lines together; locked because the output events arrive on other
    /// threads while tests read Output.
    /// </summary>
    private readonly StringBuilder _output = new();

    public const string TokenCertificateSubject = "CN=MibeNex Tests Token Signing";

    /// <summary>
    /// Blocks until the hub logs that it started, and throws if it exits first or takes longer than
    /// 60 seconds. The certificate must exist and the ports must be chosen before the environment
    /// is built.
    /// </summary>
    public HubProcess(IDictionary<string, string>? settings = null, string? dataDirectory = null, params string[] arguments)
    {
        DataDirectory = dataDirectory ?? Directory.CreateTempSubdirectory("hub").FullName;
        EnsureTokenCertificate();
        HttpPort = FreePort();
        MqttPort = FreePort();
        // The hub's path comes from the assembly metadata entry HubAssembly; Single throws if the
        // entry is absent or repeated.
        var hub = typeof(HubProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "HubAssembly").Value!;
        // Runs from the hub's own folder, so files it reads relative to the working directory are
        // found.
        var start = new ProcessStartInfo("dotnet", [hub, .. arguments])
        {
            WorkingDirectory = Path.GetDirectoryName(hub)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment["Urls"] = BaseAddress.ToString().TrimEnd('/');
        // A double underscore stands for the ':' section separator in .NET environment
        // configuration.
        start.Environment["MqttServer__Port"] = MqttPort.ToString();
        start.Environment["ConnectionStrings__DefaultConnection"] = $"Data Source={Path.Combine(DataDirectory, "MibeNex.db")}";
        start.Environment["AuditServer__Database__ConnectionString"] = $"Data Source={Path.Combine(DataDirectory, "MibeNex.Audit.db")}";
        start.Environment["TokenSignCertificate__Subject"] = TokenCertificateSubject;
        // High enough that tests with many calls are not throttled; a test can lower it through
        // settings.
        start.Environment["RateLimiting__IpLimiter__PermitLimit"] = "10000";
        // Applied after the defaults, so a setting with the same key replaces them;
        // "RateLimiting:IpLimiter:QueueLimit" becomes RateLimiting__IpLimiter__QueueLimit.
        foreach (var (key, value) in settings ?? new Dictionary<string, string>())
            start.Environment[key.Replace(":", "__")] = value;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Cookies from answers are not stored and replayed, so a request carries only the Cookie
        // header a test adds.
        Client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = BaseAddress };
        WaitUntilListening();
    }

    public string DataDirectory { get; }
    public int HttpPort { get; }
    public int MqttPort { get; }
    /// <summary>
    /// Always the plain HTTP address, even when settings replace Urls.
    /// </summary>
    public Uri BaseAddress => new($"http://127.0.0.1:{HttpPort}/");
    public HttpClient Client { get; }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    private void WaitUntilListening()
    {
        // Polls every 100 ms for up to 60 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            if (_process.HasExited)
            {
                // The parameterless WaitForExit also waits for the redirected output to be read,
                // so the message holds the whole log.
                _process.WaitForExit();
                throw new InvalidOperationException("The hub stopped:\n" + Output);
            }
            if (Output.Contains("Application started"))
                return;
            Thread.Sleep(100);
        }
        throw new TimeoutException("The hub did not start:\n" + Output);
    }

    private static void EnsureTokenCertificate()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // An existing certificate is reused while it stays valid for more than another day;
        // otherwise a new one valid for a year is added.
        if (store.Certificates.Any(c => c.Subject == TokenCertificateSubject && c.NotAfter > DateTime.Now.AddDays(1)))
            return;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(TokenCertificateSubject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // The key is persisted with the store entry and marked exportable.
        store.Add(X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable));
    }

    /// <summary>
    /// Port 0 makes the system pick a free loopback port; the listener is closed again before the
    /// hub binds it.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Stops the hub with SIGTERM, as Ctrl+C or a service manager does, and returns its exit code.
    /// </summary>
    public int Stop()
    {
        // Sends SIGTERM through the kill tool, so this works only where kill exists.
        Process.Start("kill", ["-TERM", _process.Id.ToString()])!.WaitForExit();
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        // Kills the whole process tree only if the hub is still running, e.g. not after Stop.
        if (!_process.HasExited)
        {
            _process.Kill(true);
            _process.WaitForExit();
        }
        Client.Dispose();
        _process.Dispose();
    }
}
