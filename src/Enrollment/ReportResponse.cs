namespace TalroTix.Enrollment;

/// <summary>
/// Result of one periodic status report to the central server.
/// </summary>
public readonly record struct ReportResponse(ReportOutcome Outcome, bool? MetricsEnabled = null, Uri? AnsweredFrom = null, Uri? TokenFrom = null);
