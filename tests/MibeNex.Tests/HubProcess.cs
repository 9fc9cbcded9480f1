/*
 * Starts the built hub as its own process, as the README starts it, in a fresh working folder
 * (so with a new database) on free loopback ports, and stops it again. Settings are handed in as
 * environment variables, which override appsettings.json.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace MibeNex.Tests;

public sealed class HubProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public HubProcess(IDictionary<string, string>? settings = null, string? workingDirectory = null)
    {
        WorkingDirectory = workingDirectory ?? Directory.CreateTempSubdirectory("hub").FullName;
        HttpPort = FreePort();
        MqttPort = FreePort();
        var hub = typeof(HubProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "HubAssembly").Value!;
        var start = new ProcessStartInfo("dotnet", [hub])
        {
            WorkingDirectory = WorkingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment["Urls"] = BaseAddress.ToString().TrimEnd('/');
        start.Environment["MqttServer__Port"] = MqttPort.ToString();
        foreach (var (key, value) in settings ?? new Dictionary<string, string>())
            start.Environment[key.Replace(":", "__")] = value;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Client = new HttpClient { BaseAddress = BaseAddress };
        WaitUntilListening();
    }

    public string WorkingDirectory { get; }
    public int HttpPort { get; }
    public int MqttPort { get; }
    public Uri BaseAddress => new($"http://127.0.0.1:{HttpPort}/");
    public HttpClient Client { get; }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    private void WaitUntilListening()
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            if (_process.HasExited)
                throw new InvalidOperationException("The hub stopped:\n" + Output);
            if (Output.Contains("Application started"))
                return;
            Thread.Sleep(100);
        }
        throw new TimeoutException("The hub did not start:\n" + Output);
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill(true);
            _process.WaitForExit();
        }
        Client.Dispose();
        _process.Dispose();
    }
}
