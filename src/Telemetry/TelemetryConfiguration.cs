using System;
using System.Text.Json.Serialization;

namespace TalroTix.Telemetry
{
  /// <summary>
  /// Telemetry is ENABLED by default. Whether the broker has any say at all is
  /// what the opt-out is - see `OptOutReason`. A bare greeting that says only
  /// what the fleet screen needs to know is exactly what a new installation tells
  /// about itself even before the customer's organisation has been enrolled.
  /// </summary>
  public class TelemetryConfiguration
  {
    /// <summary>Per-machine opt-out: an opt-out value disables telemetry. Unset → enabled.</summary>
    public const string TelemetryEnvVar = "CALROREL_TELEMETRY";

    /// <summary>Industry-standard opt-out (https://consoledonottrack.com). The value "1" disables.</summary>
    public const string DoNotTrackEnvVar = "DO_NOT_TRACK";

    /// <summary>
    /// What is asking for the broker to say nothing, or null for saying something.
    /// The environment wins over the file: an unattended installation is
    /// silenced by a variable it cannot be stopped from setting, and an engineer wiring a broker
    /// into a lab at a desk has one knob rather than three.
    /// </summary>
    public static string OptOutReason(TelemetryConfiguration file, Func<string, string> env)
    {
      // The broker's own variable is checked first, so it is the reason named when several
      // opt-outs are set at once.
      if (TalroTix.Enrollment.EnrollmentConfiguration.IsOptedOut(env(TelemetryEnvVar)))
        return TelemetryEnvVar;
      // Only exactly "1" after trimming disables; "true" or "yes" leave telemetry on.
      if (env(DoNotTrackEnvVar)?.Trim() == "1")
        return DoNotTrackEnvVar;
      // A missing configuration section (null) does not opt out; only an explicit false does.
      if (file is { Enabled: false })
        return "Telemetry.Enabled";
      return null;
    }

    /// <summary>
    /// Yes unless silenced. DEFAULT ON, on purpose - this decides whether a broker says anything, so
    /// read the paragraph above before assuming "off" was meant.
    /// </summary>
    public bool Enabled { get; set; } = true;
  }
}
