using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TalroTix.Enrollment;
using TalroTix.Helpers;
using TalroTix.MQTT;
using TalroTix.Station;
using Newtonsoft.Json;
using Serilog;

namespace TalroTix.Licensing;

/// <summary>
/// The broker's 7-day first-start clock and its persisted activation record.
///
/// A broker with no licence in force and no registration gets <see cref="GracePeriod"/> (7 days) counted from its recorded
/// first start — <see cref="ActivationState.Unactivated"/> — where the window applies, and is <see cref="ActivationState.Blocked"/>
/// afterwards until it is registered (<see cref="ActivationState.Free"/>) or licensed (<see cref="ActivationState.Licensed"/>).
/// </summary>
public static class BrokerActivation
{
    /// <summary>The ordinary 7-day window counted from first start.</summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);

    /// <summary>
    /// The broker's clock — a single swappable seam for tests.
    /// Every activation decision reads the time through this. Defaults to <see cref="DateTime.UtcNow"/>.
    /// </summary>
    internal static Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>The install id, swappable for tests. Defaults to the machine's instance id.</summary>
    internal static Func<string> InstallId { get; set; } = () => OnlineLicenseClient.InstanceId;

    /// <summary>
    /// The newest activation time this process has observed, persisted (device-bound) within
    /// <see cref="HighWaterPersistStep"/> of its own value so the historical-time guard survives a restart when the clock is rolled
    /// back: 9 days in, roll the clock to day 2, restart, roll forward to day 5 — <c>DateTime.UtcNow</c> alone says day 5 and would
    /// reopen the 7-day window. <see cref="DateTime.MinValue"/> until the first read.
    /// </summary>
    private static DateTime _highWaterUtc = DateTime.MinValue;

    /// <summary>The newest value committed to the anchor; writing the anchor touches the device-bound store, so it is throttled.</summary>
    private static DateTime _persistedHighWaterUtc = DateTime.MinValue;

    /// <summary>
    /// Ten minutes is the step. With the last committed value at 12:00, the clock reading 12:09
    /// raises the in-memory high-water only, and 12:10 also writes the anchor.
    /// </summary>
    private static readonly TimeSpan HighWaterPersistStep = TimeSpan.FromMinutes(10);

    /// <summary>
    /// One lock guards the cached record, the key material, both high-water values and the limit
    /// hit, so loading, raising and updating never interleave.
    /// </summary>
    private static readonly object Gate = new();

    internal const string StateFileName = "activation-state.enc";

    /// <summary>
    /// A second copy of the activation record (<c>config/activation-seen.enc</c>), so losing one copy does not reset the clock:
    /// the record is restored from whichever survives.
    /// </summary>
    internal const string MirrorFileName = "activation-seen.enc";
    /// <summary>
    /// A copy that failed to read is renamed with this suffix. Later loads treat the renamed file's
    /// existence alone as prior activation state.
    /// </summary>
    private const string UnreadableSuffix = ".unreadable";

    /// <summary>Default portal base URL. Override with the <c>CALROREL_PORTAL_URL</c> environment variable.</summary>
    public const string DefaultPortalBaseUrl = "https://portal.vendor.example";

    /// <summary>
    /// Environment variable that overrides <see cref="DefaultPortalBaseUrl"/>. The same value may also be seeded from
    /// the broker configuration's <c>PortalBaseUrl</c>. The environment variable wins when both are set.
    /// </summary>
    public const string PortalUrlEnvVar = "CALROREL_PORTAL_URL";

    /// <summary>
    /// The resolved upgrade page — <c>$(PortalUrlEnvVar)</c> → the configured <c>PortalBaseUrl</c> → the default — plus
    /// <c>/licensing</c>. A trailing <c>/</c> on the configured value does not produce <c>…//licensing</c>.
    /// </summary>
    public static string UpgradeUrl => PortalBaseUrl + "/licensing";

    /// <summary>The resolved portal base URL, trailing <c>/</c> stripped.</summary>
    // A value that is neither https nor loopback http is rejected with a warning and the default is used.
    public static string PortalBaseUrl
    {
        get
        {
            // The environment variable is read first, and the configured value only when the
            // variable is blank, so the variable wins when both are set.
            var raw = Environment.GetEnvironmentVariable(PortalUrlEnvVar);
            if (string.IsNullOrWhiteSpace(raw))
                raw = Config.MQTTConfig?.PortalBaseUrl;

            if (string.IsNullOrWhiteSpace(raw))
                return DefaultPortalBaseUrl;

            raw = raw.Trim();
            if (EnrollmentConfiguration.IsTlsOrLocalHttp(raw))
                return raw.TrimEnd('/');

            // Warn once per distinct value, not on every resolution.
            if (!string.Equals(_warnedPortalUrl, raw, StringComparison.Ordinal))
            {
                // Only the last rejected value is remembered, so alternating between two bad
                // values warns each time the value changes.
                _warnedPortalUrl = raw;
                Log.Warning("Activation: portal URL {Url} is not https (http is allowed only to loopback); using {Default}.", raw, DefaultPortalBaseUrl);
            }
            return DefaultPortalBaseUrl;
        }
    }

    // The rejected value last warned about, so the warning does not repeat on every resolution.
    private static string _warnedPortalUrl;

    /// <summary>
    /// The fallback activation deep-link: the portal's <c>/activate</c> page preloaded with this broker's id and
    /// version, with <paramref name="src"/> naming the surface (<c>block</c>, <c>start</c>, <c>remote</c>).
    /// </summary>
    internal static string FallbackActivationUrl(string installId, string version, string src) =>
        $"{PortalBaseUrl}/activate?install={Uri.EscapeDataString(installId)}&v={Uri.EscapeDataString(version)}&src={src}";

    /// <summary>
    /// Stamps <c>src</c> on an activation URL: replaces an existing <c>src=</c> parameter, else appends one.
    /// </summary>
    internal static string WithSource(string url, string src)
    {
        // The i > 0 check keeps url[i - 1] in range and, together with the '?' or '&' test,
        // ignores "src=" appearing inside another parameter's name or value.
        var i = url.IndexOf("src=", StringComparison.Ordinal);
        if (i > 0 && (url[i - 1] == '?' || url[i - 1] == '&'))
        {
            var end = url.IndexOf('&', i);
            // "a?x=1&src=old&y=2" becomes "a?x=1&y=2". "a?x=1&src=old" drops the parameter
            // together with its separator, giving "a?x=1". Either way one src is then appended.
            url = end < 0 ? url[..(i - 1)] : url[..i] + url[(end + 1)..];
        }
        return url + (url.Contains('?') ? "&" : "?") + "src=" + src;
    }

    /// <summary>
    /// The activation state as it ships to clients:
    /// <c>unactivated | blocked | free | licensed</c>, lowercase.
    /// </summary>
    public static string ToWire(ActivationState state) => state switch
    {
        ActivationState.Unactivated => "unactivated",
        ActivationState.Blocked     => "blocked",
        ActivationState.Free        => "free",
        _                           => "licensed",
    };

    /// <summary>Pure activation arithmetic. <paramref name="graceApplies"/> says whether the first-start window applies at all.</summary>
    internal static ActivationState Evaluate(bool licenceInForce, bool registered, bool everLicensed, DateTime firstStartedUtc, DateTime nowUtc, bool graceApplies)
    {
        // Order matters. A licence in force beats registration, registration beats a past licence,
        // and only then does the first-start window decide.
        if (licenceInForce) return ActivationState.Licensed;

        if (registered) return ActivationState.Free;

        // A broker that was ever licensed reads as Licensed even after the licence lapses, and is
        // never Blocked.
        if (everLicensed) return ActivationState.Licensed;

        // The comparison is strict: at exactly first start plus 7 days the state is already
        // Blocked.
        return graceApplies && nowUtc < GraceEndsAtUtc(firstStartedUtc)
            ? ActivationState.Unactivated
            : ActivationState.Blocked;
    }

    /// <summary>
    /// When the 7-day window closes. Saturates at <see cref="DateTime.MaxValue"/> rather than throwing when the
    /// first start lies so far in the future that adding the window would overflow.
    /// </summary>
    internal static DateTime GraceEndsAtUtc(DateTime firstStartedUtc) =>
        firstStartedUtc > DateTime.MaxValue - GracePeriod
            ? DateTime.MaxValue
            : firstStartedUtc + GracePeriod;

    /// <summary>
    /// The broker's current time, monotonic: the clock's reading, or — once this process has seen something later,
    /// persisted across restarts — that. A rolled-back date therefore reads as no earlier than the last real
    /// observation and the 7-day window can neither lengthen nor be manufactured.
    ///
    /// Writing the anchor on every raise would put a device-bound write on every observation, so the store is
    /// brought up to date only when the clock is past the last committed value by <see cref="HighWaterPersistStep"/>.
    /// If the clock was rolled forward during that unsaved interval, up to one step (10 minutes) of inflated time
    /// persists; that bound is accepted.
    /// </summary>
    internal static DateTime EffectiveNow()
    {
        // The clock is read before taking the lock, so a waiting caller may carry a reading older
        // than the current high-water. The comparison below keeps the result monotonic anyway.
        var raw = UtcNow();
        lock (Gate)
        {
            // Loading the record restores the persisted high-water first. Without this, the first
            // reading would be compared against MinValue, and a rolled-back clock would be
            // accepted on the first call after a restart.
            if (_record == null)
                _ = Record; // first read loads from disk and raises the high-water from the signed anchor

            if (raw > _highWaterUtc)
            {
                _highWaterUtc = raw;

                // The anchor is written at most once per step.
                if (raw - _persistedHighWaterUtc >= HighWaterPersistStep)
                {
                    // The committed value advances even when no key is available, so the write is
                    // not retried until the clock moves another full step.
                    _persistedHighWaterUtc = raw;
                    var key = AnchorKey();
                    if (key != null)
                        LicenseTimeAnchor.AdvanceActivation(key, new DateTimeOffset(raw));
                }
            }
            return _highWaterUtc;
        }
    }

    /// <summary>Whether the first-start window applies to this record.</summary>
    internal static bool GraceApplies(ActivationRecord record) => record.UpgradeGrace;

    /// <summary>Human-readable time remaining, e.g. <c>"6d 22h"</c>, <c>"6h 4m"</c>, <c>"45m"</c>. Exactly zero or less is <c>"0m"</c>.</summary>
    internal static string FormatRemaining(TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero)
            return "0m";

        // (int)TotalDays truncates and Hours is the remaining hour component: 6.93 days gives "6d
        // 22h".
        if (remaining.TotalDays >= 1)
            return $"{(int)remaining.TotalDays}d {remaining.Hours}h";

        if (remaining.TotalHours >= 1)
            return $"{(int)remaining.TotalHours}h {remaining.Minutes}m";

        // Anything above zero but under a minute shows as "1m", never "0m"; 30 seconds gives "1m".
        return $"{Math.Max(1, (int)remaining.TotalMinutes)}m";
    }

    /// <summary>The activation file, resolved by the station runtime.</summary>
    internal static string StatePath => StationRuntime.ResolveStatePath(StateFileName);

    /// <summary>The second copy under <c>config/</c>; the directory is created when missing. See <see cref="MirrorFileName"/>.</summary>
    internal static string MirrorPath
    {
        get
        {
            var dir = Path.Combine(StationRuntime.CFBasePath, "config");
            // The getter creates the directory as a side effect, on every read; when the directory
            // already exists this does nothing.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, MirrorFileName);
        }
    }

    /// <summary>Invoked with the record when it is first loaded.</summary>
    internal static Action<ActivationRecord> RecordSeedForTests { get; set; }

    private static byte[] _material;
    private static ActivationRecord _record;

    /// <summary>
    /// Why the broker is draining: a seat limit was hit (<c>"seats"</c>) or another broker on the same
    /// install took over (<c>"displaced"</c>); <c>null</c> when neither was recorded.
    /// </summary>
    internal static LimitHitInfo LimitHit
    {
        get { lock (Gate) return _limitHit; }
    }

    /// <summary><paramref name="limit"/>: <c>"seats"</c> (client cap hit) or <c>"displaced"</c> (another broker on the same install took over).</summary>
    internal static void RecordLimitHit(string limit)
    {
        // Seconds precision matches the other stored timestamps.
        lock (Gate) _limitHit = new LimitHitInfo(limit, TruncateToSeconds(UtcNow()));
    }

    private static LimitHitInfo _limitHit;

    /// <summary>The persisted record. First read loads or creates the first-start record; later reads return the cached one.</summary>
    internal static ActivationRecord Record
    {
        get
        {
            lock (Gate)
            {
                if (_record == null)
                {
                    _record = LoadOrCreate();
                    // The test hook runs once per load, inside the lock, so it sees the record
                    // before any other caller.
                    RecordSeedForTests?.Invoke(_record);
                }
                return _record;
            }
        }
    }

    /// <summary>
    /// The verified activation record as it stands on disk now — <c>null</c> when there is none. Unlike <see cref="Record"/>, this
    /// neither creates one nor touches the cached instance.
    /// </summary>
    internal static ActivationRecord ReadFromDisk()
    {
        try
        {
            var path = StatePath;
            var record = File.Exists(path) ? TryRead(path) : null;
            // Verification needs key material, so this may load the install key as a side effect;
            // without material every record fails and null is returned.
            return record != null && Verifies(record) ? record : null;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Activation: could not read {File}.", StateFileName);
            return null;
        }
    }

    /// <summary>
    /// Loads the record from its two copies and the device-bound anchor, or creates a first-start record. A record that is
    /// not stamped for this install does not verify and cannot buy a new 7-day window here.
    /// </summary>
    private static ActivationRecord LoadOrCreate()
    {
        string statePath = null, mirrorPath = null;
        bool sawActivationState = false, sawKeyMaterial = false;
        byte[] anchorKey = null;
        LicenseTimeAnchor.AnchorData existingAnchor = null;

        try
        {
            // Only key material classed Existing counts as a device that held a key before.
            // Invalid material is taken as belonging elsewhere and denies a new window.
            var (material, keyStatus) = InstallKey.LoadOrCreate();
            _material = material;
            sawKeyMaterial = keyStatus == InstallKey.Found.Existing;
            if (keyStatus == InstallKey.Found.Invalid)
                sawActivationState = true; // key material from elsewhere: no new window here

            // This is the same label as AnchorKey, but derived from the material just loaded
            // rather than through the cached field.
            anchorKey = InstallKey.Derive(material, InstallId(), "activation-anchor");
            var (anchorState, anchor) = LicenseTimeAnchor.ReadActivation(anchorKey);
            if (anchorState == LicenseTimeAnchor.ActivationAnchor.Foreign)
                sawActivationState = true;
            existingAnchor = anchor;

            // Restored before anything else is evaluated: then the clock can only be monotonic from here on.
            if (anchor?.ActivationHighWaterUnix is { } persistedHighWater)
                _highWaterUtc = _persistedHighWaterUtc = DateTimeOffset.FromUnixTimeSeconds(persistedHighWater).UtcDateTime;

            statePath = StatePath;
            mirrorPath = MirrorPath;

            // An unreadable copy does not fall back to first start (losing it must never hand out a new grace).
            var state = ReadCopy(statePath, ref sawActivationState);
            var mirror = ReadCopy(mirrorPath, ref sawActivationState);
            // A copy set aside on an earlier start still counts as prior state even though it is
            // no longer readable.
            sawActivationState |= File.Exists(statePath + UnreadableSuffix) || File.Exists(mirrorPath + UnreadableSuffix);

            // The earlier first-start wins; both copies are rewritten so the pair agrees again.
            var chosen = Earliest(state, mirror);
            if (chosen != null)
            {
                // The pair is rewritten whenever one copy is missing or the copies disagree, so
                // the next load finds them equal and skips the write.
                if (state == null || mirror == null || !SameRecord(state, mirror))
                    WriteBoth(statePath, mirrorPath, chosen);

                // The anchor does not carry a first start yet: sign the surviving record's one into it.
                if (anchor?.ActivationSeenUnix is null)
                    LicenseTimeAnchor.AdvanceActivation(anchorKey, new DateTimeOffset(UtcNow()),
                        new DateTimeOffset(chosen.FirstStartedAtUtc), chosen.UpgradeGrace);
                return chosen;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Activation: the activation state could not be read.");
            // Any failure in the block above counts as prior state, so an exception never yields a
            // fresh window.
            sawActivationState = true;
        }

        // No readable copy survived. The device-bound anchor still remembers when this device first ran: restore that instead
        // of granting a new 7-day window, so deleting config/ alone buys nothing.
        DateTime firstStart;
        bool upgradeGrace;
        if (existingAnchor?.ActivationSeenUnix is { } seen)
        {
            firstStart = DateTimeOffset.FromUnixTimeSeconds(seen).UtcDateTime;
            // The anchor's grace is honoured only when nothing suspicious was seen. A restored
            // first start with a foreign key or a set-aside copy is Blocked once the window math
            // is skipped.
            upgradeGrace = existingAnchor.ActivationGrace == true && !sawActivationState;
            Log.Warning("Activation: the activation state was missing; restored the first start ({Start:u}) from the time anchor.", firstStart);
        }
        else
        {
            // A device that has held a key before gets no window; otherwise the window applies only where broker data
            // pre-dates this process.
            sawActivationState |= sawKeyMaterial;
            firstStart = TruncateToSeconds(UtcNow());
            // The window needs all three conditions: no prior state, a resolved state path, and
            // broker files older than this process.
            upgradeGrace = !sawActivationState && statePath != null && ExistingBrokerData(statePath);

            var seedKey = anchorKey ?? AnchorKey();
            if (seedKey != null)
                LicenseTimeAnchor.AdvanceActivation(seedKey, new DateTimeOffset(UtcNow()),
                    new DateTimeOffset(firstStart), upgradeGrace);
        }
        var fresh = new ActivationRecord
        {
            FirstStartedAtUtc = firstStart,
            UpgradeGrace = upgradeGrace,
        };

        if (sawActivationState)
            Log.Warning("Activation: the activation state was unreadable, foreign or tampered; this broker gets no new 7-day window and stays blocked until it is registered.");

        // The null checks short-circuit, so WriteBoth never receives a null path; a failed write
        // leaves the record in memory only.
        if (statePath == null || mirrorPath == null || !WriteBoth(statePath, mirrorPath, fresh))
            Log.Warning("Activation: could not persist {File}; the activation state is kept in memory only.", StateFileName);

        return fresh;
    }

    private static byte[] Material()
    {
        lock (Gate)
            return _material ??= InstallKey.Load();
    }

    /// <summary>Per-install, device-bound HMAC key (sub-label <c>activation-record</c>); null without key material.</summary>
    private static byte[] RecordKey()
    {
        var material = Material();
        return material == null ? null : InstallKey.Derive(material, InstallId(), "activation-record");
    }

    /// <summary>Per-install, device-bound HMAC key for the signed activation anchor; null without key material.</summary>
    private static byte[] AnchorKey()
    {
        var material = Material();
        return material == null ? null : InstallKey.Derive(material, InstallId(), "activation-anchor");
    }

    /// <summary>
    /// The field order and the "v2" tag are part of the signed form; changing either invalidates
    /// every stored MAC. Null timestamps join as empty fields. Mac itself is excluded.
    /// </summary>
    private static string Canonical(ActivationRecord r) => string.Join('|',
        "v2",
        r.InstallId,
        r.FirstStartedAtUtc.Ticks,
        r.EverLicensed ? 1 : 0,
        r.LicensedAtUtc?.Ticks,
        r.EverEnrolled ? 1 : 0,
        r.EnrolledAtUtc?.Ticks,
        r.UpgradeGrace ? 1 : 0);

    private static string ComputeMac(ActivationRecord r, byte[] key)
    {
        using var hmac = new HMACSHA256(key);
        // Lowercase hex is what Seal stores and what Verifies recomputes, so both sides must keep
        // the same casing.
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(Canonical(r)))).ToLowerInvariant();
    }

    private static void Seal(ActivationRecord r)
    {
        r.InstallId = InstallId();
        // Without key material Seal throws. TryWrite catches the exception and reports the write
        // as failed.
        var key = RecordKey() ?? throw new InvalidOperationException("no install key material");
        r.Mac = ComputeMac(r, key);
    }

    private static bool Verifies(ActivationRecord r)
    {
        // A record stamped for another install id is rejected before any key is derived.
        if (string.IsNullOrEmpty(r.Mac) || !string.Equals(r.InstallId, InstallId(), StringComparison.Ordinal))
            return false;

        var key = RecordKey();
        if (key == null)
            return false;

        // FixedTimeEquals returns false for differing lengths, so a truncated MAC fails rather
        // than throwing.
        var given = Encoding.ASCII.GetBytes(ComputeMac(r, key));
        return CryptographicOperations.FixedTimeEquals(given, Encoding.ASCII.GetBytes(r.Mac));
    }

    /// <summary>
    /// One read-and-verified copy, or null. A copy that exists but cannot be trusted (foreign install id, bad MAC,
    /// unparseable) is set aside as <c>*.unreadable</c> instead of silently lost. Any existing copy is remembered
    /// through <paramref name="sawActivationState"/>.
    /// </summary>
    private static ActivationRecord ReadCopy(string path, ref bool sawActivationState)
    {
        if (!File.Exists(path))
            return null;

        sawActivationState = true;
        var record = TryRead(path);
        // A default first start is rejected even when the MAC verifies, so a zeroed timestamp can
        // never start a window.
        if (record is { FirstStartedAtUtc: var first } && first != default && Verifies(record))
            return record;

        var aside = path + UnreadableSuffix;
        // overwrite: true replaces an earlier set-aside copy, so only the latest unreadable file
        // is kept.
        File.Move(path, aside, overwrite: true);
        Log.Warning("Activation: {Path} could not be read, belongs to another install, or failed its integrity check; moved to {Aside}.",
            path, aside);
        return null;
    }

    /// <summary>
    /// The record carrying the earlier first-start; <c>EverLicensed</c> and <c>EverEnrolled</c> are the union of both copies,
    /// <c>UpgradeGrace</c> holds only when both copies carry it.
    /// </summary>
    private static ActivationRecord Earliest(ActivationRecord a, ActivationRecord b)
    {
        if (a == null) return b;
        if (b == null) return a;
        // On equal first starts, a is taken.
        var first = a.FirstStartedAtUtc <= b.FirstStartedAtUtc ? a : b;
        return new ActivationRecord
        {
            FirstStartedAtUtc = first.FirstStartedAtUtc,
            EverLicensed = a.EverLicensed || b.EverLicensed,
            LicensedAtUtc = a.LicensedAtUtc ?? b.LicensedAtUtc,
            EverEnrolled = a.EverEnrolled || b.EverEnrolled,
            EnrolledAtUtc = a.EnrolledAtUtc ?? b.EnrolledAtUtc,
            UpgradeGrace = a.UpgradeGrace && b.UpgradeGrace,
        };
    }

    private static bool SameRecord(ActivationRecord a, ActivationRecord b) =>
        a.FirstStartedAtUtc == b.FirstStartedAtUtc
        && a.EverLicensed == b.EverLicensed
        && a.LicensedAtUtc == b.LicensedAtUtc
        && a.EverEnrolled == b.EverEnrolled
        && a.EnrolledAtUtc == b.EnrolledAtUtc
        && a.UpgradeGrace == b.UpgradeGrace;

    /// <summary>Writes both copies; true only when both writes succeeded.</summary>
    private static bool WriteBoth(string path, string mirror, ActivationRecord record)
    {
        // Both writes are always attempted, so one failing copy does not stop the other from being
        // refreshed.
        var first = TryWrite(path, record);
        var second = TryWrite(mirror, record);
        return first && second;
    }

    private static ActivationRecord TryRead(string path)
    {
        try
        {
            var config = StationRuntime.ReadFromJsonFile<AssetRuntimeConfiguration>(path);
            // The record sits serialized inside the file's config property. A file without it
            // reads as no record.
            return config?.config == null ? null : JsonConvert.DeserializeObject<ActivationRecord>(config.config.ToString());
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Activation: {Path} did not decrypt or parse.", path);
            return null;
        }
    }

    private static bool TryWrite(string path, ActivationRecord record)
    {
        try
        {
            // Seal mutates the record passed in, stamping InstallId and Mac on the cached instance
            // itself.
            Seal(record);
            return StationRuntime.CreateOrUpdateConfig(record, path, false, true) != null;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Activation: could not write {Path}.", path);
            return false;
        }
    }

    /// <summary>Records, once, that this broker has held a licence, with the time it was first seen.</summary>
    internal static void NoteLicensed()
        => Update(r => r.EverLicensed, r => { r.EverLicensed = true; r.LicensedAtUtc = TruncateToSeconds(UtcNow()); });

    /// <summary>Records, once, that this broker has been enrolled, with the time it was first seen.</summary>
    internal static void NoteEnrolled()
        => Update(r => r.EverEnrolled, r => { r.EverEnrolled = true; r.EnrolledAtUtc = TruncateToSeconds(UtcNow()); });

    /// <summary>Sets the sticky flag that makes the first-start window apply (<see cref="GraceApplies"/>).</summary>
    internal static void NoteUpgradeGrace()
        => Update(r => r.UpgradeGrace, r => r.UpgradeGrace = true);

    /// <summary>
    /// Heuristic: true when the config directory holds broker content whose timestamp predates this process.
    /// A clean install has none of these files, so it stamps nothing.
    /// </summary>
    private static bool ExistingBrokerData(string statePath)
    {
        var dir = Path.GetDirectoryName(statePath);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            return false;

        // The process start time is local and converted to UTC to match GetLastWriteTimeUtc.
        var boot = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime();
        string[] probes =
        [
            StationRuntime.ConfigPathBroker,
            StationRuntime.ConfigPathUsers,
            Path.Combine(dir, "actions.lot"),
            Path.Combine(dir, "Ana.Sample"),
            Path.Combine(dir, "routes.lot"),
            Path.Combine(dir, "Ben.Sample"),
            Path.Combine(dir, "models.lot"),
            Path.Combine(dir, "Cleo.Sample"),
            Path.Combine(dir, "rules.lot"),
            Path.Combine(dir, "Dan.Sample"),
        ];
        // One probe file written before this process started is enough; files created during this
        // run never count.
        return probes.Any(p => File.Exists(p) && File.GetLastWriteTimeUtc(p) < boot);
    }

    private static void Update(Func<ActivationRecord, bool> alreadySet, Action<ActivationRecord> set)
    {
        lock (Gate)
        {
            // Updating before any read loads or creates the record here, with the same rules as
            // Record.
            var record = _record ?? (_record = LoadOrCreate());
            // Each flag is set once, so its timestamp records the first observation and later
            // calls write nothing.
            if (alreadySet(record))
                return;

            set(record);
            try
            {
                if (!WriteBoth(StatePath, MirrorPath, record))
                    Log.Warning("Activation: could not persist the activation history to {File}.", StateFileName);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Activation: could not persist the activation history to {File}.", StateFileName);
            }
        }
    }

    /// <summary>
    /// Second precision on purpose: the timestamps are stored in the record and read back into its canonical form,
    /// over which the MAC is computed.
    /// </summary>
    private static DateTime TruncateToSeconds(DateTime value)
        => new(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);

    /// <summary>Clears all cached state and restores the default clock and install id.</summary>
    internal static void ResetForTests()
    {
        lock (Gate)
        {
            _record = null;
            _limitHit = null;
            _warnedPortalUrl = null;
            // Both high-water values return to MinValue, so the next EffectiveNow reloads them
            // from the anchor through Record.
            _highWaterUtc = _persistedHighWaterUtc = DateTime.MinValue;
            _material = null;
        }
        // The delegates are restored outside the lock; callers racing a reset may still read the
        // old clock.
        UtcNow = () => DateTime.UtcNow;
        InstallId = () => OnlineLicenseClient.InstanceId;
    }

    /// <summary>Which limit was hit and when.</summary>
    internal sealed record LimitHitInfo(string Limit, DateTime AtUtc);
}
