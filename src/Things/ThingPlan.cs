namespace TalroTix.Things;

/// <summary>
/// One planned action for a thing.
/// </summary>
public sealed record ThingPlanStep(
    ThingPlanAction Action,
    ThingClauseKind Kind,
    string Name,
    string? Clause,
    string? Chain,
    string? Code,
    string? Hash)
{
    /// <summary>True when the step is applied in place.</summary>
    public bool InPlace { get; init; }
}

/// <summary>
/// Declarative plan of reconciling a thing file against applied state.
/// </summary>
public sealed record ThingPlan(
    string? Root,
    IReadOnlyList<ThingPlanStep> Steps,
    IReadOnlyList<ThingDiagnostic> Errors,
    ThingManifest Manifest)
{
    /// <summary>Deploy steps: create, replace, or adopt.</summary>
    public IReadOnlyList<ThingPlanStep> Deploys =>
        [.. Steps
            .Where(s => s.Action is ThingPlanAction.Add or ThingPlanAction.Update or ThingPlanAction.Adopt)];

    /// <summary>Children to remove.</summary>
    public IReadOnlyList<ThingPlanStep> Removals =>
        [.. Steps.Where(s => s.Action == ThingPlanAction.Remove)];

    /// <summary>Children already matching the declared definition.</summary>
    public IReadOnlyList<ThingPlanStep> Unchanged =>
        [.. Steps.Where(s => s.Action == ThingPlanAction.Unchanged)];

    /// <summary>Existing children taken over by this thing.</summary>
    public IReadOnlyList<ThingPlanStep> Adoptions =>
        [.. Steps.Where(s => s.Action == ThingPlanAction.Adopt)];

    /// <summary>
    /// Errors do not clear Steps, so callers should check this before applying any step.
    /// </summary>
    public bool HasErrors => Errors.Count > 0;

    /// <summary>Nothing to deploy or remove (already converged, or no steps).</summary>
    public bool IsNoOp =>
        !HasErrors && Steps.All(s => s.Action == ThingPlanAction.Unchanged);
}
