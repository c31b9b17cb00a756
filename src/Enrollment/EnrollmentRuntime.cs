/*
 * Enrolls this broker with the platform and then reports its status on a fixed cadence. A token
 * reaches the exchange in one of two ways: the enrollment command passes it in and blocks until
 * the exchange finishes, or EnrollmentRuntime's hosted loop retries on its own. A granted exchange
 * stores a credential in a static field, and BrokerReportRuntime reads that field each interval to
 * send a report with a bearer header. A rejected report clears the credential, and
 * EnrollmentRuntime's next cycle then exchanges the token again.
 * EnrollmentDiagnostics.PendingReason holds the latest reason why enrollment is not in force.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Serilog;
using TalroTix.Commands;
using TalroTix.Licensing;
using TalroTix.MQTT;
using TalroTix.Station;
using TalroTix.Telemetry.FleetMetrics;

namespace TalroTix.Enrollment;

/// <summary>The platform's verdict on an enrollment (token exchange).</summary>
public enum EnrollmentStatus
{
    /// <summary>
    /// Granted is the enum's zero value, so an answer body with no "status" field deserializes as
    /// Granted. ExchangeAsync still requires a non-empty credential before it treats the answer as
    /// a grant.
    /// </summary>
    Granted,
    Denied,
    Pending,
    /// <summary>
    /// Set locally, not by the platform, when the request fails, times out, or the answer is not
    /// valid JSON.
    /// </summary>
    Unreachable
}

/// <summary>Answer of the platform to an enrollment; only Status and Message cross the wire besides the credential.</summary>
public sealed class EnrollmentResponse
{
    [JsonPropertyName("status")]
    public EnrollmentStatus Status { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Becomes the bearer token that BrokerReportRuntime sends with every report.
    /// </summary>
    [JsonPropertyName("credential")]
    public string? Credential { get; set; }

    /// <summary>The address that answered (not wire data).</summary>
    [JsonIgnore]
    public Uri? AnsweredFrom { get; set; }
}

/// <summary>Why enrollment is not (yet) in force, for the licence status; null when nothing is pending.</summary>
public static class EnrollmentDiagnostics
{
    /// <summary>
    /// Volatile because the hosted loops, the command path and readers of the licence status run on
    /// different threads.
    /// </summary>
    private static volatile string? _pendingReason;

    public static string? PendingReason
    {
        get => _pendingReason;
        internal set => _pendingReason = value;
    }
}

/// <summary>
/// The hosts whose answers count as the Calrorel platform: the default portal's host and its
/// subdomains, over https only. Answers from any other address (e.g. a test platform on this
/// machine) never register the broker.
/// </summary>
public static class TrustedPlatformHosts
{
    /// <summary>
    /// Computed once, when the type is first used, from the default portal address.
    /// </summary>
    private static readonly string TrustedHost = new Uri(BrokerActivation.DefaultPortalBaseUrl).Host;

    public static bool IsTrusted(Uri? answeredFrom)
    {
        // An http answer never counts, even when it comes from the trusted host.
        if (answeredFrom == null || answeredFrom.Scheme != Uri.UriSchemeHttps)
            return false;
        var host = answeredFrom.Host;
        // The leading dot requires a real subdomain: with trusted host "example.com",
        // "eu.example.com" matches but "badexample.com" does not.
        return host.Equals(TrustedHost, StringComparison.OrdinalIgnoreCase)
               || host.EndsWith("." + TrustedHost, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// The <c>-enroll &lt;token&gt;</c> command: stages a token on the running broker and exchanges it at once.
/// </summary>
public static class EnrollmentWatcher
{
    public static CommandResult StageEnrollmentToken(string token)
    {
        var result = new CommandResult();
        var config = Config.MQTTConfig;
        // The token is checked before the configuration, so a missing argument gets the usage text
        // even when no configuration is loaded.
        if (string.IsNullOrWhiteSpace(token))
        {
            result.Success = false;
            result.Message = "Usage: -enroll <token>";
            return result;
        }
        if (config == null)
        {
            result.Success = false;
            result.Message = "The broker configuration is not loaded.";
            return result;
        }

        // Creates the section if it is missing and changes the live configuration in place, so the
        // hosted loops see the new token on their next read.
        config.Enrollment ??= new EnrollmentConfiguration();
        config.Enrollment.Token = token.Trim();
        config.Enrollment.Enabled = true;
        // Validation runs before any network call, which turns away, for example, a plain-http
        // address to a remote host.
        var errors = config.Enrollment.Validate().ToList();
        if (errors.Count > 0)
        {
            result.Success = false;
            result.Message = string.Join(" ", errors);
            return result;
        }

        // Blocks the command synchronously. With CancellationToken.None, only the HTTP client's
        // 20-second timeout limits the wait.
        var response = EnrollmentRuntime.ExchangeAsync(config, CancellationToken.None).GetAwaiter().GetResult();
        result.Success = response.Status == EnrollmentStatus.Granted;
        result.Message = response.Status == EnrollmentStatus.Granted
            ? "Enrolled with the Calrorel platform."
            : $"Enrollment not granted ({response.Status}): {response.Message}";
        return result;
    }
}

/// <summary>
/// Enrollment with the Calrorel platform: exchanges the configured token for a credential (POST
/// {PlatformBaseUrl}/api/v1/enroll) and keeps it in memory. A grant registers the broker only when
/// it comes from a trusted platform host (LicenseManager decides). Runs as a hosted service that
/// retries a pending enrollment on the report cadence.
/// </summary>
public sealed class EnrollmentRuntime : BackgroundService
{
    /// <summary>
    /// A timeout on this client surfaces as TaskCanceledException, which ExchangeAsync reports as
    /// Unreachable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Held only in memory, so the broker must exchange its token again after every restart.
    /// </summary>
    private static volatile string? _credential;
    /// <summary>
    /// Starts at zero, so a wait runs for the full interval unless Nudge releases the semaphore
    /// first.
    /// </summary>
    private static readonly SemaphoreSlim Wake = new(0);

    internal static string? Credential => _credential;

    /// <summary>Applied while the configuration loads: records why enrollment is still pending.</summary>
    public static void ApplyAtBoot(MqttServiceConfiguration config)
    {
        var enrollment = config?.Enrollment;
        // The property pattern also matches a null configuration or a null section, and both clear
        // the reason.
        if (enrollment is not { Enabled: true })
        {
            EnrollmentDiagnostics.PendingReason = null;
            return;
        }
        EnrollmentDiagnostics.PendingReason = string.IsNullOrWhiteSpace(enrollment.Token)
            ? "no enrollment token configured"
            : "waiting for the platform to confirm the enrollment token";
    }

    public static bool IsEnrolled(MqttServiceConfiguration config)
        => config?.Enrollment is { Enabled: true } && _credential != null;

    /// <summary>
    /// Tries the entry assembly's informational version first, then the executing assembly's
    /// version, then "0.0.0".
    /// </summary>
    public static string AssemblyVersion()
        => Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
           ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
           ?? "0.0.0";

    /// <summary>Licence hooks: each asks for an exchange/report now instead of at the next tick.</summary>
    public static void OnActivatedByCommand() => Nudge();
    public static void OnFreshLease() => Nudge();
    public static void OnLicenceRefreshed() => Nudge();

    private static void Nudge()
    {
        // Releases only when no signal is already waiting, so several nudges before the next wait
        // cause one early wake-up, not several.
        if (Wake.CurrentCount == 0)
            Wake.Release();
    }

    /// <summary>Exchanges the token with the platform; an unreachable platform answers Unreachable.</summary>
    internal static async Task<EnrollmentResponse> ExchangeAsync(MqttServiceConfiguration config, CancellationToken cancellationToken)
    {
        var enrollment = config.Enrollment;
        // Returns Denied without any network call if the section is off, has no token, or has an
        // address that is neither https nor loopback http.
        if (enrollment is not { Enabled: true } || string.IsNullOrWhiteSpace(enrollment.Token)
            || !EnrollmentConfiguration.IsTlsOrLocalHttp(enrollment.PlatformBaseUrl))
        {
            return new EnrollmentResponse { Status = EnrollmentStatus.Denied, Message = "Enrollment is not configured." };
        }

        var address = new Uri(enrollment.PlatformBaseUrl!.TrimEnd('/') + "/api/v1/enroll");
        EnrollmentResponse response;
        try
        {
            using var reply = await Http.PostAsJsonAsync(address, new
            {
                token = enrollment.Token,
                instanceId = StationRuntime.id,
                version = StationRuntime.Version ?? AssemblyVersion()
            }, cancellationToken).ConfigureAwait(false);
            if (!reply.IsSuccessStatusCode)
            {
                // Any non-2xx status counts as Denied, not Unreachable; a 503, for example, gives
                // "The platform answered 503."
                response = new EnrollmentResponse { Status = EnrollmentStatus.Denied, Message = $"The platform answered {(int)reply.StatusCode}." };
            }
            else
            {
                // A JSON null body becomes Denied.
                response = await reply.Content.ReadFromJsonAsync<EnrollmentResponse>(cancellationToken).ConfigureAwait(false)
                           ?? new EnrollmentResponse { Status = EnrollmentStatus.Denied, Message = "Empty answer." };
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            response = new EnrollmentResponse { Status = EnrollmentStatus.Unreachable, Message = ex.Message };
        }
        // Records the address that was requested, which is what the trust check later sees.
        response.AnsweredFrom = address;

        if (response.Status == EnrollmentStatus.Granted && !string.IsNullOrEmpty(response.Credential))
        {
            _credential = response.Credential;
            EnrollmentDiagnostics.PendingReason = null;
            // Passes the answering address on, so any trust decision happens there and not here.
            LicenseManager.NoteEnrollmentConfirmedBy(address);
        }
        else
        {
            // Downgrades a grant that has no credential, so callers such as the enrollment command
            // report a failure.
            if (response.Status == EnrollmentStatus.Granted)
                response.Status = EnrollmentStatus.Denied;
            // The status name is lower-cased, giving for example "enrollment unreachable:
            // <message>".
            EnrollmentDiagnostics.PendingReason = $"enrollment {response.Status.ToString().ToLowerInvariant()}: {response.Message}";
        }
        return response;
    }

    internal static void DropCredential(string reason)
    {
        // With the credential gone, the next EnrollmentRuntime cycle exchanges the token again and
        // reports stop until that exchange succeeds.
        _credential = null;
        EnrollmentDiagnostics.PendingReason = reason;
    }

    internal static async Task WaitForNextTickAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        // Returns when the interval elapses or when a nudge arrives. Stopping throws
        // OperationCanceledException, which the loop catches to exit.
        await Wake.WaitAsync(interval, cancellationToken).ConfigureAwait(false);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var config = Config.MQTTConfig;
            // Clamps the interval: a configured 10 becomes 30 seconds, and a missing section uses
            // 300.
            var interval = TimeSpan.FromSeconds(Math.Max(EnrollmentConfiguration.MinReportIntervalSeconds,
                config?.Enrollment?.ReportIntervalSeconds ?? 300));
            try
            {
                // Once a credential is held, the loop only waits and makes no further exchanges.
                if (config?.Enrollment is { Enabled: true } && _credential == null)
                {
                    var response = await ExchangeAsync(config, stoppingToken).ConfigureAwait(false);
                    if (response.Status != EnrollmentStatus.Granted)
                        Log.Information("Enrollment: {Status} ({Message})", response.Status, response.Message);
                }
                await WaitForNextTickAsync(interval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only cancellation from stopping exits the loop; any other cancellation goes to
                // the general handler.
                return;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Enrollment cycle failed");
                // Waits one interval before retrying after an unexpected failure, and exits
                // quietly if the service is stopped during that wait.
                try { await Task.Delay(interval, stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }
}

/// <summary>
/// The periodic status report of an enrolled broker (POST {PlatformBaseUrl}/api/v1/report with the
/// credential). A report rejected by identity drops the credential; the answer may carry the
/// portal's fleet-metrics toggle.
/// </summary>
public sealed class BrokerReportRuntime : BackgroundService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    internal static async Task<ReportResponse> SendReportAsync(MqttServiceConfiguration config, string credential, CancellationToken cancellationToken)
    {
        // Called only after the loop has confirmed that enrollment is on and a credential is
        // present.
        var address = new Uri(config.Enrollment!.PlatformBaseUrl!.TrimEnd('/') + "/api/v1/report");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, address)
            {
                Content = JsonContent.Create(new
                {
                    instanceId = StationRuntime.id,
                    version = StationRuntime.Version ?? EnrollmentRuntime.AssemblyVersion(),
                    activation = LicenseManager.CurrentActivationState.ToString(),
                    fleetMetrics = FleetMetricsRuntime.State.ToWire()
                })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
            using var reply = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Only 401 and 403 count as revocation; every other failure is treated as temporary.
            if (reply.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                return new ReportResponse(ReportOutcome.CredentialRevoked, null, address);
            if (!reply.IsSuccessStatusCode)
                return new ReportResponse(ReportOutcome.Failed, null, address);
            var body = await reply.Content.ReadFromJsonAsync<ReportBody>(cancellationToken).ConfigureAwait(false);
            // Only a null body falls back to Sent. A body with no "outcome" field gets the enum's
            // default value.
            return new ReportResponse(body?.Outcome ?? ReportOutcome.Sent, body?.MetricsEnabled, address);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return new ReportResponse(ReportOutcome.Failed, null, address);
        }
    }

    private sealed class ReportBody
    {
        [JsonPropertyName("outcome")]
        public ReportOutcome Outcome { get; set; }

        [JsonPropertyName("metrics_enabled")]
        public bool? MetricsEnabled { get; set; }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var config = Config.MQTTConfig;
            var interval = TimeSpan.FromSeconds(Math.Max(EnrollmentConfiguration.MinReportIntervalSeconds,
                config?.Enrollment?.ReportIntervalSeconds ?? 300));
            try
            {
                // Waits before sending, so the first report goes out one full interval after
                // start-up. The configuration used for the report was read before this wait.
                await Task.Delay(interval, stoppingToken).ConfigureAwait(false);
                var credential = EnrollmentRuntime.Credential;
                // continue returns to the top of the loop, where the next delay spaces out the
                // checks while the broker is not enrolled.
                if (config?.Enrollment is not { Enabled: true } || credential == null)
                    continue;

                var response = await SendReportAsync(config, credential, stoppingToken).ConfigureAwait(false);
                // A Failed outcome changes nothing; the same credential is tried again after the
                // next interval.
                switch (response.Outcome)
                {
                    case ReportOutcome.CredentialRevoked:
                        EnrollmentRuntime.DropCredential("the platform no longer recognises this broker's credential");
                        Log.Warning("Enrollment: the platform rejected the report; the credential was dropped.");
                        break;
                    case ReportOutcome.Sent:
                        // Passes the portal's toggle on as-is, which may be null when the answer
                        // did not carry one.
                        FleetMetricsRuntime.ApplyRemote(response.MetricsEnabled, config);
                        break;
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // No extra backoff is needed here, because the delay at the top of the loop
                // already spaces out the retries.
                Log.Warning(ex, "Broker report failed");
            }
        }
    }
}
