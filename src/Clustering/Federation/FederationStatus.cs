namespace TalroTix.Clustering.Federation;

/// <summary>
/// Read-only diagnostic snapshot returned to UI / API consumers. Carries
/// pull-lane state AND push-lane state side by side so the dashboards
/// can show both directions without a second endpoint.
/// </summary>
public sealed class FederationStatus
{
    /// <summary>True when at least one federation link is configured.
    /// When false the broker is running stand-alone.</summary>
    public bool Enabled { get; init; }

    /// <summary>Per-link snapshot. One entry per configured link.</summary>
    public IReadOnlyList<FederationLinkStatus> Links { get; init; } = [];

    /// <summary>Aggregated federation role across every linked cluster.</summary>
    public FederationRole Role { get; init; }
}

/// <summary>
/// Per-link status. One row on the Clustering settings page federation panel.
/// </summary>
public sealed class FederationLinkStatus
{
    /// <summary>Configured link name (matches FederationLinkConfig.Name).</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Stable id of the peer cluster.</summary>
    public string RemoteClusterId { get; init; } = string.Empty;

    /// <summary>True when the consumer's MQTTnet client is currently connected
    /// to the active candidate endpoint.</summary>
    public bool Connected { get; init; }

    /// <summary>Active endpoint URL when <see cref="Connected"/> is true; otherwise null.</summary>
    public string? ActiveEndpoint { get; init; }

    /// <summary>NodeId of the remote cluster's current leader. Empty if no
    /// beacon received yet.</summary>
    public string RemoteLeader { get; init; } = string.Empty;

    /// <summary>True when the consumer is replicating control writes to
    /// this peer's leader.</summary>
    public bool ControlLaneEnabled { get; init; }

    /// <summary>True when this cluster's captured control envelopes are
    /// pushed to the peer's federation ingest (peer is a write endpoint).
    /// False means the peer's own consumer pulls (or this cluster only
    /// consumes). See <see cref="FederationLinkConfig.ControlLanePush"/>.</summary>
    public bool ControlLanePush { get; init; }

    /// <summary>True when data-lane replication is configured and
    /// matching prefixes are configured.</summary>
    public bool DataLaneEnabled { get; init; }

    /// <summary>Pending control envelopes not yet acked by the peer.</summary>
    public int ControlBacklog { get; init; }

    /// <summary>Pending data envelopes not yet acked by the peer.</summary>
    public int DataBacklog { get; init; }

    /// <summary>Age in ms of the oldest pending control envelope. 0 if the
    /// queue is empty.</summary>
    public long OldestUnackedAgeMs { get; init; }

    /// <summary>Last control sequence the consumer has applied to its
    /// local engine. Useful for "did this cluster's leader keep up?" drift
    /// detection in the UI.</summary>
    public long LastAppliedControlSequence { get; init; }

    /// <summary>Count of acks the producer has received for the control lane.
    /// Non-zero proves a full push→peer-apply→ack loop is connected.</summary>
    public long ControlAcksReceived { get; init; }

    /// <summary>True when control pushes are happening but no ack has arrived
    /// from the peer within the no-ack window.</summary>
    public bool ControlLaneStalled { get; init; }

    /// <summary>Cumulative count of envelopes DROPPED to make room for newer
    /// traffic (backlog-cap drop). A health signal — non-zero means the
    /// link is falling behind a higher-rate source.</summary>
    public long Dropped { get; init; }

    /// <summary>Cumulative count of envelopes suppressed as duplicates
    /// (sequence-window dedup or echo guard).</summary>
    public long Duplicates { get; init; }

    /// <summary>Configured: when true, every envelope written by THIS
    /// node is gzipped before MQTT publish (when the compressed bytes
    /// are smaller than the raw JSON). Per-node setting.</summary>
    public bool CompressionEnabled { get; init; }

    /// <summary>Lifetime count of envelopes published in compressed form
    /// by this node. Zero when compression is disabled or no qualifying
    /// envelopes have been published yet.</summary>
    public long CompressedOut { get; init; }

    /// <summary>Lifetime sum of (rawBytes - compressedBytes) across all
    /// compressed envelopes published by this node.</summary>
    public long CompressionSavedBytes { get; init; }
}
