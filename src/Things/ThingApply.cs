namespace TalroTix.Things;

/// <summary>One live entity THING can act on, reduced from its broker-native type.</summary>
public sealed record ThingEntitySnapshot(bool Exists, string? Source)
{
    /// <summary>An entity that does not exist.</summary>
    public static ThingEntitySnapshot Missing { get; } = new(false, null);
}

/// <summary>
/// The default <see cref="IThingSnapshotSource"/>: looks the entity up in the live
/// broker inventory and records its source, so a rollback can re-create it from
/// what was actually there.
/// </summary>
public sealed class BrokerThingSnapshotSource : IThingSnapshotSource
{
    private readonly IThingEntityInventory _inventory;

    /// <summary>
    /// With no inventory given, the live broker inventory is used; tests can pass their own.
    /// </summary>
    public BrokerThingSnapshotSource(IThingEntityInventory? inventory = null) =>
        _inventory = inventory ?? new BrokerThingEntityInventory();

    public ThingEntitySnapshot Capture(ThingClauseKind kind, string name)
    {
        ThingLiveEntity? live = _inventory.Find(kind, name);
        // Missing is shared, so an absent entity always yields the same instance with no source.
        return live is null ? ThingEntitySnapshot.Missing : new ThingEntitySnapshot(true, live.Source);
    }
}

/// <summary>
/// One mutation THING has applied: the step and what the entity looked like before it.
/// </summary>
public sealed record ThingAppliedStep(string Root, ThingPlanStep Step, ThingEntitySnapshot Previous);

/// <summary>Everything a rollback restored and everything it could not get back.</summary>
public sealed record ThingRollbackResult(
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Restored,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Shared empty result for executions that needed no rollback.
    /// </summary>
    public static ThingRollbackResult None { get; } =
        new(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
}

/// <summary>
/// What a plan execution did and what it left behind.
///
/// <para>The steps that ran are recorded in execution order, so that a failed
/// execution can be undone by walking that record backwards.</para>
///
/// <para>Rollback is best-effort rather than transactional: each entity is
/// restored from the recorded source it was captured with. What cannot be
/// restored is reported rather than swallowed.</para>
/// </summary>
public sealed record ThingApplyResult
{
    /// <summary>
    /// When false, FailedRoot, FailedStep and Error describe the stopping point and Rollback holds
    /// what was undone.
    /// </summary>
    public required bool Success { get; init; }

    /// <summary>The steps that ran, in execution order.</summary>
    public IReadOnlyList<ThingAppliedStep> Applied { get; init; } = Array.Empty<ThingAppliedStep>();

    /// <summary>The step that failed, when execution stopped on one.</summary>
    public string? FailedRoot { get; init; }
    public ThingPlanStep? FailedStep { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Stays None unless a rollback was attempted.
    /// </summary>
    public ThingRollbackResult Rollback { get; init; } = ThingRollbackResult.None;

    public object? ActionErrors { get; init; }
}
