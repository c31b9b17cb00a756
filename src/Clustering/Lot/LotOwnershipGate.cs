using LOT = TalroTix.LOT;

namespace TalroTix.Clustering.Lot
{
    //==========================================================================
    // The local gate (A.15): "may this node run X?", answered from the fenced
    // ownership map - no protocol, no lease, no racing. Outside cluster mode
    // every node owns everything, exactly as before ownership existed.
    //
    // Inputs are swappable delegates so the gate can be exercised in a test.
    //==========================================================================
    public static class LotOwnershipGate
    {
        /// <summary>
        /// These are settable so a test can replace cluster mode, identity, map and lease without a
        /// running cluster.
        /// </summary>
        public static Func<bool> InCluster { get; set; } = () => ClusterMode.IsActiveOrStarting;

        public static Func<string> Self { get; set; } = () => ClusterLeadership.NodeName;

        public static Func<LotOwnershipMap> Map { get; set; } = () => LotOwnershipRegistry.Instance.Map;

        public static Func<bool> LeaseHeld { get; set; } = () => ClusterQuorumLease.Current.IsHeld;

        /// <summary>
        /// May this node run the entity? Always outside cluster mode; inside it
        /// only with the quorum lease and when the map names this node as owner.
        /// </summary>
        public static bool MayRun(LotEntityKey key)
        {
            if (!InCluster()) return true;
            // The lease is checked first; without it this node runs nothing even if the map still
            // names it owner.
            return LeaseHeld() && IsMine(Map().OwnerOf(key));
        }

        /// <summary>
        /// May this node fire the action's timer? A route-time trigger runs
        /// where its route is owned, or else where its route-event is owned;
        /// every other action runs where the action itself is owned.
        /// </summary>
        public static bool MayFireTimer(LOT.ActionNode action)
        {
            if (!InCluster()) return true;
            if (!LeaseHeld()) return false;

            var map = Map();
            // A route-time trigger is checked against the route first and then the route-event, so
            // either owner may fire it; the action row is not consulted for it.
            if (action.Trigger == LOT.triggerType.ROUTE_TIME_TRIGGER)
            {
                var route = action.RouteMetadata;
                if (route != null)
                {
                    // A null name becomes empty so the key is always constructible; the lookup
                    // then simply finds no owner.
                    var routeName = route.RouteName ?? string.Empty;
                    if (IsMine(map.OwnerOf(new LotEntityKey("route", routeName)))) return true;
                    return IsMine(map.OwnerOf(new LotEntityKey("route-event",
                        LotOwnedEntities.EventName(routeName, route.EventName ?? string.Empty))));
                }
            }
            return IsMine(map.OwnerOf(new LotEntityKey("action", action.Name ?? string.Empty)));
        }

        /// <summary>Why this node may not run the entity, for diagnostics.</summary>
        public static string WhyNot(LotEntityKey key)
        {
            // Does not check cluster mode, so it is only meaningful after MayRun returned false.
            if (!LeaseHeld()) return "no quorum lease on this node";
            var owner = Map().OwnerOf(key);
            return owner != null ? "owned by " + owner : "no owner assigned yet";
        }

        private static bool IsMine(string owner)
        {
            var self = Self();
            // A null Self never matches, so a node that does not yet know its name owns nothing.
            return owner != null && self != null && string.Equals(owner, self, StringComparison.Ordinal);
        }
    }
}
