namespace TalroTix.Clustering.Storage;

/// <summary>Write-ahead log record kind.</summary>
public enum WalRecordType
{
    /// <summary>
    /// Codes are persisted in WAL files; changing a number makes old WALs replay as a different
    /// record kind.
    /// </summary>
    RetainedSet = 1,
    /// <summary>
    /// RetainedClear drops one topic's retained message; RetainedClearAll drops every one.
    /// </summary>
    RetainedClear = 2,
    RetainedClearAll = 3,
    /// <summary>
    /// Session, subscription and in-flight records pair as upsert/delete, add/remove and
    /// enqueue/ack; replay must apply them in log order.
    /// </summary>
    SessionUpsert = 4,
    SessionDelete = 5,
    SubscriptionAdd = 6,
    SubscriptionRemove = 7,
    InflightEnqueue = 8,
    InflightAck = 9,
    /// <summary>
    /// Durable in-flight QoS 0 publish.
    /// Lex codes are exhaustive. The codec bump hands the new bytes only to a kernel
    /// speaking v1.9: an older kernel that finds the code fails the replay decode and
    /// throws (the replay-safety property of section 5.2), a loud failure, never a
    /// silent drop, so a replay/restore that used to succeed on pre-1.9 WALs now throws.
    /// </summary>
    Message = 10,
    /// <summary>
    /// Segment-0 boundary record: marks the snapshot prefix of this WAL (retained + broker
    /// session rows emitted by WalStateCodec.BaseWriteLines). Present on every
    /// kernel-written WAL; kernel v1.9 strict base detection requires exactly one and
    /// throws LotKernelShapeException on v1.8-shaped WALs (LOT2019 preflight).
    /// </summary>
    Checkpoint = 100
}
