namespace TalroTix.Routes;

/// <summary>Bind reporting lifecycle for unbounded external ingress. Distinct from the
/// generic RouteStatus operator axis; starting a listener is not ready, Failed stops inbound
/// processing only, and offline CertificateRegeneration mode signals Standby.</summary>
public enum ListenerState
{
    /// <summary>
    /// NotStarted differs from Failed: a listener that was never bound has not failed.
    /// </summary>
    Listening,
    Degraded,
    Failed,
    Standby,
    NotStarted,
    /// <summary>A listener route that is defined but reports nothing and is not held in standby.</summary>
    Inactive
}
