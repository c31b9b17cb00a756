using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using TalroTix.Station;

namespace TalroTix.Licensing;

/// <summary>A lease issued by the licensing authority: its id, the signed token, the seat enforcement, the cluster activation id and its expiry (Unix seconds).</summary>
internal sealed record OnlineActivation(string Lid, string Token, string Enforcement, string? ClusterActivationId, long Exp);

/// <summary>
/// The broker's connection to the licensing authority (activate, validate, deactivate, telemetry) and its
/// instance id. Each call is one JSON POST to the authority at <c>CALROREL_LICENSE_AUTHORITY_URL</c>
/// (<c>/v1/activate</c>, <c>/v1/validate</c>, <c>/v1/deactivate</c>, <c>/v1/telemetry</c>; the lease token, when
/// held, goes as a bearer token). A lease answer is <c>{lid, token, enforcement, clusterActivationId, exp}</c>; a
/// refusal is an HTTP error whose body may carry <c>{"error": "&lt;code&gt;"}</c>. <see cref="LastStatusCode"/> is the
/// status of the last answer (0 when none came) and <see cref="LastErrorCode"/> its error code.
/// </summary>
internal static class OnlineLicenseClient
{
    internal const string AuthorityUrlEnvVar = "CALROREL_LICENSE_AUTHORITY_URL";
    internal const string ActivationCodeEnvVar = "CALROREL_ACTIVATION_CODE";
    internal const string DefaultAuthorityUrl = "https://license.vendor.example";
    private const string InstanceIdFileName = "instance-id";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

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
    internal static OnlineActivation? Activate(string? activationCode)
    {
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            LastStatusCode = 0;
            LastErrorCode = "no_activation_code";
            return null;
        }
        return ToActivation(Post("/v1/activate", new JObject { ["code"] = activationCode.Trim(), ["instanceId"] = InstanceId }, null));
    }

    /// <summary>Re-validates a lease; null when refused.</summary>
    internal static OnlineActivation? Validate(string lid, string? clusterActivationId, string? leaseToken)
        => ToActivation(Post("/v1/validate", new JObject
        {
            ["lid"] = lid, ["instanceId"] = InstanceId, ["clusterActivationId"] = clusterActivationId
        }, leaseToken));

    /// <summary>Releases a seat; false when refused.</summary>
    internal static bool Deactivate(string lid, string? leaseToken)
        => Post("/v1/deactivate", new JObject { ["lid"] = lid, ["instanceId"] = InstanceId }, leaseToken) is not null;

    /// <summary>Reports usage for a lease; false when refused.</summary>
    internal static bool ReportTelemetry(string lid, string? clusterActivationId, int? memberCount,
        JObject? usage, string? leaseToken)
        => Post("/v1/telemetry", new JObject
        {
            ["lid"] = lid, ["instanceId"] = InstanceId, ["clusterActivationId"] = clusterActivationId,
            ["memberCount"] = memberCount, ["usage"] = usage
        }, leaseToken) is not null;

    /// <summary>
    /// POSTs <paramref name="body"/> to the authority and waits for the answer. Returns the answer's JSON object
    /// (empty when it has no body) on a 2xx, else null with <see cref="LastStatusCode"/>/<see cref="LastErrorCode"/> set.
    /// </summary>
    private static JObject? Post(string path, JObject body, string? leaseToken)
    {
        var url = AuthorityUrl + path;
        LastErrorCode = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrEmpty(leaseToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", leaseToken);

            using var reply = Http.Send(request);
            LastStatusCode = (int)reply.StatusCode;
            using var reader = new StreamReader(reply.Content.ReadAsStream());
            var text = reader.ReadToEnd();
            JObject? answer = null;
            try { answer = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text); }
            catch (JsonException) { }

            if (reply.IsSuccessStatusCode)
            {
                if (answer is null) LastErrorCode = "invalid_response";
                return answer;
            }

            LastErrorCode = answer?.Value<string>("error");
            Log.Debug("OnlineLicenseClient: {Url} refused (HTTP {Status} {Code}).", url, LastStatusCode, LastErrorCode);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException
                                       or UriFormatException or IOException)
        {
            LastStatusCode = 0;
            Log.Debug(ex, "OnlineLicenseClient: could not reach {Url}.", url);
            return null;
        }
    }

    /// <summary>A lease answer as an <see cref="OnlineActivation"/>; null when it lacks the lease id or token.</summary>
    private static OnlineActivation? ToActivation(JObject? answer)
    {
        if (answer is null)
            return null;
        var lid = answer.Value<string>("lid");
        var token = answer.Value<string>("token");
        if (string.IsNullOrEmpty(lid) || string.IsNullOrEmpty(token))
        {
            LastErrorCode = "invalid_response";
            return null;
        }
        return new OnlineActivation(lid, token, answer.Value<string>("enforcement") ?? "hard",
            answer.Value<string>("clusterActivationId"), answer.Value<long?>("exp") ?? 0);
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
