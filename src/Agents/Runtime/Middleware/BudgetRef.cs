namespace TalroTix.Agents.Runtime.Middleware;

/// <summary>
/// Live budget reference held by middleware. The host hands a thin BudgetRef
/// here — Envelope stays owned by the host, and the admission envelope is not
/// copied into the agent layer. Atomic, thread-safe, and it never throws: a budget
/// gets CHECKED at a gate, it is never oversold.
/// </summary>
public sealed class BudgetRef
{
    private readonly long _maxTokens;
    private readonly int _maxIterations;
    private readonly DateTime _deadlineUtc;
    private long _spent;
    private int _iterations;

    public BudgetRef(long maxTokens, int maxIterations, DateTime deadlineUtc)
    {
        _maxTokens = maxTokens;
        _maxIterations = maxIterations;
        _deadlineUtc = deadlineUtc;
    }

    /// <summary>
    /// A budget bounded only by tokens and the tree deadline; iterations are unlimited.
    /// </summary>
    public static BudgetRef ForTree(long maxTokens, DateTime deadlineUtc) =>
        new(maxTokens, int.MaxValue, deadlineUtc);

    // Fixed at construction.
    public int MaxIterations => _maxIterations;
    public long Spent => Interlocked.Read(ref _spent);
    public long TokensCharged => Spent;
    public int Iterations => Volatile.Read(ref _iterations);

    public bool IsExpired => DateTime.UtcNow >= _deadlineUtc;
    /// <summary>
    /// Exhausted means at or over either limit, so a budget with zero tokens or zero iterations is
    /// exhausted from the start.
    /// </summary>
    public bool IsExhausted => Spent >= _maxTokens || Iterations >= _maxIterations;

    public bool TryCharge(long tokens)
    {
        // A negative charge would lower Spent, so it is refused.
        if (tokens < 0) return false;
        while (true)
        {
            var cur = Interlocked.Read(ref _spent);
            // Comparing against the room left, not cur + tokens, keeps a charge near long.MaxValue
            // from overflowing. With max 100 and 90 spent, 10 succeeds and 11 fails.
            if (cur > _maxTokens || tokens > _maxTokens - cur) return false;
            var next = cur + tokens;
            // If another thread changed _spent since the read, the loop retries with the new
            // value, so concurrent charges never together pass the maximum.
            if (Interlocked.CompareExchange(ref _spent, next, cur) == cur) return true;
        }
    }

    public bool TryBeginIteration()
    {
        while (true)
        {
            var cur = Volatile.Read(ref _iterations);
            if (cur >= _maxIterations) return false;
            // The same compare-and-retry keeps the count at or below _maxIterations; int.MaxValue
            // from ForTree is never reached in practice.
            if (Interlocked.CompareExchange(ref _iterations, cur + 1, cur) == cur) return true;
        }
    }
}
