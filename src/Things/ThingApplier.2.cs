using TalroTix.Capabilities;
using TalroTix.Commands;

namespace TalroTix.Things;

/// <summary>
/// Applies a Thing's plans during a deployment: children in dependency order, rolling every
/// child already deployed back when one fails.
/// </summary>
public sealed class ThingApplier
{
    private readonly IThingChildExecutor _executor;
    private readonly IThingSnapshotSource _snapshots;
    private readonly IActionErrorSource _actionErrors;

    public ThingApplier(IThingChildExecutor executor, IThingSnapshotSource snapshots, IActionErrorSource actionErrors)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
        _actionErrors = actionErrors ?? throw new ArgumentNullException(nameof(actionErrors));
    }

    /// <summary>
    /// An applier over the broker's own executor, snapshot source and action error source.
    /// </summary>
    public static ThingApplier CreateDefault()
        => new(BrokerThingChildExecutor.Instance, new BrokerThingSnapshotSource(), new ActionTracerErrorSource());

    /// <summary>
    /// The deployment order across every plan: deployments kind by kind in deploy order,
    /// then every removal kind by kind in reverse order.
    /// </summary>
    public static IReadOnlyList<(string Root, ThingPlanStep Step)> Order(IReadOnlyList<ThingPlan> plans)
    {
        ArgumentNullException.ThrowIfNull(plans);
        var ordered = new List<(string Root, ThingPlanStep Step)>();
        // A step is included only when its kind is in DeployOrder; a step of any other kind is
        // never applied.
        foreach (var kind in ThingExpansion.DeployOrder)
        {
            foreach (var plan in plans)
                foreach (var step in plan.Steps)
                    if (step.Kind == kind && IsDeploy(step.Action) && !step.InPlace)
                        ordered.Add((plan.Root, step));
        }
        // Removals run after every deployment and in reverse kind order, so a child is removed
        // only after the kinds deployed later than it, which can depend on it, are gone.
        for (var i = ThingExpansion.DeployOrder.Count - 1; i >= 0; i--)
        {
            var kind = ThingExpansion.DeployOrder[i];
            foreach (var plan in plans)
                foreach (var step in plan.Steps)
                    if (step.Kind == kind && step.Action == ThingPlanAction.Remove)
                        ordered.Add((plan.Root, step));
        }
        return ordered;
    }

    /// <summary>
    /// Applies <paramref name="plans"/> in dependency order, rolling every child already
    /// deployed back when one fails. Each child is snapshotted just before it is touched,
    /// so the snapshot is the record of what was running.
    /// </summary>
    public ThingApplyResult Apply(IReadOnlyList<ThingPlan> plans, string user)
    {
        ArgumentNullException.ThrowIfNull(plans);

        // One plan with errors stops the whole batch before anything is touched, so no rollback is
        // ever needed for it.
        var bad = plans.FirstOrDefault(p => p.HasErrors);
        if (bad is not null)
            return new ThingApplyResult
            {
                Success = false,
                FailedRoot = bad.Root,
                Error = $"The plan for Thing '{bad.Root}' has errors and cannot be applied."
            };

        var applied = new List<ThingAppliedStep>();
        foreach (var (root, step) in Order(plans))
        {
            // Run records in applied only what it actually changed, so the rollback below restores
            // exactly those steps.
            var failure = Run(root, step, user, applied, out var actionErrors);
            if (failure is not null)
                return new ThingApplyResult
                {
                    Success = false,
                    FailedRoot = root,
                    FailedStep = step,
                    Error = failure,
                    Rollback = Rollback(applied, user),
                    ActionErrors = actionErrors
                };
        }

        return new ThingApplyResult { Success = true, Applied = applied };
    }

    /// <summary>
    /// Restores every applied step to what was in place before it, latest first, reporting
    /// anything it could not.
    ///
    /// A child snapshotted as absent is removed. One that existed is put back by passing its
    /// snapshot to the kind's add command; a rule that still exists is removed first.
    /// </summary>
    public ThingRollbackResult Rollback(IReadOnlyList<ThingAppliedStep> applied, string user)
    {
        ArgumentNullException.ThrowIfNull(applied);
        var restored = new List<string>();
        var reverted = new List<string>();
        var unrestorable = new List<string>();

        // Latest first, so each child is restored only after everything deployed on top of it has
        // been undone.
        for (var i = applied.Count - 1; i >= 0; i--)
        {
            var (_, step, before) = applied[i];
            var what = What(step);

            // The child did not exist before the step, so removing it restores the earlier state.
            if (!before.Exists)
            {
                var removed = _executor.Execute(ThingChildCommands.RemoveToken(step.Kind), step.Name, user);
                if (removed.Success) restored.Add(what);
                else unrestorable.Add($"Failed to remove {what}: {Describe(removed)}");
                continue;
            }

            // A rule is removed before its old source is added back, just as Run removes it before
            // redeploying. If its state cannot be read, StillExists returns true, so the removal
            // is attempted anyway.
            if (step.Kind == ThingClauseKind.Rule && StillExists(step))
            {
                var removed = _executor.Execute(ThingChildCommands.RemoveToken(step.Kind), step.Name, user);
                if (!removed.Success)
                {
                    unrestorable.Add($"Failed to restore the previous definition of {what}: {Describe(removed)}");
                    continue;
                }
            }

            // Source is never null here: Run refuses to touch an existing child that has no
            // source.
            var result = _executor.Execute(ThingChildCommands.AddToken(step.Kind), before.Source!, user);
            if (result.Success) reverted.Add(what);
            else unrestorable.Add($"Failed to restore the previous definition of {what}: {Describe(result)}");
        }

        return new ThingRollbackResult(restored, reverted, unrestorable);
    }

    /// <summary>
    /// Runs one step, returning a reason when it fails and leaving <paramref name="applied"/>
    /// exactly with what it changed — an attempt that never ran records nothing, so there is
    /// nothing of it to restore.
    /// </summary>
    private string? Run(string root, ThingPlanStep step, string user, List<ThingAppliedStep> applied, out object? actionErrors)
    {
        actionErrors = null;
        var what = $"{What(step)} (Thing '{root}', instance {step.Chain}, clause {step.Clause})";

        ThingEntitySnapshot before;
        try { before = _snapshots.Capture(step.Kind, step.Name); }
        catch (ThingBrokerStateException ex)
        {
            return $"Could not snapshot {what}: {ex.Message}";
        }

        // Checked before anything changes, so every child that gets changed can be restored by the
        // rollback.
        if (before.Exists && before.Source is null)
            return $"Cannot change {what}: the broker kept no source for it, so a rollback could not restore it.";

        // The same entry object may be recorded by the rule removal and again after the add. The
        // check further down keeps it from being recorded twice.
        var entry = new ThingAppliedStep(root, step, before);

        if (step.Action == ThingPlanAction.Remove)
        {
            var removed = _executor.Execute(ThingChildCommands.RemoveToken(step.Kind), step.Name, user);
            if (!removed.Success) return $"Failed to remove {what}: {Describe(removed)}";
            // Recorded only after the removal succeeds. A failed removal changed nothing, so there
            // is nothing of it to restore.
            applied.Add(entry);
            return null;
        }

        if (step.Code is null)
            return $"Cannot deploy {what}: the plan carries no code.";

        // Captured before the deployment, so an error the action already had is not blamed on it.
        object? errorsBefore = null;
        if (step.Kind == ThingClauseKind.Action)
        {
            try { errorsBefore = _actionErrors.GetAllErrors(step.Name); }
            catch (Exception ex) { return $"Could not read the compile errors of {what}: {ex.Message}"; }
        }

        // An existing rule is removed before it is deployed again.
        if (step.Kind == ThingClauseKind.Rule && before.Exists)
        {
            var removed = _executor.Execute(ThingChildCommands.RemoveToken(step.Kind), step.Name, user);
            if (!removed.Success) return $"Failed to replace {what}: {Describe(removed)}";
            // Recorded now because the old rule is already gone. If the add below then fails, the
            // rollback still puts the old rule back.
            applied.Add(entry);
        }

        var result = _executor.Execute(ThingChildCommands.AddToken(step.Kind), step.Code, user);
        if (!result.Success)
            return $"Failed to {Verb(step.Action)} {what}: {Describe(result)}";

        // When the rule was already recorded as the last entry, this skips a second copy so it is
        // restored once, not twice.
        if (applied.Count == 0 || !ReferenceEquals(applied[^1], entry))
            applied.Add(entry);

        if (step.Kind != ThingClauseKind.Action)
            return null;

        // The errors are kept in the out value so a failure report can carry them. They are
        // cleared below on success.
        try { actionErrors = _actionErrors.GetAllErrors(step.Name); }
        catch (Exception ex) { return $"Could not read the compile errors of {what}: {ex.Message}"; }

        // Only errors that are new, or whose text changed since before this deployment, count.
        if (Capabilities.DeployLotCapability.HasNewCompileErrors(errorsBefore, actionErrors))
            return $"{what} reported compile errors.";

        actionErrors = null;
        return null;
    }

    private bool StillExists(ThingPlanStep step)
    {
        // An unreadable state counts as still existing, so the rollback tries the removal rather
        // than adding a rule on top of a live one.
        try { return _snapshots.Capture(step.Kind, step.Name).Exists; }
        catch (ThingBrokerStateException) { return true; }
    }

    private static bool IsDeploy(ThingPlanAction action)
        => action is ThingPlanAction.Add or ThingPlanAction.Update or ThingPlanAction.Adopt;

    private static string Verb(ThingPlanAction action) => action switch
    {
        ThingPlanAction.Add => "add",
        ThingPlanAction.Update => "update",
        ThingPlanAction.Adopt => "adopt",
        _ => "apply"
    };

    internal static string What(ThingPlanStep step) => ThingNamespaces.Keyword(step.Kind) + " '" + step.Name + "'";

    /// <summary>
    /// The reasons a command reported: its message and its distinct errors, or a fixed text
    /// when it reported none.
    /// </summary>
    private static string Describe(CommandResult result)
    {
        var reasons = new List<string>();
        if (!string.IsNullOrWhiteSpace(result.Message))
            reasons.Add(result.Message.Trim());
        // Errors that repeat the message or each other are dropped, using an ordinal comparison
        // after trimming. A null Errors list counts as empty.
        foreach (var error in result.Errors ?? new List<string>())
            if (!string.IsNullOrWhiteSpace(error) && !reasons.Contains(error.Trim(), StringComparer.Ordinal))
                reasons.Add(error.Trim());

        return reasons.Count > 0
            ? string.Join("; ", reasons)
            : "the handler reported a failure without a message.";
    }
}
