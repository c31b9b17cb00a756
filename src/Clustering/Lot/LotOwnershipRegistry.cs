namespace TalroTix.Clustering.Lot;

/// <summary>
/// What version of the map this node has applied, and what the map is.
/// </summary>
/// <remarks>
/// Both advance together, under one lock, and are published as one state, so a reader never
/// sees a version paired with a map that did not go with it. Acting on a change is left to
/// whoever listens to <see cref="Changed"/>.
/// </remarks>
public sealed class LotOwnershipRegistry
{
    public static LotOwnershipRegistry Instance { get; } = new();

    private sealed record State(long Version, LotOwnershipMap Map);

    private readonly object _gate = new();
    /// <summary>
    /// Version 0 with the empty map is the state before any change has been applied.
    /// </summary>
    private State _state = new(0, LotOwnershipMap.Empty);

    /// <summary>Raised AFTER the version and its map are published, and outside the lock.</summary>
    public event Action<long>? Changed;

    /// <summary>
    /// Reading Version and then Map separately can pair values from two different states; use
    /// Capture when both are needed.
    /// </summary>
    public long Version => Volatile.Read(ref _state).Version;
    public LotOwnershipMap Map => Volatile.Read(ref _state).Map;

    /// <summary>
    /// The version and its map, as one reading - a version read on its own, a moment later,
    /// could belong to a map that has since moved on.
    /// </summary>
    public (long Version, LotOwnershipMap Map) Capture()
    {
        var state = Volatile.Read(ref _state);
        return (state.Version, state.Map);
    }

    /// <summary>
    /// Apply a committed change, if there has not been one since it was computed.
    ///
    /// A change computed against a version that has since been superseded is not applied, and
    /// says so - the next ownership tick computes another, off the map as it then stands.
    /// </summary>
    public bool TryApply(long baseVersion, LotOwnershipMap map, out long version)
    {
        lock (_gate)
        {
            // A change computed against any other version is refused, and the current version is
            // returned so the caller can see where the map now stands.
            if (_state.Version != baseVersion)
            {
                version = _state.Version;
                return false;
            }
            // Applying the same map again keeps the version and raises no event, so repeating a
            // command does not bump the version.
            if (_state.Map.SameAs(map))
            {
                version = _state.Version;
                return true;            // already that map - nothing to announce
            }
            version = _state.Version + 1;
            // Version and map are replaced together as one record, so readers never see a
            // half-written pair.
            Volatile.Write(ref _state, new State(version, map));
        }
        // Listeners run outside the lock, so a handler that reads or applies a change does not
        // deadlock on it.
        Changed?.Invoke(version);
        return true;
    }

    /// <summary>Install a map with a given version, if that version is newer than this node's own.</summary>
    public bool Restore(long version, LotOwnershipMap map)
    {
        lock (_gate)
        {
            // An equal or older version is refused; for example, holding v7, restoring v7 or v5
            // returns false and v8 installs.
            if (version <= _state.Version) return false;
            Volatile.Write(ref _state, new State(version, map));
        }
        Changed?.Invoke(version);
        return true;
    }
}

/// <summary>One ownership, as it travels in the command.</summary>
public sealed class LotOwnershipDto
{
    public string? Kind      { get; set; }
    public string? Name      { get; set; }
    public string? Owner     { get; set; }
    public string? Candidate { get; set; }
    public long    Epoch     { get; set; }

    public static LotOwnershipDto From(LotOwnership o) => new()
    {
        Kind = o.Key.Kind, Name = o.Key.Name,
        Owner = o.Owner,   Candidate = o.Candidate,
        Epoch = o.Epoch,
    };

    /// <summary>
    /// The ownership this line carries, or <c>null</c> when its kind or name is missing.
    /// </summary>
    public LotOwnership? ToOwnership() =>
        string.IsNullOrEmpty(Kind) || string.IsNullOrEmpty(Name) ? null
            : new LotOwnership(new LotEntityKey(Kind, Name), Owner, Candidate, Epoch);
}

/// <summary>
/// Wraps an ownership map in a <see cref="ClusterCommand"/>.
/// </summary>
/// <remarks>
/// The map travels as JSON in the Argument string. The base version lets every node refuse a
/// change computed against a map that has since been replaced.
/// </remarks>
public static class LotOwnershipCommand
{
    public const string CommandName = "cluster.lot-ownership";

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public static ClusterCommand Wrap(long baseVersion, LotOwnershipMap map) => new()
    {
        Command  = CommandName,
        Argument = System.Text.Json.JsonSerializer.Serialize(
            new Wire
            {
                BaseVersion = baseVersion,
                Entries     = map.Entries.Select(LotOwnershipDto.From).ToList(),
            }, JsonOptions),
    };

    public static bool IsLotOwnership(ClusterCommand? command)
        => string.Equals(command?.Command, CommandName, StringComparison.Ordinal);

    /// <summary>null when the command carries no argument, or when it cannot be read.</summary>
    public static (long BaseVersion, LotOwnershipMap Map)? Unwrap(ClusterCommand? command)
    {
        // An empty or missing argument is treated the same as an unreadable one.
        if (string.IsNullOrEmpty(command?.Argument)) return null;
        try
        {
            var wire = System.Text.Json.JsonSerializer.Deserialize<Wire>(command.Argument, JsonOptions);

            // An unreadable line is not a shorter map: the whole command is rejected, the same
            // way on every node, rather than applied with a line missing.
            if (wire == null || wire.Entries.Any(e => e?.ToOwnership() == null)) return null;

            return (wire.BaseVersion, new LotOwnershipMap(wire.Entries.Select(e => e.ToOwnership()!)));
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Its serialised shape.</summary>
    private sealed class Wire
    {
        public long BaseVersion { get; set; }
        public List<LotOwnershipDto> Entries { get; set; } = new();
    }
}
