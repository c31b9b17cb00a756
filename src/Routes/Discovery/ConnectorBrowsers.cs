namespace TalroTix.Routes.Discovery;

/// <summary>
/// The connector browsers built into this broker, looked up by route type.
/// </summary>
internal static class ConnectorBrowsers
{
    private static readonly IConnectorBrowser[] All = [new OpcUaConnectorBrowser()];

    /// <summary>The browser serving <paramref name="routeType"/>, or null when the type cannot be browsed.</summary>
    public static IConnectorBrowser? For(string? routeType)
    {
        if (string.IsNullOrWhiteSpace(routeType))
            return null;
        return All.FirstOrDefault(b => b.RouteTypes.Contains(routeType, StringComparer.OrdinalIgnoreCase));
    }
}
