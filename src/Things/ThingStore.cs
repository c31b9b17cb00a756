using System.Text.Json;
using System.Text.Json.Serialization;
using TalroTix.Helpers;
using TalroTix.Station;
using Serilog;

namespace TalroTix.Things;

/// <summary>
/// The broker's one piece of Thing configuration: the source of every .cf it holds plus the served trust manifests (docs/thinglang.md §16.1).
///
/// It lives at <see cref="StationRuntime.ConfigPathThings"/> (things.enc), it is not reloaded at a runtime, not in an
/// SIS section (GET /sis is its one, read-only exception), so it survives a `sis apply`, and it is encrypted: the
/// config directory is described as restart-persisted, not always-encrypted, and the file is never written in the clear.
///
/// The file holds what was applied, nothing else. The running Things are re-derived from it on every restart; their
/// state and their metrics are not stored. The trust manifests are stored here as served, because removing one
/// verifies the caller's token against it on the running broker (§14.3/§14.4) and a broker that restarted in between
/// has to be able to do the same.
///
/// A .cf line that does not parse as a Thing, or that declares a Thing that is not the one it is filed under, is kept
/// apart (<see cref="ThingStoreState.Unparsed"/>): `GET /things/{name}` returns exactly what was applied, and the broker
/// keeps loading the rest.
///
/// The file is versioned, and an unreadable file is not an empty one. If it cannot be decrypted, parsed, or was written
/// by a newer broker, the store is unavailable: the Thing controller refuses every request until the file is repaired
/// or removed, and it is never overwritten. Overwriting it would be irreversible while the backup is not a UI feature.
/// </summary>
public sealed class ThingStore
{
    public const string FileName = "things.enc";

    /// <summary>The only format this broker reads. Written today, and read back as version 1.</summary>
    private const int FormatVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly object _gate = new();
    private bool _loaded;

    public ThingStore(string? path = null)
    {
        Path = path ?? StationRuntime.ConfigPathThings;
        BackupPath = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(Path) ?? string.Empty,
            System.IO.Path.GetFileNameWithoutExtension(Path) + ".bak");
        TempPath = Path + ".tmp";
    }

    public string Path { get; }

    /// <summary>The last readable store, kept before it is overwritten. Exists once a save has replaced a readable file.</summary>
    public string BackupPath { get; }

    /// <summary>Written first, checked by reading it back, and only then moved over <see cref="Path"/>.</summary>
    public string TempPath { get; }

    /// <summary>
    /// True when the store on disk could not be read and overwriting it would be irreversible. Thing commands refuse
    /// while this is set, and <see cref="Save(ThingStoreState, out string?)"/> refuses too.
    /// </summary>
    public bool IsUnavailable { get; private set; }

    /// <summary>Why the store is unavailable, for the error a request gets back. Null while it is readable.</summary>
    public string? UnavailableReason { get; private set; }

    /// <summary>
    /// Reads the store. A missing file is the empty store; a file that exists but does not decrypt, parse, or hold the
    /// shape this broker understands falls back to the backup of the last readable version, and is reported through
    /// <see cref="IsUnavailable"/> when there is none. The file is never overwritten by this.
    /// </summary>
    public ThingStoreState Load()
    {
        lock (_gate)
        {
            _loaded = true;

            // A missing file is the first start, not damage: it loads empty and the next save
            // creates it without touching any backup.
            if (!File.Exists(Path))
                return Available(ThingStoreState.Empty);

            var (state, error, failure) = TryRead(Path);
            if (state is not null)
                return Available(state);

            // An unreadable file can be the product of an interrupted save: blue/green activation copies the live store
            // away, fetches its own into place, and writes the live one back. Losing power between those steps leaves a
            // file that does not decrypt while a readable backup of the same store sits next to it. Only an unreadable
            // file falls back; one written by a newer broker never does, that would silently roll the store back.
            if (failure != ReadFailure.Corrupt)
                return Unavailable(error!);

            // Falling back clears IsUnavailable, so the next save writes over the damaged file;
            // the backup is not rotated then, because the damaged file no longer reads.
            if (File.Exists(BackupPath))
            {
                var (backup, backupError, _) = TryRead(BackupPath);
                if (backup is not null)
                {
                    Log.Warning(
                        "The Thing store at {Path} was unreadable ({Reason}); loaded the backup at {BackupPath}.",
                        Path, error, BackupPath);
                    return Available(backup);
                }

                return Unavailable($"{error}; the backup is unusable too: {backupError}");
            }

            return Unavailable($"{error}; there is no backup");
        }
    }

    /// <summary>
    /// Writes the store atomically, enciphered as ever: the plaintext is serialised, enciphered, written to a temp file,
    /// read back and deciphered, and only a temp file that reads back equal to what was written replaces the store.
    /// A failed check or a failed move leaves the previous file untouched.
    /// </summary>
    /// <returns>False, with <paramref name="error"/>, on any failure; the previous file is unchanged.</returns>
    public bool Save(ThingStoreState state, out string? error)
    {
        ArgumentNullException.ThrowIfNull(state);

        lock (_gate)
        {
            // Save before any Load would otherwise skip the availability check and could replace a
            // file that does not read.
            if (!_loaded)
                Load();

            if (IsUnavailable)
            {
                error = "The Thing store is unavailable and will not be overwritten: " + UnavailableReason;
                return false;
            }

            try
            {
                var json = JsonSerializer.Serialize(ToData(state), JsonOptions);
                var encrypted = AesOperation.EncryptString(json);
                File.WriteAllText(TempPath, encrypted);

                // The comparison is ordinal on the exact serialised text: any change made by the
                // cipher round trip counts as a failed write, and the store is left as it was.
                if (!string.Equals(AesOperation.DecryptString(File.ReadAllText(TempPath)), json, StringComparison.Ordinal))
                {
                    error = $"Reading {TempPath} back after the write did not match what was saved.";
                    DeleteTemp();
                    return false;
                }

                // The existing file is read again here because it may have changed on disk since
                // Load; its result decides only whether the backup is rotated.
                if (File.Exists(Path))
                {
                    var (existing, existingError, existingFailure) = TryRead(Path);
                    // A read error on the live file stops the save, since it is unknown whether
                    // the file is readable and a backup would have to be taken first. A file
                    // written by a newer broker stops it too: replacing it would roll the store back.
                    if (existingFailure == ReadFailure.Io || existingFailure == ReadFailure.Newer)
                    {
                        error = $"The Thing store at {Path} could not be read before replacing it: {existingError}";
                        DeleteTemp();
                        return false;
                    }

                    // Only a file that still reads is copied over the backup: rotating an unreadable one away would
                    // leave no copy that does.
                    if (existing is not null)
                        File.Copy(Path, BackupPath, overwrite: true);
                }

                // The move happens only after the backup copy, so a failure between the two leaves
                // both the old store and its copy on disk.
                File.Move(TempPath, Path, overwrite: true);

                error = null;
                return true;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Failed to persist the Thing store at {Path}", Path);
                DeleteTemp();
                error = $"Failed to persist the Thing store at {Path}: {exception.Message}";
                return false;
            }
        }
    }

    private ThingStoreState Available(ThingStoreState state)
    {
        IsUnavailable = false;
        UnavailableReason = null;
        return state;
    }

    /// <summary>
    /// Always returns the empty state, so callers must check IsUnavailable rather than treat an
    /// empty library as the real content.
    /// </summary>
    private ThingStoreState Unavailable(string reason)
    {
        IsUnavailable = true;
        UnavailableReason = $"The Thing store at {Path} could not be read: {reason}";
        Log.Error(
            "{Reason}. Thing commands are refused until it is repaired or removed; it will not be overwritten.",
            UnavailableReason);
        return ThingStoreState.Empty;
    }

    /// <summary>
    /// A failure here is only logged: a leftover temp file is written over by the next save, and it
    /// must not hide the error being reported.
    /// </summary>
    private void DeleteTemp()
    {
        try
        {
            if (File.Exists(TempPath))
                File.Delete(TempPath);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not delete the Thing store temp file {TempPath}", TempPath);
        }
    }

    /// <summary>Reads one store file and, when it is readable, the state it holds.</summary>
    private static (ThingStoreState? state, string? error, ReadFailure failure) TryRead(string path)
    {
        string encrypted;
        try
        {
            encrypted = File.ReadAllText(path);
        }
        catch (Exception exception)
        {
            // Kept apart from an unreadable store: an interrupted save can leave the live file unreadable while a copy
            // of the last good one sits beside it, and falling back has to be able to tell the two apart.
            Log.Warning(exception, "Could not read the Thing store file at {Path}", path);
            return (null, exception.Message, ReadFailure.Io);
        }

        try
        {
            var json = AesOperation.DecryptString(encrypted);
            // A wrong key or a damaged ciphertext shows up here as null or empty, and counts as
            // Corrupt so the backup is tried.
            if (string.IsNullOrEmpty(json))
                return (null, "it does not decrypt", ReadFailure.Corrupt);

            var data = JsonSerializer.Deserialize<StoreData>(json, JsonOptions);
            if (data is null)
                return (null, "it is empty", ReadFailure.Corrupt);

            // Only a higher version is refused; version 0, which is what a file with no version
            // field deserialises to, is read as the current format.
            if (data.Version > FormatVersion)
                return (null,
                    $"it was written in format version {data.Version} by a newer broker (this broker reads up to {FormatVersion})",
                    ReadFailure.Newer);

            var damage = Validate(data);
            if (damage is not null)
                return (null, damage, ReadFailure.Corrupt);

            return (ToState(data), null, ReadFailure.None);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not read the Thing store file at {Path}", path);
            return (null, exception.Message, ReadFailure.Corrupt);
        }
    }

    /// <summary>
    /// The problems that make a decrypted file unusable: every name, source and clause the state is rebuilt from is
    /// required. Null when the shape is all there.
    /// </summary>
    private static string? Validate(StoreData data)
    {
        // An explicit JSON null overrides the default empty list, so a null list has to be checked
        // here, before ToState dereferences it.
        if (data.Things is null)
            return "it has no things list";

        if (data.Manifests is null)
            return "it has no manifests list";

        foreach (var stored in data.Things)
        {
            // A Thing whose source is empty passes this check; it ends up in Unparsed instead of
            // making the whole file unreadable.
            if (stored is null || string.IsNullOrWhiteSpace(stored.Name) || stored.Source is null)
                return "a stored Thing has no name or source";
        }

        foreach (var stored in data.Manifests)
        {
            if (stored is null || string.IsNullOrWhiteSpace(stored.Root) || stored.Entries is null)
                return "a manifest has no root or entries";

            foreach (var entry in stored.Entries)
            {
                if (entry is null || string.IsNullOrWhiteSpace(entry.Name) || entry.Hash is null
                                  || entry.Chain is null || entry.Clause is null)
                    return $"the manifest of '{stored.Root}' has an entry without name, hash, chain or clause";
            }
        }

        return null;
    }

    private static ThingStoreState ToState(StoreData data)
    {
        var definitions = new List<ThingDefinition>();
        var projects = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var unparsed = new Dictionary<string, ThingStoredSource>(StringComparer.OrdinalIgnoreCase);
        var damagedDiagnostics = new List<ThingDiagnostic>();

        // The lists are non-null here because Validate ran first in TryRead; calling ToState on
        // data that did not pass Validate would throw.
        foreach (var thing in data.Things!)
        {
            var parsed = ThingParser.Parse(thing.Source);
            // A source holding two Things, or a Thing under another name, is filed as unparsed
            // even when it parses without errors.
            var applied = parsed.Definitions.Count == 1 ? parsed.Definitions[0] : null;
            if (!parsed.HasErrors && applied is not null
                && string.Equals(applied.Name, thing.Name, StringComparison.OrdinalIgnoreCase))
            {
                definitions.Add(applied);
                // A blank project is left out of the map; ToData writes back whatever ProjectOf
                // returns for the name.
                if (!string.IsNullOrWhiteSpace(thing.Project))
                    projects[applied.Name] = thing.Project;
            }
            else
            {
                // The owning project is still recorded: a Thing that was applied to one and whose stored source no
                // longer holds it must not vanish from that project's summary.
                unparsed[thing.Name] = new ThingStoredSource(thing.Source, thing.Project);

                var reasons = parsed.Diagnostics.Where(diagnostic => diagnostic.IsError).ToList();
                // A source that parses cleanly but holds the wrong Thing has no error diagnostics,
                // so a single one is made up so the Thing is never reported without a reason.
                if (reasons.Count == 0)
                {
                    reasons.Add(new ThingDiagnostic(
                        thing.Name, null, null, 0, 0,
                        $"The stored source of Thing '{thing.Name}' does not hold exactly that one Thing.",
                        ThingDiagnosticSeverity.Error));
                }

                // Diagnostics are filed under the stored name, not under whatever name the parser
                // found, so they line up with Unparsed.
                damagedDiagnostics.AddRange(reasons.Select(diagnostic => diagnostic with { Thing = thing.Name }));
            }
        }

        var manifests = new Dictionary<string, ThingManifest>(StringComparer.OrdinalIgnoreCase);
        foreach (var stored in data.Manifests!)
        {
            // Manifests are keyed by root, ignoring case, so when two stored roots differ only in
            // case the later one wins.
            manifests[stored.Root!] = new ThingManifest(
                stored.Root!,
                stored.Entries!.Select(entry => new ThingManifestEntry(
                    entry.Type, entry.Name!, entry.Hash!, entry.Chain!, entry.Clause!)).ToList());
        }

        return new ThingStoreState(new ThingLibrary(definitions, projects), manifests)
        {
            Unparsed = unparsed,
            Diagnostics = damagedDiagnostics,
        };
    }

    private static StoreData ToData(ThingStoreState state)
    {
        // Things are sorted by name so an unchanged state serialises to the same text on every
        // save.
        var things = state.Library.Definitions.Values
            .OrderBy(definition => definition.Name, StringComparer.OrdinalIgnoreCase)
            .Select(definition => new StoredThing
            {
                Name = definition.Name,
                Source = definition.Source,
                Project = state.Library.ProjectOf(definition.Name)
            })
            .ToList();

        // An unparsable stored source goes back exactly as it was applied, unless a Thing of the same name is already
        // written above.
        things.AddRange(state.Unparsed
            .Where(unparsedThing => !state.Library.Definitions.ContainsKey(unparsedThing.Key))
            .OrderBy(unparsedThing => unparsedThing.Key, StringComparer.OrdinalIgnoreCase)
            .Select(unparsedThing => new StoredThing
            {
                Name = unparsedThing.Key,
                Source = unparsedThing.Value.Source,
                Project = unparsedThing.Value.Project
            }));

        return new StoreData
        {
            Version = FormatVersion,
            Things = things,
            Manifests = state.Manifests.Values
                .OrderBy(manifest => manifest.Root, StringComparer.OrdinalIgnoreCase)
                .Select(manifest => new StoredManifest
                {
                    Root = manifest.Root,
                    Entries = manifest.Entries.Select(entry => new StoredManifestEntry
                    {
                        Type = entry.Type,
                        Name = entry.Name,
                        Hash = entry.Hash,
                        Chain = entry.Chain,
                        Clause = entry.Clause
                    }).ToList()
                })
                .ToList()
        };
    }

    /// <summary>The shape as it is written.</summary>
    private sealed class StoreData
    {
        /// <summary>
        /// The version is always written by ToData; FormatVersion has to be raised whenever this
        /// shape changes in a way older brokers cannot read.
        /// </summary>
        [JsonPropertyName("version")]
        public int Version { get; set; }

        [JsonPropertyName("things")]
        public List<StoredThing> Things { get; set; } = new();

        [JsonPropertyName("manifests")]
        public List<StoredManifest> Manifests { get; set; } = new();
    }

    private sealed class StoredThing
    {
        [JsonPropertyName("project")]
        public string? Project { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("source")]
        public string Source { get; set; } = "";
    }

    private sealed class StoredManifest
    {
        [JsonPropertyName("root")]
        public string Root { get; set; } = "";

        [JsonPropertyName("entries")]
        public List<StoredManifestEntry> Entries { get; set; } = new();
    }

    private sealed class StoredManifestEntry
    {
        [JsonPropertyName("type")]
        public ThingClauseKind Type { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("hash")]
        public string Hash { get; set; } = "";

        [JsonPropertyName("chain")]
        public string Chain { get; set; } = "";

        [JsonPropertyName("clause")]
        public string Clause { get; set; } = "";
    }

    /// <summary>
    /// Only Corrupt allows falling back to the backup; Newer and Io make the store unavailable
    /// straight away.
    /// </summary>
    private enum ReadFailure
    {
        None,
        Corrupt,
        Newer,
        Io
    }
}
