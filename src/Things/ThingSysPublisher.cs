/*
 * Mirrors Thing change events into retained topics. Each change notification is queued, then
 * drained on the thread pool under one lock into source, tree and status publications plus an
 * ownership summary. The lock guards the map of known Things, the last status sent per root and
 * the degraded state, so Flush, PublishStatuses and PublishUnavailable do not interleave their
 * updates. Status recomputation is debounced through a one-shot timer, so a burst of changes
 * collapses into one pass. An initial event resets all state and retracts retained topics that no
 * longer match a known Thing.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using TalroTix.Helpers;
using TalroTix.Projects;
using TalroTix.Station;
using Serilog;

namespace TalroTix.Things;

/// <summary>
/// Publishes the broker's Things as retained topics under
/// <c>$SYS/Calrorel/Things/{name}</c>, and computes their status.
///
/// Membership of a root comes from <see cref="ThingOwnershipIndex"/>, and each child's
/// health from <see cref="IThingChildHealth"/>.
/// </summary>
public sealed class ThingSysPublisher
{
    /// <summary>
    /// Delay between the first RequestStatus call in a burst and the status pass it triggers, used
    /// when the constructor gets no debounce.
    /// </summary>
    public static readonly TimeSpan DefaultDebounce = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Caps how many unhealthy children a status names in its worst list.
    /// </summary>
    public const int MaxWorst = 10;

    /// <summary>
    /// The shared instance publishes through this hold's Publish, and ServerStarted calls its Open.
    /// </summary>
    private static readonly TalroTix.MQTT.RetainedPublishHold BrokerHold =
        new(PublishRetained);

    /// <summary>
    /// Lazy runs CreateShared at most once even when Shared is first read from several threads.
    /// </summary>
    private static readonly Lazy<ThingSysPublisher> LazyShared = new(CreateShared);
    private static readonly JsonSerializerOptions JsonOptions = new();

    /// <summary>
    /// Written only at the end of CreateShared, so Active stays null until Shared has been read and
    /// the publisher is attached.
    /// </summary>
    private static ThingSysPublisher? s_active;

    private readonly ThingOwnershipIndex _index;
    private readonly IThingChildHealth _health;
    private readonly Action<string, string> _publish;
    private readonly Func<IEnumerable<string>> _retainedTopics;
    private readonly Func<IReadOnlyDictionary<string, EntityOwnershipEntry>> _projectOwnership;
    private readonly TimeProvider _time;
    private readonly TimeSpan _debounce;
    /// <summary>
    /// Lock-free so OnChanged can enqueue from any thread without waiting on _gate.
    /// </summary>
    private readonly ConcurrentQueue<ThingsChangedEventArgs> _pending = new();
    private readonly object _gate = new();

    /// <summary>
    /// Value is null for a Thing whose change carried no tree; such a Thing has a source topic but
    /// never a status.
    /// </summary>
    private readonly Dictionary<string, ThingTreeInfo?> _things =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per root, the status JSON with Updated blanked, used to skip republishing an unchanged
    /// status.
    /// </summary>
    private readonly Dictionary<string, string> _lastStatus =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<string> _degradedRoots =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Non-null means degraded mode: status passes republish this reason instead of computing. Only
    /// an initial event clears it.
    /// </summary>
    private string? _degradedReason;
    /// <summary>
    /// 0 or 1, flipped with Interlocked so at most one drain work item is queued at a time.
    /// </summary>
    private int _drainScheduled;
    private int _statusScheduled;
    private ITimer? _statusTimer;

    internal ThingSysPublisher(
        ThingOwnershipIndex index,
        IThingChildHealth health,
        Action<string, string> publish,
        Func<IEnumerable<string>>? retainedTopics = null,
        Func<IReadOnlyDictionary<string, EntityOwnershipEntry>>? projectOwnership = null,
        TimeProvider? time = null,
        TimeSpan? debounce = null)
    {
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _health = health ?? throw new ArgumentNullException(nameof(health));
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
        _retainedTopics = retainedTopics ?? (static () => Array.Empty<string>());
        _projectOwnership =
            projectOwnership ?? (static () => new Dictionary<string, EntityOwnershipEntry>());
        _time = time ?? TimeProvider.System;
        _debounce = debounce ?? DefaultDebounce;
    }

    /// <summary>The process-wide publisher, attached to the shared Thing manager.</summary>
    public static ThingSysPublisher Shared => LazyShared.Value;

    /// <summary>Releases the listen hold. From <c>ServerStarted</c>.</summary>
    public static void ServerStarted() => BrokerHold.Open();

    /// <summary>The shared publisher once created, otherwise <see langword="null"/>.</summary>
    public static ThingSysPublisher? Active => Volatile.Read(ref s_active);

    /// <summary><c>$SYS/Calrorel/Things/{name}</c> — the Thing's source document text.</summary>
    public static string SourceTopic(string name) =>
        EntitySysTopics.Topic("Things", name);

    /// <summary><c>$SYS/Calrorel/Things/{name}/tree</c> — the Thing's resolved tree.</summary>
    public static string TreeTopic(string name) => SourceTopic(name) + "/tree";

    /// <summary><c>$SYS/Calrorel/Things/{name}/status</c> — computed status; roots only.</summary>
    public static string StatusTopic(string name) => SourceTopic(name) + "/status";

    /// <summary>Retains a message through the station's publish path.</summary>
    public static void PublishRetained(string topic, string payload) =>
        StationRuntime.SendPublishOfTopic(topic, payload, "ThingPublisher", 1, true);

    public void Attach(ThingManager manager)
    {
        ArgumentNullException.ThrowIfNull(manager);
        manager.Changed += OnChanged;
    }

    /// <summary>The project of each known Thing.</summary>
    public IReadOnlyDictionary<string, string?> ThingProjects()
    {
        lock (_gate)
        {
            return _things.ToDictionary(
                static t => t.Key,
                static t => t.Value?.Project,
                StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Drains queued events on the calling thread.</summary>
    public void Flush()
    {
        lock (_gate)
        {
            // A new event may enqueue while we hold the gate; drain until empty.
            while (_pending.TryDequeue(out var e))
                Process(e);
        }
    }

    /// <summary>Recomputes and republishes status after a debounce window.</summary>
    public void RequestStatus()
    {
        // Only the call that flips the flag from 0 to 1 creates a timer. Example: three requests
        // within 200 ms with a 1 s debounce give one timer and one PublishStatuses about 1 s after
        // the first.
        if (Interlocked.CompareExchange(ref _statusScheduled, 1, 0) != 0) return;
        var timer = _time.CreateTimer(_ =>
        {
            // Reset before publishing so a request arriving during the pass schedules another pass
            // instead of being dropped.
            Volatile.Write(ref _statusScheduled, 0);
            try { PublishStatuses(); }
            catch (Exception ex)
            {
                Log.Warning(ex, "Publishing Thing status failed");
            }
        }, null, _debounce, Timeout.InfiniteTimeSpan);
        // The replaced timer has already fired or is no longer needed, so disposing it only frees
        // its resources.
        var previous = Interlocked.Exchange(ref _statusTimer, timer);
        previous?.Dispose();
    }

    /// <summary>
    /// Recomputes status for every root now, or republishes the degraded status while
    /// the Things are marked unavailable.
    /// </summary>
    public void PublishStatuses()
    {
        lock (_gate)
        {
            // In degraded mode only the recorded roots are republished, and Compute is skipped.
            if (_degradedReason is not null)
            {
                foreach (var root in _degradedRoots)
                    PublishStatus(root, Degraded(_degradedReason));
                return;
            }

            // Only entries whose tree kind is "root" get a status; non-roots and entries with a
            // null tree are skipped.
            foreach (var (root, info) in _things)
                if (info?.Kind == "root") PublishStatus(root, Compute(root));
        }
    }

    /// <summary>
    /// Degrades every root Thing to one cause: the known roots and those that have a
    /// retained status topic get a degraded status carrying <paramref name="reason"/>.
    /// </summary>
    public void PublishUnavailable(string reason)
    {
        // Rejects null, empty and whitespace reasons.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        lock (_gate)
        {
            _degradedReason = reason;
            // Adds roots known only from a retained status topic, so they are degraded too even if
            // absent from _things.
            foreach (var root in RetainedNames("/status"))
                _degradedRoots.Add(root);
            foreach (var (root, info) in _things)
                if (info?.Kind == "root") _degradedRoots.Add(root);
            // PublishStatus compares with Updated blanked, so repeating the same reason does not
            // republish.
            foreach (var root in _degradedRoots) PublishStatus(root, Degraded(reason));
        }
    }

    /// <summary>Worst-case status of a root, computed from its children as they stand now.</summary>
    public ThingStatus Compute(string root)
    {
        // Takes no lock; it reads the ownership index and child health directly.
        var children = _index.ChildrenOf(root);
        var ok = 0;
        var degradedCount = 0;
        var errorCount = 0;
        // Collects Degraded and Error children, later sorted by descending state value, then by
        // name ignoring case, and cut to MaxWorst.
        var unhealthy = new List<(ThingChildState State, ThingChildRef Ref)>();

        foreach (var child in children)
        {
            var state = _health.StateOf(child);
            switch (state)
            {
                case ThingChildState.Ok:
                    ok++;
                    break;
                case ThingChildState.Degraded:
                    degradedCount++;
                    unhealthy.Add((state, child));
                    break;
                // Any state other than Ok or Degraded counts as an error.
                default:
                    errorCount++;
                    unhealthy.Add((state, child));
                    break;
            }
        }

        // Up to MaxWorst, for a board to name the offending children. Empty when all are healthy.
        var worst = unhealthy
            .OrderByDescending(c => c.State)
            .ThenBy(c => c.Ref.Name, StringComparer.OrdinalIgnoreCase)
            .Take(MaxWorst)
            .Select(c => new ThingStatusChild(
                ThingNames.Type(c.Ref.Kind), c.Ref.Name, StateName(c.State)))
            .ToList();

        // Error dominates Degraded. Example: five children with three ok, one degraded and one
        // error give "error" with counts (5, 3, 1, 1).
        var overall = errorCount > 0 ? ThingChildState.Error
            : degradedCount > 0 ? ThingChildState.Degraded
            : ThingChildState.Ok;

        // A null reason marks a computed status, as opposed to one from Degraded.
        return new ThingStatus(
            StateName(overall),
            new ThingStatusCounts(children.Count, ok, degradedCount, errorCount),
            worst, Now(), null);
    }

    private void OnChanged(object? sender, ThingsChangedEventArgs e)
    {
        _pending.Enqueue(e);
        // When a drain is already pending it will pick up this event, since Flush empties the
        // whole queue.
        if (Interlocked.CompareExchange(ref _drainScheduled, 1, 0) != 0) return;
        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            // Reset before Flush, so an event enqueued after this point queues a fresh drain
            // instead of being stranded.
            Volatile.Write(ref _drainScheduled, 0);
            try { Flush(); }
            catch (Exception ex)
            {
                Log.Warning(ex, "Publishing Thing topics failed");
            }
        }, null);
    }

    private void Process(ThingsChangedEventArgs e)
    {
        // An initial event describes the full set, so all cached state goes, degraded mode ends,
        // and stale topics are retracted below.
        if (e.Initial)
        {
            _degradedReason = null;
            _degradedRoots.Clear();
            _things.Clear();
            _lastStatus.Clear();
        }

        foreach (var change in e.Changes)
        {
            if (change.Kind == ThingChangeKind.Removed)
            {
                _things.Remove(change.Name);
                _lastStatus.Remove(change.Name);
                _degradedRoots.Remove(change.Name);
                // Clearing a retained topic is a zero-length payload.
                _publish(SourceTopic(change.Name), string.Empty);
                _publish(TreeTopic(change.Name), string.Empty);
                _publish(StatusTopic(change.Name), string.Empty);
                continue;
            }

            // Checked before the entry is overwritten, to detect a root that stops being one.
            var wasRoot = _things.TryGetValue(change.Name, out var previous) && previous?.Kind == "root";
            _things[change.Name] = change.Tree;
            // A null source publishes an empty payload, which clears the retained source topic.
            _publish(SourceTopic(change.Name), change.Source ?? string.Empty);

            // With no tree the tree topic is left as it was; RetractStale clears it, but only
            // during an initial event.
            if (change.Tree is not null)
                _publish(TreeTopic(change.Name), JsonSerializer.Serialize(change.Tree, JsonOptions));

            // Dropping the cached status makes the next status pass publish for this root even if
            // the content is unchanged.
            if (change.Tree?.Kind == "root")
                _lastStatus.Remove(change.Name);
            else if (wasRoot)
            {
                // A former root loses its status: the cache entry goes and the retained status
                // topic is cleared.
                _lastStatus.Remove(change.Name);
                _publish(StatusTopic(change.Name), string.Empty);
            }
        }

        // Runs after all changes are applied, so _things holds the full set that retained topics
        // are checked against.
        if (e.Initial) RetractStale();

        // Published after every processed event, including one with no changes, from the project
        // ownership snapshot, the index and each Thing's project.
        _publish(
            "$SYS/Calrorel/Entities/ownership",
            ThingOwnershipPublication.ToJson(
                _projectOwnership(),
                _index.All(),
                ThingProjectsLocked()));

        // Debounced, so many events in quick succession lead to one status pass.
        RequestStatus();
    }

    private void RetractStale()
    {
        foreach (var name in _retainedTopics())
        {
            if (!TryParseTopic(name, out var thingName, out var leaf)) continue;

            // Clears a retained topic whose Thing is unknown, a status topic of a non-root, or a
            // tree topic of a Thing without a tree; source topics of known Things stay.
            if (!_things.TryGetValue(thingName, out var info)
                || (leaf == "/status" && info?.Kind != "root")
                || (leaf == "/tree" && info is null))
            {
                _publish(name, string.Empty);
            }
        }
    }

    /// <summary>
    /// Lazy iterator: _retainedTopics is called afresh each time the result is enumerated.
    /// </summary>
    private IEnumerable<string> RetainedNames(string leaf)
    {
        foreach (var name in _retainedTopics())
            if (TryParseTopic(name, out var thingName, out var l) && l == leaf)
                yield return thingName;
    }

    private static bool TryParseTopic(string topic, out string name, out string leaf)
    {
        // The prefix is what SourceTopic yields for an empty name; the rest of the topic is split
        // at its first slash into name and leaf.
        var prefix = SourceTopic(string.Empty);
        name = string.Empty;
        leaf = string.Empty;
        if (!topic.StartsWith(prefix, StringComparison.Ordinal)) return false;

        var rest = topic[prefix.Length..];
        var slash = rest.IndexOf('/');
        name = slash < 0 ? rest : rest[..slash];
        leaf = slash < 0 ? string.Empty : rest[slash..];
        // Example: prefix + "Pump1/status" gives name "Pump1" and leaf "/status", while prefix +
        // "Pump1/tree/x" has leaf "/tree/x" and is rejected.
        return name.Length > 0
            && leaf is "" or "/tree" or "/status";
    }

    private void PublishStatus(string root, ThingStatus status)
    {
        // Updated is the moment of computation; comparing it would publish every time.
        var comparable = JsonSerializer.Serialize(status with { Updated = string.Empty }, JsonOptions);
        // Skips publishing when the status, apart from its timestamp, equals the last one sent for
        // this root.
        if (_lastStatus.TryGetValue(root, out var last) && last == comparable) return;

        _lastStatus[root] = comparable;
        _publish(StatusTopic(root), JsonSerializer.Serialize(status, JsonOptions));
    }

    /// <summary>
    /// Counts are zero and no children are named, since the degraded status is not computed from
    /// health.
    /// </summary>
    private ThingStatus Degraded(string reason) => new(
        StateName(ThingChildState.Degraded),
        new ThingStatusCounts(0, 0, 0, 0),
        Array.Empty<ThingStatusChild>(),
        Now(), reason);

    /// <summary>
    /// The caller must already hold _gate; Process reaches this through Flush's lock.
    /// </summary>
    private Dictionary<string, string?> ThingProjectsLocked() =>
        _things.ToDictionary(
            static t => t.Key,
            static t => t.Value?.Project,
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Round-trip ISO 8601 UTC text, independent of the current culture.
    /// </summary>
    private string Now() => _time.GetUtcNow().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// States beyond Ok and Degraded read as "error", matching Compute's default branch.
    /// </summary>
    private static string StateName(ThingChildState state) => state switch
    {
        ThingChildState.Ok => "ok",
        ThingChildState.Degraded => "degraded",
        _ => "error"
    };

    private static ThingSysPublisher CreateShared()
    {
        // The shared instance reads retained topics under the Things prefix and publishes through
        // BrokerHold.
        var publisher = new ThingSysPublisher(
            ThingOwnershipIndex.Shared,
            new BrokerThingChildHealth(),
            BrokerHold.Publish,
            retainedTopics: () =>
                MQTT.RetainedTopicIndex.TopicsUnder(SourceTopic(string.Empty).TrimEnd('/')),
            projectOwnership: EntityOwnershipStore.Snapshot);
        publisher.Attach(ThingManager.Shared);
        // Set after Attach, so a non-null Active is already subscribed to the shared manager.
        Volatile.Write(ref s_active, publisher);
        return publisher;
    }
}
