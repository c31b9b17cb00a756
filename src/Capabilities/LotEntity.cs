namespace TalroTix.Capabilities;

/// <summary>
/// One top-level entity split out of a LoT definition.
///
/// The member is handed over <i>verbatim</i>: the split is by slicing the source text,
/// so the published member is the exact text the caller submitted.
/// </summary>
public sealed class LotEntity
{
    /// <summary>Which definition statement introduced the member.</summary>
    public required LotEntityKind Kind { get; init; }

    /// <summary>The quoted name, unquoted.</summary>
    public required string Name { get; init; }

    /// <summary>The exact source lines of the member.</summary>
    public required string Source { get; init; }

    /// <summary>
    /// The broker command that adds this member — for example <c>-addModel</c>. Knowing the
    /// token is what lets a caller add or remove the single member without restating the
    /// whole definition.
    /// </summary>
    public required string AddToken { get; init; }

    /// <summary>The matching removal command: <c>-removeModel</c>, <c>-removeRoute</c>, and so on.</summary>
    public required string RemoveToken { get; init; }
}
