using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace TalroTix.Routes.DB;

// --- Bounded per-connector write concurrency ---------------------------------
// One SqlWriteGate limits how many writes a connector runs at once; callers await
// it around every real write so the work in flight stays bounded.
//
// The queue-depth cap and the drop policy are passed in by the caller — this class
// enforces whatever cap and policy it was constructed with.
public enum SqlWriteQueueFullPolicy
{
    /// Block (wait for a slot) — default; every event eventually writes.
    Block,
    /// Drop the new event when the queue is at capacity.
    DropNewest,
    /// When the queue is at capacity, drop the OLDEST waiter and admit this one
    /// (a burst therefore never writes more than the cap).
    DropOldest
}

/// <summary>
/// Not reentrant per caller: every true from TryEnterAsync must be matched by exactly one Exit, or
/// a slot is lost for good.
/// </summary>
internal sealed class SqlWriteGate : IDisposable
{
    // Per-entry cancellation handle so a DropOldest victim can be released from
    // the Wait() it is blocked in, and so Dispose() cancels every blocked entrant
    // and never leaves one waiting forever. Each waiter gets its own linked CTS:
    // it fires when the caller cancels OR when the gate itself evicts/disposes the
    // waiter — and ONLY the eviction case counts as a "drop" (see the
    // OperationCanceledException catch in EnterDropAsync).
    private sealed class WaiterNode
    {
        public readonly CancellationTokenSource Cts;

        public WaiterNode(CancellationToken callerToken)
        {
            Cts = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
        }
    }

    private readonly SemaphoreSlim _semaphore;
    /// <summary>
    /// A zero or negative capacity skips the full check, so the drop policies never drop and
    /// waiters grow without bound.
    /// </summary>
    private readonly int _queueCapacity;           // 0 = unbounded (never DropNewest/DropOldest)
    private readonly SqlWriteQueueFullPolicy _policy;
    private readonly string _routeName;

    private readonly object _lock = new object();
    private readonly LinkedList<WaiterNode> _waiters = new LinkedList<WaiterNode>();
    private readonly CancellationTokenSource _gateCts = new CancellationTokenSource();
    private long _dropped;
    private bool _disposed;

    // concurrency must be a positive whole number; queueCapacity and policy decide
    // what happens once the waiting queue is full.
    public SqlWriteGate(int concurrency, int queueCapacity, SqlWriteQueueFullPolicy policy, string routeName)
    {
        if (concurrency <= 0)
            throw new ArgumentOutOfRangeException(nameof(concurrency));

        _semaphore = new SemaphoreSlim(concurrency, concurrency);
        _queueCapacity = queueCapacity;
        _policy = policy;
        // A null route name is stored as empty so log lines never carry null.
        _routeName = routeName ?? "";
    }

    public long DroppedCount => Interlocked.Read(ref _dropped);

    public int Waiters
    {
        get
        {
            lock (_lock)
                return _waiters.Count;
        }
    }

    // Acquire a write slot before the caller runs real SQL; the caller MUST Exit()
    // in a finally when this returns true. Only TAKE work when this returns true —
    // a drop or block-stage cancellation must never fall through to a write. The
    // return value reports whether the slot was acquired (not whether writing
    // succeeded, which is a separate concern).
    public async Task<bool> TryEnterAsync(CancellationToken cancellationToken = default)
    {
        // The flag is read without the lock; a later race is caught by ConfirmEnteredOrRelease and
        // the disposed-semaphore catches.
        if (Volatile.Read(ref _disposed))
            return false;

        // Fast path: a free slot costs no queue-node allocation or policy branch —
        // every event passes through the gate, so the uncontended path has to stay
        // effectively free (one SemaphoreSlim.Wait(0), no lock, no queue node).
        try
        {
            if (_semaphore.Wait(0))
                return ConfirmEnteredOrRelease();
        }
        catch (ObjectDisposedException)
        {
            // Dispose() raced between the flag check and Wait(0): not entered.
            LogNotEntered("gate disposed");
            return false;
        }

        // Block waiters are not tracked in _waiters, so Waiters and the capacity only count
        // drop-policy waiters.
        return _policy == SqlWriteQueueFullPolicy.Block
            ? await EnterBlockAsync(cancellationToken).ConfigureAwait(false)
            : await EnterDropAsync(cancellationToken).ConfigureAwait(false);
    }

    // Last-mile guard: Dispose() may flip _disposed AFTER a slot has already been
    // granted (its snapshot cancel arrives too late for that waiter), so a caller
    // must never mistake a granted slot on a disposed gate for a real slot taken by
    // live work at shutdown. Release it back and report "not entered" instead.
    private bool ConfirmEnteredOrRelease()
    {
        if (Volatile.Read(ref _disposed))
        {
            try { _semaphore.Release(); }
            catch (ObjectDisposedException) { }
            catch (SemaphoreFullException) { }

            LogNotEntered("connector stopping");
            return false;
        }

        return true;
    }

    // True once Dispose() has started: the gate-level token is cancelled and no
    // further waiter is admitted.
    private bool GateStopping
    {
        get
        {
            if (Volatile.Read(ref _disposed))
                return true;

            // Dispose disposes _gateCts right after cancelling it, so a disposed source also means
            // stopping.
            try { return _gateCts.IsCancellationRequested; }
            catch (ObjectDisposedException) { return true; }
        }
    }

    private async Task<bool> EnterBlockAsync(CancellationToken cancellationToken)
    {
        if (GateStopping)
        {
            LogNotEntered("connector stopping");
            return false;
        }

        CancellationTokenSource linked = null;
        try
        {
            // Linking to the gate token lets one Cancel in Dispose release every Block waiter
            // without a list of them.
            linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _gateCts.Token);
            await _semaphore.WaitAsync(linked.Token).ConfigureAwait(false);
            return ConfirmEnteredOrRelease();
        }
        catch (ObjectDisposedException)
        {
            // Dispose() raced the queue wait/enter: not entered, never an unhandled
            // exception escaping to the caller.
            LogNotEntered("gate disposed");
            return false;
        }
        catch (OperationCanceledException)
        {
            // Dispose() / caller cancellation stops BLOCKED enqueue waits (graceful
            // shutdown): never a silent raw-exception exit, never a bare
            // "not entered" that would be indistinguishable from the gate starting.
            LogNotEntered(GateStopping ? "connector stopping" : "wait cancelled");
            return false;
        }
        finally
        {
            linked?.Dispose();
        }
    }

    private async Task<bool> EnterDropAsync(CancellationToken cancellationToken)
    {
        LinkedListNode<WaiterNode> node = null;
        WaiterNode waiter = null;
        try
        {
            lock (_lock)
            {
                if (_disposed)
                    return false;

                // With capacity 2 and two waiters queued, a third caller either returns false
                // (DropNewest) or evicts the first and queues itself (DropOldest).
                if (_queueCapacity > 0 && _waiters.Count >= _queueCapacity)
                {
                    if (_policy == SqlWriteQueueFullPolicy.DropNewest)
                    {
                        RecordDrop("drop_newest");
                        return false;
                    }

                    // DropOldest: sacrifice the longest-waiting entrant so this burst
                    // never writes more than the cap; the victim is released from its
                    // own Wait() below and counted as a drop there (gate-side cancel).
                    var victim = _waiters.First;
                    // First can be null only when capacity is positive but the list is empty,
                    // which the count check already rules out; the guard keeps the eviction
                    // null-safe.
                    if (victim != null)
                    {
                        _waiters.RemoveFirst();
                        try { victim.Value.Cts.Cancel(); }
                        catch (ObjectDisposedException) { }
                    }
                }

                waiter = new WaiterNode(cancellationToken);
                // The node is kept so the finally can remove this exact entry even if it was
                // already evicted.
                node = _waiters.AddLast(waiter);
            }

            try
            {
                await _semaphore.WaitAsync(waiter.Cts.Token).ConfigureAwait(false);
                return ConfirmEnteredOrRelease();
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the GATE cancelled this waiter: either DropOldest evicted it to
                // make room for a newer event, or Dispose() stopped it. A caller
                // cancellation lands below (bare "not entered", not a counted drop);
                // a Dispose() stop is reported as stopping, not as a drop.
                if (GateStopping)
                {
                    LogNotEntered("connector stopping");
                    return false;
                }

                RecordDrop("drop_oldest");
                return false;
            }
            catch (OperationCanceledException)
            {
                LogNotEntered("wait cancelled");
                return false;
            }
            catch (ObjectDisposedException)
            {
                LogNotEntered("gate disposed");
                return false;
            }
        }
        finally
        {
            // Remove on cancel/dispose too — no leaked waiters or CTS registrations.
            if (node != null)
            {
                lock (_lock)
                {
                    // An evicted or snapshot-cleared node has List null; removing it again would
                    // throw.
                    if (node.List != null)
                        _waiters.Remove(node);
                }
            }

            if (waiter != null)
            {
                // Disposing here also drops this waiter's link registration on the caller token.
                try { waiter.Cts.Dispose(); }
                catch (ObjectDisposedException) { }
            }
        }
    }

    /// <summary>
    /// Only call after TryEnterAsync returned true; an extra Release can exceed the count, which is
    /// swallowed rather than reported.
    /// </summary>
    public void Exit()
    {
        try
        {
            _semaphore.Release();
        }
        catch (ObjectDisposedException)
        {
            // Swallow on the caller's write path so a late finally cannot throw.
        }
        catch (SemaphoreFullException)
        {
            // Paranoid guard: never throw on disposal/teardown races.
        }
    }

    private void RecordDrop(string policy)
    {
        // The increment returns the new total, so concurrent drops each log a distinct running
        // count.
        var total = Interlocked.Increment(ref _dropped);
        // One warning per dropped event is the audit trail; the running total travels
        // on the same line so an operator can alert on sustained drops without
        // log-math. Never logs SQL text.
        Log.Warning(
            "SQLClient: write queue full on connector '{Route}' (policy={Policy}); dropped event (total drops={Dropped}).",
            _routeName, policy, total);
    }

    private void LogNotEntered(string reason)
    {
        Log.Debug("SQLClient: write not entered on connector '{Route}' ({Reason}).", _routeName, reason);
    }

    public void Dispose()
    {
        List<WaiterNode> snapshot = null;
        lock (_lock)
        {
            if (_disposed)
                return;

            // Set under the lock so EnterDropAsync cannot add a waiter after the snapshot is
            // taken.
            _disposed = true;

            // Cancel every blocked entrant so no waiter is left waiting forever:
            // gate-level cancel once (covers every Block waiter composed with this
            // token), plus an explicit per-waiter cancel for the Drop queue.
            if (_waiters.Count > 0)
            {
                snapshot = new List<WaiterNode>(_waiters);
                _waiters.Clear();
            }
        }

        // Cancel runs outside the lock so continuations of cancelled waiters cannot contend for
        // _lock while it is held.
        try { _gateCts.Cancel(); }
        catch (ObjectDisposedException) { }

        try { _gateCts.Dispose(); }
        catch (ObjectDisposedException) { }

        if (snapshot != null)
        {
            foreach (var w in snapshot)
            {
                // Each waiter's own CTS is cancelled because drop-policy waits are not linked to
                // _gateCts.
                try { w.Cts.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }
    }
}
