namespace TalroTix.Clustering.Lot
{
    // One immutable snapshot of every input an ownership decision needs, read
    // together, so a decision is one synchronous pass over one of these and
    // nothing in between can change the answer under it.
    public sealed record LotOwnershipContext(
        string Self,                 // this node's name
        bool InClusterMode,          // clustering active or starting
        bool LeaseHeld,              // quorum lease
        double LeaseRemainingSeconds)
    {
        /// <summary>
        /// Each value is read once here, so a decision working from this record cannot see the
        /// lease flip partway through.
        /// </summary>
        public static LotOwnershipContext Current() => new(
            LotOwnershipGate.Self(),
            LotOwnershipGate.InCluster(),
            LotOwnershipGate.LeaseHeld(),
            ClusterQuorumLease.Current.Remaining.TotalSeconds);
    }

}
