using System;
using System.Globalization;

namespace TalroTix.Telemetry
{
  /// <summary>
  /// What the PREVIOUS run of this broker did, derived at startup from the
  /// marker files. The wire fields are snake_case.
  ///
  /// `uptime_sec` is DERIVED here and never stored, so it always agrees with
  /// the two timestamps it is computed from.
  /// </summary>
  public sealed record PreviousExit(
    string Reason, DateTime At, DateTime PreviousStartedAt, string ExceptionType)
  {
    /// <summary>Whole seconds the previous run was up.</summary>
    public long UptimeSec => Math.Max(0,
      (long)(At.ToUniversalTime() - PreviousStartedAt.ToUniversalTime()).TotalSeconds);

    // One invariant-culture 'Z' rendering, shared by this wire shape and the
    // previous_started_at field of the report.
    internal static string Iso(DateTime t) =>
      t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>The wire shape, snake_case with ISO timestamps.</summary>
    public object ToWire() => new
    {
      reason = Reason,
      at = Iso(At),
      uptime_sec = UptimeSec,
      started_at = Iso(PreviousStartedAt),
      exception_type = ExceptionType,
    };
  }
}
