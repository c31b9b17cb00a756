using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Projects;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Routes POLICY (LOT2012) fire-and-forget, and nothing else: the post-ownership-commit
/// route birth reconcile. It proposes the FULL natural placement map as one mirror SET
/// (placements only — entities stay registered; a project PATCH supersedes it whole),
/// surfaces the commit outcome best-effort on the session and the keeper's audit, and
/// never BLOCKS the deploy's reply (its not-ready/not-leader lines ride the deploy's own
/// advisory text through FOLLOW_UP instead). THIS IS NOT A WRITE MEDIATOR (LOT2024's
/// thesis is the REVERSE: writes execute locally): proposing a non-empty local ownership
/// map REQUIRES quorum, under which the node keeps executing locally and a refused commit
/// enters zero-persistence recovery (learn-then-drop). KEPT here and not absorbed into
/// qc work because a RESTARTED node sweeps standbys from a placement map it does not
/// have, and only a quorum leader can propose one: the LOT5014 NOTE is accepted as the
/// honest price of that refusal; a restarted leader's sweep is the follow-up.
/// </summary>
public interface ILotOwnershipProposer
{
    /// <summary>
    /// Field-keyed ownership SET under the rule-class proposal CAS; returns the NEW
    /// committed map version. <paramref name="baseVersion"/> is the map version captured
    /// BEFORE the rule's own compile bump, so a concurrent placement commit refuses the
    /// reconcile rather than overwriting it (later change wins); the revalidated
    /// enqueue's <see cref="ILotBatchCommitter"/> route is bypassed (ownership is not a
    /// LotBatch). <see cref="TalroTix.Clustering.Commit.IBrokerProposalStart"/>
    /// lets this host's sequencer act on the commit's own ready signal.
    /// </summary>
    Task<(bool committed, string detail)> ProposeAsync(long baseVersion, LotOwnershipMap map, CancellationToken cancellationToken);
}
