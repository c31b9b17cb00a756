namespace TalroTix.Routes.Base;

/// <summary>
/// Represents the connection state of a route.
/// </summary>
public enum RouteConnectionState
{
    /// <summary>
    /// Route is disconnected from the external system.
    /// </summary>
    Disconnected,

    /// <summary>
    /// Route is currently attempting to connect.
    /// </summary>
    Connecting,

    /// <summary>
    /// Route is connected to the external system.
    /// </summary>
    Connected,

    /// <summary>
    /// Route is attempting to reconnect after a failure.
    /// </summary>
    Reconnecting
}
