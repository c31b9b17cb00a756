/*
 * Byte-sized step codes on the LOT proof trace, covering gate decisions, peer queueing and acks,
 * and receive and replay outcomes. Numbering starts at 1, so zero is not a step.
 */
namespace TalroTix.Clustering.Replication;

/// <summary>
/// One correlation step on the LOT proof surface.
/// </summary>
public enum TraceKind : byte
{
    Started = 1,
    GateDurable = 2,
    GateRejected = 3,
    OwnerAppended = 4,
    Marked = 5,
    ForwardSkipped = 6,
    NoPeers = 7,
    QueuedForPeer = 8,
    AckedByPeer = 9,
    RecvRepublished = 10,
    RecvSkipDelivered = 11,
    RecvDuplicate = 12,
    RecvDeferred = 13,
    RecvNotReady = 14,
    RecvFailed = 15,
    ReplayLocalSkipped = 16,
    ReplayLocal = 17,
    ReplayQueuedForPeer = 18,
    ReplayRefusedByPeer = 19,
    OwnerAnswered = 20,
}
