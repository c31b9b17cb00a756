namespace TalroTix.Things
{
    /// <summary>
    /// One model-language program produced by expanding a <c>thing</c> definition.
    /// </summary>
    /// <param name="Kind">The kind of the clause that produced this program.</param>
    /// <param name="Name">The produced program's root name.</param>
    /// <param name="Clause">The triggering clause's text.</param>
    /// <param name="Chain">The provenance chain prefix the program starts with.</param>
    /// <param name="Template">The chosen template, if one was resolved, else <see langword="null"/>.</param>
    /// <param name="Code">The program's code.</param>
    /// <param name="Hash">The program's fingerprint.</param>
    public sealed record ExpandedChild(
        ThingClauseKind Kind,
        string Name,
        string Clause,
        string Chain,
        string? Template,
        string Code,
        string Hash);
}
