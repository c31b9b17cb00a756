using System;
using System.IO;
using Serilog;
using TalroTix.Station;

namespace TalroTix.Licensing;

/// <summary>A lease issued by the licensing authority: its id, the signed token, the seat enforcement, the cluster activation id and its expiry (Unix seconds).</summary>
internal sealed record OnlineActivation(string Lid, string Token, string Enforcement, string? ClusterActivationId, long Exp);

/// <summary>
/// The broker's connection to the licensing authority (activate, validate, deactivate, telemetry) and its
/// instance id. The authority is not part of this build: this stand-in contacts nothing and refuses every
/// request (<see cref="LastStatusCode"/> 409, <see cref="LastErrorCode"/> <c>authority_unavailable</c>), so no
/// lease is ever issued through it. Its address comes from <c>CALROREL_LICENSE_AUTHORITY_URL</c>.
/// </summary>
internal static class OnlineLicenseClient
{
    internal const string AuthorityUrlEnvVar = "CALROREL_LICENSE_AUTHORITY_URL";
    internal const string ActivationCodeEnvVar = "CALROREL_ACTIVATION_CODE";
    internal const string DefaultAuthorityUrl = "https://license.vendor.example";
    private const string InstanceIdFileName = "instance-id";
    private const int RefusedStatus = 409;
    private const string RefusedCode = "authority_unavailable";

    private static readonly object Gate = new();
    private static string? _instanceId;

    /// <summary>The authority's base URL: the setting, else the default; trailing '/' removed.</summary>
    internal static string AuthorityUrl
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable(AuthorityUrlEnvVar);
            return string.IsNullOrWhiteSpace(raw) ? DefaultAuthorityUrl : raw.Trim().TrimEnd('/');
        }
    }

    /// <summary>True when an activation code is set (<c>CALROREL_ACTIVATION_CODE</c>).</summary>
    internal static bool HasActivationCode
        => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(ActivationCodeEnvVar));

    /// <summary>HTTP status of the last request (0: no response).</summary>
    internal static int LastStatusCode { get; private set; }

    /// <summary>Error code of the last refusal, if any.</summary>
    internal static string? LastErrorCode { get; private set; }

    /// <summary>
    /// This install's id: a GUID kept in the state directory (bin/instance-id), created on first use.
    /// </summary>
    internal static string InstanceId
    {
        get
        {
            lock (Gate)
            {
                return _instanceId ??= LoadOrCreateInstanceId();
            }
        }
    }

    /// <summary>Activates with <c>CALROREL_ACTIVATION_CODE</c>.</summary>
    internal static OnlineActivation? Activate()
        => Activate(Environment.GetEnvironmentVariable(ActivationCodeEnvVar));

    /// <summary>Activates with an activation code; null when refused.</summary>
    internal static OnlineActivation? Activate(string? activationCode) => Refuse("activate");

    /// <summary>Re-validates a lease; null when refused.</summary>
    internal static OnlineActivation? Validate(string lid, string? clusterActivationId, string? leaseToken) => Refuse("validate");

    /// <summary>Releases a seat; false when refused.</summary>
    internal static bool Deactivate(string lid, string? leaseToken) => Refuse("deactivate") is not null;

    /// <summary>Reports usage for a lease; false when refused.</summary>
    internal static bool ReportTelemetry(string lid, string? clusterActivationId, int? memberCount,
        Newtonsoft.Json.Linq.JObject? usage, string? leaseToken) => Refuse("telemetry") is not null;

    private static OnlineActivation? Refuse(string operation)
    {
        LastStatusCode = RefusedStatus;
        LastErrorCode = RefusedCode;
        Log.Debug("OnlineLicenseClient: {Operation} refused; the licensing authority ({Url}) is not available in this build.",
            operation, AuthorityUrl);
        return null;
    }

    private static string LoadOrCreateInstanceId()
    {
        string path;
        try
        {
            path = StationRuntime.ResolveStatePath(InstanceIdFileName);
        }
        catch (Exception ex)
        {
            // No base path yet: an id for this process only.
            Log.Debug(ex, "OnlineLicenseClient: no state directory for the instance id.");
            return Guid.NewGuid().ToString("D");
        }

        try
        {
            if (File.Exists(path))
            {
                var stored = File.ReadAllText(path).Trim();
                if (Guid.TryParse(stored, out var parsed))
                    return parsed.ToString("D");
            }

            var created = Guid.NewGuid().ToString("D");
            File.WriteAllText(path, created);
            return created;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "OnlineLicenseClient: could not read or write {Path}; using an id for this process only.", path);
            return Guid.NewGuid().ToString("D");
        }
    }
}
