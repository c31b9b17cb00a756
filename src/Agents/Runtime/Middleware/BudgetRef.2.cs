namespace TalroTix.Agents.Runtime.Middleware;

/// <summary>
/// Hard ceilings for an agent task: tokens, iterations, and a wall-clock deadline.
/// </summary>
public sealed class BudgetRef
{
    private long _maxTokens;

    private int _maxIterations;

    private DateTime _deadlineUtc;

    // Mutable progress lives on the SAME object and is only changed atomically.
    private long _spent;

    private int _iterations;

    public BudgetRef(long maxTokens, int maxIterations, DateTime deadlineUtc)
    {
        _maxTokens = maxTokens;
        _maxIterations = maxIterations;
        _deadlineUtc = deadlineUtc;
    }

    /// <summary>
    /// The iteration limit is int.MaxValue, so in practice only tokens and the deadline bound this
    /// budget.
    /// </summary>
    public static BudgetRef ForTree(long maxTokens, DateTime deadlineUtc)
        => new BudgetRef(maxTokens, int.MaxValue, deadlineUtc);

    public int MaxIterations => _maxIterations;

    public long Spent => Interlocked.Read(ref _spent);

    /// <summary>Alias of <see cref="Spent"/>.</summary>
    public long TokensCharged => Spent;

    public int Iterations => Volatile.Read(ref _iterations);

    public bool IsExpired => DateTime.UtcNow >= _deadlineUtc;

    /// <summary>
    /// The iteration test is written as a negation so it matches the rejection test in
    /// TryBeginIteration: at the limit, both report no room.
    /// </summary>
    public bool IsExhausted
        => Spent >= _maxTokens || !(Iterations < _maxIterations);

    /// <summary>Charge tokens, atomically and exactly once.</summary>
    public bool TryCharge(long tokens)
    {
        if (tokens < 0)
        {
            return false;
        }

        while (true)
        {
            long before = Interlocked.Read(ref _spent);
            // Comparing against the remaining headroom instead of adding first keeps before +
            // tokens from overflowing. For example, with max 100 and 90 spent, 10 is accepted and
            // 11 is refused.
            if (before > _maxTokens || tokens > _maxTokens - before)
            {
                return false;
            }

            long after = before + tokens;
            // If another thread charged in between, the exchange fails and the loop retries with
            // the new total, so each charge is applied once.
            if (Interlocked.CompareExchange(ref _spent, after, before) == before)
            {
                return true;
            }
        }
    }

    /// <summary>Counts one iteration, unless the iteration limit is reached.</summary>
    public bool TryBeginIteration()
    {
        while (true)
        {
            int before = Volatile.Read(ref _iterations);
            // Reading and incrementing in one compare-exchange keeps concurrent callers from
            // pushing the count past the limit.
            if (before >= _maxIterations)
            {
                return false;
            }

            if (Interlocked.CompareExchange(ref _iterations, before + 1, before) == before)
            {
                return true;
            }
        }
    }
}
