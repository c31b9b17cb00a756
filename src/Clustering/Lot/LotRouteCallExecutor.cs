using TalroTix;
using TalroTix.Routes;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Runs a route call on the node that owns the route: <c>STORE</c> runs through
/// <c>LOTGlobals.StoreDataByRouteAsync</c>, and <c>TRIGGER</c> through the
/// <c>RouteHandler.Trigger</c> entry-point. Nothing about how a route runs is
/// reimplemented here.
/// </summary>
public static class LotRouteCallExecutor
{
    public static Task RunHereAsync(LotRouteCallDto call)
    {
        // Kind is matched case-sensitively; an unknown kind completes without doing anything.
        switch (call.Kind)
        {
            case "trigger":
                RouteHandler.Trigger(call.Route, call.Target, call.Payload);
                return Task.CompletedTask;

            // Target and Payload may be null on the wire, so store receives empty strings in their
            // place.
            case "store":
                // Storing goes through an instance, so a throwaway one stands in
                // for the owning LOT.
                return new LOT.LOTGlobals(string.Empty, null, "cluster", string.Empty, "", "", Guid.Empty, "").StoreDataByRouteAsync(
                    call.Route, call.Target ?? string.Empty, call.Payload ?? string.Empty);

            default:
                return Task.CompletedTask;
        }
    }
}
