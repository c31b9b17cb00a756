using System.Text.Json;
using Serilog;

namespace TalroTix.Licensing;

/// <summary>
/// The broker's single notion of "my current lease": a valid cached lease, otherwise a
/// fresh activation.
/// </summary>
internal static class LeaseProvider
{
    private static readonly object _gate = new();
    private static OnlineActivation? _lease;
    private static bool _ignoreCache; // deactivate-then-reactivate must not resurrect the file

    /// <summary>Test seam: replaces the activation call.</summary>
    internal static Func<OnlineActivation?>? Override { get; set; }

    /// <summary>Serial-JWT cache path (config/license.jws under the base path).</summary>
    internal static string CachedLeasePath { get; set; } =
        Path.Combine(Station.StationRuntime.CFBasePath ?? ".", "config", "license.jws");

    internal static void ResetForTests()
    {
        lock (_gate)
        {
            _lease = null;
            _ignoreCache = false;
            Override = null;
            CachedLeasePath = Path.Combine(Station.StationRuntime.CFBasePath ?? ".", "config", "license.jws");
        }
    }

    internal static OnlineActivation? Current()
    {
        lock (_gate)
        {
            if (_lease != null) return _lease;
            var cached = _ignoreCache ? null : ReadCache();
            cached ??= Activate();
            _lease = cached;
            return _lease;
        }
    }

    /// <summary>Activates with the given code, replaces the in-memory lease and notifies
    /// enrollment of the fresh lease.</summary>
    internal static OnlineActivation? ActivateWith(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        OnlineActivation? act;
        try
        {
            act = Override != null ? Override() : OnlineLicenseClient.Activate(code);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "LeaseProvider: command-driven activation failed.");
            return null;
        }
        if (act == null) return null;
        lock (_gate)
        {
            _lease = act;
            _ignoreCache = false;
        }
        Enrollment.EnrollmentRuntime.OnFreshLease();
        return act;
    }

    /// <summary>True when an unexpired cached lease for this station exists
    /// (read-only inspection; never touches the in-memory lease).</summary>
    internal static bool HasStagedLease() => ReadCache() != null;

    /// <summary>Deactivate support: make the next lease check re-activate and ignore the cache.</summary>
    internal static void InvalidateCachedLease()
    {
        lock (_gate)
        {
            _lease = null;
            _ignoreCache = true;
        }
    }

    private static OnlineActivation? Activate()
    {
        try
        {
            return Override != null ? Override() : OnlineLicenseClient.Activate();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "LeaseProvider: activation failed.");
            return null;
        }
    }

    /// <summary>A non-expired cached serial JWT minted for <em>this</em> station (its
    /// meta.instanceId matches the current instance id; a recreated instance has a new id →
    /// no match → fresh activation). The JWT payload is unencrypted — not a secret.</summary>
    private static OnlineActivation? ReadCache()
    {
        try
        {
            if (!File.Exists(CachedLeasePath)) return null;
            var raw = File.ReadAllText(CachedLeasePath).Trim();
            var parts = raw.Split('.');
            if (parts.Length != 3) return null;                       // not a compact JWS
            using var doc = JsonDocument.Parse(Decode(parts[1]));     // payload segment
            var root = doc.RootElement;
            if (!root.TryGetProperty("lid", out var lid)) return null;
            var exp = root.TryGetProperty("exp", out var e) ? e.GetInt64() : 0L;
            if (exp > 0 && exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null; // expired
            string? instanceId = null;
            if (root.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object
                && meta.TryGetProperty("instanceId", out var iid))
                instanceId = iid.GetString();
            if (!string.Equals(instanceId, OnlineLicenseClient.InstanceId, StringComparison.Ordinal))
                return null;                                          // someone else's / recreated station
            return new OnlineActivation(lid.GetString() ?? "", raw, "hard", null, exp);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "LeaseProvider: cached lease at {Path} is unreadable; activating instead.", CachedLeasePath);
            return null;
        }
    }

    private static byte[] Decode(string segment)
    {
        var s = segment.Replace('-', '+').Replace('_', '/');
        var pad = (4 - s.Length % 4) % 4;
        return Convert.FromBase64String(s.PadRight(s.Length + pad, '='));
    }
}
