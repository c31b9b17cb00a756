using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Serilog;
using TalroTix.Station;

namespace TalroTix.Licensing;

/// <summary>
/// The device-bound time anchor (bin/time.anchor): the newest time seen while a licence was in force, and the
/// activation clock (first start, the newest time seen, whether the first-start window applies). Each part carries
/// its own HMAC, so a copy from elsewhere or an edited value does not verify.
/// </summary>
internal static class LicenseTimeAnchor
{
    internal enum ActivationAnchor
    {
        /// <summary>No activation part is stored.</summary>
        Missing,
        /// <summary>The activation part verifies under the given key.</summary>
        Valid,
        /// <summary>An activation part is stored but does not verify under the given key.</summary>
        Foreign
    }

    internal sealed class AnchorData
    {
        [JsonProperty("licenseHighWater")] public long? LicenseHighWaterUnix { get; set; }
        [JsonProperty("licenseMac")] public string? LicenseMac { get; set; }
        [JsonProperty("activationHighWater")] public long? ActivationHighWaterUnix { get; set; }
        [JsonProperty("activationSeen")] public long? ActivationSeenUnix { get; set; }
        [JsonProperty("activationGrace")] public bool? ActivationGrace { get; set; }
        [JsonProperty("activationMac")] public string? ActivationMac { get; set; }
    }

    private const string FileName = "time.anchor";

    /// <summary>A clock this far behind the licence high-water still counts as the same time (clock drift).</summary>
    private static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(10);

    private static readonly object Gate = new();

    /// <summary>
    /// True when the clock reads earlier than the newest time seen under a licence (a rollback); otherwise the
    /// high-water is raised to now and false is returned. A missing or unverifiable part starts again from now.
    /// </summary>
    internal static bool CheckAndUpdate(string fingerprint)
    {
        lock (Gate)
        {
            var key = SHA256.HashData(Encoding.UTF8.GetBytes("license-anchor|" + fingerprint));
            var data = Read() ?? new AnchorData();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (data.LicenseHighWaterUnix is { } highWater && Mac(key, "license", highWater) == data.LicenseMac)
            {
                if (now < highWater - (long)RollbackTolerance.TotalSeconds)
                {
                    Log.Warning("LicenseTimeAnchor: the clock reads {Now:u}, before the last time seen under a licence ({HighWater:u}).",
                        DateTimeOffset.FromUnixTimeSeconds(now), DateTimeOffset.FromUnixTimeSeconds(highWater));
                    return true;
                }

                if (now <= highWater)
                    return false;
            }

            data.LicenseHighWaterUnix = now;
            data.LicenseMac = Mac(key, "license", now);
            Write(data);
            return false;
        }
    }

    /// <summary>The activation part and whether it verifies under <paramref name="key"/> (the data only when it does).</summary>
    internal static (ActivationAnchor State, AnchorData? Anchor) ReadActivation(byte[] key)
    {
        lock (Gate)
        {
            var data = Read();
            if (data?.ActivationMac is null)
                return (ActivationAnchor.Missing, null);

            return ActivationMacOf(key, data) == data.ActivationMac
                ? (ActivationAnchor.Valid, data)
                : (ActivationAnchor.Foreign, null);
        }
    }

    /// <summary>
    /// Raises the activation high-water to <paramref name="now"/>; records the first start and the window flag when
    /// the stored part has none. A part that does not verify under <paramref name="key"/> is replaced.
    /// </summary>
    internal static void AdvanceActivation(byte[] key, DateTimeOffset now, DateTimeOffset? firstSeen = null, bool? grace = null)
    {
        lock (Gate)
        {
            try
            {
                var data = Read() ?? new AnchorData();
                if (data.ActivationMac is null || ActivationMacOf(key, data) != data.ActivationMac)
                {
                    data.ActivationHighWaterUnix = null;
                    data.ActivationSeenUnix = null;
                    data.ActivationGrace = null;
                }

                var nowUnix = now.ToUnixTimeSeconds();
                if (data.ActivationHighWaterUnix is not { } highWater || nowUnix > highWater)
                    data.ActivationHighWaterUnix = nowUnix;
                if (data.ActivationSeenUnix is null && firstSeen is { } seen)
                    data.ActivationSeenUnix = seen.ToUnixTimeSeconds();
                if (data.ActivationGrace is null && grace is { } applies)
                    data.ActivationGrace = applies;

                data.ActivationMac = ActivationMacOf(key, data);
                Write(data);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "LicenseTimeAnchor: could not advance the activation anchor.");
            }
        }
    }

    private static string ActivationMacOf(byte[] key, AnchorData data)
        => Mac(key, "activation", data.ActivationHighWaterUnix, data.ActivationSeenUnix,
            data.ActivationGrace is null ? (long?)null : data.ActivationGrace.Value ? 1 : 0);

    private static string Mac(byte[] key, string part, params long?[] values)
    {
        using var hmac = new HMACSHA256(key);
        var canonical = part + "|" + string.Join('|', values);
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    private static AnchorData? Read()
    {
        try
        {
            var path = StationRuntime.ResolveStatePath(FileName);
            return File.Exists(path) ? JsonConvert.DeserializeObject<AnchorData>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "LicenseTimeAnchor: the anchor could not be read.");
            return null;
        }
    }

    private static void Write(AnchorData data)
    {
        try
        {
            File.WriteAllText(StationRuntime.ResolveStatePath(FileName), JsonConvert.SerializeObject(data));
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "LicenseTimeAnchor: the anchor could not be written.");
        }
    }
}
