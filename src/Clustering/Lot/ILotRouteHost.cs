namespace TalroTix.Clustering.Lot;

/// <summary>
/// Activation facet of the LOT replicated state machine: LotCommit
/// apply stops or starts single-owner ROUTE entities to follow the committed LotOwnershipMap.
/// Applier Activate(route) performs whichever start the route policy allows
/// (PERSISTENT deploy, DEFERRED wake, AUTO_RECONNECT watchdog). Core stays free of route types.
/// </summary>
public interface ILotRouteHost
{
    /// <summary>Loaded single-owner routes (SingleOwnerRoutes; identity, not TrimUtility-normalized).</summary>
    IReadOnlyList<string> SingleOwnerRoutes();

    /// <summary>Route exists but is not Connected (standby).</summary>
    bool IsStandby(string routeName);

    /// <summary>Stop the live instance; fail-sealed (false = seal failed, do not
    /// Activate this cycle, keep its keys). Deactivation semantics: docs/cluster-failover.md.</summary>
    bool Deactivate(string routeName, string reason);

    /// <summary>Start the route once (false = still busy on this node until
    /// the next apply while !IsStandby; THE interleaving set stable route names;
    /// mutating-source hand-off is project design per proposal section 6.</summary>
    bool Activate(string routeName);
}
