using Serilog;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Polls until the eligibility check has held for a number of polls in a row,
/// then runs the seed on every poll while it keeps holding. A poll on which it
/// does not hold starts the count again.
///
/// Polls, not a timer-once, so whichever picture the table had at the first
/// look does not decide everything.
/// </summary>
public sealed class LotSeedLoop : IDisposable
{
    private readonly Func<bool> _eligible;
    private readonly Func<bool> _seed;
    private readonly TimeSpan _poll;
    private readonly int _stablePolls;
    private readonly CancellationTokenSource _cts = new();
    private Task? _task;

    public LotSeedLoop(Func<bool> eligible, Func<bool> seed, TimeSpan poll, int stablePolls = 3)
    {
        _eligible = eligible;
        _seed = seed;
        _poll = poll;
        // At least one poll, so a zero or negative count still requires one eligible poll before
        // seeding.
        _stablePolls = Math.Max(1, stablePolls);
    }

    public void Start()
    {
        _task ??= Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        var stable = 0;

        while (!_cts.IsCancellationRequested)
        {
            // The delay comes first, so the earliest seed is poll × stablePolls after Start, e.g.
            // 3 × 1 s = 3 s.
            try { await Task.Delay(_poll, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            try
            {
                if (!_eligible())
                {
                    stable = 0;
                    continue;
                }

                // The count keeps rising once reached, so every further eligible poll seeds again;
                // the seed's result is ignored.
                if (++stable >= _stablePolls)
                {
                    _seed();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "LoT seeding check failed; will look again.");
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _task?.Wait(TimeSpan.FromSeconds(5)); } catch { /* shutting down */ }
        _cts.Dispose();
    }
}
