namespace TalroTix.Clustering.Lot;

/// <summary>
/// The tree, flattened and keyed by <see cref="LotEntityKey"/>, without node-local entities. Two snapshots diff into the <see cref="LotBatch"/>
/// that carries the difference.
/// </summary>
/// <remarks>
/// Two snapshots of the same tree diff identically on every node, so unchanged entities produce no writes.
/// </remarks>
public sealed class LotSnapshot
{
    /// <summary>
    /// Diffing against Empty turns every entity of the other snapshot into a write.
    /// </summary>
    public static readonly LotSnapshot Empty = new(new Dictionary<LotEntityKey, LotEntity>());

    private readonly Dictionary<LotEntityKey, LotEntity> _entities;

    private LotSnapshot(Dictionary<LotEntityKey, LotEntity> entities)
    {
        _entities = entities;
    }

    public int Count => _entities.Count;

    public IEnumerable<LotEntity> Entities => _entities.Values;

    public bool TryGet(LotEntityKey key, out LotEntity entity) => _entities.TryGetValue(key, out entity!);

    public static LotSnapshot From(IEnumerable<LotEntity> entities)
    {
        var map = new Dictionary<LotEntityKey, LotEntity>();
        foreach (var entity in entities)
        {
            // Node-local entities are left out here, so they never show up as writes or deletes in
            // a diff.
            if (LotNodeLocal.IsNodeLocal(entity.Kind, entity.Name))
            {
                continue;
            }

            // A later entity with the same key replaces an earlier one, so duplicates keep the
            // last seen.
            map[entity.Key] = entity;
        }

        return new LotSnapshot(map);
    }

    /// <summary>What to write to turn <paramref name="before"/> into <paramref name="after"/>, and what to delete.</summary>
    /// <remarks>
    /// Both the writes and the deletes are ordered by <see cref="LotKinds.Rank"/> of their kind, then by name.
    /// </remarks>
    public static LotBatch Diff(LotSnapshot before, LotSnapshot after)
    {
        // An entity counts as changed only when its hash differs; equal hashes mean no write even
        // if other fields differ.
        var set = after._entities.Values
            .Where(e => !before._entities.TryGetValue(e.Key, out var old) || old.Sha256 != e.Sha256)
            .OrderBy(e => LotKinds.Rank(e.Kind))
            .ThenBy(e => e.Name, StringComparer.Ordinal);
        // Deletes are keys only: a key absent from the later snapshot is removed whatever its hash
        // was.
        var remove = before._entities.Keys
            .Where(k => !after._entities.ContainsKey(k))
            .OrderBy(k => LotKinds.Rank(k.Kind))
            .ThenBy(k => k.Name, StringComparer.Ordinal);
        return new LotBatch(set, remove);
    }
}
