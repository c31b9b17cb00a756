/*
 * Declares a transport that sends a replication envelope to one peer and reports success as a
 * bool, plus the replication message types.
 */
namespace TalroTix.Clustering.Replication;

public interface IReplicationTransport
{
    Task<bool> SendAsync(string peerNode, ReplicationEnvelope envelope);
}

public enum ReplicationMessageType
{
    Append,
    Ack,
    Forward,
    ForwardAck,
    Data,
    DataAck,
    SessionFetch,
    SessionSnapshot,
    SyncRequest,
    SyncRecord,
    SyncEnd,
    SyncBase,
    LotWriteRequest,
    LotWriteResponse,
    LotStatus,
    LotRouteCall,
    CacheOnly,
    CacheSnapshotRequest,
    CacheSnapshotChunk,
}
