using Serilog;

namespace TalroTix.Station;

/// <summary>
/// Thrown by a resolution rule that refuses to hand out a path.
/// The caller reports it as a blocking state problem.
/// </summary>
internal sealed class StateFileException : Exception
{
    public StateFileException( string path, string message, Exception? inner = null )
        : base( message, inner )
    {
        Path = path;
    }

    public string Path { get; }
}

/// <summary>
/// One reason a store cannot be used as a state file. Never carries file contents:
/// read errors and whole-file excerpts could hold rule conditions or credentials.
/// </summary>
internal sealed record StateFileProblem( string Store, string Path, string Reason );

// LotStateFiles knows where the persistent LoT stores live and what their file names are.
// Existing deployments keep working: on first use the old file is copied to the new name.
// The copy is never removed, so an edit that lands in only one of the two files is not
// silent: when both exist and the legacy copy is newer, one warning is logged per file
// per process run.
internal static class LotStateFiles
{
    // Persistent service logic.
    public const string Actions = "actions.lot";
    /// <summary>
    /// Legacy names are matched as given; each pairs with the current name above it and is passed
    /// together with it to Resolve.
    /// </summary>
    public const string ActionsLegacy = "Rui.Falcao";

    // User business rules.
    public const string Rules = "rules.lot";
    public const string RulesLegacy = "Tomas.Brandao";

    // Data models.
    public const string Models = "models.lot";
    public const string ModelsLegacy = "Ivo.Carreira";

    // Delivery routes.
    public const string Routes = "routes.lot";
    public const string RoutesLegacy = "Luis.Moita";

    // Project entity ownership.
    public const string EntityOwnership = "project-entity-ownership.json";
    public const string EntityOwnershipLegacy = "Tomas.Brandao.project-rules.json";

    // Exit code for a broker that cannot use its own LoT state files.
    public const int ExitCode = 78;

    private static readonly object MigrationLock = new();
    /// <summary>
    /// OrdinalIgnoreCase treats file names that differ only in case as one entry, so each store
    /// warns at most once.
    /// </summary>
    private static readonly HashSet<string> WarnedLegacyNewer = new( StringComparer.OrdinalIgnoreCase );

    /// <summary>
    /// Path of the new file. If only the legacy file exists, it is copied to the new name first.
    /// </summary>
    public static string Resolve( string fileName, string legacyFileName )
    {
        // Creates the state directory on demand, so a first run on empty storage does not fail
        // here.
        string bin = Path.Combine( StationRuntime.CFBasePath, "bin" );
        Directory.CreateDirectory( bin );

        string currentPath = Path.Combine( bin, fileName );
        string legacyPath = Path.Combine( bin, legacyFileName );

        // When the current file exists, the legacy file is only compared against it and never
        // copied again, so the current file is never overwritten.
        if ( File.Exists( currentPath ) )
        {
            WarnWhenLegacyIsNewer( fileName, currentPath, legacyPath );
            return currentPath;
        }

        // With neither file present, the broker gets the current path and creates the file itself
        // later.
        if ( !File.Exists( legacyPath ) )
        {
            return currentPath;
        }

        // Copy to a temp file and move it into place, so the new name only ever exists
        // complete. The legacy file is left untouched for downgrade safety.
        lock ( MigrationLock )
        {
            // Checked again under the lock: a second caller that waited may find the copy already
            // done.
            if ( File.Exists( currentPath ) )
            {
                return currentPath;
            }

            // The fixed temp name is safe only because every copy runs under MigrationLock;
            // overwrite clears a leftover from an earlier failed run.
            string tempPath = currentPath + ".migrating.tmp";

            try
            {
                File.Copy( legacyPath, tempPath, overwrite: true );
                // File.Move without overwrite throws if the current file has appeared meanwhile,
                // and that case surfaces as a StateFileException.
                File.Move( tempPath, currentPath );

                Log.Information(
                    "Migrated state file {LegacyPath} to {CurrentPath}; the legacy file is retained for downgrade safety.",
                    legacyPath,
                    currentPath );
            }
            catch ( Exception exception )
            {
                // Leave no half-written temp file behind.
                try
                {
                    // Cleanup failures are swallowed so the StateFileException below carries the
                    // original copy error.
                    if ( File.Exists( tempPath ) )
                    {
                        File.Delete( tempPath );
                    }
                }
                catch
                {
                }

                // The legacy path is reported because the file there is the one that could not be
                // carried over.
                throw new StateFileException( legacyPath, $"cannot copy {legacyPath} to {currentPath}: {exception.Message}", exception );
            }
        }

        return currentPath;
    }

    // The migration copy is never removed, so once a current file exists a later edit to the
    // legacy copy would be silently ignored. This surfaces that case once per file per process
    // run. The modification date is the signal, with two seconds of slack.
    private static void WarnWhenLegacyIsNewer( string fileName, string current, string legacy )
    {
        // Only a diagnostic, so any I/O error is swallowed rather than blocking Resolve.
        try
        {
            if ( !File.Exists( legacy ) )
            {
                return;
            }

            // Example: current written at 10:00:00, legacy at 10:00:02 gives no warning; legacy at
            // 10:00:03 warns.
            if ( File.GetLastWriteTimeUtc( legacy ) <= File.GetLastWriteTimeUtc( current ).AddSeconds( 2 ) )
            {
                return;
            }

            lock ( WarnedLegacyNewer )
            {
                // Add returns false once the file name has been recorded, which keeps this to one
                // warning per file per process.
                if ( !WarnedLegacyNewer.Add( fileName ) )
                {
                    return;
                }
            }

            Log.Warning(
                "{LegacyPath} was changed after {CurrentPath} was created from it (an older broker was run on this data?). The broker uses {CurrentPath}; changes made to the legacy file are ignored.",
                legacy,
                current,
                current );
        }
        catch
        {
        }
    }

    /// <summary>
    /// Problems for every persistent LoT store. The stores are resolved the same way as
    /// <see cref="Resolve"/>, including its migration side effect.
    /// An absent file is not a problem: it is created on demand. Only an unwritable state
    /// directory, a directory occupying a store's path and a file that exists but cannot be
    /// opened for reading and writing are.
    /// </summary>
    public static IReadOnlyList<StateFileProblem> Check()
    {
        List<StateFileProblem> problems = [];

        string bin = Path.Combine( StationRuntime.CFBasePath, "bin" );
        try
        {
            Directory.CreateDirectory( bin );

            // A read-only volume passes Directory.CreateDirectory and fails here.
            string probe = Path.Combine( bin, ".write-test-" + Guid.NewGuid().ToString( "N" ) );
            // Guid in the name avoids a clash with a real file or a concurrent probe.
            File.WriteAllText( probe, string.Empty );
            File.Delete( probe );
        }
        catch ( Exception first )
        {
            problems.Add( new StateFileProblem( "state directory", bin, "cannot write there: " + first.Message ) );

            // Stops at the first directory problem, because every store lives under this directory
            // and would fail the same way.
            return problems;
        }

        // Migration, then the path the broker actually uses.
        (string Store, Func<string> Resolve)[] stores =
        [
            ( "actions", () => LotStateFiles.Resolve( LotStateFiles.Actions, LotStateFiles.ActionsLegacy ) ),
            ( "rules", () => LotStateFiles.Resolve( LotStateFiles.Rules, LotStateFiles.RulesLegacy ) ),
            ( "models", () => LotStateFiles.Resolve( LotStateFiles.Models, LotStateFiles.ModelsLegacy ) ),
            ( "routes", () => LotStateFiles.Resolve( LotStateFiles.Routes, LotStateFiles.RoutesLegacy ) ),
            ( "project ownership", () => LotStateFiles.Resolve( LotStateFiles.EntityOwnership, LotStateFiles.EntityOwnershipLegacy ) ),
            ( "python scripts", () => Path.Combine( bin, "Python.Scripts" ) )
        ];

        foreach ( var (store, resolve) in stores )
        {
            string path;

            try
            {
                // Calling Resolve here runs the same migration the broker will run, so its
                // failures are reported now rather than at first use.
                path = resolve();
            }
            catch ( StateFileException exception )
            {
                // A StateFileException carries its own path, the legacy file; other errors can
                // only point at the directory.
                problems.Add( new StateFileProblem( store, exception.Path, exception.Message ) );

                continue;
            }
            catch ( Exception exception )
            {
                problems.Add( new StateFileProblem( store, bin, exception.Message ) );

                continue;
            }

            // The Python.Scripts entry is a plain path, so an existing directory there is also
            // reported as a problem.
            if ( Directory.Exists( path ) )
            {
                problems.Add( new StateFileProblem( store, path, "is a directory, not a file" ) );
            }
            else if ( File.Exists( path ) )
            {
                // Opened read-write with sharing, so a store the broker already holds open
                // is not reported as unreadable.
                try
                {
                    using var probe = new FileStream( path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite );
                    // The read proves read access; an empty file returns -1 without error.
                    probe.ReadByte();
                }
                catch ( Exception exception ) when ( exception is UnauthorizedAccessException or IOException )
                {
                    problems.Add( new StateFileProblem( store, path, "cannot be opened for reading and writing: " + exception.Message ) );
                }
            }
        }

        return problems;
    }

    /// <summary>
    /// One short paragraph for the console and the log: what is wrong,
    /// where, and what to do. No contents of the files are included.
    /// </summary>
    public static string Describe( IReadOnlyList<StateFileProblem> problems )
    {
        System.Text.StringBuilder text = new();

        // The directory entry shows its full path; the stores show only file names, so duplicates
        // are collapsed with Distinct.
        string affected = string.Join( ", ", problems.Select( p => p.Store == "state directory" ? p.Path : Path.GetFileName( p.Path ) ).Distinct() );

        // "file" or "files" follows the number of problems, not the number of distinct names.
        text.Append( "The broker cannot start: LoT state " ).Append( problems.Count == 1 ? "file " : "files " ).Append( affected ).Append( " cannot be used." ).AppendLine();

        foreach ( StateFileProblem problem in problems )
        {
            text.Append( "  " ).Append( problem.Store ).Append( ": " ).Append( problem.Path ).Append( " - " ).AppendLine( problem.Reason );
        }

        text.AppendLine( "Fix: give the user the broker runs as read and write access to the file (for example chown and chmod it; the container image runs as uid 10001)," );
        text.AppendLine( "or move the file aside if the broker should start without it. It does not start on its own with a file it cannot use," );
        text.Append( "because an empty set of rules or actions would change what the broker allows and runs. Exit code " ).Append( LotStateFiles.ExitCode ).Append( '.' );

        return text.ToString();
    }

    /// <summary>
    /// When a state file cannot be used the broker prints one paragraph, flushes the logger
    /// and exits with <see cref="ExitCode"/>.
    /// </summary>
    public static void RequireUsableOrExit()
    {
        // Check may migrate legacy files as a side effect, even when it then finds no problems.
        IReadOnlyList<StateFileProblem> problems = Check();

        if ( problems.Count == 0 )
        {
            return;
        }

        string description = Describe( problems );

        // Console first: on a read-only volume the logger cannot write anywhere, and the
        // console line is the one thing an operator reads.
        Console.Error.WriteLine( description );
        // Passed as a property so braces in the paragraph are not read as template holes.
        Log.Fatal( "{Message}", description );
        // Flushes before exiting so the Fatal line is not lost in the async queue.
        ProcessExit.FlushAndExit( ExitCode );
    }
}
