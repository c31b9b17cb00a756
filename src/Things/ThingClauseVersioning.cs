namespace TalroTix.Things;

/// <summary>
/// Parsed direct child clause with its kind, name and source code.
/// </summary>
public sealed record ThingChildSource(
    ThingClauseKind Kind,
    string Name,
    string Code);

/// <summary>
/// Concrete parser diagnostic for a direct child clause. The kind is absent when
/// the clause kind is not known.
/// </summary>
public sealed record ThingChildFinding(
    ThingClauseKind? Kind,
    string Name,
    int Line,
    int Column,
    string Message,
    ThingDiagnosticSeverity Severity);

/// <summary>Counted runtime resource cost for a direct child clause.</summary>
public readonly record struct ThingChildCost(
    int RouteEvents,
    bool NeedsAdvancedTier);
