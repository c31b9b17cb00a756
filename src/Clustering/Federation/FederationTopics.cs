namespace TalroTix.Clustering.Federation;

/// <summary>
/// Internal topic namespace used to carry inter-cluster federation traffic.
/// All federation topics live under <c>$SYS/Calrorel/Cluster/Federation/*</c>
/// so they slot into the broker's existing "$SYS/" convention.
///
/// The <c>$SYS/</c> prefix also means these topics are NEVER subject to
/// federation themselves, so a retransmit or echo can never recursively
/// re-trigger.
/// </summary>
public static class FederationTopics
{
    /// <summary>Common prefix used to test for any federation topic.</summary>
    public const string Prefix = "$SYS/Calrorel/Cluster/Federation/";

    /// <summary>LOT command lane — write path forwarding.</summary>
    public const string Control = "$SYS/Calrorel/Cluster/Federation/Control";

    /// <summary>Data lane — fan-out replication for configured local-ingest
    /// topics.</summary>
    public const string Data = "$SYS/Calrorel/Cluster/Federation/Data";

    /// <summary>Ack lane — peer high-water sequence acknowledgement.</summary>
    public const string Ack = "$SYS/Calrorel/Cluster/Federation/Ack";

    /// <summary>Cross-cluster leader beacon topic.</summary>
    public const string RemoteLeaderTopic = "$SYS/Calrorel/Cluster/Leader";

    /// <summary>
    /// ClientId that the federation republish path uses to put captured
    /// payloads back into the local engine without re-triggering capture.
    /// </summary>
    public const string RepublishClientId = "CFFederation";

    /// <summary>True when the supplied topic is one of the internal
    /// federation topics (and thus must NOT be re-captured).</summary>
    public static bool IsFederationTopic(string? topic)
        => !string.IsNullOrEmpty(topic)
           && topic.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Resolve the federation topic for a given lane.</summary>
    public static string TopicFor(FederationLane lane) => lane switch
    {
        FederationLane.Control => Control,
        FederationLane.Data    => Data,
        FederationLane.Ack     => Ack,
        _                      => Data
    };
}
