namespace TalroTix.Clustering;

/// <summary>
/// How cluster members find each other without a seed list.
/// </summary>
public enum ClusterDiscoveryMode
{
    /// <summary>Multicast UDP presence beacons (LAN default).</summary>
    Multicast,
    /// <summary>Explicit seed endpoints (no multicast).</summary>
    Seeds,
    /// <summary>Kubernetes headless-service DNS.</summary>
    Kubernetes
}
