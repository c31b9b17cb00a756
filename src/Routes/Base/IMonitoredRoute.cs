namespace TalroTix.Routes.Base;

/// <summary>
/// Marker interface for routes that support health monitoring.
/// </summary>
public interface IMonitoredRoute
{
    /// <summary>
    /// Name and Status are read by health monitoring.
    /// </summary>
    string Name { get; }
    RouteStatus Status { get; }
}
