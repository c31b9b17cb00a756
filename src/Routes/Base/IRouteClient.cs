namespace TalroTix.Routes.Base;

/// <summary>
/// Interface for route clients that can provide queryable data access
/// </summary>
public interface IRouteClient
{
    /// <summary>
    /// Name of the route this client serves.
    /// </summary>
    string RouteName { get; }
}
