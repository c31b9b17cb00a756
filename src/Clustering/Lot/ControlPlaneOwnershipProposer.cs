/*
 * Sends a proposed ownership map, tagged with the version it was based on, through the cluster
 * control plane as one wrapped command, and reports whether it committed plus a reason when it did
 * not.
 */
using TalroTix.Commands;


namespace TalroTix.Clustering.Lot
{
    //==========================================================================
    // The proposer that replicates an ownership map to the membership as one
    // item through the cluster control plane.
    //==========================================================================
    public sealed class ControlPlaneOwnershipProposer : ILotOwnershipProposer
    {
        private readonly IClusterControlPlane _plane;

        public ControlPlaneOwnershipProposer(IClusterControlPlane plane) => _plane = plane;

        public async Task<(bool committed, string detail)> ProposeAsync(
            long baseVersion, LotOwnershipMap map, CancellationToken cancellationToken)
        {
            try
            {
                var result = await _plane.ReplicateMetadataAsync(
                    LotOwnershipCommand.Wrap(baseVersion, map), cancellationToken).ConfigureAwait(false);
                // Only a CommandResult whose Success is false counts as refused; any other result,
                // including null or a different type, is reported as committed with empty detail.
                return result is CommandResult { Success: false } refused
                    ? (false, refused.Message)
                    : (true, "");
            }
            catch (Exception ex)
            {
                // Any thrown exception, cancellation included, becomes an uncommitted result
                // carrying its message instead of propagating.
                return (false, ex.Message);
            }
        }
    }
}
