using TalroTix.Commands;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// How a commit ended: committed at a version, or not committed. <see cref="Certain"/> is false
/// when the batch may still be in the log (leadership changed, timeout), so the caller has to find
/// out later whether it was applied.
/// </summary>
public sealed record LotCommitOutcome(bool Success, bool Certain, long Version, string? Error)
{
    public static LotCommitOutcome Committed(long version) => new(true, true, version, null);
    public static LotCommitOutcome NotCommitted(string error) => new(false, true, 0, error);
    public static LotCommitOutcome Unknown(string error) => new(false, false, 0, error);
}

/// <summary>
/// Commits a LoT batch as one item through the cluster control plane and waits for it.
/// </summary>
public sealed class ControlPlaneLotCommitter : ILotBatchCommitter
{
    private readonly IClusterControlPlane _plane;

    public ControlPlaneLotCommitter(IClusterControlPlane plane) => _plane = plane;

    public async Task<LotCommitOutcome> CommitAsync(LotBatch batch, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _plane.ReplicateMetadataAsync(LotBatchCommand.Wrap(batch), cancellationToken).ConfigureAwait(false);
            // A refusal is decided by the same apply on every node, so it is certain.
            if (result is CommandResult { Success: false } refused)
                return LotCommitOutcome.NotCommitted(refused.Message ?? "the cluster refused the change");
            return LotCommitOutcome.Committed(result is long version ? version : LotDesiredStateRegistry.Instance.Version);
        }
        catch (ClusterWriteNotAppendedException ex)
        {
            return LotCommitOutcome.NotCommitted(ex.Message);
        }
        catch (Exception ex)
        {
            // Anything else can leave the entry in the log, to be committed by a later leader.
            return LotCommitOutcome.Unknown(ex.Message);
        }
    }
}
