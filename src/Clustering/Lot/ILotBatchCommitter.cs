namespace TalroTix.Clustering.Lot;

/// <summary>
/// Port for driving one proposal batch to commit while the caller waits for the
/// advancing term to be durable (head-of-line block in the propose
/// latch). Reported requirement: the replication host must wake a commit proposal's
/// sequencer when writes are replicated OR acks land — a write-only wake ages
/// liveness proposals and over-counts failed commits. The shipped library's
/// RaftEngine.RunProposalAsync exposes exactly that shape (ship-notify + 250 ms
/// re-check slices).
/// </summary>
public interface ILotBatchCommitter
{
    /// <summary>
    /// Ship the batch as a LotCommit AND drive the kernel proposal round until the
    /// advancing term commits (quorum), without blocking one UNSAVED drain worker.
    /// </summary>
    Task<LotCommitOutcome> CommitAsync(LotBatch batch, CancellationToken cancellationToken);
}
