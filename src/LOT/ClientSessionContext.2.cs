namespace TalroTix.LOT;

/// <summary>
/// All members are init-only, so an instance is a fixed snapshot. The strings default to empty
/// rather than null.
/// </summary>
public sealed class ClientSessionContext
{
    public bool CleanSession { get; init; }
    public string ClientId { get; init; } = string.Empty;
    public string User { get; init; } = string.Empty;
    public string Endpoint { get; init; } = string.Empty;

    /// <summary>
    /// The client's disconnect type as reported by the disconnect interceptor
    /// (e.g. NormalDisconnection, AbnormalDisconnection). Empty when not populated.
    /// </summary>
    public string DisconnectReason { get; init; } = string.Empty;

    /// <summary>
    /// First subscribe filter mirrored into the interceptor context by the subscribe
    /// interceptor. Empty when the subscribe packet had no filters.
    /// </summary>
    public string SubscribeTopic { get; init; } = string.Empty;

    /// <summary>
    /// QoS of the first subscribe filter mirrored into the interceptor context by the
    /// subscribe interceptor. -1 means no filter (or no subscribe payload).
    /// </summary>
    public int SubscribeQos { get; init; } = -1;
}

/// <summary>
/// Thread-safe name-keyed registry. <c>TryAdd</c> is the inherited atomic setter; the
/// <c>Add</c>/<c>Remove</c> surface keeps dictionary semantics (Add throws on a duplicate key).
/// </summary>
public sealed class ConcurrentNameMap<TValue> : System.Collections.Concurrent.ConcurrentDictionary<string, TValue>
{
    public ConcurrentNameMap() { }
    /// <summary>
    /// The parameterless constructor keeps the ConcurrentDictionary default of ordinal,
    /// case-sensitive keys. Pass a comparer here for other matching.
    /// </summary>
    public ConcurrentNameMap(System.Collections.Generic.IEqualityComparer<string> comparer) : base(comparer) { }

    public void Add(string key, TValue value)
    {
        // TryAdd is atomic. When two threads add the same key, exactly one succeeds and the other
        // gets this exception.
        if (!TryAdd(key, value))
            throw new System.ArgumentException($"An item with the same key has already been added. Key: {key}", nameof(key));
    }

    /// <summary>Dictionary.Remove parity: true when the key was present.</summary>
    public bool Remove(string key) => TryRemove(key, out _);
}

/// <summary>
/// List-shaped view with copy-on-write writes: every mutation publishes a FRESH array
/// under the caller-supplied lock and keeps that generation's non-null snapshot alive,
/// so foreach reads are lock-free (no "Collection was modified" while another thread
/// mutates). <c>Add/Remove/Clear</c>, <c>Find/Exists/FindIndex/ForEach/FindAll/Count/ToArray/indexer</c>
/// have List-method semantics (<c>Find</c> returns null on miss like <c>List&lt;T&gt;.Find</c>).
/// </summary>
public sealed class CopyOnWriteList<T> : System.Collections.Generic.IList<T>, System.Collections.Generic.IReadOnlyList<T>
    where T : class
{
    /// <summary>
    /// The owner's lock is shared, so list writes serialise with everything else the owner does
    /// under that same object.
    /// </summary>
    private readonly object _sync;
    /// <summary>
    /// This is never null. Readers always see a complete State, starting from the shared empty one.
    /// </summary>
    private State _state = State.Empty;

    private sealed class State
    {
        public static readonly State Empty = new(System.Array.Empty<T>());
        public readonly T[] Items;
        public readonly System.Collections.Generic.IReadOnlyList<T> NonNull;
        public State(T[] items)
        {
            Items = items;
            // The non-null view is computed once per generation. Snapshot therefore allocates
            // nothing and returns the same instance until the next write.
            var nonNull = LiveLotCollections.CopyNonNull(items);
            NonNull = nonNull.Length == 0
                ? (System.Collections.Generic.IReadOnlyList<T>)System.Array.Empty<T>()
                : new System.Collections.ObjectModel.ReadOnlyCollection<T>(nonNull);
        }
    }

    /// <summary>Pass the owner's existing sync object.</summary>
    public CopyOnWriteList(object sync)
    {
        _sync = sync ?? throw new System.ArgumentNullException(nameof(sync));
    }

    /// <summary>
    /// This pairs with the Volatile.Write in Write, so a lock-free reader sees a fully constructed
    /// State.
    /// </summary>
    private State Current => System.Threading.Volatile.Read(ref _state);

    /// <summary>Immutable non-null snapshot of the current generation (lock-free).</summary>
    public System.Collections.Generic.IReadOnlyList<T> Snapshot() => Current.NonNull;

    public T? Find(System.Func<T, bool> match)
    {
        // Find skips null slots, so match never receives null here.
        foreach (var item in Current.Items)
        {
            if (item is not null && match(item))
                return item;
        }
        return null;
    }

    /// <summary>
    /// Because Exists goes through Find, a null element can never satisfy it.
    /// </summary>
    public bool Exists(System.Predicate<T> match) => Find(item => match(item)) is not null;

    public System.Collections.Generic.List<T> FindAll(System.Predicate<T> match)
    {
        var result = new System.Collections.Generic.List<T>();
        foreach (var item in Current.Items)
        {
            // Unlike Find, FindAll passes null slots to match.
            if (match(item))
                result.Add(item);
        }
        return result;
    }

    public int FindIndex(System.Predicate<T> match) => System.Array.FindIndex(Current.Items, match);

    public void ForEach(System.Action<T> action)
    {
        // The loop covers one generation. Changes made by action, or by other threads, are not
        // visible during it.
        foreach (var item in Current.Items)
            action(item);
    }

    /// <summary>
    /// A clone is returned so the caller cannot alter the published array that other readers share.
    /// </summary>
    public T[] ToArray() => (T[])Current.Items.Clone();

    public int Count => Current.Items.Length;
    public bool IsReadOnly => false;

    public T this[int index]
    {
        get => Current.Items[index];
        set => Write(items =>
        {
            // The bounds are checked inside the lock against the current generation, not against a
            // Count read earlier.
            if ((uint)index >= (uint)items.Length)
                throw new System.ArgumentOutOfRangeException(nameof(index));
            var copy = (T[])items.Clone();
            copy[index] = value;
            return copy;
        });
    }

    public int IndexOf(T item) => System.Array.IndexOf(Current.Items, item);

    public bool Contains(T item) => IndexOf(item) >= 0;

    public void CopyTo(T[] array, int arrayIndex) => Current.Items.CopyTo(array, arrayIndex);

    public void Add(T item) => Write(items =>
    {
        // Each Add copies the whole array, which costs O(n) per call. AddRange publishes once for
        // a batch.
        var copy = new T[items.Length + 1];
        System.Array.Copy(items, copy, items.Length);
        copy[items.Length] = item;
        return copy;
    });

    public void AddRange(System.Collections.Generic.IEnumerable<T> collection)
    {
        System.ArgumentNullException.ThrowIfNull(collection);
        // The input is copied before the lock is taken, so the caller's enumeration never runs
        // under the lock. An empty input publishes nothing.
        var added = new System.Collections.Generic.List<T>(collection);
        if (added.Count == 0)
            return;
        Write(items =>
        {
            var copy = new T[items.Length + added.Count];
            System.Array.Copy(items, copy, items.Length);
            added.CopyTo(copy, items.Length);
            return copy;
        });
    }

    public void Insert(int index, T item) => Write(items =>
    {
        if ((uint)index > (uint)items.Length)
            throw new System.ArgumentOutOfRangeException(nameof(index));
        var copy = new T[items.Length + 1];
        System.Array.Copy(items, 0, copy, 0, index);
        copy[index] = item;
        System.Array.Copy(items, index, copy, index + 1, items.Length - index);
        return copy;
    });

    public bool Remove(T item)
    {
        // The lambda sets this under the lock. It is read only after Write returns.
        var removed = false;
        Write(items =>
        {
            var index = System.Array.IndexOf(items, item);
            // Returning the same array signals no change, so nothing is published.
            if (index < 0)
                return items;
            removed = true;
            return Without(items, index);
        });
        return removed;
    }

    public void RemoveAt(int index) => Write(items =>
    {
        if ((uint)index >= (uint)items.Length)
            throw new System.ArgumentOutOfRangeException(nameof(index));
        return Without(items, index);
    });

    /// <summary>List-parity bulk removal: returns the number of items removed (one publish).</summary>
    public int RemoveAll(System.Predicate<T> match)
    {
        System.ArgumentNullException.ThrowIfNull(match);
        var removed = 0;
        Write(items =>
        {
            var kept = new System.Collections.Generic.List<T>(items.Length);
            foreach (var item in items)
            {
                if (match(item))
                    removed++;
                else
                    kept.Add(item);
            }
            // When nothing matches, the original array is returned and no new generation is made.
            return removed == 0 ? items : kept.ToArray();
        });
        return removed;
    }

    /// <summary>
    /// Array.Empty returns one shared instance, so clearing an already empty list publishes
    /// nothing.
    /// </summary>
    public void Clear() => Write(_ => System.Array.Empty<T>());

    public System.Collections.Generic.IEnumerator<T> GetEnumerator() => ((System.Collections.Generic.IEnumerable<T>)Current.Items).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Serialise mutations and publish a fresh array ONLY on actual change.
    /// </summary>
    private void Write(System.Func<T[], T[]> change)
    {
        lock (_sync)
        {
            var state = _state;
            var updated = change(state.Items);
            // Callbacks report "no change" by returning their input. Any other array, even one
            // with equal contents, publishes a new State.
            if (!ReferenceEquals(updated, state.Items))
                System.Threading.Volatile.Write(ref _state, new State(updated));
        }
    }

    private static T[] Without(T[] items, int index)
    {
        // Example: for 4 items and index 1, copy[0] = items[0] and copy[1..2] = items[2..3].
        var copy = new T[items.Length - 1];
        System.Array.Copy(items, 0, copy, 0, index);
        System.Array.Copy(items, index + 1, copy, index, items.Length - index - 1);
        return copy;
    }
}
