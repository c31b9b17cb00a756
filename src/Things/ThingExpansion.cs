namespace TalroTix.Things;

/// <summary>
/// A Thing with every clause substituted (<c>thing-expansion.md</c> §10.1–10.2). Plain
/// immutable data; serialises to the JSON contract in §15.4.
/// </summary>
/// <param name="Root">The Thing's own name.</param>
/// <param name="Children">One <see cref="ExpandedChild"/> per non-<c>use</c> child clause.</param>
/// <param name="Tree">The full <c>ns</c> / <c>use</c> tree; <c>null</c> when there is neither.</param>
/// <param name="Diagnostics">Every problem found; empty when clean.</param>
/// <param name="Uses">The <c>use</c> templates the expansion consumed — a template's consumer list.</param>
public sealed record ThingExpansion(
    string Root,
    IReadOnlyList<ExpandedChild> Children,
    ExpandedInstance? Tree,
    IReadOnlyList<ThingDiagnostic> Diagnostics,
    IReadOnlySet<string> Uses)
{
    /// <summary>
    /// The typed siblings in deploy order (<c>thing-read-surface.md</c> §3.2): Route, Model and
    /// Agent before Action, Action before Rule, Panel last. Deterministic.
    /// </summary>
    public static IReadOnlyList<ThingClauseKind> DeployOrder { get; } =
        [ThingClauseKind.Route, ThingClauseKind.Model, ThingClauseKind.Agent,
         ThingClauseKind.Action, ThingClauseKind.Rule, ThingClauseKind.Panel];

    /// <summary>True when any diagnostic is an error; warnings do not count.</summary>
    public bool HasErrors => Diagnostics.Any(d => d.IsError);
}

/// <summary>One node of the <c>ns</c> / <c>use</c> tree (<c>thing-expansion.md</c> §10.2).</summary>
/// <param name="Name">The instance's local name (may be unexpanded, e.g. <c>battery-$slot</c>).</param>
/// <param name="Chain">The §9 instance chain; empty at the top.</param>
/// <param name="Template">The primitive or METHOD used.</param>
/// <param name="Path">The rendered bridge path, when reachable.</param>
/// <param name="ResolvedParams">The instance's bindings (inherited included).</param>
/// <param name="Children">This node's expanded model refs.</param>
/// <param name="Instances">This node's nested instances.</param>
public sealed record ExpandedInstance(
    string Name,
    string Chain,
    string Template,
    string Path,
    IReadOnlyDictionary<string, string> ResolvedParams,
    IReadOnlyList<ExpandedChild> Children,
    IReadOnlyList<ExpandedInstance> Instances)
{
}
