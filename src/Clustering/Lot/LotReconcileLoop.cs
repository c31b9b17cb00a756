using Serilog;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Waits for a desired-state change, or a retry back-off, then runs a reconcile pass.
///
/// A pass that does not come out clean is retried after the retry delay; the pass is a diff
/// between the desired state and what is there, so running it again retries what failed.
/// A change that arrives while a pass is running is not lost: it releases the signal again,
/// and the loop comes round for it.
/// </summary>
public sealed class LotReconcileLoop : IDisposable
{
    private readonly Func<LotReconcileResult> _run;
    private readonly LotDesiredStateRegistry _registry;
    private readonly TimeSpan _retryDelay;
    private readonly Func<bool> _ready;
    private readonly TimeSpan _readyPoll;
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private Task? _task;
    private bool _started;

    public LotReconcileLoop(
        Func<LotReconcileResult> run,
        LotDesiredStateRegistry registry,
        TimeSpan retryDelay,
        Func<bool>? ready = null,
        TimeSpan? readyPoll = null)
    {
        _run = run;
        _registry = registry;
        _retryDelay = retryDelay;
        // Without a readiness check, every pass runs.
        _ready = ready ?? (() => true);
        _readyPoll = readyPoll ?? TimeSpan.FromSeconds(1);
    }

    public void Start()
    {
        // The started flag is not locked, so Start is meant to be called from one thread.
        if (_started) return;
        _started = true;
        _registry.Changed += OnChanged;
        _task = Task.Run(LoopAsync);
        // One pass at start-up, so a version that arrived before this started is not left
        // waiting for the next change.
        _signal.Release();
    }

    private void OnChanged(long version) => Trigger();

    public void Trigger()
    {
        // A change raised after disposal is ignored instead of throwing into the registry's
        // caller.
        try { _signal.Release(); }
        catch (ObjectDisposedException) { }
    }

    private async Task LoopAsync()
    {
        var retryPending = false;
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // Waiting out a retry lets a change that arrives in the meantime interrupt it,
                // so a good new version is applied straight away instead of after the back-off.
                await _signal.WaitAsync(
                    retryPending ? _retryDelay : Timeout.InfiniteTimeSpan, _cts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }

            // Several changes arriving together do not deserve several passes each.
            while (_signal.Wait(0)) { }

            try
            {
                // Until this node is ready, poll again after a short delay instead of running
                // the pass.
                if (!_ready())
                {
                    await Task.Delay(_readyPoll, _cts.Token).ConfigureAwait(false);
                    // Releases the signal again so the loop comes straight back to check
                    // readiness, rather than waiting for another change.
                    _signal.Release();
                    continue;
                }

                // A pass with failures sets the retry, so the next wait ends after the retry delay
                // even if no change arrives.
                retryPending = !_run().Clean;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                Log.Warning(e, "LoT reconcile pass threw; will retry.");
                // A pass that throws is retried the same way as one that is not clean.
                retryPending = true;
            }
        }
    }

    public void Dispose()
    {
        // Unsubscribes first so no change arrives while the loop is shutting down.
        _registry.Changed -= OnChanged;
        _cts.Cancel();
        try { _task?.Wait(TimeSpan.FromSeconds(5)); }
        catch { }
        _cts.Dispose();
    }
}
