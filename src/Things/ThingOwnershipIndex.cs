/*
 * Keeps two views of the same children consistent under one lock: a per-namespace key to its
 * owning child, and each root's full child list. Rebuild reloads every manifest from scratch,
 * Replace drops a root before re-adding it, and lookups read either view. When two roots declare
 * the same kind and name, the root added last owns the key.
 */
namespace TalroTix.Things;

/// <summary>
/// Reverse lookup from taught names to their stored Thing root.
/// </summary>
public sealed class ThingOwnershipIndex
{
    public static ThingOwnershipIndex Shared { get; } = new();
    /// <summary>
    /// All reads and writes of both dictionaries happen under this lock, so the two maps are never
    /// seen half-updated.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, ThingChildRef> _owners =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<ThingChildRef>> _byRoot =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is the search order for bare names, so a name declared as both a Route and a Model
    /// resolves to the Route.
    /// </summary>
    private static readonly ThingClauseKind[] Namespaces =
    [
        ThingClauseKind.Route,
        ThingClauseKind.Model,
        ThingClauseKind.Action,
        ThingClauseKind.Rule,
        ThingClauseKind.Panel
    ];

    public void Rebuild(
        IReadOnlyDictionary<string, ThingManifest> manifests)
    {
        ArgumentNullException.ThrowIfNull(manifests);
        lock (_gate)
        {
            _owners.Clear();
            _byRoot.Clear();
            foreach ((string root, var manifest) in manifests)
                AddLocked(root, manifest);
        }
    }

    public void Replace(string root, ThingManifest manifest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentNullException.ThrowIfNull(manifest);
        lock (_gate)
        {
            // Removing first clears this root's old keys, so names the new manifest no longer
            // declares stop resolving.
            RemoveLocked(root);
            AddLocked(root, manifest);
        }
    }

    public void Remove(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        lock (_gate) RemoveLocked(root);
    }

    /// <summary>Find a child directly when its clause is known.</summary>
    public bool TryGetOwner(ThingClauseKind kind, string name,
        out ThingChildRef owner)
    {
        owner = null!;
        if (string.IsNullOrWhiteSpace(name)) return false;
        lock (_gate)
            return _owners.TryGetValue(
                ThingNamespaces.Key(kind, name.Trim()), out owner!);
    }

    /// <summary>Resolve a bare child reference without guessing its Thing.</summary>
    public bool TryGetOwnerByName(string name, out ThingChildRef owner)
    {
        // Each kind takes the lock separately, so a concurrent Replace can land between two
        // checks.
        foreach (var kind in Namespaces)
            if (TryGetOwner(kind, name, out owner)) return true;
        owner = null!;
        return false;
    }

    public IReadOnlyList<ThingChildRef> ChildrenOf(string root)
    {
        lock (_gate)
            return _byRoot.TryGetValue(root, out var children)
                ? [.. children] : [];
    }

    public IReadOnlyList<ThingChildRef> All()
    {
        lock (_gate)
        {
            var all = new List<ThingChildRef>();
            // This is built from the per-root lists, so a child whose key was taken over by
            // another root still appears here.
            all.AddRange(_byRoot.Values.SelectMany(children => children));
            return all.AsReadOnly();
        }
    }

    private void AddLocked(string root, ThingManifest manifest)
    {
        var children = new List<ThingChildRef>(manifest.Entries.Count);
        foreach (var entry in manifest.Entries)
        {
            var child = new ThingChildRef(
                root, entry.Type, entry.Name, entry.Chain, entry.Clause);
            _owners[ThingNamespaces.Key(entry.Type, entry.Name)] = child;
            children.Add(child);
        }
        _byRoot[root] = children;
    }

    private void RemoveLocked(string root)
    {
        if (!_byRoot.Remove(root, out var children)) return;
        foreach (var child in children)
        {
            var key = ThingNamespaces.Key(child.Kind, child.Name);
            // The key is deleted only if this root still owns it, so removing a root does not
            // erase a key that another root claimed later.
            if (_owners.TryGetValue(key, out var owner)
                && string.Equals(owner.Root, root,
                    StringComparison.OrdinalIgnoreCase))
                _owners.Remove(key);
        }
    }
}
