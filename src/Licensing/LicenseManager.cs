/*
 * Decides which licence tier the broker enforces and reports it. At startup, Initialize tries four
 * sources in order and the first verified compact JWS sets the shared static licence state; if
 * none applies, Community limits are used. The sources are a token environment variable, a
 * file-path variable, the working file under config, and online activation with an activation
 * code. Every accepted token goes through TryApplySignedLicense, which checks binding, expiry and
 * clock rollback, maps entitlements, and sets CurrentEffectiveLimits through ApplyTierLimits. A
 * 24-hour timer re-validates online leases and re-checks expiry, while the activation-state logic
 * tracks the registration window and the blocked flag. Most changes end in PublishLicenseStatus,
 * which re-evaluates activation and sends a JSON status document to OnPublishRequest subscribers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Commands;
using TalroTix.Actions;
using TalroTix.Models;
using TalroTix.MQTT;
using TalroTix.Python;
using TalroTix.Rules;
using TalroTix.Visus;
using TalroTix.Routes;
using TalroTix.Station;
using Serilog;
using System.Collections.Concurrent;

namespace TalroTix.Licensing;

/// <summary>
/// All state is static and shared across the process; ResetForTests restores the values that the
/// field initialisers and the static constructor set.
/// </summary>
public static class LicenseManager
{
    /// <summary>
    /// The mapped licence being enforced. Every degrade path sets it to null: binding refusal,
    /// expiry, rollback and revocation. A non-null value together with IsLicenseActive therefore
    /// means a licence is in force.
    /// </summary>
    private static LicenseData? _currentLicense;
    /// <summary>
    /// The verified payload behind _currentLicense, cleared together with it. Its Meta, Offline and
    /// Authority sections drive lease detection, the grace calculation and the reported mode.
    /// </summary>
    private static SignedLicensePayload? _signedPayload;
    /// <summary>
    /// Source label shown in logs and in the status document. It is "none" before resolution,
    /// "community" after the fallback, and otherwise the source string passed to
    /// TryApplySignedLicense, such as "signed-file" or "online-refresh".
    /// </summary>
    private static string _licenseSource = "none";
    /// <summary>
    /// Created by SetupLicenseCheckTimer to fire OnLicenseCheckTimerElapsed every
    /// LicenseCheckInterval; only ResetForTests stops it.
    /// </summary>
    private static System.Timers.Timer? _licenseCheckTimer;
    internal static readonly TimeSpan LicenseCheckInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// Guarded by _initLock so that the startup load, timer creation and first publish run at most
    /// once per process, until ResetForTests clears it.
    /// </summary>
    private static bool _initialized;

    // True while the activation state is Blocked.
    private static volatile bool _mqttBlocked;
    /// <summary>
    /// Last state seen by RefreshActivationState. It stays null until the first evaluation, which
    /// therefore records a state without announcing a transition.
    /// </summary>
    private static ActivationState? _lastActivationState;
    /// <summary>
    /// One-shot timer that exists only while the state is Unactivated; it is created, disposed and
    /// nulled under _activationLock.
    /// </summary>
    private static Timer? _graceTimer;
    private static readonly object _activationLock = new();

    private static readonly object _initLock = new();
    /// <summary>
    /// Readable trail of each resolution step, from "1.token-env" to "5.community". It is cleared
    /// at each load and copied into the log summary and both status payloads.
    /// </summary>
    private static readonly List<string> _loadTrace = new();

    /// <summary>
    /// Set when the time anchor reports a clock rollback, and cleared again whenever a new token
    /// passes signature verification.
    /// </summary>
    private static bool _tamperDetected;
    /// <summary>
    /// Result of the offline binding check on the last verified token. It starts true so that a
    /// broker holding no licence reports no binding problem.
    /// </summary>
    private static bool _bindingOk = true;
    private static string? _bindingReason;
    /// <summary>
    /// Describes the lease most recently applied. _onlineLid is the id that the refresh, telemetry
    /// and shutdown paths send to the authority.
    /// </summary>
    private static bool _isOnlineLease;
    private static string? _onlineLid;
    private static string? _onlineClusterActivationId;
    /// <summary>
    /// Set when the last verified token was a lease already past its cutoff. ResolveLicenseSource
    /// reads it to keep searching instead of treating the lapsed lease as applied.
    /// </summary>
    private static bool _leaseLapsed;

    /// <summary>
    /// The limits the rest of the broker reads. ApplyTierLimits builds a fresh object each time and
    /// assigns it here only after the entitlement overlay is complete.
    /// </summary>
    public static EffectiveLimits CurrentEffectiveLimits { get; private set; }

    /// <summary>
    /// Arguments are the topic, the serialized JSON and true. PublishLicenseStatus is the raiser
    /// shown here; with no subscriber the status is built but sent nowhere.
    /// </summary>
    public static event Action<string, string, bool>? OnPublishRequest;

    /// <summary>
    /// Raised with the old and new state, only when RefreshActivationState sees the state actually
    /// change. Exceptions thrown by listeners are caught and logged.
    /// </summary>
    public static event Action<ActivationState, ActivationState>? ActivationStateChanged;

    /// <summary>
    /// Read without a lock; the backing volatile field is written under _activationLock.
    /// </summary>
    public static bool IsMqttBlocked => _mqttBlocked;

    /// <summary>
    /// Set to true by ApplyTierLimits for any non-Community tier and by ApplyLicenseLogic. Set to
    /// false on the Community fallback and on revocation.
    /// </summary>
    public static bool IsLicenseActive { get; private set; } = false;

    public static LicenseType ActiveTier { get; private set; } = LicenseType.Community;

    // Unix `exp` of the current lease.
    private static long _leaseExpUnix;
    /// <summary>
    /// Set each time a lease token is applied. RefreshLicenseNow compares it before and after a
    /// refresh to tell a real round trip from an unreachable authority.
    /// </summary>
    private static DateTime? _lastValidatedUtc;
    /// <summary>
    /// The raw compact JWS of the current lease, sent to the authority on validate, telemetry and
    /// deactivate. It is null for licences that are not leases.
    /// </summary>
    private static string? _currentLeaseToken;

    // Last verification failure detail, reported when online activation falls back.
    private static string? _lastVerifyError;
    /// <summary>
    /// Key id from the last failed verification. FormatOnlineActivationFailure appends it only when
    /// the error text does not already contain it.
    /// </summary>
    private static string? _lastVerifyKid;

    static LicenseManager()
    {
        // Gives the limits a Community value before Initialize runs, so readers never see a null
        // limits object.
        CurrentEffectiveLimits = BuildCommunityLimits();
    }

    private const string SignedLicenseFileName = "license.jws";
    internal const string TokenEnvVar = "CALROREL_LICENSE_TOKEN";
    internal const string FileEnvVar = "CALROREL_LICENSE_FILE";

    /// <summary>
    /// Boot makes up to three activation attempts through RetryWithBackoff, waiting 2 s and then 4
    /// s between them. A fully failing boot therefore sleeps about 6 s, plus the time the calls
    /// take.
    /// </summary>
    internal const int BootActivationAttempts = 3;

    private static string ConfigDirectory
    {
        get
        {
            // Each read of this property creates the directory if it is absent, so code writing
            // the working file needs no separate existence check.
            var dir = Path.Combine(StationRuntime.CFBasePath, "config");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string SignedLicenseFilePath => Path.Combine(ConfigDirectory, SignedLicenseFileName);

    public static void Initialize()
    {
        // The lock makes concurrent callers wait until the first one finishes loading. Later calls
        // skip the body but still log both summaries.
        lock (_initLock)
        {
            if (!_initialized)
            {
                Log.Information("LicenseManager: Initializing...");
                // The licence is resolved before the first publish, and the timer starts only
                // after the load, so its ticks always see a resolved state.
                LoadLicenseOnStartup();
                SetupLicenseCheckTimer();
                PublishLicenseStatus();
                _initialized = true;
            }
        }

        LogLicenseLoadSummary();
        LogActivationSummary();
    }

    /// <summary>
    /// Returns every static field and both timers to their initial state, and resets the
    /// collaborators' test state. The init lock covers only the check timer and the flag; the other
    /// fields are reset outside it.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (_initLock)
        {
            _licenseCheckTimer?.Stop();
            _licenseCheckTimer?.Dispose();
            _licenseCheckTimer = null;
            _initialized = false;
        }

        _loadTrace.Clear();
        _currentLicense = null;
        _signedPayload = null;
        _licenseSource = "none";
        _tamperDetected = false;
        _bindingOk = true;
        _bindingReason = null;
        _isOnlineLease = false;
        _onlineLid = null;
        _onlineClusterActivationId = null;
        _leaseExpUnix = 0;
        _lastValidatedUtc = null;
        _currentLeaseToken = null;
        _lastVerifyError = null;
        _lastVerifyKid = null;
        _leaseLapsed = false;
        IsLicenseActive = false;
        ActiveTier = LicenseType.Community;
        CurrentEffectiveLimits = BuildCommunityLimits();

        lock (_activationLock)
        {
            _graceTimer?.Dispose();
            _graceTimer = null;
            _lastActivationState = null;
            _mqttBlocked = false;
        }

        BrokerActivation.ResetForTests();
        ActivationClaimRuntime.ResetForTests();
        // Resetting this lets the once-per-process log line about untrusted hosts appear again in
        // the next test.
        _untrustedPlatformLogged = 0;
    }

    internal static void ApplyTierForTests(LicenseType tier) => ApplyTierLimits(tier);

    private static void LoadLicenseOnStartup()
    {
        // Cleared here so that each load produces a fresh step list.
        _loadTrace.Clear();
        ResolveLicenseSource();
        // Runs after resolution because it needs to know whether the chosen licence is a lease
        // bound to an online lid.
        RebindOnlineLeaseIfStale();
    }

    private static void RebindOnlineLeaseIfStale()
    {
        // Only an online lease with an activation code available can be rebound. File-based
        // licences, and leases with no code, stay as resolved.
        if (!_isOnlineLease || _signedPayload is null || !OnlineLicenseClient.HasActivationCode) return;

        // Compares the instanceId stored in the lease's Meta with this process's id. A match means
        // the cached lease belongs to this installation, so one validation round is enough. A
        // missing instanceId reads as null, which matches only if InstanceId is also null.
        if (LeaseInstanceId(_signedPayload) == OnlineLicenseClient.InstanceId)
        {
            OnlineRefreshTick();
            return;
        }

        Log.Information("LicenseManager: Cached lease is bound to a previous instance; re-activating to bind to {InstanceId}.",
            OnlineLicenseClient.InstanceId);
        // If this fails, the cached lease's entitlements stay applied and the daily
        // OnlineRefreshTick retries.
        if (!TryOnlineActivate())
        {
            Log.Warning("LicenseManager: Re-activation unavailable; running on the cached lease's entitlements (offline grace). Will retry on the periodic refresh.");
        }
    }

    /// <summary>
    /// Tries the licence sources in order: token variable, file variable, working file, online
    /// activation; falls back to Community when none applies.
    /// </summary>
    private static void ResolveLicenseSource()
    {
        // Each step adds one trace entry and returns on success. TryApplySignedLicense returns
        // true whenever the signature verified, even if the binding, expiry or clock checks then
        // degraded to Community. Only a lapsed lease sets _leaseLapsed and sends the search on to
        // the next source. Example: an expired lease in the token variable logs LAPSED-LEASE, and
        // the file variable is tried next.
        var token = Environment.GetEnvironmentVariable(TokenEnvVar);
        if (string.IsNullOrWhiteSpace(token))
        {
            _loadTrace.Add($"1.token-env({TokenEnvVar})=unset");
        }
        else if (TryApplySignedLicense(token.Trim(), "signed-token(env)", stageToWorkingFile: true))
        {
            if (!_leaseLapsed)
            {
                _loadTrace.Add($"1.token-env={TokenEnvVar}=APPLIED");
                return;
            }

            _loadTrace.Add($"1.token-env({TokenEnvVar})=LAPSED-LEASE");
        }
        else
        {
            _loadTrace.Add($"1.token-env({TokenEnvVar})=invalid");
        }

        // Reached only when the token variable did not apply. A token that passes every check is
        // staged into config/license.jws, so the next start finds it at the working-file step.
        var licenseFile = Environment.GetEnvironmentVariable(FileEnvVar);
        if (string.IsNullOrWhiteSpace(licenseFile))
        {
            _loadTrace.Add($"2.file-env({FileEnvVar})=unset");
        }
        else if (File.Exists(licenseFile) && TryLoadLicenseFile(licenseFile, stageToWorkingFile: true))
        {
            if (!_leaseLapsed)
            {
                _loadTrace.Add($"2.file-env={licenseFile}=APPLIED");
                return;
            }

            _loadTrace.Add($"2.file-env({licenseFile})=LAPSED-LEASE");
        }
        else
        {
            _loadTrace.Add($"2.file-env({licenseFile})=missing/invalid");
        }

        // The working file is loaded with staging off, because it already is the staged copy.
        if (!File.Exists(SignedLicenseFilePath))
        {
            _loadTrace.Add("3.working-file(config/license.jws)=absent");
        }
        else if (TryLoadLicenseFile(SignedLicenseFilePath, stageToWorkingFile: false))
        {
            if (!_leaseLapsed)
            {
                _loadTrace.Add("3.working-file(config/license.jws)=APPLIED");
                return;
            }

            _loadTrace.Add("3.working-file(config/license.jws)=LAPSED-LEASE");
        }
        else
        {
            _loadTrace.Add("3.working-file(config/license.jws)=invalid");
        }

        if (!OnlineLicenseClient.HasActivationCode)
        {
            _loadTrace.Add("4.online-activation(CALROREL_ACTIVATION_CODE)=unset");
        }
        else
        {
            // Thread.Sleep blocks the caller (here Initialize, inside _initLock) between attempts.
            // ShouldRetryBootActivation ends the loop early on a refusal that would only repeat.
            if (RetryWithBackoff(TryOnlineActivate, BootActivationAttempts, delay => Thread.Sleep(delay), ShouldRetryBootActivation))
            {
                _loadTrace.Add($"4.online-activation({OnlineLicenseClient.AuthorityUrl})=APPLIED");
                return;
            }

            // The failure text reflects the last attempt: a verify error comes first, then an HTTP
            // 4xx, and otherwise an unreachable summary with the attempt count.
            _loadTrace.Add(FormatOnlineActivationFailure(OnlineLicenseClient.AuthorityUrl, BootActivationAttempts,
                _lastVerifyError, _lastVerifyKid, OnlineLicenseClient.LastStatusCode));
            Log.Warning("LicenseManager: Online activation failed after {Attempts} attempts; falling back to Community.",
                BootActivationAttempts);
        }

        _loadTrace.Add("5.community=FALLBACK");
        // Reached when no source applied, or when every applied source was a lapsed lease. The
        // lapse path has already cleared _currentLicense, so no stale entitlements are overlaid on
        // Community.
        _licenseSource = "community";
        ApplyTierLimits(LicenseType.Community);
        PublishLicenseStatus();
    }

    private static void LogLicenseLoadSummary()
    {
        if (_loadTrace.Count > 0)
        {
            Log.Information("LicenseManager: License source resolution — {Trace}.",
                string.Join(" · ", _loadTrace));
        }

        // Reflects ActiveTier, which can be Community even though a signed payload was verified.
        var resolvedEdition = DetermineLicenseType();
        // int.MaxValue is the internal marker for unlimited routes; Enterprise limits and negative
        // overrides produce it.
        var resolvedMax = CurrentEffectiveLimits.MaxRoutes == int.MaxValue ? "unlimited" : CurrentEffectiveLimits.MaxRoutes.ToString();
        if (_signedPayload is not null && IsLicenseActive)
        {
            var online = _isOnlineLease;
            // The seat mode is "soft" when a lease's licence has the cluster feature, "hard" for
            // other leases, and printed as "-" for licences that are not leases.
            var seatMode = online ? (_currentLicense?.Features.EnableCluster == true ? "soft" : "hard") : (string?)null;
            Log.Information(
                "LicenseManager: License ACTIVE — edition={Tier} plan={Plan} source={Source} signed=true online-lease={Online} seatMode={SeatMode} lid={Lid} expires={Expires:yyyy-MM-dd} binding={Binding} bindingOk={BindingOk} maxRoutes={MaxRoutes} maxArtifacts={MaxArtifacts}.",
                resolvedEdition, _signedPayload.Plan, _licenseSource, online, seatMode ?? "-",
                _signedPayload.Lid, _currentLicense?.ExpirationDateUtc, _signedPayload.Binding?.Type ?? "-",
                _bindingOk, resolvedMax, CurrentEffectiveLimits.MaxArtifacts);
            if (!_bindingOk)
            {
                Log.Warning("LicenseManager: Binding check FAILED — {Reason}; running degraded to {Tier}.",
                    _bindingReason, resolvedEdition);
            }
            if (_tamperDetected)
            {
                Log.Warning("LicenseManager: Tamper/clock-rollback detected — running degraded.");
            }
        }
        else
        {
            Log.Information("LicenseManager: Running as {Tier} (no active license; source={Source}).",
                resolvedEdition, _licenseSource);
        }
    }

    /// <summary>
    /// A read failure or non-JWS content returns false, so ResolveLicenseSource logs the step as
    /// missing or invalid. The source label tells the working file apart from a file named by the
    /// variable. Staging is turned off when the path already is the working file, so the file is
    /// never rewritten onto itself.
    /// </summary>
    private static bool TryLoadLicenseFile(string path, bool stageToWorkingFile)
    {
        string raw;
        try
        {
            raw = File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "LicenseManager: Failed to read license file {Path}.", path);
            return false;
        }

        // LooksLikeSignedLicense checks the format only; the signature is verified in
        // TryApplySignedLicense.
        if (SignedLicenseVerifier.LooksLikeSignedLicense(raw))
        {
            return TryApplySignedLicense(raw.Trim(),
                string.Equals(path, SignedLicenseFilePath, StringComparison.Ordinal) ? "signed-file" : "signed-file(env)",
                stageToWorkingFile && !string.Equals(path, SignedLicenseFilePath, StringComparison.Ordinal));
        }

        Log.Warning("LicenseManager: License file {Path} is not a signed license (expected a compact JWS).", path);
        return false;
    }

    /// <summary>
    /// Returns false only when verification fails; then the only state that changes is the last
    /// verify error and kid. True means the signature verified, so callers must read _bindingOk,
    /// _tamperDetected, _leaseLapsed or _currentLicense to learn whether the licence is enforced.
    /// The checks run in order: binding, expiry inside ApplyLicenseLogic, then the clock anchor.
    /// Each failure degrades to Community and publishes before returning.
    /// </summary>
    private static bool TryApplySignedLicense(string compactJws, string source, bool stageToWorkingFile)
    {
        var result = SignedLicenseVerifier.Verify(compactJws);
        if (!result.Ok || result.Payload is null)
        {
            // Kept for FormatOnlineActivationFailure, ShouldRetryBootActivation and the command
            // replies; the next successful verification clears both.
            _lastVerifyError = result.Error;
            _lastVerifyKid = result.Kid;
            Log.Warning("LicenseManager: Signed license rejected ({Source}): {Error}", source, result.Error);
            return false;
        }

        _lastVerifyError = null;
        _lastVerifyKid = null;
        _signedPayload = result.Payload;
        _licenseSource = source;
        // A freshly verified token resets the tamper and lapse flags; the checks below set them
        // again if they still apply.
        _tamperDetected = false;
        _leaseLapsed = false;

        // Leases return ok without a local check. Any other token is compared with this machine's
        // hardware fingerprint through EvaluateBinding.
        var (ok, reason) = CheckBinding(result.Payload);
        _bindingOk = ok;
        _bindingReason = reason;

        if (!_bindingOk)
        {
            Log.Error("LicenseManager: License binding rejected — {Reason}. Degrading to Community.", _bindingReason);
            // Both are nulled before ApplyTierLimits so the rejected token's entitlements are not
            // overlaid on the Community limits.
            _currentLicense = null;
            _signedPayload = null;
            ApplyTierLimits(LicenseType.Community);
            PublishLicenseStatus();
            return true; // signature was valid; binding is the reason we declined
        }

        _currentLicense = MapSignedToLicenseData(result.Payload);

        // A lease records its lid, its cluster activation id, its exp and the raw token for the
        // later refresh, telemetry and shutdown calls. A token that is not a lease clears them, so
        // those paths skip.
        if (IsLease(result.Payload))
        {
            _isOnlineLease = true;
            _onlineLid = result.Payload.Lid;
            _onlineClusterActivationId = LeaseClusterActivationId(result.Payload);
            _leaseExpUnix = result.Payload.Exp;
            _lastValidatedUtc = DateTime.UtcNow;
            _currentLeaseToken = compactJws;
        }
        else
        {
            _isOnlineLease = false;
            _onlineLid = null;
            _onlineClusterActivationId = null;
            _leaseExpUnix = 0;
            _currentLeaseToken = null;
        }

        // ApplyLicenseLogic either applies the tier or, when the cutoff has passed, clears the
        // licence and sets _leaseLapsed for a lease. The null check below catches the expired case
        // and returns before the clock check and staging.
        ApplyLicenseLogic();
        if (_currentLicense is null)
        {
            PublishLicenseStatus();
            return true;
        }

        // The anchor is keyed by the hardware fingerprint, and a true result is treated as a clock
        // rollback. Only a licence that also passed the expiry check reaches this point.
        if (LicenseTimeAnchor.CheckAndUpdate(HardwareFingerprint.Compute()))
        {
            _tamperDetected = true;
            Log.Error("LicenseManager: Clock rollback detected — degrading to Community until re-validated.");
            _currentLicense = null;
            _signedPayload = null;
            ApplyTierLimits(LicenseType.Community);
            PublishLicenseStatus();
            return true;
        }

        BrokerActivation.NoteLicensed();

        // Staging happens only for a licence that passed every check, so config/license.jws never
        // receives a token that was refused or degraded here.
        if (stageToWorkingFile)
        {
            StageSignedLicense(compactJws);
        }

        Log.Information("LicenseManager: Signed {Plan} license for '{LicensedTo}' verified (kid={Kid}, source={Source}). Expires: {Expiry:u}",
            _signedPayload.Plan, _currentLicense.LicensedTo, result.Kid, source, _currentLicense.ExpirationDateUtc);
        PublishLicenseStatus();
        return true;
    }

    /// <summary>
    /// A write failure is logged at debug level and ignored. The licence stays applied in memory,
    /// but the working-file step will not find it on the next start.
    /// </summary>
    private static void StageSignedLicense(string compactJws)
    {
        try
        {
            Directory.CreateDirectory(ConfigDirectory);
            File.WriteAllText(SignedLicenseFilePath, compactJws);
            Log.Debug("LicenseManager: Staged signed license at {Path}.", SignedLicenseFilePath);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "LicenseManager: Could not stage signed license (read-only config?); continuing.");
        }
    }

    /// <summary>Run <paramref name="attempt"/> up to <paramref name="maxAttempts"/> times, doubling the wait between attempts. Returns true on the first success.</summary>
    internal static bool RetryWithBackoff(Func<bool> attempt, int maxAttempts, Action<TimeSpan> sleep, Func<bool>? keepRetrying = null)
    {
        // The delay starts at 2 s and doubles after each wait. No wait follows the last attempt,
        // and keepRetrying is consulted only between attempts. With maxAttempts 3 and all failing:
        // try, wait 2 s, try, wait 4 s, try, then return false. A maxAttempts of 0 or less runs no
        // attempt and returns false.
        var delay = TimeSpan.FromSeconds(2);
        for (var i = 1; i <= maxAttempts; i++)
        {
            if (attempt()) return true;
            if (i == maxAttempts) break;
            if (keepRetrying is not null && !keepRetrying()) break;
            Log.Warning("LicenseManager: Online activation attempt {Attempt}/{Max} failed; retrying in {Delay}.",
                i, maxAttempts, delay);
            sleep(delay);
            delay += delay; // 2s, 4s, ...
        }
        return false;
    }

    /// <summary>
    /// Retrying only helps when the authority is unreachable or the attempt raced it. A deterministic
    /// refusal — an HTTP 4xx, or a lease that came back but failed verification — is not retried.
    /// </summary>
    internal static bool ShouldRetryBootActivation()
    {
        // A non-empty verify error means a lease arrived but was rejected, which a retry would
        // only repeat.
        if (!string.IsNullOrEmpty(_lastVerifyError)) return false;

        var status = OnlineLicenseClient.LastStatusCode;
        // Status 0, which DescribeActivationRefusal reports as unreachable, and any 5xx keep
        // retrying, while 400–499 stop the loop. Example: 503 gives true, 404 gives false, 0 gives
        // true.
        return status is < 400 or >= 500;
    }

    /// <summary>
    /// The failure summary for an online activation. It distinguishes a lease that was issued but
    /// failed to verify, a refusal with an HTTP 4xx, and a lease that was never obtained at all, and
    /// carries the attempt count for the last case.
    /// </summary>
    internal static string FormatOnlineActivationFailure(string authorityUrl, int attempts, string? verifyError, string? kid, int lastStatusCode = 0)
    {
        // The kid is appended only when it is present and not already in the error text. Example:
        // error "unknown kid k1" with kid "k1" gets no suffix; error "bad signature" with kid "k1"
        // gets " (kid=k1)".
        if (!string.IsNullOrWhiteSpace(verifyError))
        {
            var detail = !string.IsNullOrEmpty(kid) && verifyError.IndexOf(kid, StringComparison.Ordinal) < 0
                ? $" (kid={kid})"
                : "";
            return $"4.online-activation({authorityUrl})=rejected: {verifyError}{detail}";
        }

        if (lastStatusCode is >= 400 and < 500)
            return $"4.online-activation({authorityUrl})=refused: HTTP {lastStatusCode}";

        return $"4.online-activation=unreachable/refused after {attempts} attempts";
    }

    /// <summary>
    /// Makes at most two attempts: the lease LeaseProvider.Current returns first, then a second one
    /// after InvalidateCachedLease. If the second lease also fails verification, Deactivate
    /// releases its seat so the refused lease does not keep holding it. After a successful apply,
    /// the cluster activation id is replicated when this node leads.
    /// </summary>
    private static bool TryOnlineActivate()
    {
        var activation = LeaseProvider.Current();
        if (activation is null)
        {
            Log.Warning("LicenseManager: Online activation attempt unavailable or refused.");
            return false;
        }

        if (TryApplySignedLicense(activation.Token, "online-activate", stageToWorkingFile: true))
        {
            MaybeReplicateClusterActivationId();
            Log.Information("LicenseManager: Online activation succeeded (lid={Lid}, mode={Mode}).", activation.Lid, activation.Enforcement);
            return true;
        }

        Log.Warning("LicenseManager: Cached or issued lease failed verification; activating again (lid={Lid}, kid={Kid}, error={Error}).",
            activation.Lid, _lastVerifyKid, _lastVerifyError);

        LeaseProvider.InvalidateCachedLease();
        activation = LeaseProvider.Current();
        if (activation is not null && TryApplySignedLicense(activation.Token, "online-activate", stageToWorkingFile: true))
        {
            MaybeReplicateClusterActivationId();
            Log.Information("LicenseManager: Online activation succeeded after discarding the unverifiable cache (lid={Lid}, mode={Mode}).",
                activation.Lid, activation.Enforcement);
            return true;
        }

        if (activation is not null)
        {
            Log.Warning("LicenseManager: Releasing seat {Lid}/{InstanceId} because the lease failed verification.",
                activation.Lid, OnlineLicenseClient.InstanceId);
            OnlineLicenseClient.Deactivate(activation.Lid, activation.Token);
        }

        return false;
    }

    /// <summary>
    /// For a cluster licence, the registry's current value takes precedence over the id carried in
    /// the lease. Licences without the cluster feature report none.
    /// </summary>
    private static string? ResolveClusterActivationId()
    {
        if (_currentLicense?.Features.EnableCluster != true)
        {
            return null;
        }

        return TalroTix.Clustering.LicenseActivationRegistry.Current ?? _onlineClusterActivationId;
    }

    /// <summary>
    /// Only the leader of an enabled cluster pushes the id. It also needs the cluster feature, a
    /// known lid and activation id, and a registry that does not already hold the id. The
    /// replication task is started and not awaited, so its outcome never reaches the caller.
    /// </summary>
    private static void MaybeReplicateClusterActivationId()
    {
        if (_currentLicense?.Features.EnableCluster != true)
        {
            return;
        }

        var activationId = _onlineClusterActivationId;
        if (activationId is null || _onlineLid is null)
        {
            return;
        }

        if (string.Equals(TalroTix.Clustering.LicenseActivationRegistry.Current, activationId, StringComparison.Ordinal))
        {
            return;
        }

        var status = TalroTix.Clustering.ClusterLeadership.GetStatus();
        if (!status.Enabled || !status.IsLeader)
        {
            return;
        }

        _ = TalroTix.Clustering.ClusterLeadership.TryReplicateLicenseActivationAsync(activationId, _onlineLid, CancellationToken.None);
    }

    /// <summary>
    /// Called from the boot rebind, the daily timer and RefreshLicenseNow. A returned lease is
    /// applied and staged. A 403 or 410 revokes the licence and deletes the working file. A 401
    /// with an activation code triggers a fresh activation. Any other failure leaves the current
    /// lease in place until its cutoff passes.
    /// </summary>
    internal static void OnlineRefreshTick()
    {
        if (!_isOnlineLease || _onlineLid is null) return;
        // Called on every tick before validation, whatever the validation result.
        TalroTix.Enrollment.EnrollmentRuntime.OnLicenceRefreshed();

        var clusterActivationId = ResolveClusterActivationId();

        var validated = OnlineLicenseClient.Validate(_onlineLid, clusterActivationId, _currentLeaseToken);
        if (validated is not null)
        {
            TryApplySignedLicense(validated.Token, "online-refresh", stageToWorkingFile: true);
            MaybeReplicateClusterActivationId();
        }
        else if (OnlineLicenseClient.LastStatusCode is 403 or 410)
        {
            // Clearing _isOnlineLease here is what RefreshLicenseNow checks to report a
            // revocation. The return skips telemetry for the revoked lid.
            Log.Warning("LicenseManager: License revoked by the authority — reverting to Community.");
            _currentLicense = null;
            _signedPayload = null;
            _isOnlineLease = false;
            _currentLeaseToken = null;
            IsLicenseActive = false;
            ApplyTierLimits(LicenseType.Community);
            // Removing the working file keeps the working-file step from reloading the revoked
            // lease on the next start.
            TryDeleteCachedLease();
            PublishLicenseStatus();
            return;
        }
        else if (OnlineLicenseClient.LastStatusCode == 401 && OnlineLicenseClient.HasActivationCode)
        {
            Log.Information("LicenseManager: Refresh rejected (401); re-activating to rebind the seat.");
            TryOnlineActivate();
        }

        // Telemetry is sent only by a standalone broker or the cluster leader, so a cluster
        // reports once. It is also sent after a 401 or a transient failure. When clustered, the
        // member count is at least 1; otherwise it is null.
        var refreshStatus = TalroTix.Clustering.ClusterLeadership.GetStatus();
        if (!refreshStatus.Enabled || refreshStatus.IsLeader)
        {
            OnlineLicenseClient.ReportTelemetry(_onlineLid, clusterActivationId,
                refreshStatus.Enabled ? Math.Max(1, refreshStatus.Members?.Count ?? 1) : (int?)null,
                BuildTelemetryUsage(), _currentLeaseToken);
        }
    }

    /// <summary>Releases this instance's online seat on a clean shutdown. Best-effort: failures are
    /// logged and ignored.</summary>
    public static void OnShutdown()
    {
        // Cluster licences skip deactivation because their seat is not per instance. For a hard
        // seat, the lease token is sent with the lid. Any exception is swallowed so shutdown
        // continues.
        try
        {
            if (!_isOnlineLease || _onlineLid is null)
            {
                Log.Information("LicenseManager: Shutdown — no online lease held; nothing to release.");
                return;
            }

            if (_currentLicense?.Features.EnableCluster == true)
            {
                Log.Information("LicenseManager: Shutdown — soft/cluster license (lid={Lid}); no per-instance seat to release.", _onlineLid);
                return;
            }

            Log.Information("LicenseManager: Shutdown — calling POST /v1/deactivate to release this seat (lid={Lid}, instanceId={InstanceId}, authority={Authority}).",
                _onlineLid, OnlineLicenseClient.InstanceId, OnlineLicenseClient.AuthorityUrl);
            OnlineLicenseClient.Deactivate(_onlineLid, _currentLeaseToken);
            Log.Information("LicenseManager: Released online seat on shutdown (lid={Lid}).", _onlineLid);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "LicenseManager: Seat release on shutdown failed (ignored).");
        }
    }

    /// <summary>
    /// Failures such as a read-only config directory are logged at debug level and ignored.
    /// </summary>
    private static void TryDeleteCachedLease()
    {
        try
        {
            if (File.Exists(SignedLicenseFilePath))
            {
                File.Delete(SignedLicenseFilePath);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "LicenseManager: Could not delete cached lease (read-only?); continuing.");
        }
    }

    /// <summary>
    /// For a lease, a positive Meta licenseExp replaces the lease exp as ExpirationDateUtc, while
    /// ComputeExpiryCutoffUtc still uses payload.Exp for the lapse time. An expiry of 0 or less
    /// maps to DateTime.MinValue, which ApplyLicenseLogic treats as already expired. A blank
    /// LicensedTo becomes "N/A".
    /// </summary>
    internal static LicenseData MapSignedToLicenseData(SignedLicensePayload p)
    {
        var expUnix = p.Exp;
        if (IsLease(p))
        {
            var macaroonExp = LeaseLicenseExp(p);
            if (macaroonExp > 0)
            {
                expUnix = macaroonExp.Value;
            }
        }

        return new LicenseData
        {
            LicensedTo = string.IsNullOrWhiteSpace(p.LicensedTo) ? "N/A" : p.LicensedTo,
            ExpirationDateUtc = expUnix > 0
                ? DateTimeOffset.FromUnixTimeSeconds(expUnix).UtcDateTime
                : DateTime.MinValue,
            TierType = MapPlan(p.Plan),
            Features = MapFeatures(p.Entitlements?.Features),
            Limits = MapLimits(p.Entitlements?.Limits)
        };
    }

    /// <summary>
    /// The Meta lease flag may be a bool or text that parses as one, such as "true". Anything else,
    /// including an absent key, means not a lease.
    /// </summary>
    internal static bool IsLease(SignedLicensePayload p) =>
        p.Meta is not null && p.Meta.TryGetValue("lease", out var v) && ToBool(v);

    private static long? LeaseLicenseExp(SignedLicensePayload p)
    {
        if (p.Meta is null || !p.Meta.TryGetValue("licenseExp", out var v))
        {
            return null;
        }

        return ToLong(v);
    }

    private static string? LeaseClusterActivationId(SignedLicensePayload p)
    {
        if (p.Meta is null || !p.Meta.TryGetValue("clusterActivationId", out var v))
        {
            return null;
        }

        return v?.ToString();
    }

    private static string? LeaseInstanceId(SignedLicensePayload p)
    {
        if (p.Meta is null || !p.Meta.TryGetValue("instanceId", out var v))
        {
            return null;
        }

        return v?.ToString();
    }

    private static bool ToBool(object? v) =>
        v is bool b ? b : (bool.TryParse(v?.ToString(), out var parsed) && parsed);

    /// <summary>
    /// Accepts long, int, or text that parses as a long. Everything else, null included, gives 0,
    /// which MapSignedToLicenseData ignores because it keeps only positive values.
    /// </summary>
    private static long ToLong(object? v) =>
        v switch
        {
            long l => l,
            int i => i,
            _ => long.TryParse(v?.ToString(), out var parsed) ? parsed : 0
        };
    private static (bool ok, string? reason) CheckBinding(SignedLicensePayload payload)
    {
        // A lease is bound by the authority; no local binding check applies.
        if (IsLease(payload))
        {
            return (true, null);
        }
        var binding = payload.Binding;
        return EvaluateBinding(binding?.Type, binding?.Fingerprint, HardwareFingerprint.Compute());
    }

    /// <summary>
    /// The binding type is trimmed and lower-cased, and null counts as unbound. Hardware binding
    /// needs a token fingerprint equal to the local one, ignoring case and the token's surrounding
    /// spaces. Floating binding needs online activation, and unknown types are refused. Example:
    /// type " Hardware " with fingerprint "AB12" against local "ab12" gives ok.
    /// </summary>
    internal static (bool ok, string? reason) EvaluateBinding(string? bindingType, string? tokenFingerprint, string localFingerprint)
    {
        switch ((bindingType ?? "unbound").Trim().ToLowerInvariant())
        {
            case "hardware":
                if (string.IsNullOrWhiteSpace(tokenFingerprint))
                {
                    return (false, "hardware binding requires a fingerprint but the license carries none");
                }

                if (!string.Equals(tokenFingerprint.Trim(), localFingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    return (false, "license is bound to a different machine (hardware fingerprint mismatch)");
                }

                return (true, null);
            case "floating":
                return (false, "floating (multi-seat) licenses require online activation; not valid offline");
            case "unbound":
                return (true, null);
            default:
                return (false, "unsupported binding type '" + bindingType + "' for offline licensing");
        }
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace; an unknown or absent plan maps to
    /// Community.
    /// </summary>
    internal static LicenseType MapPlan(string? plan) => (plan ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "enterprise" => LicenseType.Enterprise,
        "growth" => LicenseType.Growth,
        // Trial runs with Growth capability.
        "trial" => LicenseType.Growth,
        _ => LicenseType.Community
    };

    /// <summary>
    /// A null dictionary or an absent key gives false for that feature.
    /// </summary>
    internal static LicenseFeatures MapFeatures(IReadOnlyDictionary<string, bool>? features)
    {
        var lf = new LicenseFeatures();
        if (features is null)
        {
            return lf;
        }

        bool Get(string key) => features.TryGetValue(key, out var v) && v;

        lf.EnableAdvancedRoutes = Get("advancedRoutes");
        lf.EnableRBAC = Get("rbac");
        lf.EnableCluster = Get("cluster");
        lf.EnableLOTAdvancedFunctions = Get("lotAdvancedFunctions");
        lf.EnableRouteAdvancedTiers = Get("routeAdvancedTiers");
        lf.EnableAdvancedAi = Get("advancedAi");
        return lf;
    }

    /// <summary>
    /// Returns a new object that copies five flags and always sets EnableAdvancedAi to true. A null
    /// input starts from default flags.
    /// </summary>
    internal static LicenseFeatures WithTierCapabilities(LicenseFeatures features, LicenseType tier)
    {
        var copy = features ?? new LicenseFeatures();
        return new LicenseFeatures
        {
            EnableLOTAdvancedFunctions = copy.EnableLOTAdvancedFunctions,
            EnableRouteAdvancedTiers = copy.EnableRouteAdvancedTiers,
            EnableCluster = copy.EnableCluster,
            EnableAdvancedRoutes = copy.EnableAdvancedRoutes,
            EnableRBAC = copy.EnableRBAC,
            EnableAdvancedAi = true
        };
    }

    /// <summary>
    /// With no licence in force, only the advanced-routes and RBAC flags are reported, taken from
    /// the effective limits. Otherwise the licence's mapped features are used.
    /// </summary>
    private static LicenseFeatures ReportedFeatures()
    {
        var f = _currentLicense is null || !IsLicenseActive
            ? new LicenseFeatures
            {
                EnableAdvancedRoutes = CurrentEffectiveLimits.AdvancedRoutesEnabled,
                EnableRBAC = CurrentEffectiveLimits.RBACEnabled
            }
            : _currentLicense.Features;
        return WithTierCapabilities(f, ActiveTier);
    }

    /// <summary>
    /// A negative value means unlimited and becomes int.MaxValue; larger values are clamped to
    /// int.MaxValue. Absent keys stay null, so the tier default survives the overlay. Example:
    /// maxRoutes -1 gives int.MaxValue, 50 gives 50, 5000000000 gives int.MaxValue.
    /// </summary>
    internal static LicenseLimitsOverride MapLimits(IReadOnlyDictionary<string, long>? limits)
    {
        var o = new LicenseLimitsOverride();
        if (limits is null)
        {
            return o;
        }

        int? Norm(string key) => limits.TryGetValue(key, out var v)
            ? (v < 0 ? int.MaxValue : (int)Math.Min(v, int.MaxValue))
            : null;

        o.MaxArtifacts = Norm("maxArtifacts");
        o.MaxRoutes = Norm("maxRoutes");
        o.MaxModels = Norm("maxModels");
        o.MaxActions = Norm("maxActions");
        o.MaxRules = Norm("maxRules");
        o.MaxVisus = Norm("maxVisus");
        o.MaxConnections = Norm("maxConnections");
        o.MaxCertInTls = Norm("maxCertInTls");
        return o;
    }

    /// <summary>
    /// A missing licence and a passed cutoff both end in Community. _leaseLapsed is set only when a
    /// licence that existed expires, and it is true only if that licence was a lease; a missing
    /// licence leaves it as it was.
    /// </summary>
    private static void ApplyLicenseLogic()
    {
        if (_currentLicense is null || EffectiveExpiryCutoffUtc() < DateTime.UtcNow)
        {
            if (_currentLicense is not null)
            {
                var wasLease = _signedPayload is not null && IsLease(_signedPayload);
                _leaseLapsed = wasLease;
                Log.Warning(wasLease
                    ? "LicenseManager: Online lease has lapsed (past lease expiry + offline grace, or past the licence's hard expiry); refresh online to restore it."
                    : "LicenseManager: License has expired (past expiry + offline grace).");
            }
            // Cleared before ApplyTierLimits so the expired licence's entitlements are not
            // overlaid on Community.
            _currentLicense = null;
            _signedPayload = null;
            ApplyTierLimits(LicenseType.Community);
            return;
        }

        // ApplyTierLimits overlays the held licence's features and limit overrides on the tier
        // defaults.
        ApplyTierLimits(_currentLicense.TierType);
        IsLicenseActive = true;
    }

    private static DateTime EffectiveExpiryCutoffUtc()
    {
        if (_currentLicense is null)
        {
            return DateTime.MinValue;
        }

        return ComputeExpiryCutoffUtc(_currentLicense.ExpirationDateUtc, _signedPayload);
    }

    /// <summary>
    /// Grace counts only when offline use is allowed with a positive number of days. A lease lapses
    /// at the earlier of its exp plus grace and the licence expiry; any other licence lapses at
    /// expiry plus grace. Example: lease exp on day 10, grace 3, licence expiry day 30 gives day
    /// 13; with licence expiry day 12 it gives day 12; a non-lease expiring day 30 with grace 3
    /// gives day 33.
    /// </summary>
    internal static DateTime ComputeExpiryCutoffUtc(DateTime expirationUtc, SignedLicensePayload? payload)
    {
        var grace = payload?.Offline is { Allowed: true, GraceDays: > 0 } offline
            ? TimeSpan.FromDays(offline.GraceDays)
            : TimeSpan.Zero;

        // A lease lapses at its own `exp` plus the offline grace, but never later than the
        // licence's real expiry.
        if (payload is not null && IsLease(payload))
        {
            // A negative exp is raised to 0, so that lease lapses at the Unix epoch plus grace.
            var leaseLapse = DateTimeOffset.FromUnixTimeSeconds(Math.Max(0, payload.Exp)).UtcDateTime + grace;
            return leaseLapse < expirationUtc ? leaseLapse : expirationUtc;
        }

        return expirationUtc + grace;
    }

    /// <summary>
    /// Builds fresh tier defaults, then overlays the held licence if there is one. Degrade paths
    /// therefore null _currentLicense before calling this. IsLicenseActive follows the tier.
    /// </summary>
    private static void ApplyTierLimits(LicenseType tier)
    {
        ActiveTier = tier;
        IsLicenseActive = tier != LicenseType.Community;

        EffectiveLimits limits = tier switch
        {
            LicenseType.Growth => BuildGrowthLimits(),
            LicenseType.Enterprise => BuildEnterpriseLimits(),
            _ => BuildCommunityLimits()
        };

        if (_currentLicense is not null)
        {
            OverlayEntitlements(limits, _currentLicense.Features, _currentLicense.Limits);
        }

        CurrentEffectiveLimits = limits;

        Log.Information(
            "LicenseManager: Active tier = {Tier}. MaxArtifacts={Art}, MaxRoutes={Routes}, AdvancedRoutes={Adv}, RBAC={Rbac}",
            tier, CurrentEffectiveLimits.MaxArtifacts,
            CurrentEffectiveLimits.MaxRoutes == int.MaxValue ? "unlimited" : CurrentEffectiveLimits.MaxRoutes.ToString(),
            CurrentEffectiveLimits.AdvancedRoutesEnabled, CurrentEffectiveLimits.RBACEnabled);
    }

    /// <summary>
    /// AreLOTAdvancedFunctionsEnabled and AreRouteAdvancedTiersEnabled compare against these
    /// artifact (24) and route (3) values.
    /// </summary>
    private static EffectiveLimits BuildCommunityLimits() => new EffectiveLimits
    {
        MaxArtifacts = 24,
        MaxRoutes = 3,
        MaxModels = 24,
        MaxActions = 24,
        MaxVisus = 5,
        MaxRules = 0,
        MaxCertInTls = 5,
        AdvancedRoutesEnabled = false,
        RBACEnabled = false,
        MaxConnections = 10000
    };

    private static EffectiveLimits BuildGrowthLimits() => new EffectiveLimits
    {
        MaxArtifacts = 100,
        MaxRoutes = 5,
        MaxModels = 100,
        MaxActions = 100,
        MaxVisus = 30,
        MaxRules = 100,
        MaxCertInTls = 5,
        AdvancedRoutesEnabled = true,
        RBACEnabled = true,
        MaxConnections = 10000
    };

    /// <summary>
    /// int.MaxValue routes is the unlimited marker: logs print it as "unlimited" and ReportedLimits
    /// turns it into -1.
    /// </summary>
    private static EffectiveLimits BuildEnterpriseLimits() => new EffectiveLimits
    {
        MaxArtifacts = 1000,
        MaxRoutes = int.MaxValue,
        MaxModels = 1000,
        MaxActions = 1000,
        MaxVisus = 200,
        MaxRules = 1000,
        MaxCertInTls = 5,
        AdvancedRoutesEnabled = true,
        RBACEnabled = true,
        MaxConnections = 10000
    };

    /// <summary>
    /// Feature flags can only switch capabilities on: a true flag enables one, and a false flag
    /// keeps the tier default. Limit overrides replace the tier value outright, even with a lower
    /// number; Growth's MaxRoutes of 5 with an override of 2 ends at 2. The object passed in is
    /// modified and returned.
    /// </summary>
    internal static EffectiveLimits OverlayEntitlements(EffectiveLimits limits, LicenseFeatures? features, LicenseLimitsOverride? overrides)
    {
        if (features is not null)
        {
            limits.AdvancedRoutesEnabled = limits.AdvancedRoutesEnabled || features.EnableAdvancedRoutes;
            limits.RBACEnabled = limits.RBACEnabled || features.EnableRBAC;
        }

        if (overrides is not null)
        {
            if (overrides.MaxArtifacts.HasValue) limits.MaxArtifacts = overrides.MaxArtifacts.Value;
            if (overrides.MaxRoutes.HasValue) limits.MaxRoutes = overrides.MaxRoutes.Value;
            if (overrides.MaxModels.HasValue) limits.MaxModels = overrides.MaxModels.Value;
            if (overrides.MaxActions.HasValue) limits.MaxActions = overrides.MaxActions.Value;
            if (overrides.MaxRules.HasValue) limits.MaxRules = overrides.MaxRules.Value;
            if (overrides.MaxVisus.HasValue) limits.MaxVisus = overrides.MaxVisus.Value;
            if (overrides.MaxCertInTls.HasValue) limits.MaxCertInTls = overrides.MaxCertInTls.Value;
            if (overrides.MaxConnections.HasValue) limits.MaxConnections = overrides.MaxConnections.Value;
        }

        return limits;
    }

    /// <summary>
    /// AutoReset keeps the timer firing every 24 hours, and Elapsed runs on a thread-pool thread.
    /// </summary>
    private static void SetupLicenseCheckTimer()
    {
        _licenseCheckTimer = new System.Timers.Timer(LicenseCheckInterval.TotalMilliseconds);
        _licenseCheckTimer.Elapsed += OnLicenseCheckTimerElapsed;
        _licenseCheckTimer.AutoReset = true;
        _licenseCheckTimer.Enabled = true;
    }

    /// <summary>
    /// Runs in order: activation state, then the online refresh, then the offline checks. The
    /// refresh may replace or revoke the licence first, so the rollback and expiry checks see the
    /// result of that round.
    /// </summary>
    private static void OnLicenseCheckTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        Log.Debug("LicenseManager: Daily license check.");
        RefreshActivationState();

        // Validate an online lease before falling back to an offline re-check.
        OnlineRefreshTick();

        if (_currentLicense is not null)
        {
            // The same rollback check as at apply time, repeated daily for a licence that still
            // has its signed payload.
            if (_signedPayload is not null && LicenseTimeAnchor.CheckAndUpdate(HardwareFingerprint.Compute()))
            {
                Log.Error("LicenseManager: Clock rollback detected on periodic check — reverting to Community.");
                _tamperDetected = true;
                _currentLicense = null;
                _signedPayload = null;
                IsLicenseActive = false;
                ApplyTierLimits(LicenseType.Community);
                PublishLicenseStatus();
            }
            else if (EffectiveExpiryCutoffUtc() < DateTime.UtcNow)
            {
                Log.Warning("LicenseManager: License expired. Reverting to Community Edition.");
                _currentLicense = null;
                _signedPayload = null;
                IsLicenseActive = false;
                ApplyTierLimits(LicenseType.Community);
                PublishLicenseStatus();
            }
        }
    }

    public static int GetCurrentArtifactCount()
    {
        try
        {
            // Any exception while counting is logged and reported as 0 instead of reaching the
            // caller.
            return CountArtifacts();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "LicenseManager: Error computing artifact count.");
        }

        return 0;
    }

    internal static int CountArtifacts()
    {
        // Weighted total, for example 5 models, 3 user actions, 2 scripts and 1 panel give 5 + 3 +
        // 4 + 1 = 13.
        var models = ModelHandler.Models?.Count ?? 0;

        // Route-event handlers are not user-defined actions.
        var actions = ActionHandler.SnapshotActions().Count(a => a is not null && !a.IsRouteEvent);

        // Each Python script counts twice.
        var pythonScripts = PythonExecutor.GetRegisteredScripts().Count() * 2;

        var panels = VisusHandler.GetPanelCount();

        var total = models + actions + pythonScripts + panels;
        return total;
    }

    public static bool IsClusterEnabled()
    {
        // Cluster needs both an active licence and its cluster feature, so Community never enables
        // it.
        if (IsLicenseActive)
        {
            return _currentLicense?.Features.EnableCluster ?? false;
        }

        return false;
    }

    public static bool AreLOTAdvancedFunctionsEnabled()
    {
        // Derived from the limits rather than a feature flag: true whenever the artifact cap is
        // above the Community value of 24, as with Growth's 100 or an override of 25.
        return CurrentEffectiveLimits.MaxArtifacts > 24;
    }

    public static bool AreRouteAdvancedTiersEnabled()
    {
        // Likewise true only when the route cap is above the Community value of 3.
        return CurrentEffectiveLimits.MaxRoutes > 3;
    }

    public static bool IsAdvancedRoutesEnabled()
    {
        return CurrentEffectiveLimits.AdvancedRoutesEnabled;
    }

    public static bool IsRBACEnabled()
    {
        return CurrentEffectiveLimits.RBACEnabled;
    }

    /// <summary>
    /// In force means a mapped licence, its signed payload and the active flag all at once; every
    /// degrade path clears _currentLicense.
    /// </summary>
    private static bool LicenceInForce() =>
        _currentLicense is not null && _signedPayload is not null && IsLicenseActive;

    /// <summary>
    /// Registration is enrolment with the Calrorel platform, not mere possession of a licence.
    /// </summary>
    private static bool IsRegistered(ActivationRecord of) => of.EverEnrolled;

    /// <summary>
    /// Records that this broker has enrolled with the platform, counting only replies from a trusted
    /// platform host.
    /// </summary>
    internal static void NoteEnrollmentConfirmedBy(Uri? answeredFrom)
    {
        // Once enrolment has been recorded it is not checked again, so later replies from any host
        // are ignored.
        if (BrokerActivation.Record.EverEnrolled) return;

        if (!TalroTix.Enrollment.TrustedPlatformHosts.IsTrusted(answeredFrom))
        {
            // Interlocked.Exchange returns the previous value, so only the first untrusted reply
            // in the process is logged; later ones return silently.
            if (Interlocked.Exchange(ref _untrustedPlatformLogged, 1) == 0)
            {
                Log.Information("Activation: enrollment with {Host} is not counted as registration; only the Calrorel platform registers a broker.",
                    answeredFrom?.Host ?? "an unknown host");
            }
            return;
        }

        BrokerActivation.NoteEnrolled();
        // Publishing re-runs the activation evaluation now that the enrolment is recorded.
        PublishLicenseStatus();
    }

    // Logged once per process.
    private static int _untrustedPlatformLogged;

    /// <summary>
    /// The activation lifecycle the broker is currently in.
    /// </summary>
    public static ActivationState CurrentActivationState
    {
        get
        {
            // Evaluated fresh on every read from the activation record, the licence state and
            // BrokerActivation's clock; nothing is cached here.
            var record = BrokerActivation.Record;
            return BrokerActivation.Evaluate(
                licenceInForce: LicenceInForce(),
                registered: IsRegistered(record),
                everLicensed: record.EverLicensed,
                firstStartedUtc: record.FirstStartedAtUtc,
                nowUtc: BrokerActivation.EffectiveNow(),
                graceApplies: BrokerActivation.GraceApplies(record));
        }
    }

    /// <summary>True while the broker is unactivated, inside or past its window.</summary>
    public static bool NeedsActivation()
    {
        var state = CurrentActivationState;
        // Licensed and Free count as activated; both the in-window state and the past-window state
        // need activation.
        return state == ActivationState.Unactivated || state == ActivationState.Blocked;
    }

    /// <summary>Display-ready activation state for the hub, the status file and the log line.</summary>
    internal static ActivationView GetActivationView(string src)
    {
        var record = BrokerActivation.Record;
        var licenceInForce = LicenceInForce();
        var graceApplies = BrokerActivation.GraceApplies(record);
        // Same evaluation as CurrentActivationState, but done here so the view is built from the
        // same record and grace flag the state came from.
        var state = BrokerActivation.Evaluate(
            licenceInForce: licenceInForce,
            registered: IsRegistered(record),
            everLicensed: record.EverLicensed,
            firstStartedUtc: record.FirstStartedAtUtc,
            nowUtc: BrokerActivation.EffectiveNow(),
            graceApplies: graceApplies);

        // The grace end is shown only for an unactivated broker whose grace applies. LimitHit is
        // reported only on Community, and Degraded means a licence was held once but is not in
        // force now.
        var activated = state is ActivationState.Licensed or ActivationState.Free;

        var installId = OnlineLicenseClient.InstanceId;
        var claim = ActivationClaimRuntime.Snapshot;

        return new ActivationView(
            State: state,
            InstallId: installId,
            FirstStartedAtUtc: record.FirstStartedAtUtc,
            GraceEndsAtUtc: activated || !graceApplies ? null : BrokerActivation.GraceEndsAtUtc(record.FirstStartedAtUtc),
            ActivationUrl: ActivationUrlFor(src, installId, claim),
            UpgradeUrl: BrokerActivation.UpgradeUrl,
            Claim: claim,
            LimitHit: ActiveTier == LicenseType.Community ? BrokerActivation.LimitHit : null,
            Degraded: !licenceInForce && record.EverLicensed);
    }

    internal static string ActivationUrlFor(string src, string? installId, ClaimSnapshot claim)
    {
        // The claim's complete verification URI is used only while the claim is unexpired.
        // Otherwise a fallback URL is built from the install id, the runtime version (or the
        // assembly's informational version) and the source tag.
        if (!string.IsNullOrWhiteSpace(claim.VerificationUriComplete)
            && claim.ExpiresAtUtc is { } expiry
            && BrokerActivation.UtcNow() < expiry)
        {
            return BrokerActivation.WithSource(claim.VerificationUriComplete, src);
        }

        var version = StationRuntime.Version ?? Station.Version.GetInformationalVersion();
        return BrokerActivation.FallbackActivationUrl(installId, version, src);
    }

    /// <summary>
    /// Recompute activation and act <b>only on a state transition</b>: update the blocked flag, log the
    /// change, notify listeners and (re)arm the 7-day timer.
    /// </summary>
    internal static void RefreshActivationState()
    {
        // If evaluation throws, the error is logged and the previous state, blocked flag and timer
        // stay as they were.
        ActivationState state;
        try
        {
            state = CurrentActivationState;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "LicenseManager: could not evaluate the activation state.");
            return;
        }

        ActivationState? old;
        // Storing the new state, setting the blocked flag and arming the timer happen together
        // under the lock. Two concurrent refreshes therefore never both read the same old state
        // and both announce one change.
        lock (_activationLock)
        {
            old = _lastActivationState;
            _lastActivationState = state;
            _mqttBlocked = state == ActivationState.Blocked;
            ScheduleGraceTimer(state);
        }

        // The first refresh has no previous state and announces nothing. Logging and notification
        // run outside the lock, so listeners do not hold _activationLock.
        if (old is { } prev && prev != state)
        {
            if (state == ActivationState.Blocked)
            {
                var view = GetActivationView("log");
                // A null grace end on a blocked broker means the 7-day window does not apply to
                // it, so a different message is logged.
                if (view.GraceEndsAtUtc is not null)
                {
                    Log.Error("Activation: the 7-day window has ended. MQTT continues; actions, connectors, agents and things are stopped until this broker is registered — open {Url}, run -activate, or run -activateLicense <code>.",
                        view.ActivationUrl);
                }
                else
                {
                    Log.Error("Activation: LoT is stopped until this broker is registered. MQTT continues — open {Url}, run -activate, or run -activateLicense <code>.",
                        view.ActivationUrl);
                }
            }
            else
            {
                Log.Information("Activation: state changed {Old} → {New}.", BrokerActivation.ToWire(prev), BrokerActivation.ToWire(state));
            }

            try { ActivationStateChanged?.Invoke(prev, state); }
            catch (Exception ex) { Log.Warning(ex, "LicenseManager: an activation-state listener failed."); }
        }
    }

    /// <summary>
    /// Called under _activationLock. A timer that is already armed is left alone, so repeated
    /// refreshes do not move its due time.
    /// </summary>
    private static void ScheduleGraceTimer(ActivationState state)
    {
        // The timer only exists to fire the Valid -> Blocked edge at the end of the 7-day window;
        // in any other state there is no edge to wait for.
        if (state != ActivationState.Unactivated)
        {
            _graceTimer?.Dispose();
            _graceTimer = null;
            return;
        }

        if (_graceTimer is not null) return; // already armed

        var graceEnds = BrokerActivation.GraceEndsAtUtc(BrokerActivation.Record.FirstStartedAtUtc);
        // The extra second places the re-evaluation after the window boundary, and a window
        // already past fires at once. Example: a window ending in 2 days gives 2 d + 1 s; one
        // ending in 60 days is capped at 40 days, and the callback's publish re-arms for the rest.
        var due = graceEnds - BrokerActivation.EffectiveNow() + TimeSpan.FromSeconds(1);
        var cap = TimeSpan.FromDays(40); // Timer's ceiling is ~49.7 days; re-arm if it elapses first.
        if (due < TimeSpan.Zero) due = TimeSpan.Zero;
        if (due > cap) due = cap;

        // The callback disposes the timer under the lock first, so the refresh run by its publish
        // finds no timer and can arm a new one if the state is still Unactivated.
        _graceTimer = new Timer(_ =>
        {
            lock (_activationLock) { _graceTimer?.Dispose(); _graceTimer = null; }
            PublishLicenseStatus();
        }, null, due, Timeout.InfiniteTimeSpan);
    }

    public static void NoteLimitHit(string limit)
    {
        // Only Community brokers record limit hits, and blank limit names are ignored.
        if (ActiveTier != LicenseType.Community || string.IsNullOrWhiteSpace(limit)) return;

        BrokerActivation.RecordLimitHit(limit);
        // Off the request path.
        Task.Run(PublishLicenseStatus);
    }

    /// <summary>Logs the activation link clearly so an unactivated free broker can find it.</summary>
    internal static void AnnounceActivationLink()
    {
        try
        {
            var view = GetActivationView("log");
            var portal = BrokerActivation.PortalBaseUrl;

            // Built before the state check. With no grace end, the remaining time is measured up
            // to DateTime.MaxValue.
            var grace = view.State == ActivationState.Blocked
                ? view.GraceEndsAtUtc is null
                    ? "Actions, Connectors, Agents and Things are stopped until this broker is registered; MQTT continues"
                    : "the 7-day window has ENDED; MQTT continues, and Actions, Connectors, Agents and Things are stopped"
                : BrokerActivation.FormatRemaining((view.GraceEndsAtUtc ?? DateTime.MaxValue) - BrokerActivation.EffectiveNow()) + " of the 7-day window left";

            if (view.State is not (ActivationState.Unactivated or ActivationState.Blocked))
            {
                return; // a licensed or activated broker needs no activation line
            }

            var userCode = view.Claim.UserCode;
            // The message with a code is used only for a pending claim that has a user code;
            // otherwise the log points to the fallback activation URL.
            if (userCode is not null && view.Claim.Status == "pending")
            {
                Log.Warning(
                    "Activation: this broker is not activated ({Grace}). To activate it (Calrorel Free), open {Url} — or go to {Portal}/activate and enter the code {UserCode}.",
                    grace, view.ActivationUrl, portal, userCode);
            }
            else
            {
                Log.Warning(
                    "Activation: this broker is not activated ({Grace}) and could not reach the Calrorel platform for an activation link. Get a code at {Url}, then run -activateLicense <code> or paste it in Calrorel Hub.",
                    grace, view.ActivationUrl);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "LicenseManager: could not log the activation link.");
        }
    }

    private static void LogActivationSummary()
    {
        try
        {
            // Licensed and Free get an information line, Blocked an error, and Unactivated a
            // warning with the time left in the window.
            var view = GetActivationView("log");
            switch (view.State)
            {
                case ActivationState.Licensed:
                case ActivationState.Free:
                    Log.Information("Activation: state={State} installId={InstallId}{Degraded}.",
                        BrokerActivation.ToWire(view.State), view.InstallId,
                        view.Degraded ? " (licence degraded; running as Community)" : string.Empty);
                    break;
                default:
                    var remaining = BrokerActivation.FormatRemaining((view.GraceEndsAtUtc ?? DateTime.MaxValue) - BrokerActivation.EffectiveNow());
                    if (view.State == ActivationState.Blocked)
                    {
                        if (view.GraceEndsAtUtc is null)
                        {
                            Log.Error("Activation: state=blocked installId={InstallId} — LoT is stopped until this broker is registered. MQTT continues. Register at {Url} (an activation link with a code follows once the platform answers), run -activate, or run -activateLicense <code>.",
                                view.InstallId, view.ActivationUrl);
                        }
                        else
                        {
                            Log.Error("Activation: state=blocked installId={InstallId} — the 7-day window ended {GraceEndsAt}; MQTT continues and LoT is stopped. Register at {Url} (an activation link with a code follows once the platform answers), run -activate, or run -activateLicense <code>.",
                                view.InstallId, IsoUtc(view.GraceEndsAtUtc), view.ActivationUrl);
                        }
                    }
                    else
                    {
                        Log.Warning(
                            "Activation: state=unactivated installId={InstallId} — {Remaining} of the 7-day window left (ends {GraceEndsAt}). Register at {Url} (an activation link with a code follows once the platform answers), run -activate, or run -activateLicense <code>.",
                            view.InstallId, remaining, IsoUtc(view.GraceEndsAtUtc), view.ActivationUrl);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "LicenseManager: could not log the activation summary.");
        }
    }

    /// <summary>The licence status document published to the broker and shown in the hub.</summary>
    public static object GetLicenseStatusPayload()
    {
        // Collects every part first, then returns one of two anonymous shapes with the same
        // property names. The active shape carries the licence details; the inactive one reports
        // "N/A", a null expiry and signed false.
        var usage = CollectUsageCounts();
        var licenseType = DetermineLicenseType();
        var activation = BuildActivationPayload();
        var descriptor = BuildLicenseDescriptor();
        var fingerprint = HardwareFingerprint.Compute();

        if (_currentLicense is not null && IsLicenseActive)
        {
            // Clamped at zero, so a licence still inside its grace period after expiry reports 0
            // rather than a negative count.
            var secondsRemaining = Math.Max(0d, (_currentLicense.ExpirationDateUtc - DateTime.UtcNow).TotalSeconds);
            return new
            {
                licensedTo = _currentLicense.LicensedTo,
                expirationDateUtc = _currentLicense.ExpirationDateUtc,
                secondsRemaining = (double?)secondsRemaining,
                isActive = true,
                licenseType,
                isTrial = _signedPayload?.IsTrial ?? false,
                product = _signedPayload?.Product ?? "calrorel-mqtt-broker",
                plan = _signedPayload?.Plan,
                signed = _signedPayload is not null,
                hardwareFingerprint = fingerprint,
                fpSource = HardwareFingerprint.Source,
                activation,
                enrollment = BuildEnrollmentPayload(),
                license = descriptor,
                features = ReportedFeatures(),
                limits = BuildLimitsPayload(CurrentEffectiveLimits),
                usage = BuildUsagePayload(usage.Artifacts, usage.RegularActions, usage.RouteEvents, usage.PythonScripts,
                    usage.Models, usage.Rules, usage.Routes, usage.Agents, usage.Panels)
            };
        }

        return new
        {
            licensedTo = "N/A",
            expirationDateUtc = (DateTime?)null,
            secondsRemaining = (double?)null,
            isActive = false,
            licenseType,
            isTrial = _signedPayload?.IsTrial ?? false,
            product = "calrorel-mqtt-broker",
            plan = (string?)null,
            signed = false,
            hardwareFingerprint = fingerprint,
            fpSource = HardwareFingerprint.Source,
            activation,
            enrollment = BuildEnrollmentPayload(),
            license = descriptor,
            features = ReportedFeatures(),
            limits = BuildLimitsPayload(CurrentEffectiveLimits),
            usage = BuildUsagePayload(usage.Artifacts, usage.RegularActions, usage.RouteEvents, usage.PythonScripts,
                usage.Models, usage.Rules, usage.Routes, usage.Agents, usage.Panels)
        };
    }

    /// <summary>Licence mode, lease details and the activation fields for the hub.</summary>
    private static object BuildActivationPayload()
    {
        // Without a payload the authority mode defaults to "file". Online mode is reported for a
        // held lease or for a "cloud" or "gateway" authority hint, compared without regard to
        // case.
        var ah = _signedPayload?.Authority?.Mode ?? "file";
        var online = _isOnlineLease
                     || string.Equals(ah, "cloud", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(ah, "gateway", StringComparison.OrdinalIgnoreCase);
        var seatMode = _isOnlineLease
                       ? (_currentLicense?.Features.EnableCluster == true ? "soft" : "hard")
                       : null;

        // The "hub" tag is passed through as the source of the activation URL.
        var activation = GetActivationView("hub");
        return new
        {
            mode = online ? "online" : "offline",
            source = _licenseSource,
            sourceTrace = _loadTrace.ToArray(),
            authorityHint = ah,
            bindingOk = _bindingOk,
            bindingReason = _bindingReason,
            tamperDetected = _tamperDetected,
            lease = new
            {
                isLease = _isOnlineLease,
                seatMode,
                instanceId = _isOnlineLease ? OnlineLicenseClient.InstanceId : null,
                clusterActivationId = _isOnlineLease ? ResolveClusterActivationId() : null,
                authority = _isOnlineLease || OnlineLicenseClient.HasActivationCode ? OnlineLicenseClient.AuthorityUrl : null,
                exp = _leaseExpUnix > 0 ? DateTimeOffset.FromUnixTimeSeconds(_leaseExpUnix).UtcDateTime : (DateTime?)null,
                lastValidatedUtc = _lastValidatedUtc
            },
            activationState = BrokerActivation.ToWire(activation.State),
            installId = activation.InstallId,
            firstStartedAtUtc = IsoUtc(activation.FirstStartedAtUtc),
            graceEndsAtUtc = IsoUtc(activation.GraceEndsAtUtc),
            activationUrl = activation.ActivationUrl,
            upgradeUrl = activation.UpgradeUrl,
            activationClaim = activation.Claim.UserCode,
            activationStatus = activation.Claim.Status,
            activationExpiresAtUtc = IsoUtc(activation.Claim.ExpiresAtUtc),
            limitHit = activation.LimitHit is { } hit ? new { limit = hit.Limit, atUtc = IsoUtc(hit.AtUtc) } : null,
            activationError = activation.Claim.Error,
            degraded = activation.Degraded,
        };
    }

    internal static (bool observed, string? observedLicenceId, string? observedPlan, bool? observedIsTrial, string? observedExpiryUtc) ObservedLicenseForReport()
    {
        // Reports observed false with nulls unless an active signed licence is held. The expiry is
        // formatted as UTC ISO text to the second.
        if (!IsLicenseActive || _signedPayload is null)
        {
            return (false, null, null, null, null);
        }

        var signedPayload = _signedPayload;
        var observedExpiryUtc = _currentLicense is null
            ? null
            : DateTime.SpecifyKind(_currentLicense.ExpirationDateUtc, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ");
        return (true, signedPayload.Lid, signedPayload.Plan, signedPayload.IsTrial, observedExpiryUtc);
    }

    internal static object ObservedRuntimeForReport(object? host = null, object? metrics = null)
    {
        // Without host or metrics the anonymous object is returned as is. With either one, the
        // same four sections are copied into a dictionary so that host and metrics keys appear
        // only when supplied.
        var usage = CollectUsageCounts();
        var features = ReportedFeatures();
        var runtime = new
        {
            usage = new
            {
                artifacts = usage.Artifacts,
                models = usage.Models,
                rules = usage.Rules,
                routes = usage.Routes,
                agents = usage.Agents,
                panels = usage.Panels,
                actions = new
                {
                    total = usage.RegularActions,
                    routeEvents = usage.RouteEvents,
                    scripts = usage.PythonScripts
                }
            },
            reported = new
            {
                edition = DetermineLicenseType(),
                limits = ReportedLimits(CurrentEffectiveLimits),
                features = new
                {
                    lotAdvancedFunctions = features.EnableLOTAdvancedFunctions,
                    routeAdvancedTiers = features.EnableRouteAdvancedTiers,
                    cluster = features.EnableCluster,
                    advancedRoutes = features.EnableAdvancedRoutes,
                    rbac = features.EnableRBAC,
                    advancedAi = features.EnableAdvancedAi
                }
            },
            activation = BuildHeartbeatActivation(),
            enrollment = new
            {
                pending = TalroTix.Enrollment.EnrollmentDiagnostics.PendingReason is not null,
                pendingReason = TalroTix.Enrollment.EnrollmentDiagnostics.PendingReason,
                enrolled = TalroTix.Enrollment.EnrollmentRuntime.IsEnrolled(TalroTix.MQTT.Config.MQTTConfig!),
                boundOrg = string.IsNullOrWhiteSpace(TalroTix.MQTT.Config.MQTTConfig?.Oidc?.BoundOrg)
                    ? null
                    : TalroTix.MQTT.Config.MQTTConfig!.Oidc!.BoundOrg,
            }
        };

        if (host is null && metrics is null)
        {
            return runtime;
        }

        var report = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["usage"] = runtime.usage,
            ["reported"] = runtime.reported,
            ["activation"] = runtime.activation,
            ["enrollment"] = runtime.enrollment
        };

        if (host is not null)
        {
            report["host"] = host;
        }

        if (metrics is not null)
        {
            report["metrics"] = metrics;
        }

        return report;
    }

    internal static object ReportedLimits(EffectiveLimits limits)
    {
        // int.MaxValue becomes -1 so reports show unlimited as -1 rather than a large number;
        // other values pass through. Example: Enterprise routes give -1, and Growth routes stay 5.
        static int Sentinel(int value) => value == int.MaxValue ? -1 : value;

        return new
        {
            models = Sentinel(limits.MaxModels),
            routes = Sentinel(limits.MaxRoutes),
            rules = Sentinel(limits.MaxRules),
            actions = Sentinel(limits.MaxActions),
            visus = Sentinel(limits.MaxVisus),
            certInTls = Sentinel(limits.MaxCertInTls),
            artifacts = Sentinel(limits.MaxArtifacts),
            connections = Sentinel(limits.MaxConnections),
        };
    }

    /// <summary>
    /// Heartbeat counterpart of BuildActivationPayload, with the same mode and seat rules.
    /// Timestamps are ISO strings, the lease TTL and the signed flag are added, and the
    /// activation-window fields are left out.
    /// </summary>
    private static object BuildHeartbeatActivation()
    {
        var ah = _signedPayload?.Authority?.Mode ?? "file";
        var online = _isOnlineLease
                     || string.Equals(ah, "cloud", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(ah, "gateway", StringComparison.OrdinalIgnoreCase);
        var seatMode = _isOnlineLease
                       ? (_currentLicense?.Features.EnableCluster == true ? "soft" : "hard")
                       : null;
        return new
        {
            mode = online ? "online" : "offline",
            source = _licenseSource,
            authorityHint = ah,
            signed = _signedPayload is not null,
            bindingOk = _bindingOk,
            bindingReason = _bindingReason,
            tamperDetected = _tamperDetected,
            fpSource = HardwareFingerprint.Source,
            sourceTrace = _loadTrace.ToArray(),
            lease = new
            {
                isLease = _isOnlineLease,
                seatMode,
                leaseTtlSeconds = _signedPayload?.Binding?.LeaseTtlSeconds,
                clusterActivationId = _isOnlineLease ? ResolveClusterActivationId() : null,
                authority = _isOnlineLease || OnlineLicenseClient.HasActivationCode ? OnlineLicenseClient.AuthorityUrl : null,
                exp = IsoUtc(_leaseExpUnix > 0 ? DateTimeOffset.FromUnixTimeSeconds(_leaseExpUnix).UtcDateTime : (DateTime?)null),
                lastValidatedUtc = IsoUtc(_lastValidatedUtc),
            }
        };
    }

    private static string? IsoUtc(DateTime? value)
    {
        if (value is null) return null;
        // A value of unspecified or local kind is relabelled as UTC without shifting its clock
        // value; null stays null.
        var utc = value.Value.Kind == DateTimeKind.Utc ? value.Value : DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
        return utc.ToString("yyyy-MM-ddTHH:mm:ssZ");
    }

    private static object? BuildLicenseDescriptor()
    {
        // Null when no payload is held, which includes every degraded state; timestamps of 0 or
        // less are reported as null.
        if (_signedPayload is null) return null;

        var p = _signedPayload;
        return new
        {
            lid = p.Lid,
            ver = p.Ver,
            issuedAtUtc = p.Iat > 0 ? (DateTime?)DateTimeOffset.FromUnixTimeSeconds(p.Iat).UtcDateTime : null,
            notBeforeUtc = p.Nbf > 0 ? (DateTime?)DateTimeOffset.FromUnixTimeSeconds(p.Nbf).UtcDateTime : null,
            support = p.Support,
            org = p.Org is null ? null : new { id = p.Org.Id, name = p.Org.Name },
            offlineGraceDays = p.Offline?.GraceDays,
            binding = p.Binding is null
                ? null
                : new { type = p.Binding.Type, maxSeats = p.Binding.MaxSeats, leaseTtlSeconds = p.Binding.LeaseTtlSeconds },
            routes = p.Entitlements?.Routes is null
                ? null
                : new { mode = p.Entitlements.Routes.Mode, allowed = p.Entitlements.Routes.Allowed }
        };
    }

    private static object BuildEnrollmentPayload()
    {
        var pendingReason = TalroTix.Enrollment.EnrollmentDiagnostics.PendingReason;
        // A blank bound organisation is reported as null.
        var boundOrg = TalroTix.MQTT.Config.MQTTConfig?.Oidc?.BoundOrg;

        return new
        {
            pending = pendingReason is not null,
            pendingReason,
            enrolled = TalroTix.Enrollment.EnrollmentRuntime.IsEnrolled(
                TalroTix.MQTT.Config.MQTTConfig!),
            boundOrg = string.IsNullOrWhiteSpace(boundOrg) ? null : boundOrg,
        };
    }

    private static object BuildLimitsPayload(EffectiveLimits l) => new
    {
        models = l.MaxModels,
        routes = l.MaxRoutes,
        rules = l.MaxRules,
        actions = l.MaxActions,
        visus = l.MaxVisus,
        certInTls = l.MaxCertInTls,
        artifacts = l.MaxArtifacts,
        connections = l.MaxConnections
    };

    /// <summary>
    /// The artifact count is taken first through its own guarded path, so it survives when the
    /// detailed counts throw; the fallback then reports that count with every other field at zero.
    /// </summary>
    private static UsageSnapshot CollectUsageCounts()
    {
        var artifactCount = GetCurrentArtifactCount();
        try
        {
            var allActions = ActionHandler.SnapshotActions();
            var totalActions = allActions.Count;
            var routeEvents = allActions.Count(a => a.IsRouteEvent);

            return new UsageSnapshot
            {
                Artifacts = artifactCount,
                RegularActions = totalActions - routeEvents,
                RouteEvents = routeEvents,
                PythonScripts = PythonExecutor.GetRegisteredScripts().Count(),
                Models = ModelHandler.Models?.Count ?? 0,
                Rules = PermissionRules.CountNonBuiltInRules(),
                Routes = RouteHandler.RouteSlotsUsed,
                Agents = RouteHandler.AgentCount,
                Panels = VisusHandler.GetPanelCount()
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "LicenseManager: Error building usage stats.");
            // Return observed actual usage, not enforced caps.
            return new UsageSnapshot
            {
                Artifacts = artifactCount
            };
        }
    }

    /// <summary>
    /// Plain holder of counts; a default instance has every count at zero, which the fallback in
    /// CollectUsageCounts relies on.
    /// </summary>
    private readonly struct UsageSnapshot
    {
        public int Artifacts { get; init; }
        public int RegularActions { get; init; }
        public int RouteEvents { get; init; }
        public int PythonScripts { get; init; }
        public int Models { get; init; }
        public int Rules { get; init; }
        public int Routes { get; init; }
        public int Agents { get; init; }
        public int Panels { get; init; }
    }

    /// <summary>
    /// Built in GetActivationView from one read of the activation record, and shared by the hub
    /// payload, the log lines and the status document.
    /// </summary>
    internal sealed record ActivationView(
        ActivationState State,
        string? InstallId,
        DateTime FirstStartedAtUtc,
        DateTime? GraceEndsAtUtc,
        string ActivationUrl,
        string? UpgradeUrl,
        ClaimSnapshot Claim,
        BrokerActivation.LimitHitInfo? LimitHit,
        bool Degraded);

    private static object BuildUsagePayload(int artifactCount, int regularActions, int routeEvents, int pythonScripts,
        int totalModels, int totalRules, int totalRoutes, int totalAgents, int totalPanels)
    {
        // rulesEnabled is always true in this payload, whatever the tier's rule limit.
        return new
        {
            artifacts = artifactCount,
            actions = new
            {
                total = regularActions,
                routeEvents,
                scripts = pythonScripts
            },
            models = totalModels,
            rules = totalRules,
            rulesEnabled = true,
            routes = totalRoutes,
            agents = totalAgents,
            panels = totalPanels
        };
    }

    /// <summary>Usage snapshot for the online telemetry heartbeat.</summary>
    private static Newtonsoft.Json.Linq.JObject? BuildTelemetryUsage()
    {
        // Any failure returns null and the heartbeat is sent without usage. The action count is
        // the raw ActionHandler.Actions count, without the route-event filter that CountArtifacts
        // applies.
        try
        {
            // Uncapped usage — NOT the capped CurrentEffectiveLimits.MaxRoutes.
            var artifactUsage = GetCurrentArtifactCount();
            var actionCount = ActionHandler.Actions?.Count ?? 0;
            var modelCount = ModelHandler.Models?.Count ?? 0;
            var ruleCount = PermissionRules.CountNonBuiltInRules();
            var routeCount = RouteHandler.RouteSlotsUsed;
            var panelCount = VisusHandler.GetPanelCount();
            return new Newtonsoft.Json.Linq.JObject
            {
                ["routes"] = routeCount,
                ["models"] = modelCount,
                ["actions"] = actionCount,
                ["rules"] = ruleCount,
                ["panels"] = panelCount,
                ["artifactsWeighted"] = artifactUsage
            };
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "LicenseManager: telemetry usage unavailable; heartbeat sent without it.");
            return null;
        }
    }

    internal static string DetermineLicenseType()
    {
        // Any tier other than Growth or Enterprise reads as Community.
        return ActiveTier switch
        {
            LicenseType.Growth => "Growth",
            LicenseType.Enterprise => "Enterprise",
            _ => "Community"
        };
    }

    public static void PublishLicenseStatus()
    {
        // Refresh, payload building and serialization all run inside the try, so a failure is
        // logged instead of reaching callers such as the timer handler or TryApplySignedLicense.
        try
        {
            // The state may have changed with whatever just happened; keep the transition logic
            // current before reporting it.
            RefreshActivationState();

            var payload = GetLicenseStatusPayload();
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
            OnPublishRequest?.Invoke("$SYS/Calrorel/License", json, true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "LicenseManager: Failed to publish license status.");
        }
    }

    /// <summary>
    /// Returns the same fingerprint that hardware-bound licences must carry for EvaluateBinding to
    /// accept them.
    /// </summary>
    public static CommandResult GetHardwareFingerprint() =>
        new() { Success = true, Message = HardwareFingerprint.Compute() };

    public static CommandResult StageSignedLicenseFile(string sourcePath)
    {
        // Verifies the signature only, without the binding, expiry or clock checks and without
        // applying the licence. The trimmed text is written to the working file, which the
        // working-file step loads on the next start.
        try
        {
            if (!File.Exists(sourcePath))
            {
                return new CommandResult { Success = false, Message = $"License file not found: {sourcePath}" };
            }

            var content = File.ReadAllText(sourcePath);
            if (!SignedLicenseVerifier.LooksLikeSignedLicense(content))
            {
                return new CommandResult { Success = false, Message = "Not a signed license file (expected a compact JWS)." };
            }

            var verification = SignedLicenseVerifier.Verify(content.Trim());
            if (!verification.Ok)
            {
                return new CommandResult { Success = false, Message = $"Signed license failed verification: {verification.Error}" };
            }

            Directory.CreateDirectory(ConfigDirectory);
            File.WriteAllText(SignedLicenseFilePath, content.Trim());
            return new CommandResult { Success = true, Message = $"Signed license staged at {SignedLicenseFilePath}; the broker will apply it on startup." };
        }
        catch (Exception ex)
        {
            return new CommandResult { Success = false, Message = $"Error staging license: {ex.Message}" };
        }
    }

    /// <summary>
    /// Redeems an activation code with the authority and applies the returned lease immediately.
    /// </summary>
    public static CommandResult ActivateWithCode(string activationCode)
    {
        // Empty input is refused before any network call, and Refused appends the tier still
        // enforced to each message.
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            return Refused("Usage: -activateLicense <activation-code>.");
        }

        // A null result means the authority refused or could not be reached;
        // DescribeActivationRefusal turns the last status and error code into text.
        var activation = LeaseProvider.ActivateWith(activationCode.Trim());
        if (activation is null)
        {
            return Refused(DescribeActivationRefusal());
        }

        if (!TryApplySignedLicense(activation.Token, "online-activate(command)", stageToWorkingFile: true))
        {
            return Refused("The lease returned by " + OnlineLicenseClient.AuthorityUrl + " failed verification" +
                           (string.IsNullOrEmpty(_lastVerifyError) ? "." : $": {_lastVerifyError}."));
        }

        // Checked after TryApplySignedLicense because it returns true for a verified signature
        // even when these checks degraded to Community.
        if (!_bindingOk)
        {
            return Refused("Signature valid but binding rejected: " + _bindingReason + ".");
        }

        if (_tamperDetected)
        {
            return Refused("Signature valid but this host's clock reads earlier than the licence anchor, so the activation was not honoured.");
        }

        // Replication and the enrolment hook run only once the binding and clock checks have
        // passed.
        MaybeReplicateClusterActivationId();
        TalroTix.Enrollment.EnrollmentRuntime.OnActivatedByCommand();
        return new CommandResult
        {
            Success = true,
            Message = DescribeActivationSuccess()
        };
    }

    /// <summary>
    /// Forces a lease re-validation now and reports the outcome.
    /// </summary>
    public static CommandResult RefreshLicenseNow(string? argument)
    {
        // Three outcomes follow a refresh: revoked (no lease left), unreachable (validation time
        // unchanged), or refreshed, with the tier before and after compared. Example: Growth
        // beforehand and a 403 during the tick give "revoked… Now enforcing Community".
        if (!_isOnlineLease || _onlineLid is null)
        {
            return Refused("This broker holds no online lease, so there is nothing to refresh. Use -activateLicense <code> to obtain one.");
        }

        var tierBefore = DetermineLicenseType();
        var lidBefore = _onlineLid;
        var validatedBefore = _lastValidatedUtc;

        OnlineRefreshTick();

        var tierAfter = DetermineLicenseType();

        if (!_isOnlineLease)
        {
            return new CommandResult
            {
                Success = true,
                Message = $"The authority revoked this licence ({lidBefore}). Now enforcing {tierAfter}."
            };
        }

        // _lastValidatedUtc changes only when a lease token is applied, so an unchanged value
        // means no new lease arrived during the tick.
        if (_lastValidatedUtc == validatedBefore)
        {
            return Refused($"Could not reach {OnlineLicenseClient.AuthorityUrl}. Nothing changed — " +
                           $"still enforcing {tierAfter}.");
        }

        var change = string.Equals(tierBefore, tierAfter, StringComparison.Ordinal)
            ? $"No change — still {tierAfter}"
            : $"Changed: {tierBefore} → {tierAfter}";
        return new CommandResult
        {
            Success = true,
            Message = $"Refreshed {_onlineLid} against {OnlineLicenseClient.AuthorityUrl}. {change}."
        };
    }

    /// <summary>
    /// Each refusal ends by naming the tier still enforced, read when the message is built.
    /// </summary>
    private static CommandResult Refused(string message) => new()
    {
        Success = false,
        Message = message + " Still enforcing " + DetermineLicenseType() + "."
    };

    private static string DescribeActivationSuccess()
    {
        var mode = _currentLicense?.Features.EnableCluster == true ? "soft" : "hard";
        var expiry = _currentLicense?.ExpirationDateUtc.ToString("yyyy-MM-dd") ?? "unknown";
        return $"Activated: {DetermineLicenseType()} ({_onlineLid}), {mode} seat, " +
               $"expires {expiry}. Limits applied now — no restart needed.";
    }

    private static string DescribeActivationRefusal()
    {
        // Checks run in order: status 0 means unreachable; a revoked error code or a 403 comes
        // next; then an exhausted seat pool; then 409. Anything else quotes the status and the
        // error code, if one was given.
        var status = OnlineLicenseClient.LastStatusCode;
        var code = OnlineLicenseClient.LastErrorCode;

        if (status == 0)
        {
            return "Could not reach " + OnlineLicenseClient.AuthorityUrl + ". Nothing changed.";
        }

        if (string.Equals(code, "license_revoked", StringComparison.Ordinal) || status == 403)
        {
            return "This licence has been revoked.";
        }

        if (string.Equals(code, "seat_pool_exhausted", StringComparison.Ordinal))
        {
            return "This licence has no free seats. Release one in the portal, or ask for more.";
        }

        if (status == 409)
        {
            return "The licensing authority refused this activation code.";
        }

        return $"{OnlineLicenseClient.AuthorityUrl} refused the activation (HTTP {status}" +
               (string.IsNullOrEmpty(code) ? ")." : " " + code + ").");
    }

    public static CommandResult LoadAndValidateLicense(string licenseArgument)
    {
        try
        {
            // The argument is tried first as JWS text and only then as a file path, so a pasted
            // token and a path both work; file errors become a failed result.
            if (SignedLicenseVerifier.LooksLikeSignedLicense(licenseArgument))
            {
                return ApplyLoadedLicense(licenseArgument, "signed-text(load-license)");
            }

            if (!File.Exists(licenseArgument))
            {
                return new CommandResult
                {
                    Success = false,
                    Message = $"License file not found: {licenseArgument}"
                };
            }

            var content = File.ReadAllText(licenseArgument);
            if (SignedLicenseVerifier.LooksLikeSignedLicense(content))
            {
                return ApplyLoadedLicense(content, "signed-file(load-license)");
            }

            return new CommandResult
            {
                Success = false,
                Message = "Not a signed license file (expected a compact JWS)."
            };
        }
        catch (Exception ex)
        {
            return new CommandResult
            {
                Success = false,
                Message = $"Error loading license: {ex.Message}"
            };
        }
    }

    private static CommandResult ApplyLoadedLicense(string compactJws, string source)
    {
        if (TryApplySignedLicense(compactJws.Trim(), source, stageToWorkingFile: true))
        {
            // A true result with no licence, an accepted binding and no rollback can only come
            // from the expiry path in ApplyLicenseLogic, so it is refused.
            if (_currentLicense is null && _bindingOk && !_tamperDetected)
            {
                return Refused("The signed license is valid but already past its expiry, so it was not applied.");
            }
            return new CommandResult { Success = true, Message = $"Signed license verified and stored at {SignedLicenseFilePath}" };
        }

        var message = string.IsNullOrEmpty(_lastVerifyError)
            ? "Signed license failed verification (bad signature, wrong product, or not yet valid)."
            : $"Signed license failed verification: {_lastVerifyError}";
        return new CommandResult { Success = false, Message = message };
    }
}
