namespace TalroTix.Agents.Bus;

using System.Threading;

/// <summary>
/// The running meter for one task. Several writers can be updating this meter at once, so debit and
/// iteration reservation are atomic.
/// </summary>
public sealed class AgentTaskUsage
{
    private long _tokensIn;
    private long _tokensOut;
    private int _iterations;

    public long TokensIn => Interlocked.Read(ref _tokensIn);

    public long TokensOut => Interlocked.Read(ref _tokensOut);

    public int Iterations => Volatile.Read(ref _iterations);

    /// <summary>
    /// Reserves one iteration. False means the runner is at its own cap — a model that keeps calling
    /// tools cannot loop forever.
    /// </summary>
    public bool TryBeginIteration(int maxIterations)
    {
        // Compare-and-swap loop: a lost race re-reads the count, so concurrent reservers never
        // push it past maxIterations.
        while (true)
        {
            var current = Volatile.Read(ref _iterations);
            if (current >= maxIterations)
            {
                return false;
            }

            if (Interlocked.CompareExchange(ref _iterations, current + 1, current) == current)
            {
                return true;
            }
        }
    }

    /// <summary>Debits one model turn's token delta against this task's own meter.</summary>
    public void Add(long tokensIn, long tokensOut)
    {
        // Zero or negative deltas are ignored, so the meter never decreases.
        if (tokensIn > 0)
        {
            Interlocked.Add(ref _tokensIn, tokensIn);
        }

        if (tokensOut > 0)
        {
            Interlocked.Add(ref _tokensOut, tokensOut);
        }
    }
}
