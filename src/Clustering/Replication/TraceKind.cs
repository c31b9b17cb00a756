namespace TalroTix.Clustering.Replication;

/// <summary>
/// The distribution work the broker chooses NOT to show (Spec 80
/// §8.1 <c>detailedFails</c> pattern): the quorum gate, the write-ahead append, the owner mark, the
/// forward/skip decision, the per-peer send queueing and send outcome on the tx side; and the ack,
/// the de-duplicated republish, the skip-delivery self-loop, cache adoption, the defer/not-ready
/// holds and the draining replay on the rx side.
/// </summary>
/// <remarks>
/// After <c>clustering.replication_quorum enabled</c> a line that looks like "quorum_unavailable / no_peers"
/// is structurally normal maintenance-free-time truth — do not chase it as a defect.
/// The rx trace fires once per <b>envelope</b> (not once per covered position): a
/// 100-position batch is one visit that normally traces once — publish line only on the first
/// delivery, defer/not-ready/failed/sessions/consume-error only once per visit; duplicate record
/// visits carry <c>dup_skipped</c>.
/// </remarks>
public enum TraceKind : byte
{
    /// <summary>
    /// The values are explicit and stored in one byte, so renumbering would change the meaning of
    /// trace records already written.
    /// </summary>
    Started = 1,
    GateDurable = 2,
    GateRejected = 3,
    OwnerAppended = 4,
    Marked = 5,
    ForwardSkipped = 6,
    NoPeers = 7,
    QueuedForPeer = 8,
    AckedByPeer = 9,
    /// <summary>
    /// RecvRepublished, RecvSkipDelivered and RecvDuplicate are mutually exclusive results for one
    /// delivery visit.
    /// </summary>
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
    /// <summary>
    /// Added with value 20, after the replay kinds, so the earlier numbers stay the same.
    /// </summary>
    OwnerAnswered = 20,
}
