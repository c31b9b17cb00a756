namespace TalroTix.Things;

/// <summary>A problem found while rewriting Thing source, at a line and column.</summary>
public sealed record ThingRewriteIssue(int Line, int Column, string Message);

/// <summary>Rewritten Thing source and the issues found while rewriting it.</summary>
public sealed record ThingRewriteResult(string Code, IReadOnlyList<ThingRewriteIssue> Issues);
