namespace TalroTix.Station;

/// <summary>
/// Where the broker keeps the files it owns on disk: route storage directories, and the parent of the
/// opt-in per-entity history directory.
/// </summary>
/// <remarks>
/// <para>
/// `STORAGE_DIR` resolves against the broker storage root,
/// <see cref="StationRuntime.StoragePath">StationRuntime.StoragePath</see>. Relative values therefore
/// survive changes to the process working directory, while absolute values remain the explicit way to
/// use storage outside that root.
/// </para>
/// <para>
/// This is the single place that turns a configured value into a directory, which is why every route
/// directory and every probe of one must go through here rather than calling <c>Directory.CreateDirectory</c>
/// or <c>Path.Combine</c> itself.
/// </para>
/// </remarks>
public static class BrokerStorage
{
    /// <summary>Directory under the data directory that holds broker-owned files.</summary>
    public const string StorageDirectoryName = "storage";

    /// <summary>
    /// Environment variable guarding the one escape hatch: when it holds a truthy value, a route's
    /// <c>STORAGE_DIR</c> that resolves outside <see cref="StationRuntime.StoragePath"/> is refused.
    /// It adds a restriction; it never permits a path the enforced rules already refuse.
    /// </summary>
    public const string RestrictToRootVariable = "CALROREL_STORAGE_RESTRICT_TO_ROOT";

    /// <summary>Default relative directory name for route `HISTORY TO` output, inside the storage root.</summary>
    public const string DefaultRelativeDirectory = "history";

    /// <summary>Whether STORAGE_DIR is confined to <see cref="StationRuntime.StoragePath"/> (<see cref="RestrictToRootVariable"/>).</summary>
    public static bool RestrictToStorageRoot => IsTrue(Environment.GetEnvironmentVariable(RestrictToRootVariable));

    /// <summary>
    /// Validates a configured <c>STORAGE_DIR</c> value against the current runtime - a relative path
    /// stays under <see cref="StationRuntime.StoragePath"/> - and reports where it lands and where it
    /// came from. Never creates anything: read-only checks (`CHECK CONNECTOR`) call this without caring
    /// whether the directory exists yet.
    /// </summary>
    /// <param name="configured">The STORAGE_DIR value. Empty is reported as an error.</param>
    /// <param name="display">
    /// Replaces <paramref name="configured"/> in every message when it is not null and does not start
    /// with a single quote. A caller whose value may carry a credential needs this: embedding the raw
    /// value would print it in a log line or an API reply.
    /// </param>
    public static StoragePathResolution Resolve(string? configured, string? display = null)
        => Resolve(configured, StorageContext.Current, display);

    /// <summary>
    /// Validates a configured <c>STORAGE_DIR</c> value against an explicit <paramref name="context"/>.
    /// Tests pass their own context so they can use a throwaway data directory instead of mutating
    /// <see cref="StationRuntime.CFBasePath"/> for the whole suite (see <see cref="StorageContext"/>).
    /// </summary>
    /// <param name="display">See <see cref="Resolve(string?, string?)"/>.</param>
    public static StoragePathResolution Resolve(string? configured, StorageContext context, string? display = null)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Resolved paths are single-quoted, or hidden whenever display hides the value, because a
        // path built from a credential-bearing value would print that credential as well.
        string PathOf(string path) => Hides(display) ? "a path made from it" : $"'{path}'";

        // Surrounding whitespace is dropped before any check, so "  " counts as empty and " data "
        // resolves as "data".
        var raw = configured?.Trim();
        var shown = Shown(raw ?? "", display);

        if (string.IsNullOrEmpty(raw))
            return StoragePathResolution.Fail($"STORAGE_DIR is empty. {Hint(context, null)}");

        string storageRoot;
        try
        {
            // The root is normalized once here and every containment test below compares against
            // this form, so both sides of each comparison must go through Full. If the root cannot
            // be resolved, every value fails, relative or absolute.
            storageRoot = Full(context.StorageRoot);
        }
        catch (Exception ex) when (IsPathException(ex))
        {
            return StoragePathResolution.Fail($"The broker storage root cannot be resolved: {ex.Message}");
        }

        try
        {
            // Order matters: every fully qualified path is also rooted, so this test must come
            // before the IsPathRooted refusal.
            if (Path.IsPathFullyQualified(raw))
            {
                var absolute = Full(raw);
                // Absolute paths outside the root are accepted unless the restriction is on. The
                // protected-directory check still runs either way.
                if (context.RestrictToStorageRoot && !IsSameOrUnder(absolute, storageRoot))
                {
                    return StoragePathResolution.Fail(
                        $"STORAGE_DIR {shown} is outside the broker storage root, and {RestrictToRootVariable} " +
                        $"restricts route files to paths under it. {Hint(context, null)}");
                }
                return RefuseProtected(shown, PathOf(absolute), absolute, StoragePathSource.Absolute, warning: null, context);
            }

            if (Path.IsPathRooted(raw))
            {
                // Rooted but not fully qualified (`/data` on Windows, or a Windows root on Unix): there is
                // no drive to anchor it, so it would be interpreted against the current directory rather
                // than the value the operator wrote. Refusing is the honest answer.
                return StoragePathResolution.Fail(
                    $"STORAGE_DIR {shown} is rooted but not a full path. {Hint(context, null)}");
            }

            // Relative path. Resolve under the storage root, and reject any result that leaves it -
            // `Path.Combine`/`GetFullPath` collapse `..` silently, so the containment test must run on the
            // resolved path, never on the raw string.
            var combined = Full(Path.Combine(storageRoot, raw));

            // Example: with root /data/storage, "../etc" resolves to /data/etc and fails, while
            // "a/../b" resolves to /data/storage/b and passes. "." resolves to the root itself and
            // passes, because equality counts as contained.
            if (!IsSameOrUnder(combined, storageRoot))
            {
                return StoragePathResolution.Fail(
                    $"STORAGE_DIR {shown} leaves the broker storage root: a relative path may not use '..' to climb out of it. " +
                    Hint(context, null));
            }

            // A relative STORAGE_DIR historically resolved against the process working directory. A Windows
            // service rebased into the data directory silently moved that target, stranding data written
            // before. Honor pre-existing data at the old location rather than orphaning it; a fresh install
            // (nothing at the old location) always lands under the storage root.
            if (!string.IsNullOrWhiteSpace(context.WorkingDirectory))
            {
                var legacy = Full(Path.Combine(context.WorkingDirectory, raw));
                // When the working directory equals the storage root, both paths match and this is
                // skipped. A legacy location that does not exist never wins, which is why a fresh
                // install always lands under the root.
                if (!PathEquals(legacy, combined) && Directory.Exists(legacy))
                {
                    // The restriction also applies to the legacy location. Turning it on can
                    // therefore fail a route that resolved before, until its directory is moved.
                    if (context.RestrictToStorageRoot && !IsSameOrUnder(legacy, storageRoot))
                    {
                        return StoragePathResolution.Fail(
                            $"STORAGE_DIR {shown} has existing data at {PathOf(legacy)} (relative to the broker's " +
                            $"working directory), which is outside the storage root while {RestrictToRootVariable} " +
                            $"is set. Move that directory to {PathOf(combined)} to keep its files.");
                    }

                    var warning =
                        $"STORAGE_DIR {shown} uses the existing directory {PathOf(legacy)}, relative to the broker's " +
                        $"working directory. Relative paths now resolve under the storage root '{storageRoot}'; move the " +
                        $"directory to {PathOf(combined)} to adopt it. This fallback is deprecated.";
                    // The legacy result still goes through the protection check: a working
                    // directory inside the data directory could otherwise land on config or logs.
                    return RefuseProtected(shown, PathOf(legacy), legacy, StoragePathSource.LegacyWorkingDirectory, warning, context);
                }
            }

            return RefuseProtected(shown, PathOf(combined), combined, StoragePathSource.StorageRoot, warning: null, context);
        }
        catch (Exception ex) when (IsPathException(ex))
        {
            // When display hides the value, the exception message is left out, since it may quote
            // the offending path.
            return StoragePathResolution.Fail(Hides(display)
                ? $"STORAGE_DIR {shown} is not a valid path. {Hint(context, null)}"
                : $"STORAGE_DIR {shown} is not a valid path ({ex.Message}). {Hint(context, null)}");
        }
    }

    /// <summary>
    /// Proves a directory is actually writable, rather than inferring it from permissions: on Unix an
    /// owned, mode-755 directory is writable to its owner but not to the account that creates the file.
    /// Creates the directory if it is missing, then writes and deletes a uniquely named marker.
    /// </summary>
    public static StorageProbeResult ProbeWritable(string directory)
    {
        try
        {
            // CreateDirectory is a no-op for an existing directory and creates missing parents. A
            // failed probe can therefore still leave new empty directories behind.
            Directory.CreateDirectory(directory);

            // The GUID name keeps concurrent probes of one directory apart. CreateNew fails rather
            // than reusing an existing file.
            var probe = Path.Combine(directory, $".calrorel-write-probe-{Guid.NewGuid():N}");
            // DeleteOnClose removes the marker exactly once - whether Dispose later throws or not - so
            // there is nothing left to delete by hand.
            using var marker = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);

            // Success only means a file could be created at this moment; it says nothing about
            // free space.
            return new StorageProbeResult(true, null);
        }
        catch (Exception ex) when (IsPathException(ex) || ex is System.Security.SecurityException)
        {
            return new StorageProbeResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Best-effort free space for the volume holding <paramref name="path"/>. Walks up to the nearest
    /// existing directory first, because the directory itself may not exist yet. Returns null rather
    /// than throwing when the answer is unavailable (no drive, network path, quota reporting denied).
    /// </summary>
    public static long? AvailableFreeBytes(string path)
    {
        try
        {
            // Full makes the path absolute, so the walk can reach a root. Null means not even the
            // root exists, such as a missing drive.
            var start = NearestExistingDirectory(Full(path));
            if (start is null) return null;

            // On Unix the file system is one tree, so the nearest directory is the volume; on Windows
            // free space is reported per drive, so resolve the drive root first.
            var volume = OperatingSystem.IsWindows() ? Path.GetPathRoot(start) : start;
            // Exceptions DriveInfo raises for a root it cannot report on fall into the catch below
            // and yield null.
            return !string.IsNullOrEmpty(volume) ? new DriveInfo(volume).AvailableFreeSpace : null;
        }
        catch (Exception ex) when (IsPathException(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// The one sentence operators and MCP clients read when a directory cannot be written: what was
    /// asked for, where it resolved, why the probe failed, and how to fix it.
    /// </summary>
    public static string DescribeUnwritable(string? configured, string resolved, string reason, string routeName, StorageContext? context = null, string? display = null)
        => (Hides(display)
                ? $"STORAGE_DIR {display} resolves to a directory the broker cannot write. "
                : $"STORAGE_DIR {Shown(configured, display)} resolves to '{resolved}', which the broker cannot write" +
                  (string.IsNullOrWhiteSpace(reason) ? ". " : $" ({reason.TrimEnd('.')}). ")) + Hint(context ?? StorageContext.Current, routeName);

    /// <summary>How messages show the configured value: double-quoted, or replaced by <paramref name="display"/> (see <see cref="Hides"/>).</summary>
    private static string Shown(string? value, string? display) => Hides(display) ? display! : $"\"{value}\"";

    /// <summary>
    /// Whether <paramref name="display"/> is shown INSTEAD of the value: any non-null display that does
    /// not start with a single quote replaces it.
    /// </summary>
    private static bool Hides(string? display) => display is not null && !display.StartsWith('\'');

    /// <summary>
    /// Recovery guidance shared by resolution, probing, and validation: the relative form to try, and the
    /// tools that show where a broker can write.
    /// </summary>
    public static string Hint(StorageContext context, string? routeName)
    {
        ArgumentNullException.ThrowIfNull(context);

        return
            $"Use a relative path such as WITH STORAGE_DIR \"{SuggestRelativeDirectory(routeName)}\"; relative paths " +
            $"resolve under the broker storage root '{context.StorageRoot}'. The get_storage_locations MCP tool " +
            "reports where this broker can write.";
    }

    /// <summary>
    /// The relative directory name to suggest for <paramref name="routeName"/>: ASCII letters, digits, `-` and
    /// <c>_</c> are kept and everything else is dropped, so the suggestion is safe to paste into a route.
    /// </summary>
    public static string SuggestRelativeDirectory(string? routeName)
    {
        // A null, empty or blank route name suggests "history".
        if (string.IsNullOrWhiteSpace(routeName)) return DefaultRelativeDirectory;

        var sb = new System.Text.StringBuilder(routeName.Length);
        var trimmed = routeName.Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            // Example: "Line 3/Press" becomes "Line3Press". A name made only of symbols or
            // non-ASCII letters, such as "ü!", falls back to "history".
            if (char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
        }

        return sb.Length > 0 ? sb.ToString() : DefaultRelativeDirectory;
    }

    /// <summary>
    /// Joins a file name onto a connector's resolved directory, throwing if the result leaves it.
    /// </summary>
    /// <remarks>
    /// The directory is already confined to the storage root by <see cref="Resolve"/>, so this is the
    /// matching guard for the part that <em>is</em> still sink-controlled: table names, and FILE_PATTERN's
    /// date suffix. Without it `INSERT INTO "../../x"` or `FILE_PATTERN '../../x_{YYYY}'` picks the file.
    /// </remarks>
    public static string CombineContained(string directory, string fileName)
    {
        var root = Full(directory);
        // Example: directory /data/storage/r with "../x" resolves to /data/storage/x and throws.
        // An absolute fileName replaces the root inside Path.Combine and is refused the same way.
        var combined = Path.GetFullPath(Path.Combine(root, fileName));

        // The file itself must be *strictly* under the directory: an empty name would resolve to the
        // directory itself, not a file.
        if (!IsStrictlyUnder(combined, root))
        {
            throw new InvalidOperationException(
                $"File name '{fileName}' resolves outside the connector's STORAGE_DIR; table names and FILE_PATTERN may not contain '..' or an absolute path.");
        }

        return combined;
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="root"/> or a descendant of it. Both must already be full.</summary>
    public static bool IsSameOrUnder(string path, string root)
        => PathEquals(path, root) || IsStrictlyUnder(path, root);

    /// <summary>True when <paramref name="path"/> is a strict descendant of <paramref name="root"/>.</summary>
    private static bool IsStrictlyUnder(string path, string root)
    {
        // The appended separator stops /data/storage2 from counting as under /data/storage. A root
        // that already ends in a separator, such as / or C:\, is used as is.
        var ceiling = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // The length test requires at least one character after the separator, so root plus
        // separator alone is not strictly under.
        return path.Length > ceiling.Length && path.StartsWith(ceiling, PathComparison);
    }

    /// <summary>
    /// Protected-location check for every resolved directory: refuses the broker's own state directories,
    /// install directory, and `cluster/`. Defends against an absolute `STORAGE_DIR` pointing at the broker's
    /// own files, and against a working directory that happens to sit on top of them.
    /// </summary>
    private static StoragePathResolution RefuseProtected(
        string shown, string shownPath, string full, StoragePathSource source, string? warning, StorageContext context)
    {
        if (IsProtected(full, context))
        {
            return StoragePathResolution.Fail(
                $"STORAGE_DIR {shown} resolves to {shownPath}, a directory that holds the broker's own " +
                $"state, configuration, projects, or logs; routes may not write there. {Hint(context, null)}");
        }

        return StoragePathResolution.Ok(full, source, warning);
    }

    private static bool IsProtected(string full, StorageContext context)
    {
        // Only the install directory itself is refused here, not its subdirectories.
        if (!string.IsNullOrWhiteSpace(context.InstallDirectory) && PathEquals(full, Full(context.InstallDirectory)))
            return true;

        // Without a data path, only the install-directory check applies.
        if (string.IsNullOrWhiteSpace(context.DataPath)) return false;

        // `SIMULATE`/`COPY` rebind `StationRuntime.CFBasePath` to a scratch copy of the tree, so refuse
        // *this* incarnation's directories - not `StationRuntime.ConfigPath`, which is a static that
        // does not follow the rebinding.
        var dataRoot = Full(context.DataPath);
        // The data root itself is refused, but subdirectories outside the protected list, such as
        // storage, stay allowed.
        if (PathEquals(full, dataRoot)) return true;

        foreach (var subdirectory in ProtectedDataSubdirectories)
        {
            // Descendants are refused too, so data/config/x fails. Matching uses PathComparison,
            // so "Config" matches "config" on Windows and macOS.
            if (IsSameOrUnder(full, Path.Combine(dataRoot, subdirectory)))
                return true;
        }

        return false;
    }

    /// <summary>The broker's own data subdirectories. `CF_InitFolder` creates these at start-up.</summary>
    private static readonly string[] ProtectedDataSubdirectories = ["bin", "config", "projects", "log", "logs", "stats", "cluster"];

    /// <summary>Ordinal path comparison: case-sensitive on Unix, case-insensitive on Windows/macOS.</summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Walks <paramref name="path"/> upwards to the nearest directory that exists, or null when none does.</summary>
    private static string? NearestExistingDirectory(string path)
    {
        // The walk ends when GetDirectoryName returns null above a root.
        for (var candidate = path;
             !string.IsNullOrEmpty(candidate);
             candidate = Path.GetDirectoryName(candidate))
        {
            if (Directory.Exists(candidate)) return candidate;
        }

        return null;
    }

    /// <summary>
    /// Normalizes a path for comparison: full, with no trailing separator, so `/data/storage`,
    /// `/data/storage/` and `/data/storage/x/..` all compare equal (the last one only after resolution).
    /// </summary>
    private static string Full(string path)
    {
        var full = Path.GetFullPath(path);
        // A bare root such as / or C:\ keeps its separator; only longer paths lose a trailing one.
        return Path.TrimEndingDirectorySeparator(full);
    }

    /// <summary>Ordinal path comparison: case-sensitive on Unix, case-insensitive on Windows/macOS.</summary>
    private static bool PathEquals(string a, string b) => string.Equals(a, b, PathComparison);

    /// <summary>
    /// These are the exceptions path, directory and drive calls raise for bad input.
    /// ArgumentNullException is an ArgumentException, so it is caught too; anything else
    /// propagates.
    /// </summary>
    private static bool IsPathException(Exception ex)
        => ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;

    private static bool IsTrue(string? value)
    {
        // Only "1", "true" or "yes" (any case, trimmed) enable the restriction; "on", "0" and
        // unset all leave it off.
        var normalized = value?.Trim();
        return normalized == "1"
        || string.Equals(normalized, "true", System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(normalized, "yes", System.StringComparison.OrdinalIgnoreCase);
    }
}
