using TalroTix.Clustering.Partitioning;
using Serilog;

namespace TalroTix.Clustering.Replication;

/// <summary>Which partitions a node gained ownership of across the last map update.
/// <paramref name="Gained"/> are all the partitions newly acquired; <paramref name="Orphaned"/>
/// are the subset whose previous owner is no longer named anywhere in the map.</summary>
public sealed record PartitionGain(
    IReadOnlyList<int> Gained,
    IReadOnlyList<int> Orphaned);

/// <summary>
/// Detects partition ownership gain after a ring change.
///
/// A polling watcher observes <see cref="PartitionRegistry.Current"/> and compares this
/// node's owned-partition set across versions. A partition the node did not own in the
/// previously observed version but owns now is one it just gained; such partitions are
/// handed to the callback, together with the subset whose previous owner left the map.
/// Changes that keep the owned set unchanged are not surfaced.
/// </summary>
public sealed class PartitionFailoverWatcher : IDisposable
{
    private readonly string _selfNode;
    /// <summary>The callback receiving the <see cref="PartitionGain"/>.</summary>
    private readonly Action<PartitionGain> _onPartitionsGained;
    private CancellationTokenSource? _cts;
    private PartitionMap? _previous;
    private HashSet<int>? _baselineOwned;
    private long _mapVersionSeen;
    private long _partitionsGainedTotal;
    private long _partitionsHandedOverTotal;

    public PartitionFailoverWatcher(string selfNode, Action<PartitionGain> onPartitionsGained)
    {
        _selfNode = selfNode ?? throw new ArgumentNullException(nameof(selfNode));
        _onPartitionsGained = onPartitionsGained ?? throw new ArgumentNullException(nameof(onPartitionsGained));
    }

    /// <summary>Cumulative count of partitions this node gained ownership of across all
    /// observed ring changes since the watcher started (the first observed map only sets
    /// the baseline).</summary>
    public long PartitionsGainedTotal => Interlocked.Read(ref _partitionsGainedTotal);

    /// <summary>Cumulative count of gained partitions whose previous owner is still named
    /// in the map, i.e. partitions handed over between live nodes; the remainder,
    /// <see cref="PartitionsGainedTotal"/> minus this, were orphaned.</summary>
    public long PartitionsHandedOverTotal => Interlocked.Read(ref _partitionsHandedOverTotal);

    /// <summary>Start observing <see cref="PartitionRegistry.Current"/>, polling every
    /// <see cref="PollInterval"/>.</summary>
    public void Start(CancellationToken cancellationToken)
    {
        // Linked so either Dispose or the caller's token stops the loop. Calling Start twice
        // replaces the source without cancelling the first loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _ = Task.Run(() => WatchLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Poll the registry and observe its current map until cancelled. Observe errors are
    /// logged and the loop keeps running.
    /// </summary>
    private async Task WatchLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                Observe(PartitionRegistry.Current);
            }
            catch (Exception ex)
            {
                // Errors are logged at Debug, so a map that keeps failing shows up only at that
                // level while polling continues.
                Log.Debug(ex, "PartitionFailoverWatcher: observe error");
            }

            try
            {
                // Cancellation during the delay ends the loop; otherwise it is seen at the next
                // loop check.
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Observes a map directly — the watcher body minus polling, exposed so the
    /// gain path is testable without a PartitionRegistry singleton.
    /// Null, empty, and unchanged-version maps are ignored; an unchanged ownership set
    /// advances the version marker with no callback; only partitions newly owned here
    /// reach the callback.</summary>
    public void Observe(PartitionMap? map)
    {
        if (map == null || map.PartitionCount <= 0)
        {
            return;
        }

        // A version already observed is skipped once a baseline exists.
        if (map.Version == _mapVersionSeen && _baselineOwned != null)
        {
            return;
        }

        // Owned set is compared by value against the baseline, so the order OwnedBy returns does
        // not matter.
        var owned = map.OwnedBy(_selfNode).ToHashSet();

        // Capture the outgoing map before rolling the pointer: it tells who owned a
        // gained partition before this version.
        var previous = _previous;

        // Version and map advance before the baseline check, so the first observed map is also the
        // reference for the next comparison.
        _mapVersionSeen = map.Version;
        _previous = map;

        // The first non-empty map only records what this node already owns; nothing counts as
        // gained yet.
        if (_baselineOwned == null)
        {
            _baselineOwned = owned;
            return;
        }

        // Sorted so logs and the callback list partitions in a stable ascending order, e.g.
        // gaining 7 and 3 gives [3,7].
        var newlyOwned = owned
            .Where(p => !_baselineOwned.Contains(p))
            .OrderBy(p => p)
            .ToList();
        // Baseline moves even when nothing was gained, so partitions lost and later regained count
        // again as gains.
        _baselineOwned = owned;
        if (newlyOwned.Count == 0)
        {
            return;
        }

        var mapNodes = MapNodes(map);
        // A missing previous owner counts as orphaned, because MapNodes never holds null or empty
        // names. An owner still named only as a replica counts as live.
        var orphaned = newlyOwned
            .Where(p => !mapNodes.Contains(previous?.OwnerOf(p) ?? string.Empty))
            .ToList();

        // Example: 5 gained, 2 orphaned adds 5 here and 3 to the handed-over total.
        Interlocked.Add(ref _partitionsGainedTotal, newlyOwned.Count);
        Interlocked.Add(ref _partitionsHandedOverTotal, newlyOwned.Count - orphaned.Count);

        if (orphaned.Count > 0)
        {
            Log.Information(
                "PartitionFailoverWatcher: gained ownership of partition(s) [{Partitions}] (map v{Version}); " +
                "replaying [{Orphaned}], whose previous owner left the map.",
                string.Join(",", newlyOwned), map.Version, string.Join(",", orphaned));
        }
        else
        {
            Log.Information(
                "PartitionFailoverWatcher: gained ownership of partition(s) [{Partitions}] (map v{Version}) " +
                "from live owners; catching up without replay.",
                string.Join(",", newlyOwned), map.Version);
        }

        // A throwing callback is logged and does not undo the counters or baseline, so that gain
        // is not reported again.
        try
        {
            _onPartitionsGained(new PartitionGain(newlyOwned, orphaned));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PartitionFailoverWatcher: replay callback failed");
        }
    }

    /// <summary>Every node named anywhere in the map — owner and replicas. A gained
    /// partition whose previous owner is not among them left the cluster as far as this
    /// map is concerned.</summary>
    private static HashSet<string> MapNodes(PartitionMap map)
    {
        var nodes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var a in map.Assignments)
        {
            if (!string.IsNullOrEmpty(a.Owner))
            {
                nodes.Add(a.Owner);
            }

            if (a.Replicas != null)
            {
                foreach (var r in a.Replicas)
                {
                    if (!string.IsNullOrEmpty(r))
                    {
                        nodes.Add(r);
                    }
                }
            }
        }

        return nodes;
    }

    public void Dispose()
    {
        // Cancel and dispose failures are swallowed so Dispose never throws, including when Start
        // was never called.
        try { _cts?.Cancel(); } catch { }
        try { _cts?.Dispose(); } catch { }
    }

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
}
