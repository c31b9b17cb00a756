using TalroTix.Things;
using Newtonsoft.Json;

namespace TalroTix.Things;

public sealed record ThingStartupReport(
    bool Available,
    string? UnavailableReason,
    IReadOnlyList<string> Repaired,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Defaults to empty so reports built without it never hold null.
    /// </summary>
    public IReadOnlyList<string> NotRepaired { get; init; } = [];
}

/// <summary>Human names for the plan's wire vocabulary.</summary>
public static class ThingNames
{
    public static string Type(ThingClauseKind kind) => kind.OwnershipType();

    public static string Action(ThingPlanAction action) => action switch
    {
        ThingPlanAction.Add => "add",
        ThingPlanAction.Update => "update",
        ThingPlanAction.Remove => "remove",
        ThingPlanAction.Adopt => "adopt",
        ThingPlanAction.Unchanged => "unchanged",
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
    };
}

/// <summary>Broker startup glue: load the store, publish the inventory, report the outcome.</summary>
public static class ThingStartup
{
    /// <summary>
    /// Parse the Thing store into <see cref="ThingManager.Shared"/>.
    /// </summary>
    public static void Load()
    {
        try
        {
            // Touching the publisher first forces its singleton into existence before the manager
            // loads, so anything the load publishes has a publisher to reach.
            _ = ThingSysPublisher.Shared;
            ThingManager.Shared.Load();
        }
        catch (Exception ex)
        {
            // Boot continues after a load failure; the error is only logged.
            Serilog.Log.Error(ex, "DEFINE THING could not load at boot");
        }
    }

    /// <summary>Parse the store, repair in single-node mode, and publish the startup inventory.</summary>
    public static ThingStartupReport? Run()
    {
        try
        {
            // Repair runs only when clustering is not configured; on a cluster it is left to
            // leader adoption gating.
            return Run(ThingManager.Shared, ThingSysPublisher.Shared, !Clustering.ClusterMode.IsConfigured);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "DEFINE THING startup failed");
            // A null return means startup itself threw, as distinct from a report with Available
            // false.
            return null;
        }
    }

    /// <summary>
    /// Testable seam over the process singletons. <paramref name="repair"/> follows leader
    /// adoption gating; an unavailable store is reported instead of empty.
    /// </summary>
    public static ThingStartupReport Run(ThingManager manager, ThingSysPublisher publisher, bool repair = true)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(publisher);

        var report = manager.Initialize(repair);
        if (!report.Available)
        {
            // A null reason still publishes an unavailable state, so subscribers never see an
            // unreadable store as an empty inventory.
            publisher.PublishUnavailable(report.UnavailableReason
                ?? "the Thing store could not be read");
        }

        return report;
    }
}
