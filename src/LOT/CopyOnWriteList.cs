using System.Collections;
using System.Collections.ObjectModel;

namespace TalroTix.LOT;

/// <summary>
/// A <see cref="List{T}"/> replacement whose enumerators cannot observe a mutation.
///
/// Every writer below rebuilds the backing array whole under the shared lock passed to the
/// constructor and publishes it, so an enumerator only ever observes a snapshot that is
/// never written again. The copy is one allocation per write.
/// </summary>
public sealed class CopyOnWriteList<T> : IList<T>, IReadOnlyList<T> where T : class
{
    /// <summary>
    /// Writers lock on this shared object, so several lists passed the same object are written in
    /// turn.
    /// </summary>
    private readonly object _sync;

    // The snapshot and its non-null view are published together as one immutable State,
    // so a reader that takes one reference sees both views agree.
    private State _state = State.Empty;

    /// <summary>
    /// The lock object is required; a null argument throws here rather than failing at the first
    /// write.
    /// </summary>
    public CopyOnWriteList(object sync)
    {
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
    }

    /// <summary>
    /// Reads take the state with Volatile.Read, so they see the latest published array without
    /// taking the lock.
    /// </summary>
    private State Current => Volatile.Read(ref _state);

    /// <summary>The current snapshot without null elements, as a read-only view.
    /// Call it once and use that one reference.</summary>
    public IReadOnlyList<T> Snapshot()
        => Current.NonNull;

    // ----- delegate-taking methods -----

    /// <summary>First non-null element matching <paramref name="match"/>, or <c>null</c>.</summary>
    public T? Find(Func<T, bool> match)
    {
        // Only a single snapshot is read, so a concurrent write does not affect this search.
        foreach (var item in Current.Items)
        {
            if (item is not null && match(item))
                return item;
        }

        return null;
    }

    /// <summary>Whether any element matches <paramref name="match"/>.</summary>
    public bool Exists(Predicate<T> match) => Find(item => match(item)) is not null;

    /// <summary>Elements matching <paramref name="match"/>, in order.</summary>
    public List<T> FindAll(Predicate<T> match)
    {
        var result = new List<T>();
        foreach (var item in Current.Items)
        {
            // Unlike Find, this also passes null elements to match.
            if (match(item))
                result.Add(item);
        }

        return result;
    }

    /// <summary>Index of the first element matching <paramref name="match"/>, or -1.</summary>
    public int FindIndex(Predicate<T> match) => Array.FindIndex(Current.Items, match);

    /// <summary>Applies <paramref name="action"/> to each element, in order.</summary>
    public void ForEach(Action<T> action)
    {
        // Also passes null elements to action, and a write made by action does not change this
        // iteration.
        foreach (var item in Current.Items)
            action(item);
    }

    /// <summary>Snapshot copy, same contract as <see cref="List{T}.ToArray"/>.</summary>
    public T[] ToArray() => (T[])Current.Items.Clone();

    // ----- IReadOnlyList<T> -----

    public int Count => Current.Items.Length;

    /// <summary>
    /// Reports false because the list can be written, even though every snapshot array is
    /// immutable.
    /// </summary>
    public bool IsReadOnly => false;

    public T this[int index]
    {
        get => Current.Items[index];
        // The indexer setter copies the array and replaces one slot, rather than writing into the
        // shared snapshot.
        set => Write(items =>
        {
            // The uint cast also rejects negative indexes with the same single check.
            if ((uint)index >= (uint)items.Length)
                throw new ArgumentOutOfRangeException(nameof(index));

            // Clone first, because the current array may be held by readers and must never change.
            var copy = (T[])items.Clone();
            copy[index] = value;
            return copy;
        });
    }

    public int IndexOf(T item) => Array.IndexOf(Current.Items, item);

    public bool Contains(T item) => IndexOf(item) >= 0;

    public void CopyTo(T[] array, int arrayIndex)
        => Current.Items.CopyTo(array, arrayIndex);

    // ----- mutation: each one builds the next array and publishes it whole -----

    public void Add(T item)
        => Write(items =>
        {
            // Builds a new array one longer than the old one, so adding n items one at a time
            // costs O(n²) in copying.
            var next = new T[items.Length + 1];
            Array.Copy(items, next, items.Length);
            next[items.Length] = item;
            return next;
        });

    public void AddRange(IEnumerable<T> collection)
    {
        // A null collection throws before the lock is taken.
        ArgumentNullException.ThrowIfNull(collection);

        // Materialised before the lock is taken.
        var added = new List<T>(collection);
        // An empty collection returns here without taking the lock or publishing anything.
        if (added.Count == 0)
            return;

        Write(items =>
        {
            var next = new T[items.Length + added.Count];
            Array.Copy(items, next, items.Length);
            added.CopyTo(next, items.Length);
            return next;
        });
    }

    public void Insert(int index, T item)
        => Write(items =>
        {
            // index == Length is allowed and appends the item.
            if ((uint)index > (uint)items.Length)
                throw new ArgumentOutOfRangeException(nameof(index));

            var next = new T[items.Length + 1];
            Array.Copy(items, 0, next, 0, index);
            next[index] = item;
            Array.Copy(items, index, next, index + 1, items.Length - index);
            return next;
        });

    /// <summary>Removes the first element equal to <paramref name="item"/>.</summary>
    public bool Remove(T item)
    {
        var removed = false;
        Write(items =>
        {
            // Uses default equality and removes only the first match.
            var index = Array.IndexOf(items, item);
            // Returning the same array tells Write to publish nothing.
            if (index < 0)
                return items;

            // Set inside the delegate, which runs only once and only under the lock, so the
            // captured flag is reliable.
            removed = true;
            return Without(items, index);
        });
        return removed;
    }

    public void RemoveAt(int index)
        => Write(items =>
        {
            // The uint cast also rejects negative indexes with the same single check.
            if ((uint)index >= (uint)items.Length)
                throw new ArgumentOutOfRangeException(nameof(index));

            return Without(items, index);
        });

    public int RemoveAll(Predicate<T> match)
    {
        ArgumentNullException.ThrowIfNull(match);

        var removed = 0;
        Write(items =>
        {
            // Unlike Find, match also sees null elements here.
            var kept = new List<T>(items.Length);
            foreach (var item in items)
            {
                if (match(item))
                    removed++;
                else
                    kept.Add(item);
            }

            // No match means no publish.
            return removed == 0 ? items : kept.ToArray();
        });
        // Returns the number removed, 0 when nothing matched.
        return removed;
    }

    /// <summary>
    /// Replaces the first non-null element for which <paramref name="match"/> is
    /// true, or appends <paramref name="item"/> if there is none.
    /// Returns the replaced element.
    /// </summary>
    public T? ReplaceOrAdd(Func<T, bool> match, T item)
    {
        // A null match throws before the lock is taken.
        ArgumentNullException.ThrowIfNull(match);

        T? replaced = null;
        Write(items =>
        {
            for (var i = 0; i < items.Length; i++)
            {
                // Null slots are skipped, so match is never called with null.
                if (items[i] is not null && match(items[i]!))
                {
                    // Only the first matching element is replaced, even if later ones also match.
                    replaced = items[i];

                    var copy = (T[])items.Clone();
                    copy[i] = item;
                    return copy;
                }
            }

            // If nothing matched, the item is appended as in Add.
            var next = new T[items.Length + 1];
            Array.Copy(items, next, items.Length);
            next[items.Length] = item;
            return next;
        });
        return replaced;
    }

    /// <summary>
    /// Clear always publishes, even when the list is already empty.
    /// </summary>
    public void Clear()
        => Write(_ => Array.Empty<T>());

    /// <summary>
    /// Enumerates the array captured at this call; later writes are never seen by this enumerator.
    /// </summary>
    public IEnumerator<T> GetEnumerator()
        => ((IEnumerable<T>)Current.Items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Applies <paramref name="change"/> to the array and publishes the
    /// result, under <see cref="_sync"/>.
    /// A delegate that returns the array unchanged publishes nothing.</summary>
    private void Write(Func<T[], T[]> change)
    {
        // One writer at a time keeps each read-copy-publish step from losing another writer's
        // change.
        lock (_sync)
        {
            var state = _state;
            var items = change(state.Items);
            // Comparing by reference skips publishing when the delegate made no change.
            if (!ReferenceEquals(items, state.Items))
                Volatile.Write(ref _state, new State(items));
        }
    }

    /// <summary>
    /// Copies everything except the element at index into a new array one shorter.
    /// </summary>
    private static T[] Without(T[] items, int index)
    {
        var next = new T[items.Length - 1];
        Array.Copy(items, 0, next, 0, index);
        Array.Copy(items, index + 1, next, index, items.Length - index - 1);
        return next;
    }

    /// <summary>
    /// The array and its non-null view, each computed once at publication.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// All lists start by sharing this one empty state, which is safe because a state is never
        /// changed.
        /// </summary>
        public static readonly State Empty = new State(Array.Empty<T>());

        public readonly T[] Items;
        public readonly IReadOnlyList<T> NonNull;

        public State(T[] items)
        {
            Items = items;

            // The non-null view is built once per write, so each Snapshot call is free.
            var nonNull = LiveLotCollections.CopyNonNull(items);
            // An empty result shares Array.Empty instead of allocating a new wrapper.
            NonNull = nonNull.Length == 0
                ? Array.Empty<T>()
                : new ReadOnlyCollection<T>(nonNull);
        }
    }
}
