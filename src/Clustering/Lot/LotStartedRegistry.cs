namespace TalroTix.Clustering.Lot;

using System.Text.Json;

/// <summary>
/// Which start-up methods have been claimed, for what session, for what source: the ledger that makes "only once per session" true,
/// and tells the named node which method to run (<see cref="LotStartLoop"/>).
/// </summary>
/// <remarks>
/// One entry per method name. A claim for a different session or a different source replaces the method's entry.
/// </remarks>
public sealed class LotStartedRegistry
{
    public static LotStartedRegistry Instance { get; } = new();

    private readonly object _gate = new();
    /// <summary>
    /// Ordinal keys make method names case-sensitive, so names differing only in case are separate
    /// entries.
    /// </summary>
    private Dictionary<string, LotStartedEntry> _entries = new(StringComparer.Ordinal);
    private long _version;

    public event Action<long>? Changed;

    public long Version => Interlocked.Read(ref _version);

    public bool IsClaimed(string name, string sessionId, string sha256)
    {
        lock (_gate)
        {
            // A claim counts only when session and source both match; a changed hash makes the
            // method claimable again.
            return _entries.TryGetValue(name, out var e) && e.SessionId == sessionId && e.Sha256 == sha256;
        }
    }

    /// <summary>Commits one claim. Returns false when a claim with this name, session and source already exists.</summary>
    public bool TryClaim(LotStartedEntry claim)
    {
        long version;
        lock (_gate)
        {
            // Reapplying the same claim returns false without bumping the version, so replaying
            // the log is idempotent.
            if (_entries.TryGetValue(claim.Name, out var existing) && existing.SessionId == claim.SessionId && existing.Sha256 == claim.Sha256)
            {
                return false;
            }

            // A claim for a new session or source overwrites the old one, so only the latest claim
            // per method is kept.
            _entries[claim.Name] = claim;
            version = Interlocked.Increment(ref _version);
        }

        // Listeners are called outside the lock, so a handler that reads the registry cannot
        // deadlock on it.
        Changed?.Invoke(version);
        return true;
    }

    public (long Version, IReadOnlyList<LotStartedEntry> Entries) Capture()
    {
        lock (_gate)
        {
            // Entries are copied into a list sorted by name, so callers iterate a stable snapshot
            // unaffected by later claims.
            return (_version, _entries.Values.OrderBy(e => e.Name, StringComparer.Ordinal).ToList());
        }
    }

    public bool Restore(long version, IEnumerable<LotStartedEntry> entries)
    {
        lock (_gate)
        {
            // A restore at or below the current version is refused, so a stale snapshot cannot
            // roll the ledger back.
            if (version <= _version)
            {
                return false;
            }

            _entries = entries.ToDictionary(e => e.Name, StringComparer.Ordinal);
            Interlocked.Exchange(ref _version, version);
        }

        Changed?.Invoke(version);
        return true;
    }
}

/// <summary>
/// Puts a <see cref="LotStartedEntry"/> in the shared cluster metadata log.
/// </summary>
public static class LotStartedCommand
{
    public const string CommandName = "cluster.lot-started";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static ClusterCommand Wrap(LotStartedEntry claim)
    {
        return new ClusterCommand
        {
            Command = CommandName,
            Argument = JsonSerializer.Serialize(LotStartedDto.From(claim), JsonOptions),
        };
    }

    public static bool IsLotStarted(ClusterCommand? command) =>
        string.Equals(command?.Command, CommandName, StringComparison.Ordinal);

    public static LotStartedEntry? Unwrap(ClusterCommand? command)
    {
        // A missing command, or one with no argument, yields null instead of an exception.
        if (string.IsNullOrEmpty(command?.Argument))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<LotStartedDto>(command.Argument, JsonOptions)?.ToEntry();
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like a missing claim, not an error.
            return null;
        }
    }
}

/// <summary>
/// The name and the source hash of a start-up method.
/// </summary>
public readonly record struct LotStartAction(string Name, string Sha256);

/// <summary>One entry of the start-up ledger: which method, for which session and source, runs on which node and boot.</summary>
public sealed record LotStartedEntry(string Name, string SessionId, string Sha256, string Runner, string RunnerBoot);

/// <summary>JSON transport shape for <see cref="LotStartedEntry"/>.</summary>
public sealed class LotStartedDto
{
    public string Name { get; set; } = "";

    public string SessionId { get; set; } = "";

    public string Sha256 { get; set; } = "";

    public string Runner { get; set; } = "";

    public string RunnerBoot { get; set; } = "";

    public static LotStartedDto From(LotStartedEntry e) => new()
    {
        Name = e.Name,
        SessionId = e.SessionId,
        Sha256 = e.Sha256,
        Runner = e.Runner,
        RunnerBoot = e.RunnerBoot,
    };

    /// <summary>
    /// Any empty field rejects the whole entry, so a partly filled claim never reaches the
    /// registry.
    /// </summary>
    public LotStartedEntry? ToEntry() =>
        string.IsNullOrEmpty(Name) || string.IsNullOrEmpty(SessionId) || string.IsNullOrEmpty(Sha256) ||
        string.IsNullOrEmpty(Runner) || string.IsNullOrEmpty(RunnerBoot)
            ? null
            : new LotStartedEntry(Name, SessionId, Sha256, Runner, RunnerBoot);
}
