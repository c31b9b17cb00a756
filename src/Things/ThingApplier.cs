using TalroTix.Capabilities;
using TalroTix.Commands;

namespace TalroTix.Things;

/// <summary>
/// Deploys expanded Thing plans as one unit. Each step that succeeds is recorded with the snapshot
/// taken before it, so a later failure can undo every earlier step in reverse.
/// </summary>
public sealed class ThingApplier
{
    private readonly IThingChildExecutor _executor;
    private readonly IThingSnapshotSource _snapshots;
    private readonly IActionErrorSource _actionErrors;

    public ThingApplier(
        IThingChildExecutor executor,
        IThingSnapshotSource snapshots,
        IActionErrorSource actionErrors)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
        _actionErrors = actionErrors ?? throw new ArgumentNullException(nameof(actionErrors));
    }

    /// <summary>The production wiring: handlers, the broker's entity state, and the action
    /// tracer.</summary>
    public static ThingApplier CreateDefault() =>
        new(BrokerThingChildExecutor.Instance, new BrokerThingSnapshotSource(null), new ActionTracerErrorSource());

    /// <summary>
    /// The order deployment must run plans in: every clause kind ascending, and within a kind the
    /// planner's own order (chain order, THING-before-overridden). Because the planner already
    /// orders roots base-before-override and children parent-before-target, deploying in this
    /// order means a Thing that overrides — or references a child of — another Thing in the same
    /// set always deploys after what it depends on. Routes first, actions last: an action's
    /// SetRoute target, and a connector a deployed action exchanges with, already exist.
    /// </summary>
    public static IReadOnlyList<(string Root, ThingPlanStep Step)> Order(IReadOnlyList<ThingPlan> plans)
    {
        ArgumentNullException.ThrowIfNull(plans);
        var ordered = new List<(string, ThingPlanStep)>();
        foreach (var kind in ThingExpansion.DeployOrder)
            foreach (var plan in plans)
                foreach (var step in plan.Steps)
                    if (step.Kind == kind && IsDeploy(step.Action) && !step.InPlace)
                        ordered.Add((plan.Root, step));
        // Removals run after every deploy and in reverse kind order, so actions go before the
        // routes they may target. Steps marked InPlace are never deployed here but can still be
        // removed.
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

    public ThingApplyResult Apply(IReadOnlyList<ThingPlan> plans, string? user)
    {
        ArgumentNullException.ThrowIfNull(plans);
        // A plan with errors stops the whole apply before any step runs, so nothing needs rolling
        // back and Rollback stays null.
        var broken = plans.FirstOrDefault(p => p.HasErrors);
        if (broken != null)
            return new ThingApplyResult
            {
                Success = false,
                FailedRoot = broken.Root,
                Error = $"The plan for Thing '{broken.Root}' has errors and cannot be applied."
            };

        var applied = new List<ThingAppliedStep>();
        foreach (var (root, step) in Order(plans))
        {
            // Run adds a step to applied only after its command succeeds, so a failing step is
            // never compensated for itself.
            var failure = Run(root, step, user, applied, out var actionErrors);
            if (failure == null)
                continue;

            // Compensate everything that succeeded, in reverse, then surface the failure with the
            // separately-reported rollback outcome. Compensation continues past its own failures:
            // one step that cannot be undone must not abandon the rest.
            var rollback = Rollback(applied, user);
            return new ThingApplyResult
            {
                Success = false,
                FailedRoot = root,
                FailedStep = step,
                Error = failure,
                Rollback = rollback,
                ActionErrors = actionErrors
            };
        }
        return new ThingApplyResult { Success = true, Applied = applied };
    }

    public ThingRollbackResult Rollback(IReadOnlyList<ThingAppliedStep> applied, string? user)
    {
        ArgumentNullException.ThrowIfNull(applied);
        var restored = new List<string>();
        var removed = new List<string>();
        var failures = new List<string>();

        // Undo runs newest first, so a child is put back before the steps that it depended on are
        // undone.
        for (var i = applied.Count - 1; i >= 0; i--)
        {
            var (root, step, before) = applied[i];
            var what = What(step);
            if (!before.Exists)
            {
                // We added it; put the world back by removing it again.
                var result = _executor.Execute(ThingChildCommands.RemoveToken(step.Kind), step.Name, user);
                if (result.Success) removed.Add(what);
                else failures.Add($"Failed to remove {what}: {Describe(result)}");
            }
            else
            {
                // We replaced it; put the previous definition back.
                var result = _executor.Execute(ThingChildCommands.AddToken(step.Kind), before.Source!, user);
                if (result.Success) restored.Add(what);
                else failures.Add($"Failed to restore the previous definition of {what}: {Describe(result)}");
            }
        }
        return new ThingRollbackResult(removed, restored, failures);
    }

    private string? Run(string root, ThingPlanStep step, string? user, List<ThingAppliedStep> applied, out object? actionErrors)
    {
        actionErrors = null;
        var what = What(step);
        var where = $"{what} (Thing '{root}', instance {step.Chain}, clause {step.Clause})";

        ThingEntitySnapshot before;
        // The snapshot has to come before any change is made. Without it, a step could not be
        // rolled back at all.
        try { before = _snapshots.Capture(step.Kind, step.Name); }
        catch (ThingBrokerStateException ex) { return $"Could not snapshot {where}: {ex.Message}"; }

        // This applier can turn any entity into one it no longer has, so it must have kept the
        // definition to turn the change back. Where it has none, refuse rather than fabricate a
        // rollback that cannot restore the original.
        if (before.Exists && before.Source == null)
            return $"Cannot change {where}: the broker kept no source for it, so a rollback could not restore it.";

        var compensation = new ThingAppliedStep(root, step, before);

        // A remove is recorded only once it succeeds. Its rollback re-adds before.Source, which is
        // never null at this point.
        if (step.Action == ThingPlanAction.Remove)
        {
            var result = _executor.Execute(ThingChildCommands.RemoveToken(step.Kind), step.Name, user);
            if (!result.Success)
                return $"Failed to remove {where}: {Describe(result)}";
            applied.Add(compensation);
            return null;
        }

        if (step.Code == null)
            return $"Cannot deploy {where}: the plan carries no code.";

        // Compile diagnostics are broker state, not handler output: an action rejecting its code
        // leaves its own trace behind and reports success. Read the trace around the call so the
        // failure that comes back is specific.
        object? errorsBefore = null;
        // The error trace is read before the add so that errors the action already had are not
        // blamed on this deploy.
        if (step.Kind == ThingClauseKind.Action)
        {
            try { errorsBefore = _actionErrors.GetAllErrors(step.Name); }
            catch (Exception ex) { return $"Could not read the compile errors of {where}: {ex.Message}"; }
        }

        var add = _executor.Execute(ThingChildCommands.AddToken(step.Kind), step.Code, user);
        if (!add.Success)
            return $"Failed to {Verb(step.Action)} {where}: {Describe(add)}";

        // There is a window between snapshot and add in which another party can change the entity
        // underneath us. It is tolerable, and bounded: a rollback can at worst remove an entity it
        // did not create (it only removes what the snapshot showed absent) or restore one that was
        // unchanged at that instant.
        applied.Add(compensation);

        if (step.Kind != ThingClauseKind.Action)
            return null;

        try { actionErrors = _actionErrors.GetAllErrors(step.Name); }
        catch (Exception ex) { return $"Could not read the compile errors of {where}: {ex.Message}"; }

        // The step stays in applied even when its compile errors cause a failure, so rollback also
        // undoes that action's add.
        if (DeployLotCapability.HasNewCompileErrors(errorsBefore, actionErrors))
            return $"{where} reported compile errors.";
        // Errors are returned only with a failure. On success they are cleared, so Apply's result
        // carries no stale diagnostics.
        actionErrors = null;
        return null;
    }

    private static bool IsDeploy(ThingPlanAction action) =>
        action is ThingPlanAction.Add or ThingPlanAction.Update or ThingPlanAction.Adopt;

    private static string Verb(ThingPlanAction action) => action switch
    {
        ThingPlanAction.Add => "add",
        ThingPlanAction.Update => "update",
        ThingPlanAction.Adopt => "adopt",
        _ => "apply"
    };

    internal static string What(ThingPlanStep step) => $"{ThingNamespaces.Keyword(step.Kind)} '{step.Name}'";

    private static string Describe(CommandResult result)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(result.Message)) parts.Add(result.Message.Trim());
        // Errors that are blank, or that repeat the message after trimming, are skipped. The
        // comparison is ordinal and case-sensitive.
        foreach (var error in result.Errors ?? [])
            if (!string.IsNullOrWhiteSpace(error) && !parts.Contains(error.Trim(), StringComparer.Ordinal))
                parts.Add(error.Trim());
        return parts.Count == 0 ? "the handler reported a failure without a message." : string.Join("; ", parts);
    }
}
