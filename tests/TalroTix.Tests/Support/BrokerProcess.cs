/*
 * Provides the pieces the process-based tests share: free ports, fresh temp data folders, and a
 * config writer that the in-process fixture also reuses. StartAsync writes the config and launches
 * the program with dotnet. It collects stdout and stderr lines into one queue and returns only
 * once the log shows the application started. Disposal kills the whole process tree and deletes
 * the data folder. WriteConfig changes process-wide statics, so it runs under a lock and restores
 * them afterwards.
 */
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
    /// <summary>
    /// Serializes WriteConfig, which briefly swaps the static base path and the key cache that the
    /// in-process broker also relies on.
    /// </summary>
    private static readonly object ConfigLock = new();
    private readonly Process _process;
    /// <summary>
    /// Filled by output event handlers on other threads while tests read it, which is why it is a
    /// concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<string> _lines = new();

    public string DataPath { get; }
    public int MqttPort { get; }
    public int WebSocketPort { get; }
    public int OpsPort { get; }
    public string Output => string.Join("\n", _lines);

    private BrokerProcess(Process process, string dataPath, int mqttPort, int webSocketPort, int opsPort)
    {
        _process = process;
        DataPath = dataPath;
        MqttPort = mqttPort;
        WebSocketPort = webSocketPort;
        OpsPort = opsPort;
    }

    /// <summary>
    /// Binding port 0 on loopback lets the OS pick a free port; the listener is then stopped so the
    /// broker can bind that port.
    /// </summary>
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
        // Twelve hex characters of a new GUID make the folder name unique per call.
        var path = Path.Combine(Path.GetTempPath(), "talrotix-test-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Writes the broker config of a data folder with the program's own writer (first boot keeps it).</summary>
    public static void WriteConfig(string dataPath, int mqttPort, int webSocketPort, int opsPort, Action<MqttServiceConfiguration>? configure = null)
    {
        lock (ConfigLock)
        {
            // The static base path points at the target folder during the write and is restored in
            // finally. The AES key cache is reset on both sides, so a key cached for one folder is
            // never used with another.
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
        // Ports are chosen before the config is written, so the returned object reports the same
        // ports the broker binds.
        dataPath ??= NewDataPath();
        int mqttPort = FreePort(), webSocketPort = FreePort(), opsPort = FreePort();
        WriteConfig(dataPath, mqttPort, webSocketPort, opsPort, configure);

        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dataPath, RedirectStandardOutput = true, RedirectStandardError = true };
        // Runs the program's own assembly from the test output, with -dataPath first and any extra
        // args after it.
        info.ArgumentList.Add(typeof(TalroTix.Program).Assembly.Location);
        info.ArgumentList.Add("-dataPath");
        info.ArgumentList.Add(dataPath);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["CALROREL_TELEMETRY"] = "off";
        info.Environment["CALROREL_DATA_PATH"] = dataPath;
        // Caller-supplied variables are applied last, so they replace the telemetry and data path
        // defaults set above.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) info.Environment[key] = value;

        var broker = new BrokerProcess(Process.Start(info)!, dataPath, mqttPort, webSocketPort, opsPort);
        // Both streams feed the same queue; null data marks the end of a stream and is dropped.
        broker._process.OutputDataReceived += (_, e) => { if (e.Data != null) broker._lines.Enqueue(e.Data); };
        broker._process.ErrorDataReceived += (_, e) => { if (e.Data != null) broker._lines.Enqueue(e.Data); };
        broker._process.BeginOutputReadLine();
        broker._process.BeginErrorReadLine();
        // Start-up may take up to 90 seconds. WaitForLogAsync throws with the collected output if
        // the process exits or the text never appears.
        await broker.WaitForLogAsync("Application started", TimeSpan.FromSeconds(90));
        return broker;
    }

    /// <summary>Waits until a line of the program's log contains the text.</summary>
    public async Task WaitForLogAsync(string text, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        // Rescans the whole queue every 100 ms, so a line logged before the call also counts.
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
            // Kill is skipped for a process that has already exited. The catch covers a process
            // that is gone by the time HasExited or Kill runs.
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
                await _process.WaitForExitAsync();
            }
        }
        catch (InvalidOperationException) { }
        _process.Dispose();
        // Folder deletion can fail while files are still held; those failures are swallowed so
        // that disposal does not throw over cleanup.
        try { Directory.Delete(DataPath, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
