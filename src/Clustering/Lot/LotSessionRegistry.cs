namespace TalroTix.Clustering.Lot;

/// <summary>
/// Wire and storage form of a <see cref="LotSession"/>.
/// </summary>
public sealed class LotSessionDto
{
    public string? Id { get; set; }
    public List<string>? BootIds { get; set; }

    public static LotSessionDto? From(LotSession? s)
        => s is null ? null : new LotSessionDto { Id = s.Id, BootIds = s.BootIds.ToList() };

    /// <summary>
    /// No Id means no session; missing BootIds become an empty set rather than null.
    /// </summary>
    public LotSession? ToSession()
        => string.IsNullOrEmpty(Id) ? null : new LotSession(Id, BootIds?.ToList() ?? new List<string>());
}

/// <summary>
/// The cluster's view of a lot's session, versioned.
///
/// The version exists because a session is decided from a view of membership,
/// and two nodes reading a beat apart must not each write their own answer.
/// </summary>
public sealed class LotSessionRegistry
{
    /// <summary>Versions are per process, so the instance belongs to it.</summary>
    public static LotSessionRegistry Instance { get; } = new();

    /// <summary>
    /// One immutable pair, swapped whole, so a reader can never see a version
    /// belonging to a different session than the one it is paired with.
    /// </summary>
    private sealed record State(long Version, LotSession? Session);

    private readonly object _gate = new();
    /// <summary>
    /// Version 0 with no session is the starting point, so the first successful apply yields
    /// version 1.
    /// </summary>
    private State _state = new(0, null);

    public long Version => Volatile.Read(ref _state).Version;
    public LotSession? Session => Volatile.Read(ref _state).Session;

    /// <summary>Raised after a change of session, outside the gate.</summary>
    public event Action<long>? Changed;

    /// <summary>
    /// The version a caller may carry into <see cref="TryApply"/>. Captured with
    /// the session it belongs to, so the two can never come from different
    /// moments of another writer's journey.
    /// </summary>
    public (long Version, LotSession? Session) Capture()
    {
        var state = Volatile.Read(ref _state);
        return (state.Version, state.Session);
    }

    /// <summary>
    /// Adopts <paramref name="session"/> as the next version, but only when
    /// nothing else has been decided since <paramref name="baseVersion"/> was
    /// read. An unchanged session is not a new version.
    /// </summary>
    public bool TryApply(long baseVersion, LotSession session, out long version)
    {
        lock (_gate)
        {
            // Someone else wrote since baseVersion was captured; the caller gets the current
            // version and must re-decide.
            if (_state.Version != baseVersion) { version = _state.Version; return false; }

            // Counts as success without bumping the version or raising Changed, so repeated
            // identical decisions stay quiet.
            if (session.SameAs(_state.Session)) { version = _state.Version; return true; }

            version = _state.Version + 1;
            Volatile.Write(ref _state, new State(version, session));
        }

        // Raised after the lock is released, so handlers may call back into the registry without
        // deadlock.
        Changed?.Invoke(version);
        return true;
    }

    /// <summary>
    /// Takes a session whole from a message that carries one, rather than
    /// deciding it here. Older versions are refused: adopting backwards would
    /// reintroduce the split the registry exists to stop.
    /// </summary>
    public bool Restore(long version, LotSession session)
    {
        lock (_gate)
        {
            // Equal versions are refused too, so a replayed message is ignored, even one carrying
            // a different session.
            if (version <= _state.Version) return false;

            Volatile.Write(ref _state, new State(version, session));
        }

        Changed?.Invoke(version);
        return true;
    }
}
