/*
 * Internal reason a route channel saturated: the channel was full, or the route's budget was
 * exceeded.
 */
namespace TalroTix.Routes;

internal enum RouteChannelSaturationReason
{
    ChannelSaturated,
    RouteBudgetExceeded
}
