using TalroTix.Clustering;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Models;
using TalroTix.Python;
using TalroTix.Routes;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Visus;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.IO;

namespace TalroTix.Licensing
{
    /// <summary>
    /// Central licensing authority for Calrorel MQTT Broker.
    /// Resolves the startup license source, applies tier limits and entitlements, keeps the
    /// online seat alive, and publishes the status consumed by diagnostics and portal surfaces.
    /// </summary>
    public static class LicenseManager
    {
        // The current (intermediate) on-disk format: Ed25519-signed compact JWS, staged
        // under config/ to mirror legacy "license.cflic" behaviour. The envelope format is
        // the signed JWS — there is no encrypted .cflic form.
        private const string SignedLicenseFileName = "license.jws";

        /// <summary>Production env var: a Calrorel-signed compact JWS (highest precedence overall).</summary>
        internal const string TokenEnvVar = "CALROREL_LICENSE_TOKEN";
        /// <summary>Production env var: path to a Calrorel-signed compact JWS, outside the mapped tree.</summary>
        internal const string FileEnvVar = "CALROREL_LICENSE_FILE";

        /// <summary>Activation attempts during boot; normalises first-start latency without making offline start block.</summary>
        internal const int BootActivationAttempts = 3;

        /// <summary>Cadence of the periodic lease refresh / expiry check.</summary>
        internal static readonly TimeSpan LicenseCheckInterval = TimeSpan.FromHours(24);

        private static LicenseData? _currentLicense;
        private static System.Timers.Timer? _licenseCheckTimer;
        private static readonly object _initLock = new();
        private static bool _initialized = false;

        private static string ConfigDirectory
        {
            get
            {
                string p = System.IO.Path.Combine(StationRuntime.CFBasePath, "config");
                System.IO.Directory.CreateDirectory(p);
                return p;
            }
        }

        private static string SignedLicenseFilePath => System.IO.Path.Combine(ConfigDirectory, SignedLicenseFileName);

        // Step-by-step record of the startup license source resolution (also surfaced in diagnostics).
        private static readonly List<string> _loadTrace = new();

        // Parsed signed payload backing the active tier (null when no signed license loaded).
        private static SignedLicensePayload? _signedPayload;

        /// <summary>True once a valid, signature-verified, non-expired license is applied.</summary>
        public static bool IsLicenseActive { get; private set; } = false;

        /// <summary>The currently applied tier.</summary>
        public static LicenseType ActiveTier { get; private set; } = LicenseType.Community;

        // Where the active license came from: a source label or "none".
        private static string _licenseSource = "none";

        // True when the signature verified but the binding check failed (license not applied for the tier):
        private static bool _tamperDetected = false;    // clock rollback (last-seen time regressed)
        private static bool _bindingOk = true;          // bound-license fingerprint check passed
        private static string? _bindingReason = null;   // human-readable binding failure, when _bindingOk is false

        // Online (lease) state — populated when an activation code yields a verified lease.
        private static bool _isOnlineLease = false;            // the active license came from a live lease
        private static string? _onlineLid = null;               // the lease's license id
        private static string? _onlineClusterActivationId = null; // the lease's shared activation id (clustering)
        private static long _leaseExpUnix = 0;                 // the lease's own expiry (Unix seconds)
        private static DateTime? _lastValidatedUtc = null;     // last validate/activate that extended the lease
        private static string? _currentLeaseToken = null;      // the live lease JWS, sent on validate/telemetry

        /// <summary>Verification error of the most recent token inspection, surfaced on activation failure so an operator sees WHY a token was rejected instead of a bare failure class. Cleared once a token verifies.</summary>
        private static string? _lastVerifyError;

        /// <summary>kid of the most recent inspected token, paired with _lastVerifyError. A rejected cached lease must name which signing key failed, not just "did not verify".</summary>
        private static string? _lastVerifyKid;

        // True once an online lease's own expiry / offline grace has lapsed mid-session. Drives the
        // specific lapse message so it is not mistaken for an expired signed licence.
        private static bool _leaseLapsed = false;

        /// <summary>
        /// The resolved/effective limits for the active tier (absolute quantity caps, entitlements,
        /// and resource caps). Consumed by enforcement sites instead of re-reading tier-specific fields.
        /// </summary>
        public static EffectiveLimits CurrentEffectiveLimits { get; private set; } = BuildCommunityLimits();

        /// <summary>Event fired to publish a license status payload to an MQTT topic ($SYS/Calrorel/License).</summary>
        public static event Action<string, string, bool>? OnPublishRequest;

        /// <summary>Initializes the license system once.</summary>
        public static void Initialize()
        {
            // Thread-safe one-time initialization
            lock (_initLock)
            {
                if (!_initialized)
                {
                    Log.Information("LicenseManager: Initializing...");
                    LoadLicenseOnStartup();
                    SetupLicenseCheckTimer();
                    PublishLicenseStatus();
                    _initialized = true;
                }
            }

            LogLicenseLoadSummary();
        }

        /// <summary>
        /// Test-only reset that restores every static field to its pristine Community default so
        /// tests are hermetic and order-independent. Clears the load trace, current license,
        /// signed payload, lease/binding/tamper flags, tier, and limits, and stops any running
        /// timer. NOT used by the runtime, which relies on the long-lived singleton behaviour.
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
        }

        /// <summary>
        /// Test-only: applies tier/limit selection for a given tier without sourcing a signed
        /// license, so enforcement-path tests can exercise a non-Community ActiveTier
        /// deterministically. Does not affect any other state.
        /// </summary>
        internal static void ApplyTierForTests(LicenseType tier)
        {
            ApplyTierLimits(tier);
        }

        // ==================== STARTUP ====================

        // Resolution order, first match wins; no fail-closed hard stop:
        //   1) CALROREL_LICENSE_TOKEN signed JWS in the env (highest precedence overall)
        //   2) CALROREL_LICENSE_FILE path to a signed JWS outside the mapped tree
        //   3) Working config file (staged signed license)
        //   4) Online activation when CALROREL_ACTIVATION_CODE is set
        //   5) Community tier (full broker, Community limits)
        private static void LoadLicenseOnStartup()
        {
            _loadTrace.Clear();
            ResolveLicenseSource();

            // A lease cached for a different instance is released and re-endorsed for this one at boot.
            RebindOnlineLeaseIfStale();
        }

        private static void RebindOnlineLeaseIfStale()
        {
            // Rebinding needs a live lease, its payload and an activation code; without a code
            // there is nothing to re-endorse with.
            if (!_isOnlineLease || _signedPayload == null || !OnlineLicenseClient.HasActivationCode)
            {
                return;
            }

            // A null instance id in the lease meta never equals the current id, so a lease without
            // that echo is always re-activated instead of refreshed.
            if (LeaseInstanceId(_signedPayload) == OnlineLicenseClient.InstanceId)
            {
                OnlineRefreshTick(); // same broker identity — a plain refresh is enough
                return;
            }

            Log.Information("LicenseManager: Cached lease is bound to a previous instance; re-activating to bind to {InstanceId}.",
                OnlineLicenseClient.InstanceId);
            // If re-activation fails, the cached lease stays applied, and the periodic refresh
            // retries later.
            if (!TryOnlineActivate())
            {
                Log.Warning("LicenseManager: Re-activation unavailable; running on the cached lease's entitlements (offline grace). Will retry on the periodic refresh.");
            }
        }

        /// <summary>
        /// Walks sources 1-5 in order, recording each step in <see cref="_loadTrace"/> so the
        /// startup summary and diagnostics show exactly where the license came from. A
        /// source whose lease has lapsed falls through to the next source (or Community if
        /// none apply).
        /// </summary>
        private static void ResolveLicenseSource()
        {
            // [1] Signed token in an environment variable (highest precedence).
            string? tokenEnv = Environment.GetEnvironmentVariable(TokenEnvVar);
            if (string.IsNullOrWhiteSpace(tokenEnv))
            {
                _loadTrace.Add($"1.token-env({TokenEnvVar})=unset");
            }
            else if (TryApplySignedLicense(tokenEnv.Trim(), source: "signed-token(env)", stageToWorkingFile: true))
            {
                // A lapsed lease still returns true, but it must not end resolution: the trace
                // marks it and the next source gets a chance.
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

            // [2] Signed license file path in an environment variable.
            string? fileEnv = Environment.GetEnvironmentVariable(FileEnvVar);
            if (string.IsNullOrWhiteSpace(fileEnv))
            {
                _loadTrace.Add($"2.file-env({FileEnvVar})=unset");
            }
            else if (File.Exists(fileEnv) && TryLoadLicenseFile(fileEnv, stageToWorkingFile: true))
            {
                if (!_leaseLapsed)
                {
                    _loadTrace.Add($"2.file-env={fileEnv}=APPLIED");
                    return;
                }
                _loadTrace.Add($"2.file-env({fileEnv})=LAPSED-LEASE");
            }
            else
            {
                _loadTrace.Add($"2.file-env({fileEnv})=missing/invalid");
            }

            // [3] Working config file (staged signed license).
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

            // [4] Online activation — runs against the configured licensing authority.
            if (!OnlineLicenseClient.HasActivationCode)
            {
                _loadTrace.Add("4.online-activation(CALROREL_ACTIVATION_CODE)=unset");
            }
            else if (RetryWithBackoff(TryOnlineActivate, BootActivationAttempts,
                sleep: delay => System.Threading.Thread.Sleep(delay),
                keepRetrying: ShouldRetryBootActivation))
            {
                _loadTrace.Add($"4.online-activation({OnlineLicenseClient.AuthorityUrl})=APPLIED");
                return;
            }
            else
            {
                _loadTrace.Add(FormatOnlineActivationFailure(OnlineLicenseClient.AuthorityUrl,
                    BootActivationAttempts, _lastVerifyError, _lastVerifyKid, OnlineLicenseClient.LastStatusCode));
                Log.Warning("LicenseManager: Online activation failed after {Attempts} attempts; falling back to Community.",
                    BootActivationAttempts);
            }

            // [5] Community fallback (reached when no earlier source applied).
            _loadTrace.Add("5.community=FALLBACK");
            // Reached also when an earlier source applied a lapsed lease. The Community limits set
            // here then override what that source left behind.
            _licenseSource = "community";
            ApplyTierLimits(LicenseType.Community);
            PublishLicenseStatus();
        }

        /// <summary>Logs the full source-resolution trace and the applied won/falls-back state.</summary>
        private static void LogLicenseLoadSummary()
        {
            if (_loadTrace.Count > 0)
            {
                Log.Information("LicenseManager: License source resolution — {Trace}.",
                    string.Join(" · ", _loadTrace));
            }

            string tierLabel = DetermineLicenseType();
            string limitLabel = CurrentEffectiveLimits.MaxRoutes == int.MaxValue ? "unlimited" : CurrentEffectiveLimits.MaxRoutes.ToString();

            if (_signedPayload != null && IsLicenseActive)
            {
                string? offlineSeatMode = _isOnlineLease
                    ? (_currentLicense?.Features.EnableCluster == true ? "soft" : "hard")
                    : null;
                Log.Information("LicenseManager: License ACTIVE — edition={Tier} plan={Plan} source={Source} signed=true online-lease={Online} seatMode={SeatMode} lid={Lid} expires={Expires:yyyy-MM-dd} binding={Binding} bindingOk={BindingOk} maxRoutes={MaxRoutes} maxArtifacts={MaxArtifacts}.",
                    tierLabel, _signedPayload.Plan, _licenseSource, _isOnlineLease, offlineSeatMode ?? "-",
                    _signedPayload.Lid, _currentLicense?.ExpirationDateUtc, _signedPayload.Binding?.Type ?? "-", _bindingOk,
                    limitLabel, CurrentEffectiveLimits.MaxArtifacts);

                // Flag anomalies instead of failing closed — the broker still runs fully.
                if (!_bindingOk)
                {
                    Log.Warning("LicenseManager: Binding check FAILED — {Reason}; running degraded to {Tier}.",
                        _bindingReason, tierLabel);
                }
                if (_tamperDetected)
                {
                    Log.Warning("LicenseManager: Tamper/clock-rollback detected — running degraded.");
                }
            }
            else
            {
                // Community tier (or nothing applied) — full broker, no signed license required.
                Log.Information("LicenseManager: Running as {Tier} (no active license; source={Source}).", tierLabel, _licenseSource);
            }
        }

        // ---- source loaders ----

        /// <summary>
        /// Reads a candidate license file and, when it is a signed JWS (the current format),
        /// routes it through <see cref="TryApplySignedLicense"/>. A non-signed file is
        /// skipped: the trace records it and the resolver falls through to the next source
        /// (ultimately Community).
        /// </summary>
        private static bool TryLoadLicenseFile(string path, bool stageToWorkingFile)
        {
            string fileContent;
            try
            {
                fileContent = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "LicenseManager: Failed to read license file {Path}.", path);
                return false;
            }

            if (SignedLicenseVerifier.LooksLikeSignedLicense(fileContent))
            {
                // Loading the working file itself never restages it; this avoids rewriting the
                // same file with its own contents.
                return TryApplySignedLicense(fileContent.Trim(), source: string.Equals(path, SignedLicenseFilePath, StringComparison.Ordinal) ? "signed-file" : "signed-file(env)", stageToWorkingFile && !string.Equals(path, SignedLicenseFilePath, StringComparison.Ordinal));
            }

            Log.Warning("LicenseManager: License file {Path} is not a signed license (expected a compact JWS).", path);
            return false;
        }

        /// <summary>Verifies a compact-JWS license and, on success, maps and applies it.</summary>
        private static bool TryApplySignedLicense(string compactJws, string source, bool stageToWorkingFile)
        {
            LicenseVerificationResult result = SignedLicenseVerifier.Verify(compactJws);
            // A result marked Ok but carrying a null payload is still treated as a rejection.
            if (!result.Ok || result.Payload == null)
            {
                // Each rejection overwrites the last error and kid; they are cleared only once a
                // token verifies. Boot retry gating and command messages read them right after
                // this call.
                _lastVerifyError = result.Error;
                _lastVerifyKid = result.Kid;
                Log.Warning("LicenseManager: Signed license rejected ({Source}): {Error}", source, result.Error);
                return false;
            }

            _lastVerifyError = null;
            _lastVerifyKid = null;
            _signedPayload = result.Payload;
            _licenseSource = source;
            _tamperDetected = false;
            // The latch is cleared before ApplyLicenseLogic re-evaluates it, so a lapse from an
            // earlier source cannot leak into this one.
            _leaseLapsed = false; // a fresh, signature-verified licence resets the lapse latch

            // Layer 3 — binding check. A valid signature alone is not enough: a hardware-
            // bound license must match this machine, and a floating license is not valid
            // offline (it needs online activation). Unbound licenses skip the check.
            (bool bindingOk, string? bindingReason) = CheckBinding(result.Payload);
            _bindingOk = bindingOk;
            _bindingReason = bindingReason;
            // Binding failure returns true because the source itself was valid. The resolver then
            // stops at this source and runs Community, and it never reaches a later source.
            if (!_bindingOk)
            {
                Log.Error("LicenseManager: License binding rejected — {Reason}. Degrading to Community.", _bindingReason);
                // The lease fields are not reset on this path, so any earlier lease state stays in
                // place.
                _currentLicense = null;
                _signedPayload = null;
                ApplyTierLimits(LicenseType.Community);
                PublishLicenseStatus();
                return true; // the source itself was valid; binding failure drops us to Community
            }

            _currentLicense = MapSignedToLicenseData(result.Payload);

            // An online lease has a limited lifetime; track it for the periodic validate refresh.
            if (IsLease(result.Payload))
            {
                _isOnlineLease = true;
                _onlineLid = result.Payload.Lid;
                _onlineClusterActivationId = LeaseClusterActivationId(result.Payload);
                _leaseExpUnix = result.Payload.Exp;
                _lastValidatedUtc = DateTime.UtcNow;
                _currentLeaseToken = compactJws; // sent on subsequent validate/telemetry calls
            }
            else
            {
                _isOnlineLease = false;
                _onlineLid = null;
                _onlineClusterActivationId = null;
                _leaseExpUnix = 0;
                _currentLeaseToken = null;
            }

            // Apply tier limits + expiry check first so an already-expired signed license does not
            // advance the anchored last-seen time. EffectiveExpiryCutoffUtc knows whether the
            // payload is an online lease and which expiry actually governs this license.
            ApplyLicenseLogic();

            // ApplyLicenseLogic nulls _currentLicense when the license is past its cutoff. The
            // anchor is not advanced and the file is not staged in that case.
            if (_currentLicense == null)
            {
                // Signature/binding held, but the license is already past its effective expiry.
                PublishLicenseStatus();
                return true; // signed source accepted, but the license slipped past its expiry
            }

            // Layer 4 — clock-rollback check. Kept independent of the TTL checks above.
            if (LicenseTimeAnchor.CheckAndUpdate(HardwareFingerprint.Compute()))
            {
                _tamperDetected = true;
                Log.Error("LicenseManager: Clock rollback detected — degrading to Community until re-validated.");
                _currentLicense = null;
                _signedPayload = null;
                ApplyTierLimits(LicenseType.Community);
                PublishLicenseStatus();
                return true; // source accepted but tamper degraded us to Community
            }

            // Staging happens last, so only a license that passed signature, binding, expiry and
            // rollback checks ever replaces config/license.jws.
            if (stageToWorkingFile)
            {
                StageSignedLicense(compactJws);
            }

            Log.Information("LicenseManager: Signed {Plan} license for '{LicensedTo}' verified (kid={Kid}, source={Source}). Expires: {Expiry:u}",
                result.Payload.Plan, _currentLicense.LicensedTo, result.Kid, source, _currentLicense.ExpirationDateUtc);
            PublishLicenseStatus();
            return true;
        }

        /// <summary>Stages a verified signed license into the working config directory for later/default use.</summary>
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

        // RetryWithBackoff runs the supplied attempt up to maxAttempts times, sleeping with
        // doubling backoff (starting at exactly 2s) between attempts. The sleep delegate is
        // injected so tests can record the delays without any real waiting. The optional
        // keepRetrying gate stops the schedule early when another attempt cannot change the
        // outcome.
        internal static bool RetryWithBackoff(Func<bool> attempt, int maxAttempts, Action<TimeSpan> sleep, Func<bool>? keepRetrying = null)
        {
            // Delays double after each failure: with 3 attempts the sleeps are 2 s and then 4 s,
            // and there is no sleep after the last attempt.
            TimeSpan delay = TimeSpan.FromSeconds(2);
            for (int n = 1; n <= maxAttempts; n++)
            {
                // A success on any attempt returns at once. The keepRetrying gate is read only
                // after a failure, so it sees that failure's error state.
                if (attempt()) return true;
                if (n == maxAttempts || (keepRetrying != null && !keepRetrying())) break;
                Log.Warning("LicenseManager: Online activation attempt {Attempt}/{Max} failed; retrying in {Delay}.",
                    n, maxAttempts, delay);
                sleep(delay);
                delay += delay; // 2s, 4s, 8s, …
            }
            return false;
        }

        /// <summary>
        /// Whether another activation attempt can change the outcome. A local verification
        /// rejection is deterministic, and a real authority refusal (HTTP 4xx) is an
        /// operator/licensing answer; retrying those only delays Community fallback.
        /// </summary>
        internal static bool ShouldRetryBootActivation()
        {
            // A local verification error is deterministic, so retrying cannot help and the boot
            // goes straight to Community.
            if (!string.IsNullOrEmpty(_lastVerifyError)) return false;
            int http = OnlineLicenseClient.LastStatusCode;
            // A status code of 0 (no response) and 5xx responses are retried; only 4xx stops the
            // retries.
            return !(http >= 400 && http < 500);
        }

        /// <summary>
        /// One-line reason for the boot-time activation failure: the local verification
        /// rejection when that is why it failed, otherwise the authority HTTP outcome.
        /// </summary>
        internal static string FormatOnlineActivationFailure(
            string authorityUrl, int attempts, string? verifyError, string? kid, int lastStatusCode = 0)
        {
            if (!string.IsNullOrWhiteSpace(verifyError))
            {
                // The kid is appended only when the error text does not already mention it, so the
                // trace line does not repeat it.
                string k = !string.IsNullOrEmpty(kid) && verifyError.IndexOf(kid, StringComparison.Ordinal) < 0
                    ? $" (kid={kid})" : "";
                return $"4.online-activation({authorityUrl})=rejected: {verifyError}{k}";
            }

            // A 4xx is reported as a refusal by the authority; anything else, including 0,
            // collapses into the generic unreachable line.
            if (lastStatusCode is >= 400 and < 500)
                return $"4.online-activation({authorityUrl})=refused: HTTP {lastStatusCode}";

            return $"4.online-activation=unreachable/refused after {attempts} attempts";
        }

        // Online activation: obtains a signed lease that becomes the active license.
        private static bool TryOnlineActivate()
        {
            OnlineActivation? outcome = LeaseProvider.Current();
            if (outcome is null)
            {
                Log.Warning("LicenseManager: Online activation attempt unavailable or refused.");
                return false;
            }

            if (TryApplySignedLicense(outcome.Token, "online-activate", stageToWorkingFile: true))
            {
                MaybeReplicateClusterActivationId();
                Log.Information("LicenseManager: Online activation succeeded (lid={Lid}, mode={Mode}).",
                    outcome.Lid, outcome.Enforcement);
                return true;
            }

            // A cached lease that fails verification (e.g. stale after a kid rotation) is
            // discarded and re-activated so the local seat is synced with the issuing server.
            Log.Warning("LicenseManager: Cached or issued lease failed verification; activating again (lid={Lid}, kid={Kid}, error={Error}).",
                outcome.Lid, _lastVerifyKid, _lastVerifyError);
            // The cache is dropped before the second Current() call, so that call asks the
            // authority for a new lease instead of returning the same bad token.
            LeaseProvider.InvalidateCachedLease();
            outcome = LeaseProvider.Current();
            if (outcome is not null && TryApplySignedLicense(outcome.Token, "online-activate", stageToWorkingFile: true))
            {
                MaybeReplicateClusterActivationId();
                Log.Information("LicenseManager: Online activation succeeded after discarding the unverifiable cache (lid={Lid}, mode={Mode}).",
                    outcome.Lid, outcome.Enforcement);
                return true;
            }

            // If a second lease also fails verification, its seat is released so that a lease this
            // broker cannot use does not keep holding a seat.
            if (outcome is not null)
            {
                Log.Warning("LicenseManager: Releasing seat {Lid}/{InstanceId} because the lease failed verification.",
                    outcome.Lid, OnlineLicenseClient.InstanceId);
                OnlineLicenseClient.Deactivate(outcome.Lid, outcome.Token);
            }

            return false;
        }

        // ---- cluster shared activation id ---------------------------------------------------------

        /// <summary>
        /// The shared cluster-activation id to send with validate/telemetry: the one recorded
        /// for the cluster, else the id the current lease carries.
        /// </summary>
        private static string? ResolveClusterActivationId()
        {
            // Only cluster-enabled licenses send an id. A value the cluster has already recorded
            // wins over the id in the lease.
            if (_currentLicense?.Features.EnableCluster != true) return null;
            string? own = TalroTix.Clustering.LicenseActivationRegistry.Current;
            return own ?? _onlineClusterActivationId;
        }

        /// <summary>
        /// When the current cluster lease carries an activation id the cluster has not recorded
        /// yet, the leader replicates it to the cluster.
        /// </summary>
        private static void MaybeReplicateClusterActivationId()
        {
            if (_currentLicense?.Features.EnableCluster != true) return;

            string? clusterId = _onlineClusterActivationId;
            if (clusterId is null || _onlineLid is null) return;
            // The comparison is ordinal, so an id differing only in case counts as new and is
            // replicated again.
            if (string.Equals(TalroTix.Clustering.LicenseActivationRegistry.Current,
                              clusterId, StringComparison.Ordinal))
            {
                return; // already recorded
            }

            // Only the leader replicates the value.
            ClusterStatus st0 = ClusterLeadership.GetStatus();
            // Followers and non-clustered brokers never replicate; only the elected leader writes
            // the shared value.
            if (!st0.Enabled || !st0.IsLeader)
            {
                return;
            }

            ClusterLeadership.TryReplicateLicenseActivationAsync(clusterId, _onlineLid);
        }

        // ---- online verification feed ------------------------------------------------------------

        /// <summary>One online refresh tick: validate the lease and fold the outcome into
        /// the shared license state (re-apply a kept lease, revert on revocation) and then — on a
        /// clustered instance authorized to speak for the cluster — report the seat's cluster
        /// health. Inert for non-lease licenses.</summary>
        internal static void OnlineRefreshTick()
        {
            // Does nothing unless a lease is held, so the daily timer is harmless for file or
            // Community licenses.
            if (!_isOnlineLease || _onlineLid == null) return;
            Enrollment.EnrollmentRuntime.OnLicenceRefreshed();

            // A clustered broker sends its cluster-activation id and its current cluster size;
            // a single broker sends neither.
            string? clusterActivationId = ResolveClusterActivationId();

            OnlineActivation? outcome = OnlineLicenseClient.Validate(_onlineLid, clusterActivationId, _currentLeaseToken);
            if (outcome != null)
            {
                // The result is ignored. A lease that fails verification here leaves the previous
                // lease applied, with _lastValidatedUtc unchanged.
                TryApplySignedLicense(outcome.Token, "online-refresh", stageToWorkingFile: true);
                MaybeReplicateClusterActivationId();
            }
            else
            {
                // The authority reached us but did not keep this lease.
                int http = OnlineLicenseClient.LastStatusCode;
                // Only 403 and 410 count as revocation. Other failures, including no response,
                // keep the current lease until its own cutoff.
                if (http == 403 || http == 410)
                {
                    Log.Warning("LicenseManager: License revoked by the authority — reverting to Community.");
                    _currentLicense = null;
                    _signedPayload = null;
                    _isOnlineLease = false;
                    _currentLeaseToken = null;
                    IsLicenseActive = false;
                    ApplyTierLimits(LicenseType.Community);
                    // The staged lease is deleted, because otherwise source 3 would load it again
                    // on the next boot.
                    TryDeleteCachedLease(); // a revoked lease must not silently resurrect on boot
                    PublishLicenseStatus();
                    return;
                }
                // A 401 leads to re-activation only when an activation code is configured; without
                // one, the lease simply runs on.
                if (OnlineLicenseClient.LastStatusCode == 401 && OnlineLicenseClient.HasActivationCode)
                {
                    // The cached lease no longer matches what the authority holds; re-activate to
                    // endorse the current one and rebind the seat.
                    Log.Information("LicenseManager: Refresh rejected (401); re-activating to rebind the seat.");
                    TryOnlineActivate();
                }
            }

            // A non-leader must not report cluster health: the leader owns the health signal
            // for the shared seat.
            ClusterStatus clusterStatus = ClusterLeadership.GetStatus();
            // Telemetry is sent even after a revocation early-return is skipped? No: revocation
            // returns before this point, so only a kept or unchanged lease reports.
            if (!clusterStatus.Enabled || clusterStatus.IsLeader)
            {
                // Cluster size is at least 1, even when the member list is empty or null; a
                // non-clustered broker sends null.
                int? reportedClusterSize = !clusterStatus.Enabled
                    ? null
                    : Math.Max(1, clusterStatus.Members?.Count ?? 1);
                OnlineLicenseClient.ReportTelemetry(_onlineLid, clusterActivationId, reportedClusterSize, BuildTelemetryUsage(), _currentLeaseToken);
            }
        }

        /// <summary>
        /// Best-effort graceful seat release at app shutdown: POST the server-side
        /// deactivate for the currently held lid so the seat returns to the pool.
        /// No-op when the running license is not an online lease. Never throws — shutdown
        /// must not be blocked or failed by a failed release.
        /// </summary>
        public static void OnShutdown()
        {
            try
            {
                if (!_isOnlineLease || _onlineLid == null)
                {
                    Log.Information("LicenseManager: Shutdown — no online lease held; nothing to release.");
                    return;
                }

                // A soft/cluster-mode (team) license is team-shared, NOT a per-machine seat:
                // a member broker exiting must never yank the team seat from under the rest of
                // the cluster. Releasing is reserved for hard licenses, where this node owns the one seat.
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
        /// Deletes the staged signed lease so a revoked lease cannot silently resurrect on the
        /// next boot. Best-effort: never throws.
        /// </summary>
        private static void TryDeleteCachedLease()
        {
            try
            {
                if (File.Exists(SignedLicenseFilePath)) File.Delete(SignedLicenseFilePath);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "LicenseManager: Could not delete cached lease (read-only?); continuing.");
            }
        }

        /// <summary>
        /// Maps a signed payload onto the existing LicenseData shape (expiry, tier, features,
        /// limits) so downstream tier/limit logic is unchanged, independent of the signature
        /// logic.
        /// </summary>
        internal static LicenseData MapSignedToLicenseData(SignedLicensePayload p)
        {
            // An online lease carries the parent licence's expiry in its meta; when present it
            // replaces the lease's own exp as the licence expiry.
            long expUnix = p.Exp;
            if (IsLease(p))
            {
                long? leaseExp = LeaseLicenseExp(p);
                if (leaseExp is > 0) expUnix = leaseExp.Value;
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

        /// <summary>True when the payload is a short-lived online lease (meta.lease = true).</summary>
        internal static bool IsLease(SignedLicensePayload p)
        {
            return p.Meta != null && p.Meta.TryGetValue("lease", out object? v) && ToBool(v);
        }

        /// <summary>The parent licence's ORIGINAL expiry (Unix seconds) stamped in a lease's meta, or null if absent.</summary>
        private static long? LeaseLicenseExp(SignedLicensePayload p)
        {
            if (p.Meta == null || !p.Meta.TryGetValue("licenseExp", out object? v)) return null;
            return ToLong(v);
        }

        /// <summary>The shared cluster-activation id stamped in a lease's meta (clustering), or null if absent.</summary>
        private static string? LeaseClusterActivationId(SignedLicensePayload p)
        {
            if (p.Meta == null || !p.Meta.TryGetValue("clusterActivationId", out object? v)) return null;
            return v?.ToString();
        }

        /// <summary>The instance id a lease was issued against, from the signed meta echo.</summary>
        private static string? LeaseInstanceId(SignedLicensePayload p)
        {
            if (p.Meta == null || !p.Meta.TryGetValue("instanceId", out object? v)) return null;
            return v?.ToString();
        }

        /// <summary>
        /// A boolean true, or a string that parses as "true" or "True", counts as true; anything
        /// else, including null, counts as false.
        /// </summary>
        private static bool ToBool(object? v) => v is bool b ? b : bool.TryParse(v?.ToString(), out bool r) && r;

        /// <summary>
        /// Covers long and int boxes plus numeric strings; anything unparsable, including null,
        /// becomes 0. LeaseLicenseExp's caller then ignores it through its "&gt; 0" check.
        /// </summary>
        private static long ToLong(object? v) => v switch
        {
            long l => l,
            int i => i,
            _ when long.TryParse(v?.ToString(), out long r) => r,
            _ => 0L
        };

        /// <summary>
        /// Layer 3 entry point: evaluates the verified payload's declared binding against this
        /// machine. A hardware-bound licence must match this machine's fingerprint.
        /// A floating (multi-seat) license is rejected offline — it needs online activation.
        /// Unbound licenses and online leases always pass. Returns (ok, humanReason).
        /// </summary>
        private static (bool ok, string? reason) CheckBinding(SignedLicensePayload payload)
        {
            // A lease skips hardware binding entirely, which is why a lease whose payload says
            // "floating" does not get the offline-floating rejection below.
            if (IsLease(payload)) return (true, null); // an online lease is server-bound; it is not a hardware-bound licence
            return EvaluateBinding(
                payload.Binding?.Type,
                payload.Binding?.Fingerprint,
                HardwareFingerprint.Compute());
        }

        /// <summary>
        /// The single, injectable enforcement decision the runtime and tests both use.
        /// Kept free of process state (pure function of its inputs) so binding can
        /// be evaluated without instantiating the whole manager.
        /// </summary>
        internal static (bool ok, string? reason) EvaluateBinding(string? bindingType, string? tokenFingerprint, string localFingerprint)
        {
            // A missing binding type counts as unbound. Matching ignores case and surrounding
            // spaces, but the default branch quotes the raw value so the operator sees what was
            // actually sent.
            string type = (bindingType ?? "unbound").Trim().ToLowerInvariant();

            switch (type)
            {
                case "hardware":
                    if (string.IsNullOrWhiteSpace(tokenFingerprint))
                        return (false, "hardware binding requires a fingerprint but the license carries none");

                    // The token side is trimmed and compared case-insensitively, but the local
                    // fingerprint is used exactly as computed.
                    if (!string.Equals(tokenFingerprint.Trim(), localFingerprint, StringComparison.OrdinalIgnoreCase))
                        return (false, "license is bound to a different machine (hardware fingerprint mismatch)");
                    return (true, null);

                case "floating":
                    return (false, "floating (multi-seat) licenses require online activation; not valid offline");

                case "unbound":
                    return (true, null);

                default:
                    // Unknown types are rejected rather than treated as unbound, so a new binding
                    // kind never passes offline by accident.
                    return (false, $"unsupported binding type '{bindingType}' for offline licensing");
            }
        }

        /// <summary>Maps the signed plan string onto the existing LicenseType tiers.</summary>
        internal static LicenseType MapPlan(string? plan)
        {
            // Any unrecognised or missing plan falls to Community; "trial" shares Growth limits.
            return (plan ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "enterprise" => LicenseType.Enterprise,
                "growth" => LicenseType.Growth,
                "trial" => LicenseType.Growth, // trial grants the Growth tier
                _ => LicenseType.Community
            };
        }

        /// <summary>Maps signed feature flags onto the existing LicenseFeatures shape.</summary>
        internal static LicenseFeatures MapFeatures(IReadOnlyDictionary<string, bool>? features)
        {
            bool Get(string key) => features != null && features.TryGetValue(key, out bool v) && v;
            var f = new LicenseFeatures();
            // With a null map every flag stays false. Get also checks for null, so the early
            // return only saves the lookups.
            if (features == null) return f;
            f.EnableAdvancedRoutes = Get("advancedRoutes");
            f.EnableRBAC = Get("rbac");
            f.EnableCluster = Get("cluster");
            f.EnableLOTAdvancedFunctions = Get("lotAdvancedFunctions");
            f.EnableRouteAdvancedTiers = Get("routeAdvancedTiers");
            return f;
        }

        /// <summary>Maps absolute quantity caps from the payload onto nullable limit overrides.</summary>
        internal static LicenseLimitsOverride MapLimits(IReadOnlyDictionary<string, long>? limits)
        {
            int? Norm(string key)
            {
                if (limits == null || !limits.TryGetValue(key, out long v)) return null;
                // A negative value is the "no cap" sentinel (e.g. the trial's unlimited maxArtifacts=-1).
                return v < 0 ? int.MaxValue : (int)Math.Min(v, int.MaxValue);
            }

            var l = new LicenseLimitsOverride();
            // With a null map every override stays null, so the tier defaults stand untouched.
            if (limits == null) return l;
            l.MaxArtifacts = Norm("maxArtifacts");
            l.MaxRoutes = Norm("maxRoutes");
            l.MaxModels = Norm("maxModels");
            l.MaxActions = Norm("maxActions");
            l.MaxRules = Norm("maxRules");
            l.MaxVisus = Norm("maxVisus");
            l.MaxConnections = Norm("maxConnections");
            l.MaxCertInTls = Norm("maxCertInTls");
            return l;
        }

        /// <summary>
        /// Validates expiration and applies tier limits for the active license.
        ///
        /// Offline grace: when the signed payload's `offline.allowed` flag is set AND
        /// `offline.graceDays` is positive, the license continues to be honored past its
        /// expiry for up to `graceDays`.
        /// </summary>
        private static void ApplyLicenseLogic()
        {
            // The null check must come first: EffectiveExpiryCutoffUtc returns MinValue for a null
            // license, and the inner block distinguishes "expired" from "never loaded" so only a
            // real expiry logs and sets the lapse latch.
            if (_currentLicense == null || EffectiveExpiryCutoffUtc() < DateTime.UtcNow)
            {
                if (_currentLicense != null)
                {
                    // The latch is set only for a lapsed lease. The resolver reads it to fall
                    // through to the next source, while an expired non-lease licence still counts
                    // as the applied source.
                    bool lapsedLease = _signedPayload != null && IsLease(_signedPayload);
                    _leaseLapsed = lapsedLease;
                    Log.Warning(lapsedLease
                        ? "LicenseManager: Online lease has lapsed (past lease expiry + offline grace, or past the licence's hard expiry); refresh online to restore it."
                        : "LicenseManager: License has expired (past expiry + offline grace).");
                }
                // Clearing both the license and the payload before ApplyTierLimits stops the
                // overlay from putting signed entitlements on top of the Community baseline.
                _currentLicense = null;
                _signedPayload = null;
                ApplyTierLimits(LicenseType.Community);
                return;
            }

            // Order matters here. ApplyTierLimits sets IsLicenseActive to false for a Community
            // tier, so a signed plan that maps to Community still ends up active through the next
            // line.
            ApplyTierLimits(_currentLicense.TierType);
            IsLicenseActive = true;
        }

        /// <summary>
        /// Cutoff is DateTime.MinValue when nothing is loaded, so any "cutoff &lt; now" comparison
        /// treats an empty license as already expired rather than as valid.
        /// </summary>
        private static DateTime EffectiveExpiryCutoffUtc()
        {
            if (_currentLicense == null) return DateTime.MinValue;
            return ComputeExpiryCutoffUtc(_currentLicense.ExpirationDateUtc, _signedPayload);
        }

        /// <summary>
        /// The instant a manager must drop out of the tier it has been serving: for an online
        /// lease, the lease's own expiry plus the offline-grace window, capped at
        /// <paramref name="expirationUtc"/>; otherwise the licence expiry plus the offline-grace window.
        /// </summary>
        internal static DateTime ComputeExpiryCutoffUtc(DateTime expirationUtc, SignedLicensePayload? payload)
        {
            // Grace only applies when offline.allowed is true and graceDays is positive; a zero or
            // negative graceDays gives no grace at all, even with allowed set.
            LicenseOffline? off = payload?.Offline;
            TimeSpan grace = off != null && off.Allowed && off.GraceDays > 0
                ? TimeSpan.FromDays(off.GraceDays)
                : TimeSpan.Zero;

            // For a lease the cutoff is the lease exp plus grace, clamped to the licence expiry.
            // Example: lease exp at day 10, grace 3 days, licence expiry at day 12 gives a cutoff
            // at day 12, not day 13.
            if (payload != null && IsLease(payload))
            {
                DateTime leaseCutoff =
                    DateTimeOffset.FromUnixTimeSeconds(Math.Max(0L, payload.Exp)).UtcDateTime + grace;
                // Never grant MORE runway than the licence itself governs.
                return leaseCutoff < expirationUtc ? leaseCutoff : expirationUtc;
            }

            return expirationUtc + grace;
        }

        /// <summary>
        /// Applies the 3-tier limits/entitlement set. Caps follow the stepped ladder:
        /// LOT artifacts 24/100/1000, routes 3/5/unlimited, models 24/100/1000,
        /// actions 24/100/1000, VISUS 5/30/200, rules 0/100/1000. TLS service certificates
        /// stay at 5 across the editions; a signed license may override the quantity caps.
        /// </summary>
        private static void ApplyTierLimits(LicenseType tier)
        {
            ActiveTier = tier;
            // Every tier change resets IsLicenseActive. Callers that need a different value must
            // set it after this call, as ApplyLicenseLogic does.
            IsLicenseActive = tier != LicenseType.Community;

            EffectiveLimits effective = tier switch
            {
                LicenseType.Growth => BuildGrowthLimits(),
                LicenseType.Enterprise => BuildEnterpriseLimits(),
                _ => BuildCommunityLimits()
            };

            // The active tier is the base; overlay any signed license entitlements on top.
            // No-op when no signed license is loaded.
            if (_currentLicense != null)
            {
                OverlayEntitlements(effective, _currentLicense.Features, _currentLicense.Limits);
            }

            CurrentEffectiveLimits = effective;

            Log.Information("LicenseManager: Active tier = {Tier}. MaxArtifacts={Art}, MaxRoutes={Routes}, AdvancedRoutes={Adv}, RBAC={Rbac}",
                tier,
                CurrentEffectiveLimits.MaxArtifacts,
                CurrentEffectiveLimits.MaxRoutes == int.MaxValue ? "unlimited" : CurrentEffectiveLimits.MaxRoutes.ToString(),
                CurrentEffectiveLimits.AdvancedRoutesEnabled,
                CurrentEffectiveLimits.RBACEnabled);
        }

        // Stepped commercial tiers:
        //   LOT artifacts 24 / 100 / 1000, routes 3 / 5 / unlimited, models 24 / 100 / 1000,
        //   actions 24 / 100 / 1000, VISUS 5 / 30 / 200, rules 0 Community (RBAC off) /
        //   100 Growth / 1000 Enterprise. TLS service certificates stay at 5 across editions.
        // MaxConnections is a generous ceiling.
        private static EffectiveLimits BuildCommunityLimits() => new()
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
            MaxConnections = 10_000
        };

        private static EffectiveLimits BuildGrowthLimits() => new()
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
            MaxConnections = 10_000
        };

        private static EffectiveLimits BuildEnterpriseLimits() => new()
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
            MaxConnections = 10_000
        };

        /// <summary>
        /// Overlays signed commercial entitlements (feature flags + absolute limits) onto the
        /// tier-derived baseline. A flag the tier already grants is never revoked; a limit the
        /// license specifies replaces the tier value.
        /// Exposed static + internal for deterministic unit testing.
        /// </summary>
        internal static EffectiveLimits OverlayEntitlements(EffectiveLimits limits, LicenseFeatures features, LicenseLimitsOverride overrides)
        {
            if (features != null)
            {
                // Feature flags are OR-ed in, so a license can add advanced routes or RBAC but can
                // never take away what the tier already grants.
                limits.AdvancedRoutesEnabled = limits.AdvancedRoutesEnabled || features.EnableAdvancedRoutes;
                limits.RBACEnabled = limits.RBACEnabled || features.EnableRBAC;
            }

            if (overrides != null)
            {
                // Limits replace the tier value outright, in both directions. A license may lower
                // a cap below its tier, for example maxRoutes=2 on Enterprise gives 2.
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

        // ==================== PERIODIC CHECK TIMER ====================

        private static void SetupLicenseCheckTimer()
        {
            _licenseCheckTimer = new System.Timers.Timer(LicenseCheckInterval.TotalMilliseconds);
            _licenseCheckTimer.Elapsed += OnLicenseCheckTimerElapsed;
            _licenseCheckTimer.AutoReset = true;
            _licenseCheckTimer.Enabled = true;
        }

        private static void OnLicenseCheckTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            Log.Debug("LicenseManager: Daily license check.");

            // An online-issued lease is short-lived; refresh it before the lease runs out.
            // OnlineRefreshTick swaps in a fresh lease, or reverts on revocation.
            OnlineRefreshTick();

            // The refresh above may have replaced or cleared the license, so this check sees the
            // state after the refresh.
            if (_currentLicense != null)
            {
                // Layer 4: a regressed clock may have masked an expiry, so check
                // the anchor before trusting this tick's expiry comparison.
                if (_signedPayload != null && LicenseTimeAnchor.CheckAndUpdate(HardwareFingerprint.Compute()))
                {
                    Log.Error("LicenseManager: Clock rollback detected on periodic check — reverting to Community.");
                    _tamperDetected = true;
                    _currentLicense = null;
                    _signedPayload = null;
                    IsLicenseActive = false;
                    ApplyTierLimits(LicenseType.Community);
                    PublishLicenseStatus();
                    return;
                }

                // Without this periodic check, an expiry would be noticed only at the next boot or
                // refresh.
                if (EffectiveExpiryCutoffUtc() < DateTime.UtcNow)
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

        // ==================== USAGE STATS / ENFORCEMENT HELPERS ====================

        public static int GetCurrentArtifactCount()
        {
            try
            {
                return CountArtifacts();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "LicenseManager: Error computing artifact count.");
                // An error in counting reports 0, so a failed count never blocks on a cap; callers
                // cannot tell it apart from an empty broker.
                return 0;
            }
        }

        /// <summary>
        /// Counts loaded LOT artifacts: models, user-defined actions (route lifecycle actions
        /// excluded), loaded python scripts (weight 2) and panels.
        /// </summary>
        internal static int CountArtifacts()
        {
            int totalModels = ModelHandler.Models?.Count ?? 0;
            // Null entries and route-lifecycle actions are excluded from the artifact count.
            int totalActions = ActionHandler.SnapshotActions().Count(a => a != null && !a.IsRouteEvent);
            int totalPythonScripts = PythonExecutor.GetRegisteredScripts().Count();
            int totalPanels = VisusHandler.GetPanelCount();
            // Python scripts count twice. For example 3 models, 2 actions, 1 script and 4 panels
            // give 3+2+2+4 = 11 artifacts.
            return totalModels + totalActions + totalPythonScripts * 2 + totalPanels;
        }

        public static bool IsClusterEnabled()
        {
            // Only an active license whose signed features enable clustering.
            if (IsLicenseActive)
            {
                // Needs both an active license and the signed cluster flag; tier alone never
                // enables clustering.
                return _currentLicense?.Features.EnableCluster == true;
            }
            return false;
        }

        public static bool AreLOTAdvancedFunctionsEnabled()
        {
            // Derived from the resolved artifact limit: above the Community cap.
            return CurrentEffectiveLimits.MaxArtifacts > 24;
        }

        public static bool AreRouteAdvancedTiersEnabled()
        {
            // Derived from the resolved route limit: above the Community cap.
            return CurrentEffectiveLimits.MaxRoutes > 3;
        }

        /// <summary>True when advanced routes are enabled for the active tier.</summary>
        public static bool IsAdvancedRoutesEnabled()
        {
            return CurrentEffectiveLimits.AdvancedRoutesEnabled;
        }

        /// <summary>True when RBAC is enabled for the active tier.</summary>
        public static bool IsRBACEnabled()
        {
            return CurrentEffectiveLimits.RBACEnabled;
        }

        // ==================== STATUS / PUBLISHING ====================

        public static object GetLicenseStatusPayload()
        {
            UsageSnapshot usage = CollectUsageCounts();

            int currentArtifactCount = usage.Artifacts;
            int totalRegularActions = usage.RegularActions;
            int totalRouteEvents = usage.RouteEvents;
            int totalPythonScripts = usage.PythonScripts;
            int totalModels = usage.Models;
            int totalRules = usage.Rules;
            int totalRoutes = usage.Routes;
            int totalPanels = usage.Panels;

            string licenseType = DetermineLicenseType();

            // Activation-state block, reported on every status publish.
            object connectionState = BuildActivationPayload();
            object licenseDescriptor = BuildLicenseDescriptor();

            // Hardware fingerprint readout: the binding token machine licences must match.
            string fingerprint = HardwareFingerprint.Compute();

            if (_currentLicense != null && IsLicenseActive)
            {
                // Remaining time is floored at 0. A license running on offline grace past its
                // expiry shows 0 seconds while it is still valid.
                double remaining = Math.Max(0, (_currentLicense.ExpirationDateUtc - DateTime.UtcNow).TotalSeconds);
                return new
                {
                    licensedTo = _currentLicense.LicensedTo,
                    licenseExpirationDateUTC = _currentLicense.ExpirationDateUtc,
                    remSec = (double?)remaining,
                    validLicense = true,
                    licenseType,
                    isTrial = _signedPayload?.IsTrial ?? false,
                    product = _signedPayload?.Product ?? "calrorel-mqtt-broker",
                    plan = _signedPayload?.Plan,
                    signed = _signedPayload != null,
                    machineFingerprint = fingerprint,
                    fingerprintSource = HardwareFingerprint.Source,
                    activation = connectionState,
                    enrollment = BuildEnrollmentPayload(),
                    license = licenseDescriptor,
                    features = _currentLicense.Features,
                    limits = BuildLimitsPayload(CurrentEffectiveLimits),
                    usage = BuildUsagePayload(currentArtifactCount, totalRegularActions, totalRouteEvents, totalPythonScripts, totalModels, totalRules, totalRoutes, usage.Agents, totalPanels)
                };
            }
            else
            {
                // Community tier: no signed license loaded. Full broker, no expiration.
                return new
                {
                    licensedTo = "N/A",
                    licenseExpirationDateUTC = (DateTime?)null,
                    remSec = (double?)null,
                    validLicense = false,
                    licenseType,
                    isTrial = _signedPayload?.IsTrial ?? false,
                    product = "calrorel-mqtt-broker",
                    plan = (string?)null,
                    signed = false,
                    machineFingerprint = fingerprint,
                    fingerprintSource = HardwareFingerprint.Source,
                    activation = connectionState,
                    enrollment = BuildEnrollmentPayload(),
                    license = licenseDescriptor,
                    features = new LicenseFeatures
                    {
                        EnableAdvancedRoutes = CurrentEffectiveLimits.AdvancedRoutesEnabled,
                        EnableRBAC = CurrentEffectiveLimits.RBACEnabled
                    },
                    limits = BuildLimitsPayload(CurrentEffectiveLimits),
                    usage = BuildUsagePayload(currentArtifactCount, totalRegularActions, totalRouteEvents, totalPythonScripts, totalModels, totalRules, totalRoutes, usage.Agents, totalPanels)
                };
            }
        }

        /// <summary>
        /// Activation-state block: mode (online/offline), the source the effective
        /// license came from, the resolution trace, the offline seat mode, and the
        /// last successful online validation.
        /// </summary>
        private static object BuildActivationPayload()
        {
            string authorityMode = _signedPayload?.Authority?.Mode ?? "file";
            bool onlineMode = _isOnlineLease
                              || string.Equals(authorityMode, "cloud", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(authorityMode, "gateway", StringComparison.OrdinalIgnoreCase);

            // A verified lease is an online seat: soft in cluster mode, hard otherwise.
            string? offlineSeatMode = _isOnlineLease
                ? (_currentLicense?.Features.EnableCluster == true ? "soft" : "hard")
                : null;

            return new
            {
                mode = onlineMode ? "online" : "offline",
                source = _licenseSource,
                sourceTrace = _loadTrace.ToArray(),
                authorityMode,
                bindingOk = _bindingOk,
                bindingReason = _bindingReason,
                tamperDetected = _tamperDetected,
                offline = new
                {
                    isLease = _isOnlineLease,
                    seatMode = offlineSeatMode,
                    instanceId = _isOnlineLease ? OnlineLicenseClient.InstanceId : null,
                    clusterActivationId = _isOnlineLease ? ResolveClusterActivationId() : null,
                    // Origin of the licensing authority, reported while a lease is held or an
                    // activation code is configured.
                    authorityPortalOrigin = (_isOnlineLease
                                             || OnlineLicenseClient.HasActivationCode)
                        ? OnlineLicenseClient.AuthorityUrl
                        : null,
                    leaseExp = _leaseExpUnix > 0
                        ? DateTimeOffset.FromUnixTimeSeconds(_leaseExpUnix).UtcDateTime
                        : (DateTime?)null,
                    lastValidatedUtc = _lastValidatedUtc
                }
            };
        }

        /// <summary>
        /// The observed signed-licence state to echo in a cloud telemetry report, or a defaulted
        /// tuple (HasLicense = false) when nothing is active.
        /// </summary>
        internal static (bool HasLicense, string? Lid, string? Plan, bool? IsTrial, string? Expires) ObservedLicenseForReport()
        {
            // Reports "no license" whenever the tier is Community or the payload was cleared, even
            // if an expired license is still cached in memory.
            if (!IsLicenseActive || _signedPayload == null)
                return (false, null, null, null, null);

            string? expires = _currentLicense == null
                ? null
                : DateTime.SpecifyKind(_currentLicense.ExpirationDateUtc, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ");

            return (true, _signedPayload.Lid, _signedPayload.Plan, _signedPayload.IsTrial, expires);
        }

        /// <summary>
        /// Runtime usage + feature/limit snapshot for the portal reports: routes / actions /
        /// rules / panels / models / script count / weighted count, plus the enforced tier.
        /// </summary>
        internal static object ObservedRuntimeForReport(object? host = null, object? metrics = null)
        {
            UsageSnapshot usage = CollectUsageCounts();
            LicenseFeatures features = _currentLicense?.Features ?? new LicenseFeatures
            {
                EnableAdvancedRoutes = CurrentEffectiveLimits.AdvancedRoutesEnabled,
                EnableRBAC = CurrentEffectiveLimits.RBACEnabled
            };

            var report = new
            {
                usage = new
                {
                    artifacts = usage.Artifacts,
                    models = usage.Models,
                    rules = usage.Rules,
                    routes = usage.Routes,
                    agents = usage.Agents,
                    panels = usage.Panels,
                    weighted = new
                    {
                        regularActions = usage.RegularActions,
                        routeEvents = usage.RouteEvents,
                        pythonScripts = usage.PythonScripts
                    }
                },
                // A hard cap of int.MaxValue ("unlimited") is reported as -1, the no-cap sentinel.
                reported = new
                {
                    tierType = DetermineLicenseType(),
                    limits = ReportedLimits(CurrentEffectiveLimits),
                    features = new
                    {
                        lotAdvancedFunctions = features.EnableLOTAdvancedFunctions,
                        routeAdvancedTiers = features.EnableRouteAdvancedTiers,
                        cluster = features.EnableCluster,
                        advancedRoutes = features.EnableAdvancedRoutes,
                        rbac = features.EnableRBAC
                    }
                },
                activation = BuildHeartbeatActivation(),
                enrollment = new
                {
                    pending = TalroTix.Enrollment.EnrollmentDiagnostics.PendingReason != null,
                    pendingReason = TalroTix.Enrollment.EnrollmentDiagnostics.PendingReason,
                    enrolled = TalroTix.Enrollment.EnrollmentRuntime.IsEnrolled(MQTT.Config.MQTTConfig),
                    boundOrg = string.IsNullOrWhiteSpace(MQTT.Config.MQTTConfig?.Oidc?.BoundOrg)
                        ? null
                        : MQTT.Config.MQTTConfig!.Oidc.BoundOrg
                }
            };

            // With no host or metrics the anonymous object is returned as is; otherwise the same
            // parts are copied into an ordinal-keyed dictionary so the extra keys can be added.
            if (host == null && metrics == null)
                return report;

            // Host identity and metrics ride the same bag when supplied.
            var observed = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["usage"] = report.usage,
                ["reported"] = report.reported,
                ["activation"] = report.activation,
                ["enrollment"] = report.enrollment
            };
            if (host != null) observed["host"] = host;
            if (metrics != null) observed["metrics"] = metrics;
            return observed;
        }

        /// <summary>
        /// Externally reported limits: the hard "unlimited" ceiling (int.MaxValue) becomes -1,
        /// the agreed no-cap sentinel, so portal views never show 2.1 billion as a real cap.
        /// </summary>
        internal static object ReportedLimits(EffectiveLimits limits)
        {
            // Only int.MaxValue is mapped to -1, the no-cap sentinel; every other cap is reported
            // unchanged.
            int Sentinel(int value) => value == int.MaxValue ? -1 : value;
            return new
            {
                models = Sentinel(limits.MaxModels),
                routes = Sentinel(limits.MaxRoutes),
                rules = Sentinel(limits.MaxRules),
                actions = Sentinel(limits.MaxActions),
                visus = Sentinel(limits.MaxVisus),
                certInTls = Sentinel(limits.MaxCertInTls),
                artifacts = Sentinel(limits.MaxArtifacts),
                connections = Sentinel(limits.MaxConnections)
            };
        }

        /// <summary>
        /// Activation facts for the portal heartbeat: resolution state plus the lease expiry
        /// and last validation, as UTC timestamps.
        /// </summary>
        private static object BuildHeartbeatActivation()
        {
            string authorityMode = _signedPayload?.Authority?.Mode ?? "file";
            bool onlineMode = _isOnlineLease
                              || string.Equals(authorityMode, "cloud", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(authorityMode, "gateway", StringComparison.OrdinalIgnoreCase);

            // A verified lease is an online seat: soft in cluster mode, hard otherwise.
            string? offlineSeatMode = _isOnlineLease
                ? (_currentLicense?.Features.EnableCluster == true ? "soft" : "hard")
                : null;

            DateTime? leaseExp = _leaseExpUnix > 0
                ? DateTimeOffset.FromUnixTimeSeconds(_leaseExpUnix).UtcDateTime
                : (DateTime?)null;

            return new
            {
                mode = onlineMode ? "online" : "offline",
                source = _licenseSource,
                authorityMode,
                signed = _signedPayload != null,
                bindingOk = _bindingOk,
                bindingReason = _bindingReason,
                tamperDetected = _tamperDetected,
                fingerprintSource = HardwareFingerprint.Source,
                sourceTrace = _loadTrace.ToArray(),
                offline = new
                {
                    isLease = _isOnlineLease,
                    seatMode = offlineSeatMode,
                    leaseTtlSeconds = _signedPayload?.Binding?.LeaseTtlSeconds,
                    clusterActivationId = _isOnlineLease ? ResolveClusterActivationId() : null,
                    // Origin of the licensing authority, reported while a lease is held or an
                    // activation code is configured.
                    authorityPortalOrigin = (_isOnlineLease
                                             || OnlineLicenseClient.HasActivationCode)
                        ? OnlineLicenseClient.AuthorityUrl
                        : null,
                    leaseExp = IsoUtc(leaseExp),
                    lastValidatedUtc = IsoUtc(_lastValidatedUtc)
                }
            };
        }

        private static string? IsoUtc(DateTime? value)
        {
            if (!value.HasValue) return null;
            // A Local or Unspecified value is relabelled as UTC without any conversion, so the
            // timestamp is written exactly as stored.
            DateTime utc = value.Value.Kind == DateTimeKind.Utc
                ? value.Value
                : DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
            return utc.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        /// <summary>
        /// The signed license descriptor (lid / ver / iat / nbf / support / org / offline
        /// grace / binding / routes) — null when no signed license is loaded.
        /// </summary>
        private static object? BuildLicenseDescriptor()
        {
            if (_signedPayload == null) return null;
            SignedLicensePayload p = _signedPayload;
            DateTime? iat = p.Iat > 0 ? DateTimeOffset.FromUnixTimeSeconds(p.Iat).UtcDateTime : (DateTime?)null;
            DateTime? nbf = p.Nbf > 0 ? DateTimeOffset.FromUnixTimeSeconds(p.Nbf).UtcDateTime : (DateTime?)null;
            return new
            {
                lid = p.Lid,
                ver = p.Ver,
                iatUtc = iat,
                nbfUtc = nbf,
                support = p.Support,
                org = p.Org != null ? new { id = p.Org.Id, name = p.Org.Name } : null,
                offlineGraceDays = p.Offline?.GraceDays,
                binding = p.Binding != null ? new
                {
                    type = p.Binding.Type,
                    maxSeats = p.Binding.MaxSeats,
                    leaseTtlSeconds = p.Binding.LeaseTtlSeconds
                } : null,
                routes = p.Entitlements?.Routes != null
                    ? new { mode = p.Entitlements.Routes.Mode, allowed = p.Entitlements.Routes.Allowed }
                    : null
            };
        }

        /// <summary>
        /// Enrollment block for the $SYS status: the pending enrollment reason, whether the
        /// broker is enrolled, and the bound org.
        /// </summary>
        private static object BuildEnrollmentPayload()
        {
            string? pendingReason = TalroTix.Enrollment.EnrollmentDiagnostics.PendingReason;
            string? boundOrg = TalroTix.MQTT.Config.MQTTConfig?.Oidc?.BoundOrg;
            bool enrolled = TalroTix.Enrollment.EnrollmentRuntime.IsEnrolled(MQTT.Config.MQTTConfig);
            return new
            {
                pending = pendingReason != null,
                pendingReason,
                enrolled,
                boundOrg = string.IsNullOrWhiteSpace(boundOrg) ? null : boundOrg
            };
        }

        /// <summary>
        /// The active caps payload, mirroring the $SYS topic: count caps
        /// plus connection cap and certInTls.
        /// </summary>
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
        /// Counts everything once so the topic payload and the portal report show
        /// identical numbers.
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

        private static UsageSnapshot CollectUsageCounts()
        {
            // The artifact count is taken outside the try, and it has its own fallback to 0, so it
            // survives a failure in the counts below.
            int currentArtifactCount = GetCurrentArtifactCount();
            int totalRegularActions = 0, totalRouteEvents = 0, totalPythonScripts = 0;
            int totalModels = 0, totalRules = 0, totalRoutes = 0, totalAgents = 0, totalPanels = 0;

            try
            {
                IReadOnlyList<ActionNode> runtimeActions = ActionHandler.SnapshotActions();
                int totalActions = runtimeActions.Count;
                // Unlike CountArtifacts, this count does not skip null actions, so a null entry
                // throws and the catch reports zeros for everything after this point.
                int totalRoutesAsActions = runtimeActions.Count(a => a.IsRouteEvent);
                totalRegularActions = totalActions - totalRoutesAsActions;
                totalRouteEvents = totalRoutesAsActions;
                totalPythonScripts = PythonExecutor.GetRegisteredScripts().Count();
                totalModels = ModelHandler.Models?.Count ?? 0;
                totalRules = PermissionRules.RulesByOperation.Values.Sum(l => l.Count);
                totalRoutes = RouteHandler.RouteSlotsUsed;
                totalAgents = RouteHandler.AgentCount;
                totalPanels = VisusHandler.GetPanelCount();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "LicenseManager: Error building usage stats.");
            }

            return new UsageSnapshot
            {
                Artifacts = currentArtifactCount,
                RegularActions = totalRegularActions,
                RouteEvents = totalRouteEvents,
                PythonScripts = totalPythonScripts,
                Models = totalModels,
                Rules = totalRules,
                Routes = totalRoutes,
                Agents = totalAgents,
                Panels = totalPanels
            };
        }

        private static object BuildUsagePayload(
            int artifactCount,
            int regularActions,
            int routeEvents,
            int pythonScripts,
            int totalModels,
            int totalRules,
            int totalRoutes,
            int totalAgents,
            int totalPanels) => new
        {
            artifacts = artifactCount,
            weighted = new
            {
                regularActions,
                routeEvents,
                pythonScripts
            },
            models = totalModels,
            rules = totalRules,
            routes = totalRoutes,
            agents = totalAgents,
            panels = totalPanels
        };

        /// <summary>
        /// The usage snapshot for a heartbeat: routes / models / actions / rules / panels plus
        /// the weighted artifact counter. Null on failure; heartbeats are best-effort.
        /// </summary>
        private static JObject? BuildTelemetryUsage()
        {
            try
            {
                int artifacts = GetCurrentArtifactCount();
                // The telemetry action count includes route-event actions, so it can differ from
                // regularActions in the status payload.
                int actions = ActionHandler.Actions?.Count ?? 0;
                int models = ModelHandler.Models?.Count ?? 0;
                int rules = PermissionRules.RulesByOperation.Values.Sum(l => l.Count);
                int routes = RouteHandler.RouteSlotsUsed;
                int panels = VisusHandler.GetPanelCount();
                return new JObject
                {
                    ["routes"] = routes,
                    ["models"] = models,
                    ["actions"] = actions,
                    ["rules"] = rules,
                    ["panels"] = panels,
                    ["artifactsWeighted"] = artifacts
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
            return ActiveTier switch
            {
                LicenseType.Growth => "Growth",
                LicenseType.Enterprise => "Enterprise",
                _ => "Community",
            };
        }

        public static void PublishLicenseStatus()
        {
            try
            {
                var payload = GetLicenseStatusPayload();
                string json = JsonConvert.SerializeObject(payload);

                // The status is published with the retain flag set, so a subscriber that connects
                // later still receives the latest license status.
                OnPublishRequest?.Invoke("$SYS/Calrorel/License", json, true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "LicenseManager: Failed to publish license status.");
            }
        }

        // ==================== CLI HANDLERS ====================

        /// <summary>
        /// Reports the hardware fingerprint this host would advertise for a machine-bound license.
        /// </summary>
        public static CommandResult GetHardwareFingerprint()
        {
            string fingerprint = HardwareFingerprint.Compute();
            return new CommandResult
            {
                Success = true,
                Message = fingerprint
            };
        }

        public static CommandResult StageSignedLicenseFile(string sourcePath)
        {
            try
            {
                if (!File.Exists(sourcePath))
                {
                    return new CommandResult { Success = false, Message = $"License file not found: {sourcePath}" };
                }

                string content = File.ReadAllText(sourcePath);
                if (!SignedLicenseVerifier.LooksLikeSignedLicense(content))
                {
                    return new CommandResult { Success = false, Message = "Not a signed license file (expected a compact JWS)." };
                }

                // This command only verifies the signature. Binding, expiry and rollback checks
                // run only when the file is loaded on the next startup.
                var verify = SignedLicenseVerifier.Verify(content.Trim());
                if (!verify.Ok)
                {
                    return new CommandResult { Success = false, Message = $"Signed license failed verification: {verify.Error}" };
                }

                Directory.CreateDirectory(ConfigDirectory);
                File.WriteAllText(SignedLicenseFilePath, content.Trim());
                return new CommandResult
                {
                    Success = true,
                    Message = $"Signed license staged at {SignedLicenseFilePath}; the broker will apply it on startup."
                };
            }
            catch (Exception ex)
            {
                return new CommandResult { Success = false, Message = $"Error staging license: {ex.Message}" };
            }
        }

        /// <summary>
        /// Activates online with an operator-supplied activation code. Obtains the signed
        /// lease and applies it through the same path the startup source resolution uses.
        /// </summary>
        public static CommandResult ActivateWithCode(string? activationCode)
        {
            if (string.IsNullOrWhiteSpace(activationCode))
                return Refused("Usage: -activateLicense <activation-code>.");

            OnlineActivation? outcome = LeaseProvider.ActivateWith(activationCode.Trim());
            if (outcome is null)
                return Refused(DescribeActivationRefusal());

            // Here a true result may still mean the license was degraded, so binding and tamper
            // are checked next before reporting success.
            if (!TryApplySignedLicense(outcome.Token, "online-activate(command)", stageToWorkingFile: true))
                return Refused("The lease returned by " + OnlineLicenseClient.AuthorityUrl
                               + " failed verification" + (string.IsNullOrEmpty(_lastVerifyError)
                                   ? "."
                                   : ": " + _lastVerifyError + "."));

            if (!_bindingOk)
                return Refused("Signature valid but binding rejected: " + _bindingReason + ".");

            if (_tamperDetected)
                return Refused("Signature valid but this host's clock reads earlier than the licence anchor, "
                               + "so the activation was not honoured.");

            MaybeReplicateClusterActivationId();
            TalroTix.Enrollment.EnrollmentRuntime.OnActivatedByCommand();
            return new CommandResult
            {
                Success = true,
                Message = DescribeActivationSuccess()
            };
        }

        /// <summary>
        /// Refreshes an online lease now instead of waiting for the daily tick
        /// — same call path the timer uses (OnlineRefreshTick).
        /// </summary>
        public static CommandResult RefreshLicenseNow(string? argument)
        {
            if (!_isOnlineLease || _onlineLid == null)
            {
                return Refused("This broker holds no online lease, so there is nothing to refresh. "
                               + "Use -activateLicense <code> to obtain one.");
            }

            // A snapshot is taken before the tick so the tier change and the validation timestamp
            // can be compared afterwards.
            string beforeTier = DetermineLicenseType();
            string? beforeLid = _onlineLid;
            DateTime? beforeValidated = _lastValidatedUtc;

            OnlineRefreshTick();

            string afterTier = DetermineLicenseType();
            if (!_isOnlineLease)
            {
                return new CommandResult
                {
                    Success = true,
                    Message = $"The authority revoked this licence ({beforeLid}). Now enforcing {afterTier}."
                };
            }

            // Validate ran but moved nothing: the authority was not reached, so this is a
            // refusal, not a success.
            if (_lastValidatedUtc == beforeValidated)
            {
                return Refused($"Could not reach {OnlineLicenseClient.AuthorityUrl}. Nothing changed — "
                               + $"still enforcing {afterTier}.");
            }

            string change = string.Equals(beforeTier, afterTier, StringComparison.Ordinal)
                ? "No change — still " + afterTier
                : "Changed: " + beforeTier + " → " + afterTier;
            return new CommandResult
            {
                Success = true,
                Message = $"Refreshed {_onlineLid} against {OnlineLicenseClient.AuthorityUrl}. {change}."
            };
        }

        private static CommandResult Refused(string message) => new()
        {
            Success = false,
            Message = message + " Still enforcing " + DetermineLicenseType() + "."
        };

        private static string DescribeActivationSuccess()
        {
            // The seat mode is derived here from the cluster flag alone, even when no lease is
            // held.
            string seatMode = _currentLicense?.Features.EnableCluster ?? false ? "soft" : "hard";
            string expiry = _currentLicense == null
                ? "unknown"
                : _currentLicense.ExpirationDateUtc.ToString("yyyy-MM-dd");
            return $"Activated: {DetermineLicenseType()} ({_onlineLid}), {seatMode} seat, "
                   + $"expires {expiry}. Limits applied now — no restart needed.";
        }

        private static string DescribeActivationRefusal()
        {
            int http = OnlineLicenseClient.LastStatusCode;
            string code = OnlineLicenseClient.LastErrorCode;
            if (http == 0)
                return "Could not reach " + OnlineLicenseClient.AuthorityUrl + ". Nothing changed.";
            // The error code is checked before the HTTP status, so a revocation reported under
            // another status still reads as revoked.
            if (string.Equals(code, "license_revoked", StringComparison.Ordinal) || http == 403)
                return "This licence has been revoked.";
            if (string.Equals(code, "seat_pool_exhausted", StringComparison.Ordinal))
                return "This licence has no free seats. Release one in the portal, or ask for more.";
            if (http == 409)
                return "The licensing authority refused this activation code.";
            return $"{OnlineLicenseClient.AuthorityUrl} refused the activation (HTTP {http}"
                   + (string.IsNullOrEmpty(code) ? ")." : " " + code + ").");
        }

        public static CommandResult LoadAndValidateLicense(string licenseArgument)
        {
            try
            {
                // An argument that looks like a compact-JWS signed license is applied
                // directly (argument form); otherwise treat it as a signed license file path.
                if (SignedLicenseVerifier.LooksLikeSignedLicense(licenseArgument))
                {
                    return ApplyLoadedLicense(licenseArgument, "signed-text(load-license)");
                }

                if (!File.Exists(licenseArgument))
                {
                    return new CommandResult { Success = false, Message = $"License file not found: {licenseArgument}" };
                }

                string fileContent = File.ReadAllText(licenseArgument);
                if (SignedLicenseVerifier.LooksLikeSignedLicense(fileContent))
                {
                    return ApplyLoadedLicense(fileContent, "signed-file(load-license)");
                }

                return new CommandResult { Success = false, Message = "Not a signed license file (expected a compact JWS)." };
            }
            catch (Exception ex)
            {
                return new CommandResult { Success = false, Message = $"Error loading license: {ex.Message}" };
            }
        }

        private static CommandResult ApplyLoadedLicense(string compactJws, string source)
        {
            if (TryApplySignedLicense(compactJws.Trim(), source: source, stageToWorkingFile: true))
            {
                // True with no license and no binding or tamper failure can only mean an expired
                // license. Note that degraded paths still return true from TryApplySignedLicense.
                if (_currentLicense == null && _bindingOk && !_tamperDetected)
                {
                    // Signature + binding were fine, but the license was already past its expiry.
                    return Refused("The signed license is valid but already past its expiry, so it was not applied.");
                }
                return new CommandResult { Success = true, Message = $"Signed license verified and stored at {SignedLicenseFilePath}" };
            }
            // Reached only when the signature was rejected; the message shows the error from the
            // verifier that ran last.
            return new CommandResult { Success = false, Message = string.IsNullOrEmpty(_lastVerifyError) ? "Signed license failed verification (bad signature, wrong product, or not yet valid)." : $"Signed license failed verification: {_lastVerifyError}" };
        }
    }
}
