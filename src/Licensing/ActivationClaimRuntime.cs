using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Serilog;
using TalroTix.Enrollment;
using TalroTix.MQTT;

namespace TalroTix.Licensing;

/// <summary>
/// The activation claim (an activation link with a user code, approved on the Calrorel platform): where the
/// platform is, the claim this process holds, the one stored on disk, and the engine that asks for one.
/// The claim service of the platform is not part of this build: the engine's stand-in never obtains a claim and
/// reports the platform as unreachable, so activation goes by the code-only path.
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
/// One claim loop: each step asks the platform for (or polls) a claim and says how long to wait before the next.
/// Stand-in: the platform is never reached, so every step reports it offline.
/// </summary>
internal sealed class ActivationClaimEngine
{
    /// <summary>Wait between attempts while the platform is unreachable.</summary>
    internal static readonly TimeSpan OfflineRetry = TimeSpan.FromMinutes(5);

    private readonly string _baseUrl;

    internal ActivationClaimEngine(string baseUrl) => _baseUrl = baseUrl;

    internal ClaimSnapshot Snapshot { get; private set; } = ClaimSnapshot.None;

    /// <summary>The outcome of the last activation the claim led to, if any.</summary>
    internal string? LastActivationMessage { get; private set; }

    /// <summary>True once an approved claim has activated the broker.</summary>
    internal bool ActivatedByClaim { get; private set; }

    internal Task<TimeSpan> StepAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Snapshot = ClaimSnapshot.Offline;
        Log.Debug("Activation: no activation link from {Url}; the claim service is not available in this build.", _baseUrl);
        return Task.FromResult(OfflineRetry);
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
