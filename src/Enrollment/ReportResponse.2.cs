using System.Text.Json.Serialization;


namespace TalroTix.Enrollment;

/// <summary>
/// Response payload carrying the server's verdict for a reported instance.
/// </summary>
/// <param name="Outcome">
/// The server's verdict for the reported instance.
/// </param>
/// <param name="MetricsEnabled">
/// Optional metrics setting; <c>null</c> when the response carries no decision.
/// </param>
public readonly record struct ReportResponse(
    [property: JsonPropertyName("outcome")]          ReportOutcome Outcome,
    [property: JsonPropertyName("metrics_enabled")]  bool?         MetricsEnabled = null
);
