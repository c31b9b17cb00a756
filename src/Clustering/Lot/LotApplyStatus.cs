namespace TalroTix.Clustering.Lot;

/// <summary>The last error recorded for one entity this node could not bring to the committed version.</summary>
public sealed record LotApplyError(string Kind, string Name, string Message, DateTime AtUtc)
{
    public LotEntityKey Key => new(Kind, Name);
}

/// <summary>
/// What this node has actually loaded: the committed version it last applied in full, the hash
/// of that state, and the entities that failed to apply.
/// </summary>
/// <remarks>
/// Node-local, never replicated. <see cref="Changed"/> is raised after every change, outside the lock.
/// </remarks>
public sealed class LotApplyStatus
{
    public static LotApplyStatus Instance { get; } = new();

    private readonly object _gate = new();
    private long _appliedVersion;
    private string _appliedHash = string.Empty;
    private readonly Dictionary<LotEntityKey, LotApplyError> _errors = new();

    public event Action? Changed;

    public long AppliedVersion
    {
        get { lock (_gate) return _appliedVersion; }
    }

    public string AppliedHash
    {
        get { lock (_gate) return _appliedHash; }
    }

    /// <summary>The current errors, ordered by kind and name.</summary>
    public IReadOnlyList<LotApplyError> Errors
    {
        get
        {
            lock (_gate)
            {
                return _errors.Values
                    .OrderBy(e => e.Kind, StringComparer.Ordinal)
                    .ThenBy(e => e.Name, StringComparer.Ordinal)
                    .ToList();
            }
        }
    }

    /// <summary>Records that the committed <paramref name="version"/> is loaded in full.</summary>
    public void RecordApplied(long version, string hash)
    {
        lock (_gate)
        {
            _appliedVersion = version;
            _appliedHash = hash ?? string.Empty;
            Monitor.PulseAll(_gate);
        }

        Changed?.Invoke();
    }

    public void RecordError(LotEntityKey key, string? message, DateTime atUtc)
    {
        lock (_gate)
        {
            _errors[key] = new LotApplyError(key.Kind, key.Name, message ?? string.Empty, atUtc);
        }

        Changed?.Invoke();
    }

    /// <summary>Drops the errors of every entity not in <paramref name="keep"/>.</summary>
    public void ClearErrorsExcept(ICollection<LotEntityKey> keep)
    {
        bool changed;
        lock (_gate)
        {
            var drop = _errors.Keys.Where(k => !keep.Contains(k)).ToList();
            foreach (var key in drop)
                _errors.Remove(key);
            changed = drop.Count > 0;
        }

        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// Waits until this node has applied at least <paramref name="version"/>; false when the
    /// timeout runs out first.
    /// </summary>
    public bool WaitForApplied(long version, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        lock (_gate)
        {
            while (_appliedVersion < version)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    return false;
                Monitor.Wait(_gate, left);
            }

            return true;
        }
    }
}
