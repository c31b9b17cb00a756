namespace TalroTix.Clustering.Lot;

/// <summary>
/// Carries one external request from the node it arrived at to the node that owns the entity it
/// acts on.
/// </summary>
public sealed class LotRouteCallDto
{
    /// <summary>
    /// These constants name the listener kinds a call's Kind can be addressed to.
    /// </summary>
    public const string Trigger = "trigger";
    public const string Store = "store";

    /// <summary>Which listener the call is addressed to.</summary>
    public string? Kind { get; set; }

    /// <summary>The route the listener was started on.</summary>
    public string? Route { get; set; }

    /// <summary>The target of the call within that route.</summary>
    public string? Target { get; set; }

    /// <summary>The request's payload.</summary>
    public string? Payload { get; set; }
}
