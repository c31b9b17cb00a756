using System.Collections.Concurrent;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// The newest LoT state each node has reported, keyed by cluster node id.
///
/// This is what lets an operator see the whole cluster - every node's definition and desired
/// versions, applied versions and errors - from any one of them, rather than seeing only the
/// node they asked.  Entries are overwritten by later reports from the same node and removed
/// when a node leaves.
/// </summary>
public sealed class LotPeerStatusBoard
{
    /// <summary>
    /// Node ids are compared ordinally, so ids that differ only in case are kept as separate nodes.
    /// </summary>
    readonly ConcurrentDictionary<string, (LotNodeStatus Status, DateTime SeenUtc)> _peers =
        new(StringComparer.Ordinal);

    public void Update(string node, LotNodeStatus status, DateTime now)
    {
        // A report with a null or empty node id is dropped rather than stored under an empty key.
        // A later report replaces the earlier one even if its time is older.
        if (!string.IsNullOrEmpty(node)) _peers[node] = (status, now);
    }

    /// <summary>
    /// Removing a node that is not present does nothing.
    /// </summary>
    public void Remove(string node) => _peers.TryRemove(node, out _);

    /// <summary>The current view of the cluster, oldest reports flagged but never removed.</summary>
    public IReadOnlyList<LotPeerEntry> Snapshot(DateTime now, TimeSpan staleAfter) =>
        _peers.OrderBy(kv => kv.Key, StringComparer.Ordinal)
              .Select(kv => new LotPeerEntry(kv.Key, kv.Value.Status, now - kv.Value.SeenUtc, now - kv.Value.SeenUtc > staleAfter))
              .ToList();
}
