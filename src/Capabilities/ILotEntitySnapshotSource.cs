namespace TalroTix.Capabilities;

/// <summary>
/// The composition root's live view of the local node's LOT entities, by NAME and KIND:
/// <c>CalrorelBrokerHost.LotEntitySnapshotSource</c> reads them LIVE from the authoritative
/// registries (actions, models, callable routes — the exact registry the command-surface
/// probe reads), never from the applier's last-applied bodies, so the answer is
/// deterministic per node for the lot_<c>source</c> capability. Two values: the entity's
/// GENERATED, UNSAVED <c>.lot</c> source (the generator's output exactly, never the
/// project's file), and the body ORIGIN — provenance copy attached to an error, never a
/// failure (built-ins and entities adopted from the shared directory have no local .lot
/// file). Returns <c>null</c> for an unknown name or a kind this holder cannot serve (no
/// host in a neutral surface).
/// </summary>
public interface ILotEntitySnapshotSource
{
    /// <summary>
    /// <paramref name="kind"/> is one of <c>action</c> / <c>model</c> / <c>route</c> /
    /// <c>rule</c> / <c>agent</c> / <c>thing</c>.
    /// </summary>
    string? TryGetSource(LotEntityKind kind, string name);
}

/// <summary>Entity kind selector for <see cref="ILotEntitySnapshotSource"/> — an enum, not the
/// wire token, so no broker lot_<c>source</c> argument vocabulary lives in LOT comparisons.</summary>
public enum LotEntityKind
{
    /// <summary>
    /// Enum rather than wire token; mapping to the action/model/route/rule/agent/thing strings
    /// happens at the caller, and an unsupported kind yields null from TryGetSource.
    /// </summary>
    Action,
    Model,
    Route,
    Rule,
    Agent,
    Thing
}
