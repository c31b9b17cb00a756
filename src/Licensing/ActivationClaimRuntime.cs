using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Serilog;
using TalroTix.Enrollment;
using TalroTix.MQTT;

namespace TalroTix.Licensing;

/// <summary>
/// The activation claim (an activation link with a user code, approved on the Calrorel platform): where the
/// platform is, the claim this process holds, the one stored on disk, and the engine that asks for one.
/// While the platform cannot be reached or refuses, the snapshot reads offline and activation goes by the code-only path.
/// </summary>
internal static class ActivationClaimRuntime
{
    private static ClaimSnapshot _snapshot = ClaimSnapshot.None;

    /// <summary>The claim this process holds (None until the claim service has run).</summary>
    internal static ClaimSnapshot Snapshot
    {
        get => Volatile.Read(ref _snapshot);
        set => Volatile.Write(ref _snapshot, value ?? ClaimSnapshot.None);
    }

    /// <summary>
    /// The platform base URL — <c>CALROREL_PLATFORM_URL</c>, else the configured <c>Enrollment.PlatformBaseUrl</c> —
    /// or null with the reason activation links are off.
    /// </summary>
    internal static (string? BaseUrl, string? DisabledReason) Resolve(MqttServiceConfiguration? config, Func<string, string?> env)
    {
        var raw = env(EnrollmentConfiguration.PlatformUrlEnvVar);
        if (string.IsNullOrWhiteSpace(raw))
            raw = config?.Enrollment?.PlatformBaseUrl;

        if (string.IsNullOrWhiteSpace(raw))
            return (null, "no platform URL is configured");

        raw = raw.Trim();
        if (!EnrollmentConfiguration.IsTlsOrLocalHttp(raw))
            return (null, $"the platform URL {raw} is not https (http is allowed only to loopback)");

        return (raw.TrimEnd('/'), null);
    }

    internal static ActivationClaimEngine CreateEngine(string baseUrl) => new(baseUrl);

    /// <summary>The claim stored on disk as of <paramref name="now"/>: pending, approved, or none.</summary>
    internal static ClaimSnapshot FromDisk(DateTime now)
    {
        var claim = ActivationClaimStore.Load();
        if (claim is null)
            return ClaimSnapshot.None;

        if (claim.ApprovedAtUtc is not null)
            return new ClaimSnapshot("approved", claim.UserCode, claim.VerificationUriComplete, claim.ExpiresAtUtc);

        return now < claim.ExpiresAtUtc
            ? new ClaimSnapshot("pending", claim.UserCode, claim.VerificationUriComplete, claim.ExpiresAtUtc)
            : ClaimSnapshot.None;
    }

    internal static void ResetForTests() => Snapshot = ClaimSnapshot.None;
}

/// <summary>
/// One claim loop: each step asks the platform for a claim (POST {baseUrl}/api/v1/activation/claims with the install
/// id; the answer carries deviceCode, userCode, verificationUriComplete, interval and expiresIn) or polls the stored
/// one (POST {baseUrl}/api/v1/activation/claims/token with the device code; the answer's status is pending or
/// approved, an approval carrying the activationCode), and says how long to wait before the next. A refusal or no
/// answer reads offline.
/// </summary>
internal sealed class ActivationClaimEngine
{
    /// <summary>Wait between attempts while the platform is unreachable.</summary>
    internal static readonly TimeSpan OfflineRetry = TimeSpan.FromMinutes(5);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly string _baseUrl;

    internal ActivationClaimEngine(string baseUrl) => _baseUrl = baseUrl;

    internal ClaimSnapshot Snapshot { get; private set; } = ClaimSnapshot.None;

    /// <summary>The outcome of the last activation the claim led to, if any.</summary>
    internal string? LastActivationMessage { get; private set; }

    /// <summary>True once an approved claim has activated the broker.</summary>
    internal bool ActivatedByClaim { get; private set; }

    internal async Task<TimeSpan> StepAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var now = BrokerActivation.UtcNow();
        var claim = ActivationClaimStore.Load();
        if (claim is not null && claim.ApprovedAtUtc is null && now >= claim.ExpiresAtUtc)
            claim = null;

        if (claim is null)
        {
            var created = await PostAsync("/api/v1/activation/claims", new JObject { ["installId"] = BrokerActivation.InstallId() }, cancellationToken).ConfigureAwait(false);
            var deviceCode = created?.Value<string>("deviceCode");
            if (created is null || string.IsNullOrWhiteSpace(deviceCode))
                return Offline();

            claim = new PersistedClaim
            {
                DeviceCode = deviceCode,
                UserCode = created.Value<string>("userCode") ?? "",
                VerificationUriComplete = created.Value<string>("verificationUriComplete") ?? "",
                IntervalSeconds = Math.Max(1, created.Value<int?>("interval") ?? 5),
                CreatedAtUtc = now,
                ExpiresAtUtc = now.AddSeconds(created.Value<int?>("expiresIn") ?? 900)
            };
            ActivationClaimStore.Save(claim);
            Snapshot = new ClaimSnapshot("pending", claim.UserCode, claim.VerificationUriComplete, claim.ExpiresAtUtc);
            return TimeSpan.FromSeconds(claim.IntervalSeconds);
        }

        if (claim.ApprovedAtUtc is null)
        {
            var polled = await PostAsync("/api/v1/activation/claims/token", new JObject { ["deviceCode"] = claim.DeviceCode }, cancellationToken).ConfigureAwait(false);
            if (polled is null)
            {
                ActivationClaimStore.Delete();
                return Offline();
            }
            if (!string.Equals(polled.Value<string>("status"), "approved", StringComparison.OrdinalIgnoreCase))
            {
                Snapshot = new ClaimSnapshot("pending", claim.UserCode, claim.VerificationUriComplete, claim.ExpiresAtUtc);
                return TimeSpan.FromSeconds(claim.IntervalSeconds);
            }
            claim.ApprovedAtUtc = now;
            claim.PendingActivationCode = polled.Value<string>("activationCode");
            ActivationClaimStore.Save(claim);
        }

        Snapshot = new ClaimSnapshot("approved", claim.UserCode, claim.VerificationUriComplete, claim.ExpiresAtUtc);
        if (string.IsNullOrWhiteSpace(claim.PendingActivationCode))
            return OfflineRetry;

        var result = LicenseManager.ActivateWithCode(claim.PendingActivationCode);
        LastActivationMessage = result.Message;
        ActivatedByClaim = result.Success;
        if (result.Success)
            ActivationClaimStore.Delete();
        return result.Success ? TimeSpan.Zero : OfflineRetry;
    }

    private TimeSpan Offline()
    {
        Snapshot = ClaimSnapshot.Offline;
        return OfflineRetry;
    }

    /// <summary>POSTs to the platform; the answer's JSON object on a 2xx, else null (refused or unreachable).</summary>
    private async Task<JObject?> PostAsync(string path, JObject body, CancellationToken cancellationToken)
    {
        var url = _baseUrl + path;
        try
        {
            using var content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
            using var reply = await Http.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
            if (!reply.IsSuccessStatusCode)
            {
                Log.Debug("Activation: {Url} refused the activation link (HTTP {Status}).", url, (int)reply.StatusCode);
                return null;
            }
            return JObject.Parse(await reply.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or Newtonsoft.Json.JsonException
                                       || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            Log.Debug(ex, "Activation: could not reach {Url}.", url);
            return null;
        }
    }
}

/// <summary>
/// Runs the claim loop while the broker needs activation and this process holds the poller lock, keeping
/// <see cref="ActivationClaimRuntime.Snapshot"/> current.
/// </summary>
internal sealed class ActivationClaimService : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var (baseUrl, disabledReason) = ActivationClaimRuntime.Resolve(Config.MQTTConfig, Environment.GetEnvironmentVariable);
        if (baseUrl is null)
        {
            Log.Information("Activation: automatic activation links are off ({Reason}).", disabledReason);
            return;
        }

        using var pollerLock = ActivationClaimStore.TryAcquirePollerLock();
        if (pollerLock is null)
        {
            Log.Information("Activation: another process keeps the activation link current.");
            return;
        }

        var engine = ActivationClaimRuntime.CreateEngine(baseUrl);
        try
        {
            while (!stoppingToken.IsCancellationRequested && LicenseManager.NeedsActivation())
            {
                var delay = await engine.StepAsync(stoppingToken).ConfigureAwait(false);
                ActivationClaimRuntime.Snapshot = engine.Snapshot;
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
