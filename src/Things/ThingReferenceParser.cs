namespace TalroTix.Things;

/// <summary>
/// The result of resolving path references in one source body: the outcome, the resulting
/// text, and an error message when the resolution failed.
/// </summary>
public sealed record ThingReferenceResolution(ThingReferenceOutcome Outcome, string Text, string? Error = null);

/// <summary>A span of source text, by start offset and length.</summary>
public readonly record struct ThingTextSpan(int Start, int Length)
{
    public int End => Start + Length;

    /// <summary>
    /// Half-open intervals, so spans that only touch do not overlap. Example: (2,3) ends at 5 and
    /// does not overlap a span starting at 5, but does overlap (4,1).
    /// </summary>
    public bool Overlaps(int start, int length) => start < End && Start < start + length;
}
