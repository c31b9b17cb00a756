using System.Collections.Generic;

namespace TalroTix.Telemetry.FleetMetrics
{
    /// <summary>
    /// The result of classifying one error row: category, severity, whether a
    /// retry can help, an optional message template with its parameters, and an
    /// optional operator hint.
    /// </summary>
    public sealed record ErrorClassification(
        ErrorCategory Category,
        ErrorSeverity Severity,
        bool Transient,
        string? Template,
        IReadOnlyDictionary<string, string>? Params,
        string? Hint);
}
