using System.Collections.Concurrent;

namespace TalroTix.LOT;

/// <summary>
/// Registry-facing view over <see cref="ConcurrentDictionary{TKey,TValue}" />.
///
/// The runtime manager's named stores are mutated while they are read, enumerated and
/// unloaded, so they need atomicity without rewriting their call sites. <c>Add</c> therefore
/// raises <see cref="ArgumentException" /> instead of replacing a live value, and
/// <c>Remove</c> reports whether anything was removed.
/// </summary>
public sealed class ConcurrentNameMap<TValue> : ConcurrentDictionary<string, TValue>
{
    /// <summary>
    /// Keys use the default string comparer, which is case-sensitive.
    /// </summary>
    public ConcurrentNameMap()
    {
    }

    /// <summary>
    /// Lets a store choose its own key matching, for example ignoring case.
    /// </summary>
    public ConcurrentNameMap(IEqualityComparer<string> comparer) : base(comparer)
    {
    }

    /// <summary>
    /// Hides the base dictionary Add; this version throws if the key already exists instead of
    /// overwriting the live value.
    /// </summary>
    public void Add(string key, TValue value)
    {
        // TryAdd is atomic, so two racing adds cannot both succeed.
        if (!TryAdd(key, value))
            throw new ArgumentException($"An item with the same key has already been added. Key: {key}", nameof(key));
    }

    /// <summary>
    /// Returns false when the key was already gone, for example after a concurrent removal.
    /// </summary>
    public bool Remove(string key)
    {
        return TryRemove(key, out _);
    }
}
