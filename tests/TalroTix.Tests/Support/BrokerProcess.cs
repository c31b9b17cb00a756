using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TalroTix.Helpers;
using TalroTix.MQTT;
using TalroTix.Station;

namespace TalroTix.Tests.Support;

/// <summary>
/// The program as it is started: `dotnet TalroTix.dll -dataPath &lt;temp folder&gt; [args]`, with its broker config
/// written beforehand by the program's own config writer so that every listener binds 127.0.0.1 on a free port.
/// </summary>
public sealed class BrokerProcess : IAsyncDisposable
{
    private static readonly object ConfigLock = new();
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _lines = new();

    public string DataPath { get; private set; }
    public int MqttPort { get; private set; }
    public int WebSocketPort { get; private init; }
    public int OpsPort { get; private init; }
    public string Output => string.Join("\n", _lines);

    /// <summary>Starts the child with telemetry off and the environment given, its output gathered as log lines.</summary>
    private BrokerProcess(ProcessStartInfo info, IDictionary<string, string>? environment)
    {
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        info.Environment["CALROREL_TELEMETRY"] = "off";
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) info.Environment[key] = value;
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string NewDataPath()
    {
        var path = Path.Combine(Path.GetTempPath(), "talrotix-test-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Writes the broker config of a data folder with the program's own writer (first boot keeps it).</summary>
    public static void WriteConfig(string dataPath, int mqttPort, int webSocketPort, int opsPort, Action<MqttServiceConfiguration>? configure = null)
    {
        lock (ConfigLock)
        {
            var previous = StationRuntime.CFBasePath;
            StationRuntime.CFBasePath = dataPath;
            AesOperation.ResetKeyCacheForTests();
            try
            {
                BrokerConfigWriter.Patch(Path.Combine(dataPath, "bin", "Anselmo.ralph"), c =>
                {
                    c.Name = "Calrorel DataHub";
                    c.AnonymousLogin = true;
                    c.BindIPForMQTT = c.BindIPForMQTTwithTls = c.BindIpForWebSockets = c.BindIpForWebSocketsTls = "127.0.0.1";
                    c.OpsBindIP = "127.0.0.1";
                    c.Port = mqttPort;
                    c.WebsocketPort = webSocketPort;
                    c.OpsPort = opsPort;
                    c.TlsPort = FreePort();
                    c.WebsocketPortTls = FreePort();
                    configure?.Invoke(c);
                }, withBackup: false);
                // Broker data older than the process reads as an upgraded install (7-day window): a fresh install it is.
                File.SetLastWriteTimeUtc(Path.Combine(dataPath, "bin", "Anselmo.ralph"), DateTime.UtcNow.AddHours(1));
            }
            finally
            {
                StationRuntime.CFBasePath = previous;
                AesOperation.ResetKeyCacheForTests();
            }
        }
    }

    public static async Task<BrokerProcess> StartAsync(Action<MqttServiceConfiguration>? configure = null,
        IDictionary<string, string>? environment = null, string? dataPath = null, params string[] args)
    {
        dataPath ??= NewDataPath();
        int mqttPort = FreePort(), webSocketPort = FreePort(), opsPort = FreePort();
        WriteConfig(dataPath, mqttPort, webSocketPort, opsPort, configure);

        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dataPath };
        info.ArgumentList.Add(typeof(TalroTix.Program).Assembly.Location);
        info.ArgumentList.Add("-dataPath");
        info.ArgumentList.Add(dataPath);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["CALROREL_DATA_PATH"] = dataPath;

        var broker = new BrokerProcess(info, environment) { DataPath = dataPath, MqttPort = mqttPort, WebSocketPort = webSocketPort, OpsPort = opsPort };
        await broker.WaitForLogAsync("Application started", TimeSpan.FromSeconds(90));
        return broker;
    }

    /// <summary>
    /// The test assembly itself as the child (InProcessBroker.Main): the broker behind the gate through the code's own
    /// seams, in a process of its own for settings the program reads once per process (CALROREL_RUNNER_*).
    /// </summary>
    public static async Task<BrokerProcess> StartHostAsync(IDictionary<string, string> environment)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true };
        info.ArgumentList.Add(typeof(BrokerProcess).Assembly.Location);
        var host = new BrokerProcess(info, environment);
        try
        {
            await host.WaitForLogAsync(InProcessBroker.Ready, TimeSpan.FromSeconds(90));
        }
        catch
        {
            host._process.Kill(entireProcessTree: true);
            throw;
        }
        var ready = host._lines.First(l => l.StartsWith(InProcessBroker.Ready, StringComparison.Ordinal))[InProcessBroker.Ready.Length..].Split(' ', 2);
        host.MqttPort = int.Parse(ready[0]);
        host.DataPath = ready[1];
        return host;
    }

    /// <summary>Waits until a line of the program's log contains the text.</summary>
    public async Task WaitForLogAsync(string text, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (!_lines.Any(l => l.Contains(text, StringComparison.Ordinal)))
        {
            if (_process.HasExited) throw new InvalidOperationException($"broker exited ({_process.ExitCode}):\n{Output}");
            if (DateTime.UtcNow > until) throw new TimeoutException($"'{text}' not logged:\n{Output}");
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
                await _process.WaitForExitAsync();
            }
        }
        catch (InvalidOperationException) { }
        _process.Dispose();
        try { Directory.Delete(DataPath, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
