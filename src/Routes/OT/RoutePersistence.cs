using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalroTix.Station;

namespace TalroTix.Routes.Persistence
{
    /// <summary>Where a persisted value came from: the broker (an MQTT publish to the tag's
    /// topic) or outside it (a master's write, a value minted by the server route).</summary>
    public enum SnapshotSource
    {
        Broker,
        External
    }

    /// <summary>Who owns a served tag's value: the broker feeds it, or a master may write it.</summary>
    public enum PersistenceOwnership
    {
        BrokerFed,
        MasterWritable
    }

    /// <summary>The last value of one tag topic of a server route.</summary>
    public sealed class SnapshotEntry
    {
        public string TagKey { get; set; } = string.Empty;
        public string Payload { get; set; } = string.Empty;
        public DateTime UpdatedUtc { get; set; }
        public string Quality { get; set; } = "Good";
        public SnapshotSource Source { get; set; }
    }

    public static class PersistencePolicy
    {
        /// <summary>
        /// Whether a tag's topic is persisted: the tag's override wins, then the mapping's, then the
        /// route's setting. Broker-fed tags ignore the tag override (their live MQTT value takes
        /// over after a restore anyway).
        /// </summary>
        public static bool ShouldPersist(bool isRoutePersistenceOn, bool? mappingPersistOverride,
            bool? tagPersistOverride, PersistenceOwnership ownership)
        {
            if (ownership == PersistenceOwnership.MasterWritable && tagPersistOverride.HasValue)
                return tagPersistOverride.Value;
            return mappingPersistOverride ?? isRoutePersistenceOn;
        }
    }

    /// <summary>What a cold start re-applies, and which topics the retained seed must not overwrite.</summary>
    public sealed class RestorePlan
    {
        public IReadOnlyList<SnapshotEntry> Apply { get; init; } = Array.Empty<SnapshotEntry>();
        public IReadOnlyCollection<string> AuthoritativeTopics { get; init; } = Array.Empty<string>();
    }

    public static class RestorePlanner
    {
        /// <summary>
        /// A snapshot is applied only when it was taken for the same tag set (fingerprint); a
        /// missing or different fingerprint restores nothing. Values written from outside the
        /// broker are authoritative: the broker's retained copy of the topic is older than them.
        /// </summary>
        public static RestorePlan Plan(IReadOnlyList<SnapshotEntry> entries, string currentFingerprint, string? storedFingerprint)
        {
            if (entries == null || entries.Count == 0 || string.IsNullOrEmpty(storedFingerprint)
                || !string.Equals(currentFingerprint, storedFingerprint, StringComparison.Ordinal))
                return new RestorePlan();

            return new RestorePlan
            {
                Apply = entries.ToList(),
                AuthoritativeTopics = entries.Where(e => e.Source == SnapshotSource.External)
                    .Select(e => e.TagKey).ToHashSet(StringComparer.Ordinal)
            };
        }
    }

    /// <summary>
    /// Durable per-route snapshot of served tag values and the tag-set fingerprint they belong to:
    /// one JSON file per route, replaced atomically on every change.
    /// </summary>
    public class RoutePersistenceStore
    {
        private sealed class RouteSnapshot
        {
            public string? Fingerprint { get; set; }
            public Dictionary<string, SnapshotEntry> Entries { get; set; } = new(StringComparer.Ordinal);
        }

        private readonly string _directory;
        private readonly object _lock = new object();
        private readonly Dictionary<string, RouteSnapshot> _cache = new(StringComparer.Ordinal);

        public RoutePersistenceStore(string directory)
        {
            _directory = directory;
        }

        public void Upsert(string routeName, SnapshotEntry entry)
        {
            lock (_lock)
            {
                var snapshot = Get(routeName);
                snapshot.Entries[entry.TagKey] = entry;
                Save(routeName, snapshot);
            }
        }

        public IReadOnlyList<SnapshotEntry> Load(string routeName)
        {
            lock (_lock) return Get(routeName).Entries.Values.ToList();
        }

        public string? GetFingerprint(string routeName)
        {
            lock (_lock) return Get(routeName).Fingerprint;
        }

        /// <summary>Records the tag set the snapshot now belongs to; a changed set drops the old values.</summary>
        public void StoreFingerprint(string routeName, string fingerprint)
        {
            lock (_lock)
            {
                var snapshot = Get(routeName);
                if (snapshot.Fingerprint == fingerprint) return;
                if (snapshot.Fingerprint != null) snapshot.Entries.Clear();
                snapshot.Fingerprint = fingerprint;
                Save(routeName, snapshot);
            }
        }

        private RouteSnapshot Get(string routeName)
        {
            if (_cache.TryGetValue(routeName, out var snapshot)) return snapshot;
            var path = PathOf(routeName);
            snapshot = File.Exists(path)
                ? JsonConvert.DeserializeObject<RouteSnapshot>(File.ReadAllText(path)) ?? new RouteSnapshot()
                : new RouteSnapshot();
            snapshot.Entries = new Dictionary<string, SnapshotEntry>(snapshot.Entries ?? new(), StringComparer.Ordinal);
            _cache[routeName] = snapshot;
            return snapshot;
        }

        private void Save(string routeName, RouteSnapshot snapshot)
        {
            Directory.CreateDirectory(_directory);
            var path = PathOf(routeName);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(snapshot));
            File.Move(temp, path, overwrite: true);
        }

        private string PathOf(string routeName)
        {
            var safe = string.Concat(routeName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            return Path.Combine(_directory, safe + ".snapshot.json");
        }
    }

    /// <summary>The process-wide store, under the broker's bin directory.</summary>
    public static class RoutePersistenceProvider
    {
        private static readonly Lazy<RoutePersistenceStore> _instance = new(() =>
            new RoutePersistenceStore(Path.Combine(StationRuntime.CFBasePath, "bin", "route-snapshots")));

        public static RoutePersistenceStore Instance => _instance.Value;
    }

    /// <summary>
    /// Writes snapshot entries off the caller's thread, in order. FlushAsync waits until every
    /// entry recorded before it is written; after DisposeAsync nothing more is recorded.
    /// </summary>
    public sealed class RoutePersistenceWriter : IAsyncDisposable
    {
        private readonly Action<SnapshotEntry> _write;
        private readonly Channel<object> _queue = Channel.CreateUnbounded<object>(new UnboundedChannelOptions { SingleReader = true });
        private readonly Task _worker;

        public RoutePersistenceWriter(Action<SnapshotEntry> write)
        {
            _write = write;
            _worker = Task.Run(RunAsync);
        }

        public void Record(SnapshotEntry entry) => _queue.Writer.TryWrite(entry);

        public Task FlushAsync()
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!_queue.Writer.TryWrite(done)) done.TrySetResult();
            return done.Task;
        }

        public async ValueTask DisposeAsync()
        {
            _queue.Writer.TryComplete();
            await _worker.ConfigureAwait(false);
        }

        private async Task RunAsync()
        {
            await foreach (var item in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                if (item is TaskCompletionSource flush)
                {
                    flush.TrySetResult();
                    continue;
                }
                try
                {
                    _write((SnapshotEntry)item);
                }
                catch (Exception ex)
                {
                    _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RoutePersistenceWriter", "Write",
                        $"Could not persist '{((SnapshotEntry)item).TagKey}': {ex.Message}");
                }
            }
        }
    }
}
