using TalroTix.Routes;
using Serilog;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Sends a LoT instruction through a single-owner route to the node that owns
/// that route.
///
/// A route's machine is one of the things LoT-on-cluster distributes (see
/// <c>TalroTix.Routes.RouteHandler</c>), so a <c>STORE topic IN
/// route</c> or <c>TRIGGER event IN route</c> issued on any other node must
/// travel to the node that owns the route — or nothing happens. The LOT author
/// never has to know which node that is.
/// </summary>
public static class LotRouteCallRouter
{
    /// <summary>Names a route whose machine runs on exactly one node at a time.</summary>
    public static Func<string, bool> NeedsOwner { get; set; } = RouteHandler.IsSingleOwnerRoute;

    /// <summary>
    /// Null until replication is running on this node; TryForward then drops calls for routes owned
    /// elsewhere.
    /// </summary>
    public static LotRouteCallForwarder? Forwarder { get; set; }

    /// <summary>
    /// Why a FETCH from <paramref name="route"/> cannot run on this node, or null
    /// when it can.
    /// </summary>
    public static string? FetchRefusal(string route)
    {
        // Outside a cluster, with no route, or for a route that any node may run, a FETCH is never
        // refused.
        if (!LotOwnershipGate.InCluster() || string.IsNullOrEmpty(route) || !NeedsOwner(route)) return null;

        var key = new LotEntityKey("route", route);
        if (LotOwnershipGate.MayRun(key)) return null;

        // The owner is read after MayRun, so it can differ from the view that refused; it only
        // shapes the message.
        var owner = LotOwnershipGate.Map().OwnerOf(key);
        var where = owner is null ? "has no owner yet" : "exists on " + owner + " only";
        return $"FETCH from route '{route}' cannot run on this node: the route {where}, and a FETCH needs its answer here. " +
               $"Add an event to '{route}' that runs the query and writes its result to a DESTINATION_TOPIC, trigger it with TRIGGER (it runs on the owner), and read the result from that topic.";
    }

    /// <summary>
    /// Forwards a route call, or says why it cannot be forwarded. Returns true
    /// when the call will be carried by the owning node, so the caller must
    /// not also run it here.
    /// </summary>
    public static bool TryForward(string kind, string route, string? target, string? payload)
    {
        // False here means the caller runs the call locally.
        if (!LotOwnershipGate.InCluster() || string.IsNullOrEmpty(route)) return false;

        // The route is decided on its own name, not on the running LOT's ownership:
        // a LOT instruction that names a route crosses to that route, whatever node
        // the LOT happens to be running on.
        if (!NeedsOwner(route)) return false;
        // On the owning node the call runs here, not over the wire.
        if (LotOwnershipGate.MayRun(new LotEntityKey("route", route))) return false;

        var owner = LotOwnershipGate.Map().OwnerOf(new LotEntityKey("route", route));
        var forwarder = Forwarder;

        if (owner is null || forwarder is null)
        {
            LotMetrics.Increment(ref LotMetrics.RouteCallsDropped);
            Log.Warning(
                "{Kind} on route '{Route}' was dropped: {Why}.",
                kind, route, owner is null ? "the route has no owner yet" : "cluster replication is not running on this node");
            // True even though nothing was sent, so the caller does not run the call on a node
            // that does not own the route.
            return true;
        }

        LotMetrics.Increment(ref LotMetrics.RouteCallsForwarded);
        // Fire and forget: TryForward returns before the send completes, and a failed send is not
        // seen here.
        _ = forwarder.SendAsync(owner, new LotRouteCallDto
        {
            Kind = kind,
            Route = route,
            Target = target,
            Payload = payload
        });

        return true;
    }
}
