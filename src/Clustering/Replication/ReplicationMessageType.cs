namespace TalroTix.Clustering.Replication;

/// <summary>
/// Discriminator for a replication-plane frame. Legacy path: core
/// Append/Ack/Forward/ForwardAck. Federation path: Data/DataAck;
/// SessionFetch opens a federated consumer on the wire; SessionSnapshot carries the
/// consumer's stored session/inflight/replay rows back in chunked envelopes.
/// </summary>
public enum ReplicationMessageType
{
    /// <summary>
    /// Values 0 to 3 are the legacy path and 4 to 7 the federation path; numbers travel in frames,
    /// so append new kinds instead of renumbering.
    /// </summary>
    Append = 0,
    Ack = 1,
    Forward = 2,
    ForwardAck = 3,
    Data = 4,
    DataAck = 5,
    SessionFetch = 6,
    SessionSnapshot = 7,
    SyncRequest = 8,
    SyncRecord = 9,
    SyncEnd = 10,
    SyncBase = 11,
    LotWriteRequest = 12,
    LotWriteResponse = 13,
    LotStatus = 14,
    LotRouteCall = 15,
    CacheOnly = 16,
    CacheSnapshotRequest = 17,
    CacheSnapshotChunk = 18
}
