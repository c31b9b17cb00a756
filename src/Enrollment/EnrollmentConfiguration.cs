using TalroTix.Telemetry.FleetMetrics;

namespace TalroTix.Enrollment;

/// <summary>
/// The <c>Enrollment</c> section of the broker configuration: whether this broker enrolls with the
/// Calrorel platform, where the platform is, the enrollment token and the report cadence.
/// </summary>
public class EnrollmentConfiguration
{
    /// <summary>Environment variable carrying an enrollment token; setting it turns enrollment on.</summary>
    public const string TokenEnvVar = "CALROREL_ENROLLMENT_TOKEN";
    /// <summary>Environment variable overriding <see cref="PlatformBaseUrl"/>.</summary>
    public const string PlatformUrlEnvVar = "CALROREL_PLATFORM_URL";
    /// <summary>Environment variable that turns enrollment off (off/false/0/no/disabled).</summary>
    public const string EnabledEnvVar = "CALROREL_ENROLLMENT";

    public const int MinReportIntervalSeconds = 30;

    public bool Enabled { get; set; }

    /// <summary>Base address of the platform; https, or http only to this machine.</summary>
    public string? PlatformBaseUrl { get; set; }

    /// <summary>The enrollment token handed out by the platform (exchanged for a credential).</summary>
    public string? Token { get; set; }

    public int ReportIntervalSeconds { get; set; } = 300;

    /// <summary>Fleet metrics settings; a missing section counts as allowed.</summary>
    public FleetMetricsConfiguration? Metrics { get; set; }

    public void ApplyEnvironmentOverrides()
    {
        var token = Environment.GetEnvironmentVariable(TokenEnvVar);
        if (!string.IsNullOrWhiteSpace(token))
        {
            Token = token.Trim();
            Enabled = true;
        }

        var url = Environment.GetEnvironmentVariable(PlatformUrlEnvVar);
        if (!string.IsNullOrWhiteSpace(url))
            PlatformBaseUrl = url.Trim();

        if (IsOptedOut(Environment.GetEnvironmentVariable(EnabledEnvVar)))
            Enabled = false;
    }

    public IEnumerable<string> Validate()
    {
        var errors = new List<string>();
        if (!Enabled)
            return errors;
        if (string.IsNullOrWhiteSpace(PlatformBaseUrl))
            errors.Add("Enrollment.PlatformBaseUrl is required when enrollment is enabled.");
        else if (!IsTlsOrLocalHttp(PlatformBaseUrl))
            errors.Add($"Enrollment.PlatformBaseUrl '{PlatformBaseUrl}' must be https (http is allowed only to loopback).");
        if (ReportIntervalSeconds < MinReportIntervalSeconds)
            errors.Add($"Enrollment.ReportIntervalSeconds must be at least {MinReportIntervalSeconds}.");
        return errors;
    }

    /// <summary>True for an opt-out value: off, false, 0, no or disabled (any case).</summary>
    public static bool IsOptedOut(string? value)
    {
        var v = value?.Trim();
        if (string.IsNullOrEmpty(v))
            return false;
        return v.Equals("off", StringComparison.OrdinalIgnoreCase)
               || v.Equals("false", StringComparison.OrdinalIgnoreCase)
               || v == "0"
               || v.Equals("no", StringComparison.OrdinalIgnoreCase)
               || v.Equals("disabled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True for an absolute https address, or an http address whose host is this machine.</summary>
    public static bool IsTlsOrLocalHttp(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return false;
        if (uri.Scheme == Uri.UriSchemeHttps)
            return true;
        return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
    }
}
