/*
 * Exercises the broker's shutdown marker and its census reporter. The first test starts a real
 * broker process and makes one failed login. It then reads the auth-failure counter from the ops
 * /metrics endpoint, sends the process SIGTERM, and opens a fresh ShutdownMarker over the same
 * data path to read how the run ended. The reason-rule test drives ShutdownMarker directly with an
 * injected clock; each new marker reads the record left by the one before it. The census test
 * checks the reasons Resolve refuses with, and that a 403 from the platform is recorded rather
 * than thrown.
 */
using System.Diagnostics;
using System.Net;
using TalroTix.Telemetry;
using TalroTix.Tests.Support;
using Xunit;
using Xunit.Abstractions;

namespace TalroTix.Tests.Things;

public class TelemetryTests
{
    private readonly ITestOutputHelper _out;
    public TelemetryTests(ITestOutputHelper output) { _out = output; }

    /// <summary>
    /// Finds the broker process by scanning the numeric /proc entries for a cmdline containing this
    /// test's own data path. Entries that cannot be read are skipped, and First throws if nothing
    /// matches.
    /// </summary>
    private static int PidOf(string dataPath) =>
        Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(n => n.All(char.IsDigit)).Select(int.Parse)
            .First(pid => { try { return File.ReadAllText($"/proc/{pid}/cmdline").Contains(dataPath); } catch { return false; } });

    /// <summary>
    /// Sends the signal through the kill command, then polls up to 300 times at 100 ms, about 30
    /// seconds in all, until the process's /proc entry is gone.
    /// </summary>
    private static async Task StopAsync(int pid, string signal)
    {
        Process.Start("kill", $"-{signal} {pid}")!.WaitForExit();
        for (var i = 0; i < 300 && Directory.Exists($"/proc/{pid}"); i++) await Task.Delay(100);
    }

    [Fact]
    public async Task ShutdownMarker_RecordsADeliberateStop_MetricsShowFleetCounters_CensusOff()
    {
        var dataPath = BrokerProcess.NewDataPath();
        // The marker lives beside the data root the program reads from CALROREL_DATA_PATH.
        var environment = new Dictionary<string, string> { ["CALROREL_DATA_PATH"] = dataPath };
        await using (var broker = await BrokerProcess.StartAsync(environment: environment, dataPath: dataPath))
        {
            Assert.Contains("census is off", broker.Output);
            // The wrong password only has to be refused, which raises the auth failure counter
            // read below.
            var (refused, _) = await MqttTestClient.TryConnectAsync(broker.MqttPort, "root", "wrong-password");
            await refused.DisposeAsync();
            using var http = new HttpClient();
            var metrics = await http.GetStringAsync($"http://127.0.0.1:{broker.OpsPort}/metrics");
            // The pattern needs a count of at least 1 after the metric name.
            Assert.Matches("calrorel_auth_failures_total [1-9]", metrics);

            // The process is stopped by a signal rather than through the broker handle, which is
            // what makes the recorded reason the signal one.
            await StopAsync(PidOf(dataPath), "TERM");

            // The next start (the program's own marker over the same files) reads how this run ended.
            Assert.True(File.Exists(Path.Combine(dataPath, ShutdownMarker.ShutdownFileName)));
            var next = new ShutdownMarker(dataPath);
            next.Start();
            // A SIGTERM reads as an operator's stop, not "graceful" or "unknown".
            Assert.Equal(ShutdownMarker.ReasonSignal, next.Previous.Reason);
        }
    }

    [Fact]
    public void ShutdownMarker_ReasonRules()
    {
        var dir = Directory.CreateTempSubdirectory("p8-marker").FullName;
        var clock = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Each local Start builds a marker over the same directory that reads the shared clock
        // variable, standing for one process start.
        ShutdownMarker Start() { var m = new ShutdownMarker(dir, () => clock); m.Start(); return m; }

        // An empty directory has no previous record.
        Assert.Null(Start().Previous);
        var run = Start();
        clock = clock.AddSeconds(30);
        // MarkStopping after 30 clock seconds records a graceful stop; the later MarkStopped with
        // another reason does not replace it, and the uptime reads 30.
        run.MarkStopping();
        run.MarkStopped(ShutdownMarker.ReasonUnhandled, "X");   // first reason wins
        var after = Start();
        Assert.Equal(ShutdownMarker.ReasonGraceful, after.Previous.Reason);
        Assert.Equal(30, after.Previous.UptimeSec);

        // A run that ends without a record reads "unknown", even though an older shutdown record was once written.
        clock = clock.AddSeconds(10);
        // The marker started for the assertion above was never marked, so this start finds no
        // fresh shutdown record.
        Assert.Equal(ShutdownMarker.ReasonUnknown, Start().Previous.Reason);

        var signalled = Start();
        // NoteSignal before MarkStopping turns the recorded reason into the signal one.
        signalled.NoteSignal();
        signalled.MarkStopping();
        Assert.Equal(ShutdownMarker.ReasonSignal, Start().Previous.Reason);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Census_OffBySetting_AndARefusingPlatformIsSwallowed()
    {
        // With CALROREL_TELEMETRY set to off by the injected environment reader, Resolve returns
        // no target and names that variable as the reason.
        Assert.Equal((null, "CALROREL_TELEMETRY"), CensusReporter.Resolve(null, n => n == "CALROREL_TELEMETRY" ? "off" : null));
        // A plain-http platform base URL is refused with the reason platform_url_not_https.
        Assert.Equal((null, "platform_url_not_https"), CensusReporter.Resolve(
            new TalroTix.MQTT.MqttServiceConfiguration { Enrollment = new() { PlatformBaseUrl = "http://platform.example" } }, _ => null));

        // The platform stand-in refuses every ping: the reporter records the refusal and carries on.
        using var reporter = new CensusReporter();
        // Every request now gets a 403 from the handler below, without any network use.
        reporter.UseClientForTests(new HttpClient(new RefusingPlatform()));
        try
        {
            await reporter.PingAsync("https://127.0.0.1/api/v1/brokers/census", () => new Newtonsoft.Json.Linq.JObject(), CancellationToken.None);
            // The refusal shows as lastStatus 403 in the static summary; ResetTestHooks in finally
            // restores the static hooks for other tests.
            Assert.Contains("lastStatus = 403", CensusReporter.InfoSummary()!.ToString());
        }
        finally { CensusReporter.ResetTestHooks(); }
    }

    private sealed class RefusingPlatform : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden));
    }
}
