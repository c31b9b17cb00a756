namespace TalroTix.Clustering.Lot;

/// <summary>
/// Registry and rule-engine apply facet of the LOT replicated state machine. The
/// outer project supplies the implementation that constructs typed entities from bodies,
/// registers without deploy, invalidates dependent rules, and purges subscriptions
/// on removal; this core project stays free of those concerns.
/// </summary>
public interface ILotEntityApplier
{
    /// <summary>
    /// Create or replace within the exclusive logical node. Conflict rule "locally
    /// deployed entity wins, no overwrite, no silent retarget" is enforced here: a
    /// REST action replaying onto an HTTP owner reports Conflict (the committed
    /// record stays and owns the name) and the owner's execution target unchanged.
    /// </summary>
    LotApplyResult Apply(LotEntity entity);

    /// <summary>
    /// Drop a registry entity named by its kind and name, then invalidate dependent
    /// rules and purge subscriptions. Subscription-owning routes get full disconnect
    /// semantics; there is no whole-replay reset primitive.
    /// </summary>
    LotApplyResult Remove(LotEntityKey key);
}
