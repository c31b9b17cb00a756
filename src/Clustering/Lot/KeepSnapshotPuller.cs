namespace TalroTix.Clustering.Lot;

/// <summary>
/// Asks the other nodes for the KEEP values this node does not hold.
/// </summary>
/// <remarks>
/// Each alive peer is asked until it has answered, with a gap between asks
/// and at most a fixed number of times, for as long as the puller runs.
/// </remarks>
public sealed class KeepSnapshotPuller : IDisposable
{
    private readonly Func<IReadOnlyList<string>> _alivePeers;
    private readonly Func<string, Task<bool>> _request;
    private readonly Func<string, bool> _answered;
    private readonly TimeSpan _retryAfter;
    private readonly int _maxTries;
    private readonly TimeSpan _interval;
    private readonly Func<DateTime> _now;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Tries and the earliest time of the next ask, per peer; ordinal keys match the Distinct
    /// below.
    /// </summary>
    private readonly Dictionary<string, (int Tries, DateTime NotBefore)> _asked = new(StringComparer.Ordinal);
    private Task? _task;

    public KeepSnapshotPuller(
        Func<IReadOnlyList<string>> alivePeers,
        Func<string, Task<bool>> request,
        Func<string, bool> answered,
        TimeSpan? retryAfter = null,
        int maxTries = 6,
        TimeSpan? interval = null,
        Func<DateTime>? now = null)
    {
        _alivePeers = alivePeers;
        _request = request;
        _answered = answered;
        _retryAfter = retryAfter ?? TimeSpan.FromSeconds(8);
        _maxTries = maxTries;
        _interval = interval ?? TimeSpan.FromSeconds(2);
        _now = now ?? (() => DateTime.UtcNow);
    }

    public void Start()
    {
        // Idempotent: a second Start does not run a second loop.
        _task ??= Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            // One failed tick is logged and does not end the loop; the next tick tries again after
            // the interval.
            try { await TickOnceAsync().ConfigureAwait(false); }
            catch (Exception ex) { Serilog.Log.Debug(ex, "KEEP snapshot pull tick failed; will try again."); }
            try { await Task.Delay(_interval, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// One pass: per alive peer that has not answered yet and is not waiting
    /// out its gap, one more ask.  Public so it can be driven directly.
    /// </summary>
    public async Task TickOnceAsync()
    {
        var now = _now();
        // A peer listed twice is asked only once per pass.
        foreach (var peer in _alivePeers().Distinct(StringComparer.Ordinal))
        {
            if (_answered(peer))
                continue;
            // A peer never asked starts with zero tries and no wait.
            var asked = _asked.TryGetValue(peer, out var entry) ? entry : (Tries: 0, NotBefore: DateTime.MinValue);
            // With the defaults a peer is asked at most 6 times, 8 s apart; after that it is not
            // asked again until it answers.
            if (asked.Tries >= _maxTries || now < asked.NotBefore)
                continue;
            // Counted before the request, so an ask that throws still uses up a try and its wait.
            _asked[peer] = (asked.Tries + 1, now + _retryAfter);
            // The request's own result is ignored; only the answered check decides whether to ask
            // again.
            await _request(peer).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _task?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _cts.Dispose();
    }
}
