namespace TalroTix.Routes.Base;

/// <summary>
/// The live health color of a route: yellow is a degradation that
/// self-healed (short-lived congestion or an in-flight rebuild), red means not serving
/// (a persistent near-fault or a fault), green healthy. Assessment rules live in
/// <see cref="RouteHealthPolicy"/>.
/// </summary>
public enum RouteHealthStatus
{
    /// <summary>
    /// Yellow is a degradation that healed; Red means the route is not serving.
    /// </summary>
    Green,
    Yellow,
    Red
}
