using System.Net.Http.Headers;
using System.Text;
using TalroTix.Enrollment;
using TalroTix.Licensing;
using TalroTix.MQTT;
using TalroTix.Station;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace TalroTix.Telemetry;

/// <summary>
/// The <b>anonymous</b> install census. This broker makes a single HTTPS POST carrying its
/// install id, version, edition, install channel (<c>dist</c>, <see cref="InstallChannel"/>) and a
/// host description.
///
/// <para><b>On by default</b>, off via <c>CALROREL_TELEMETRY=off</c>, <c>DO_NOT_TRACK=1</c>, or
/// <c>Telemetry.Enabled = false</c>; the choice is read once when the service starts.</para>
///
/// <para>No retry, no queue. Any failure is swallowed with one debug-level log; the next ping is
/// simply the next scheduled one. The first ping goes out after <see cref="FirstDelay"/>, then roughly
/// every 24 h (with ±1 h jitter) for as long as the process runs.</para>
///
/// <para><b>Destination:</b> derived from the configured platform enrollment URL
/// (<c>Enrollment.PlatformBaseUrl</c>).</para>
/// </summary>
public sealed class CensusReporter : BackgroundService
{
    /// <summary>Path appended to the platform base URL.</summary>
    public const string CensusPath = "/api/v1/brokers/census";

    /// <summary>Delay before the first ping, so it stays clear of startup traffic.</summary>
    public static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(10);

    /// <summary>Nominal gap between subsequent pings.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    /// <summary>Jitter applied either side of <see cref="Interval"/> so fleets do not burst together.</summary>
    public static readonly TimeSpan MaxJitter = TimeSpan.FromHours(1);

    /// <summary>Hard per-request ceiling; a hung platform never stalls the loop.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

    // Last ping outcome and whether the reporter is running. Display only.
    internal sealed record CensusStatus(
        bool Enabled,
        string? Reason,
        DateTime? LastPingAt,
        object? LastStatus)
    {
        public static readonly CensusStatus Starting =
            new(Enabled: false, Reason: "starting", LastPingAt: null, LastStatus: null);
    }

    /// <summary>
    /// Written by the service loop and read by InfoSummary on other threads; volatile makes each
    /// replaced record visible whole.
    /// </summary>
    private static volatile CensusStatus _status = CensusStatus.Starting;

    private HttpClient? _http;

#pragma warning disable IDE1006
    /// <summary>Display metadata only. Never gates features.</summary>
    public static object? InfoSummary()
    {
        var st = _status;
        // A timestamp is formatted with a literal Z, which is correct only because LastPingAt is
        // always set from UtcNow.
        return new
        {
            enabled = st.Enabled,
            reason = st.Reason,
            lastPingAt = st.LastPingAt?.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            lastStatus = st.LastStatus
        };
    }
#pragma warning restore IDE1006

    // Seam so tests run the real loop + payload against an in-process handler, with zero outbound network.
    internal static HttpMessageHandler? TestHandler { get; set; }

    // Seams so a test can shorten the waits; null = production (FirstDelay / Interval).
    internal static TimeSpan? TestFirstDelay { get; set; }
    internal static TimeSpan? TestInterval { get; set; }

    internal static void ResetTestHooks()
    {
        TestHandler = null;
        TestFirstDelay = null;
        TestInterval = null;
        _status = CensusStatus.Starting;
    }

    internal static TimeSpan NextDelay(Random rng) =>
        // Uniform in [Interval - MaxJitter, Interval + MaxJitter]; spreads fleets.
        Interval + TimeSpan.FromTicks((long)(((rng.NextDouble() * 2) - 1) * MaxJitter.Ticks));

    /// <summary>
    /// Resolves where to ping, or why not. Pure function over explicit inputs (the broker
    /// configuration and an environment reader). Opt-out is checked *before* computing the URL.
    /// </summary>
    internal static (string? Url, string? OptedOutReason) Resolve(MqttServiceConfiguration? config, Func<string, string?> env)
    {
        var optedOutReason = TelemetryConfiguration.OptOutReason(config?.Telemetry, env);
        // Opt-out returns before any URL is read, so an opted-out install never resolves a
        // destination.
        if (optedOutReason is not null) return (null, optedOutReason);

        var baseUrl = config?.Enrollment?.PlatformBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = "https://brokers.platform.example";
        // An http URL is refused unless it points to loopback; the reason string maps to
        // DescribeOptOut.
        if (!EnrollmentConfiguration.IsTlsOrLocalHttp(baseUrl)) return (null, "platform_url_not_https");
        return (baseUrl.TrimEnd('/') + CensusPath, null);
    }

    /// <summary>Human-readable reason for the startup log line.</summary>
    internal static string DescribeOptOut(string? reason) => reason switch
    {
        "CALROREL_TELEMETRY" => "CALROREL_TELEMETRY is set to off",
        "DO_NOT_TRACK" => "DO_NOT_TRACK=1 is set",
        "Telemetry.Enabled" => "Telemetry.Enabled is false in the broker configuration",
        "platform_url_not_https" => "the platform URL is not https (http is allowed only to loopback)",
        _ => reason ?? "unknown"
    };

    // Payload: install id, version, edition, install channel and host description.
    internal static JObject BuildPayload(string instanceId, string version, string edition, string dist, JObject host) => new()
    {
        ["instance_id"] = instanceId,
        ["version"] = version,
        ["edition"] = edition,
        ["dist"] = dist,
        ["host"] = host
    };

    private static JObject CurrentPayload() => BuildPayload(
        OnlineLicenseClient.InstanceId,
        StationRuntime.Version ?? EnrollmentRuntime.AssemblyVersion(),
        LicenseManager.DetermineLicenseType().ToLowerInvariant(),
        InstallChannel.Resolve(),
        HostDescriptor.BuildCensusHost());

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var config = Config.MQTTConfig;
        var (url, optedOutReason) = Resolve(config, Environment.GetEnvironmentVariable);
        if (url is null)
        {
            _status = new CensusStatus(Enabled: false, Reason: optedOutReason, LastPingAt: null, LastStatus: null);
            Log.Information("Anonymous install census is off: {Reason}.", DescribeOptOut(optedOutReason));
            return;
        }

        _status = new CensusStatus(Enabled: true, Reason: null, LastPingAt: null, LastStatus: null);
        Log.Information("Anonymous install census is on: once a day this broker sends its install id, version, edition, OS and install channel to {Url}. Set CALROREL_TELEMETRY=off to disable.", url);

        _http = TestHandler is null
            ? new HttpClient { Timeout = RequestTimeout }
            : new HttpClient(TestHandler, disposeHandler: false) { Timeout = RequestTimeout };

        try
        {
            await Task.Delay(TestFirstDelay ?? FirstDelay, stoppingToken).ConfigureAwait(false);
            // One ping per cycle; a failure never shortens the wait before the next one.
            while (!stoppingToken.IsCancellationRequested)
            {
                // The payload is rebuilt on each ping, so version or edition changes show up
                // without a restart.
                await PingAsync(url, CurrentPayload, stoppingToken).ConfigureAwait(false);
                await Task.Delay(TestInterval ?? NextDelay(Random.Shared), stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Graceful shutdown.
        }
    }

    internal async Task PingAsync(string url, Func<JObject> payload, CancellationToken stoppingToken)
    {
        object lastStatus;
        try
        {
            using var content = new StringContent(payload.Invoke().ToString(Formatting.None), Encoding.UTF8, "application/json");
            using var response = await _http!.PostAsync(url, content, stoppingToken).ConfigureAwait(false);
            lastStatus = (int)response.StatusCode;     // display-only metadata / debug, never a retry signal

            Log.Debug("Install census ping answered {Status}.", lastStatus);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Only a cancellation from the stopping token ends the loop; the HttpClient timeout
            // also throws a cancellation and is handled below.
            throw; // Shutting down, not a ping failure.
        }
        catch (Exception ex)
        {
            // With the stopping token not cancelled, a TaskCanceledException here comes from the
            // RequestTimeout limit.
            lastStatus = ex is TaskCanceledException ? "timeout" : "error";
            Log.Debug(ex, "Install census ping failed ({Status}); next attempt at the next interval.", lastStatus);
        }

        // Written after both success and failure, so LastPingAt records the attempt and not a
        // success.
        _status = new CensusStatus(Enabled: true, Reason: null, LastPingAt: DateTime.UtcNow, LastStatus: lastStatus);
    }

    internal void UseClientForTests(HttpClient http) => _http = http;

    public override void Dispose()
    {
        _http?.Dispose();
        base.Dispose();
    }
}
