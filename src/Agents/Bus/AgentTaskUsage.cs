using System.Threading;

namespace TalroTix.Agents.Bus;

/// <summary>
/// Mutable usage for one agent task, shared by the tree.
///
/// <para>A task's <c>maxIterations</c> is a <i>total</i> across the tree, not a per-agent ceiling:
/// a tree-wide limit is useless if each agent counts only its own work.</para>
///
/// <para>One instance per task. Safe for the concurrent tool calls an agent may issue in one turn.</para>
/// </summary>
public sealed class AgentTaskUsage
{
    private long _tokensIn;
    private long _tokensOut;
    private int _iterations;

    /// <summary>Total tokens consumed across the whole tree.</summary>
    public long TokensIn => Interlocked.Read(ref _tokensIn);
    public long TokensOut => Interlocked.Read(ref _tokensOut);

    /// <summary>Model calls issued across the whole tree — what the tree's <c>maxIterations</c> counts.</summary>
    public int Iterations => Volatile.Read(ref _iterations);

    /// <summary>
    /// Claims one model call against <paramref name="maxIterations"/> — the total, not a per-agent
    /// ceiling. False when the tree has already used that many; the loop must stop.
    ///
    /// <para>Compare-and-swap keeps the total within the ceiling when several agents claim at once.</para>
    /// </summary>
    public bool TryBeginIteration(int maxIterations)
    {
        // If maxIterations is zero or negative, no iteration is ever granted.
        int seen;
        do
        {
            seen = Volatile.Read(ref _iterations);
            // Checking before the swap means a racing claimant that loses the CAS re-reads the new
            // count and may then be refused. With max 3 and two claims at count 2, only one
            // succeeds.
            if (seen >= maxIterations) return false;
        } while (Interlocked.CompareExchange(ref _iterations, seen + 1, seen) != seen);

        return true;
    }

    /// <summary>Ollama reports 0 on cached turns; never decrement.</summary>
    public void Add(long tokensIn, long tokensOut)
    {
        // Zero and negative counts are ignored, so the totals only ever grow.
        if (tokensIn > 0) Interlocked.Add(ref _tokensIn, tokensIn);
        if (tokensOut > 0) Interlocked.Add(ref _tokensOut, tokensOut);
    }
}
