using TalroTix.LOT;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// "This node runs LoT for that cluster": a LoT Route's configuration may
/// carry a <see cref="SettingName"/> setting naming the cluster this node
/// belongs to.
/// </summary>
/// <remarks>
/// The setting is read through the same resolved route-settings lookup other
/// route settings use, so it may hold the placeholders that lookup resolves.
/// </remarks>
public static class LotAffinity
{
    /// <summary>
    /// The route setting that names the owning cluster.
    /// </summary>
    public const string SettingName = "CLUSTER_NODE";

    /// <summary>
    /// The affinity of a LoT Route — the resolved <c>CLUSTER_NODE</c> value,
    /// trimmed, or null when the configuration does not name one.
    /// </summary>
    public static string? FromRoute(RouteProvider? route)
    {
        // Only the first configuration of type ROUTE_CONFIG is read; any others of that type are
        // ignored.
        var config = route?.Configs?.FirstOrDefault(c => string.Equals(c.ConfigType, "ROUTE_CONFIG", StringComparison.Ordinal));
        if (config?.Settings is null)
            return null;
        var value = TalroTix.Routes.RouteHandler.GetResolvedSetting(config.Settings, SettingName);
        // A blank or whitespace-only resolved value counts as naming no cluster.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
