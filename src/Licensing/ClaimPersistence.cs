using System;
using TalroTix.Helpers;
using TalroTix.Station;
using Newtonsoft.Json;
using Serilog;

namespace TalroTix.Licensing;

/// <summary>
/// The state that has to survive a restart. A pending claim is the whole problem:
/// lose the device code and the user is holding a code nothing can approve.
/// The file is written through <see cref="StationRuntime"/>.
/// </summary>
internal sealed class PersistedClaim
{
    [JsonProperty("deviceCode")]
    public string DeviceCode { get; set; } = "";

    [JsonProperty("userCode")]
    public string UserCode { get; set; } = "";

    [JsonProperty("verificationUriComplete")]
    public string VerificationUriComplete { get; set; } = "";

    /// <summary>
    /// Seconds between polls; 5 when the file does not set it.
    /// </summary>
    [JsonProperty("interval")]
    public int IntervalSeconds { get; set; } = 5;

    [JsonProperty("createdAt")]
    public DateTime CreatedAtUtc { get; set; }

    [JsonProperty("expiresAt")]
    public DateTime ExpiresAtUtc { get; set; }

    /// <summary>
    /// An activation code waiting to be applied.
    /// </summary>
    [JsonProperty("pendingActivationCode")]
    public string? PendingActivationCode { get; set; }

    /// <summary>
    /// The enrollment credential that activation handed down, waiting to be tested and recorded.
    /// </summary>
    [JsonProperty("pendingEnrollmentToken")]
    public string? PendingEnrollmentToken { get; set; }

    /// <summary>
    /// A trial code waiting to be started.
    /// </summary>
    [JsonProperty("pendingTrialCode")]
    public string? PendingTrialCode { get; set; }

    /// <summary>
    /// Null until the claim is approved.
    /// </summary>
    [JsonProperty("approvedAt")]
    public DateTime? ApprovedAtUtc { get; set; }
}

internal static class ActivationClaimStore
{
    internal const string FileName = "activation-claim.enc";
    internal const string LockFileName = "activation-claim.lock";

    internal static string Path => StationRuntime.ResolveStatePath(FileName);

    internal static PersistedClaim? Load()
    {
        try
        {
            var path = Path;
            if (!System.IO.File.Exists(path)) return null;
            var config = StationRuntime.ReadFromJsonFile<AssetRuntimeConfiguration>(path);
            // The claim is stored wrapped in a configuration object; its inner config is
            // re-serialised and read back as a claim.
            if (config?.config is null) return null;
            var claim = JsonConvert.DeserializeObject<PersistedClaim>(config.config.ToString()!);
            // A claim with a blank device code cannot be polled, so it is treated as no claim at
            // all.
            return claim is not null && !string.IsNullOrWhiteSpace(claim.DeviceCode) ? claim : null;
        }
        catch (Exception ex)
        {
            // Any read or decrypt failure yields null, so the caller starts over with a fresh
            // claim instead of stopping.
            Log.Debug(ex, "Activation: the claim file could not be read; a new claim will be created.");
            return null;
        }
    }

    internal static void Save(PersistedClaim claim)
    {
        try
        {
            // Failing to save is logged rather than thrown.
            if (StationRuntime.CreateOrUpdateConfig(claim, Path, false, true) is null)
                Log.Warning("Activation: could not persist the activation claim; a restart will create a new link.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Activation: could not persist the activation claim; a restart will create a new link.");
        }
    }

    internal static void Delete()
    {
        try
        {
            var path = Path;
            // Deleting a file that does not exist is not an error, so calling this twice is
            // harmless.
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }
        catch (Exception ex) { Log.Debug(ex, "Activation: could not delete the claim file."); }
    }

    /// <summary>
    /// Claims the right to poll the token endpoint with this install's device code.
    ///
    /// The lock lives in the state directory rather than in memory so that it also holds across
    /// processes. Returns null when another process holds it.
    /// </summary>
    internal static System.IO.FileStream? TryAcquirePollerLock()
    {
        try
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!, LockFileName);
            // FileShare.None makes a second open fail with an IOException while this stream is
            // open, which is what turns the file into a lock; the caller must keep the stream
            // alive and dispose it to release the lock.
            return new System.IO.FileStream(path,
                System.IO.FileMode.OpenOrCreate,
                System.IO.FileAccess.ReadWrite,
                System.IO.FileShare.None,
                bufferSize: 1,
                // Gone with the process that opened it.
                System.IO.FileOptions.DeleteOnClose);
        }
        catch (System.IO.IOException) { return null; }
        catch (System.UnauthorizedAccessException) { return null; }
    }
}

internal readonly record struct ClaimActivationResult(bool Success, bool Retryable, string Message);
