using System.Security.Cryptography;
using System.Text;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// The cluster's committed LoT definitions and the version they stand at.
/// </summary>
/// <remarks>
/// Every member applies the same committed batches in log order, so every member holds the same
/// entities at the same version. Version 0 means nothing has been committed yet. The version and
/// its entities are published together as one state; <see cref="Changed"/> is raised after that,
/// outside the lock.
/// </remarks>
public sealed class LotDesiredStateRegistry
{
    public static LotDesiredStateRegistry Instance { get; } = new();

    /// <summary>
    /// How many committed request ids are remembered for <see cref="VersionOfRequest"/>; older ones
    /// are forgotten first.
    /// </summary>
    private const int RememberedRequests = 4096;

    private sealed record State(long Version, IReadOnlyList<LotEntity> Entities, string Hash);

    private readonly object _gate = new();
    private State _state = new(0, Array.Empty<LotEntity>(), HashOf(Array.Empty<LotEntity>()));
    private readonly Dictionary<Guid, long> _requests = new();
    private readonly Queue<Guid> _requestOrder = new();

    /// <summary>Raised after a new version is published, outside the lock.</summary>
    public event Action<long>? Changed;

    public long Version => Volatile.Read(ref _state).Version;

    /// <summary>The version and its entities, as one reading.</summary>
    public (long Version, IReadOnlyList<LotEntity> Entities) Capture()
    {
        var state = Volatile.Read(ref _state);
        return (state.Version, state.Entities);
    }

    /// <summary>Hash of the committed entities (see <see cref="HashOf"/>).</summary>
    public string StateHash() => Volatile.Read(ref _state).Hash;

    /// <summary>The version a batch with this request id was committed at, or null when none was.</summary>
    public long? VersionOfRequest(Guid requestId)
    {
        lock (_gate)
        {
            return _requests.TryGetValue(requestId, out var version) ? version : null;
        }
    }

    /// <summary>
    /// Applies one committed batch on top of the current version. A batch computed against another
    /// version than the current one is refused (it would overwrite a change it never saw), as is a
    /// request id that was already committed; the current version is returned either way.
    /// </summary>
    public bool TryApply(LotBatch batch, out long version, out string? error)
    {
        lock (_gate)
        {
            var state = _state;
            if (batch.RequestId is { } id && _requests.TryGetValue(id, out var committedAt))
            {
                version = committedAt;
                error = null;
                return true;
            }

            if (batch.BaseVersion is { } baseVersion && baseVersion != state.Version)
            {
                version = state.Version;
                error = $"the batch was computed against v{baseVersion} but the cluster is at v{state.Version}";
                return false;
            }

            var map = state.Entities.ToDictionary(e => e.Key);
            foreach (var key in batch.Deletes)
                map.Remove(key);
            foreach (var entity in batch.Upserts)
                map[entity.Key] = entity;

            var entities = map.Values
                .OrderBy(e => LotKinds.Rank(e.Kind))
                .ThenBy(e => e.Name, StringComparer.Ordinal)
                .ToList();
            version = state.Version + 1;
            Volatile.Write(ref _state, new State(version, entities, HashOf(entities)));
            if (batch.RequestId is { } requestId)
                Remember(requestId, version);
            error = null;
        }

        Changed?.Invoke(version);
        return true;
    }

    /// <summary>Forgets everything; the registry reads version 0 again.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            Volatile.Write(ref _state, new State(0, Array.Empty<LotEntity>(), HashOf(Array.Empty<LotEntity>())));
            _requests.Clear();
            _requestOrder.Clear();
        }

        Changed?.Invoke(0);
    }

    private void Remember(Guid requestId, long version)
    {
        _requests[requestId] = version;
        _requestOrder.Enqueue(requestId);
        while (_requestOrder.Count > RememberedRequests)
            _requests.Remove(_requestOrder.Dequeue());
    }

    /// <summary>
    /// Lowercase hex SHA-256 over the entities' kind, name and source hash, in kind and name order,
    /// so the same set gives the same hash on every node whatever order it was listed in.
    /// </summary>
    public static string HashOf(IEnumerable<LotEntity> entities)
    {
        var sb = new StringBuilder();
        foreach (var e in entities.OrderBy(e => e.Kind, StringComparer.Ordinal).ThenBy(e => e.Name, StringComparer.Ordinal))
            sb.Append(e.Kind).Append('\0').Append(e.Name).Append('\0').Append(e.Sha256).Append('\n');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }
}
