using System.Collections.Generic;

namespace TalroTix.Telemetry.FleetMetrics;

/// <summary>
/// Wire shape of one PipelineErrors entry.
/// </summary>
public sealed record ErrorReportEntry(
    string Sig, string Component, string Source, long Count,
    long FirstSeenTicks, long LastSeenTicks, string Message)
{
    /// <summary>
    /// Initializers see the positional values, so an entry built without Fp or Template falls back
    /// to Sig and Message.
    /// </summary>
    public string Fp { get; init; } = Sig;        // defaults to the signature
    public string Template { get; init; } = Message;

    // Latest captured representatives; null when nothing captured.
    public IReadOnlyDictionary<string, string> Params { get; init; }
    // Connector family (route entries only).
    public string ConnectorType { get; init; }
    // Server-side classification.
    public ErrorCategory Category { get; init; } = ErrorCategory.Internal;
    public ErrorSeverity Severity { get; init; } = ErrorSeverity.Error;
    public bool Transient { get; init; }
    /// <summary>
    /// ErrorEntry.ToReport already cuts Hint to 300 characters before it reaches this field.
    /// </summary>
    public string Hint { get; init; }                  // ≤ 300 chars enforced server-side
    public string ExceptionType { get; init; }
    public string Frame { get; init; }
    public IReadOnlyDictionary<string, string> Context { get; init; }
    // Per-source counts, Count desc, ordinal name asc.
    public IReadOnlyList<ErrorSourceEntry> Sources { get; init; }
    /// <summary>
    /// Zero when no source was dropped; otherwise the summed counts of the sources left out of
    /// Sources.
    /// </summary>
    public long SourcesOmitted { get; init; }           // counts beyond the source cap
    public IReadOnlyList<CollapsedError> Collapsed { get; init; }
    /// <summary>
    /// Null means no reconnect figure was attached to this entry, which is distinct from zero.
    /// </summary>
    public long? Reconnects { get; init; }
}
