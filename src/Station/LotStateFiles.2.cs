using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;

namespace TalroTix.Station
{
    /// <summary>
    /// A state file that exists but cannot be read by this process: wrong owner, a read-only data
    /// volume, or a copy that failed. Raised with a message that names the path, at startup.
    /// </summary>
    internal sealed class StateFileException : Exception
    {
        public StateFileException(string path, string message, Exception inner = null) : base(message, inner)
        {
            Path = path;
        }

        public string Path { get; }
    }

    /// <summary>One state file (or directory) the broker cannot start with.</summary>
    internal sealed record StateFileProblem(string Store, string Path, string Reason);

    /// <summary>
    /// The broker's LoT persistence files, and the rule that a new file name and the legacy file
    /// name always end up pointing at the same data.
    ///
    /// When a new name is missing and the legacy name exists (Tiago.Moura / Nuno.Vaz /
    /// Ines.Braga / Duarte.Pena ...), the new name is seeded from the legacy file (a private
    /// copy, so the legacy file is never locked or changed).
    /// One direction only - after the first run the broker uses the new name.
    /// </summary>
    internal static class LotStateFiles
    {
        public const string Actions = "actions.lot";
        public const string ActionsLegacy = "Tiago.Moura";

        public const string Rules = "rules.lot";
        public const string RulesLegacy = "Nuno.Vaz";

        public const string Models = "models.lot";
        public const string ModelsLegacy = "Ines.Braga";

        public const string Routes = "routes.lot";
        public const string RoutesLegacy = "Duarte.Pena";

        public const string EntityOwnership = "project-entity-ownership.json";
        public const string EntityOwnershipLegacy = "Nuno.Vaz.project-rules.json";

        /// <summary>
        /// Exit code for "a state file cannot be used" - deliberately distinct from child
        /// process exit codes, so a supervisor (K8s restartPolicy, systemd) can recognise a
        /// state misconfiguration without reading the log.
        /// </summary>
        public const int ExitCode = 78;

        /// <summary>
        /// The file to use for this store: the new name when it already exists; otherwise the
        /// legacy name's content, seeded into the new name; otherwise the new name itself
        /// (first run of a new instance). Never writes to or renames the legacy file.
        /// </summary>
        public static string Resolve(string fileName, string legacyFileName)
        {
            // Every store lives under CFBasePath/bin; the directory is created so the existence
            // checks below can run on a fresh volume.
            var binaryPath = Path.Combine(StationRuntime.CFBasePath, "bin");
            Directory.CreateDirectory(binaryPath);

            var currentPath = Path.Combine(binaryPath, fileName);
            var legacyPath = Path.Combine(binaryPath, legacyFileName);

            // An existing new-name file always wins, even when the legacy file is newer; the newer
            // legacy data is only warned about.
            if (File.Exists(currentPath))
            {
                WarnWhenLegacyIsNewer(fileName, currentPath, legacyPath);
                return currentPath;
            }

            if (!File.Exists(legacyPath))
            {
                return currentPath; // first run: the LoT writer creates it under the new name
            }

            // Seed once. The legacy file stays where it is and is never changed or locked
            // here, so a downgrade is still possible.
            lock (MigrationLock)
            {
                // Checked again inside the lock because the test before the lock is not atomic
                // with the copy.
                if (File.Exists(currentPath))
                {
                    return currentPath; // another thread finished the seed while this one waited
                }

                // Copy to a sibling name first, then move: a crash never leaves a
                // half-written new-name file that would be picked up as "existing" next run.
                var temporaryPath = currentPath + ".migrating.tmp";
                try
                {
                    File.Copy(legacyPath, temporaryPath, overwrite: true);
                    // The move fails if currentPath appeared in the meantime; that failure is
                    // caught and reported as a StateFileException.
                    File.Move(temporaryPath, currentPath);
                    Log.Information(
                        "Migrated state file {LegacyPath} to {CurrentPath}; the legacy file is retained for downgrade safety.",
                        legacyPath, currentPath);
                }
                catch (Exception e)
                {
                    TryDelete(temporaryPath);
                    // The exception carries the legacy path, so Check reports the file the
                    // operator must fix.
                    throw new StateFileException(legacyPath,
                        $"cannot copy {legacyPath} to {currentPath}: {e.Message}", e);
                }
            }

            return currentPath;
        }

        /// <summary>
        /// Keyed by file name, not full path, and kept for the process lifetime, so each store
        /// warns at most once.
        /// </summary>
        private static readonly HashSet<string> WarnedLegacyNewer = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// After a downgrade and an upgrade the legacy file holds the newest edits
        /// while the new name is older - stale data wins silently otherwise. One-time notice
        /// per file, only when the legacy file is measurably newer.
        /// </summary>
        private static void WarnWhenLegacyIsNewer(string fileName, string current, string legacy)
        {
            try
            {
                if (!File.Exists(legacy))
                {
                    return;
                }

                // A small filesystem timestamp difference is not a real difference.
                if (File.GetLastWriteTimeUtc(legacy) <= File.GetLastWriteTimeUtc(current).AddSeconds(2))
                {
                    return;
                }

                lock (WarnedLegacyNewer)
                {
                    if (!WarnedLegacyNewer.Add(fileName))
                    {
                        return;
                    }
                }

                Log.Warning(
                    "{LegacyPath} was changed after {CurrentPath} was created from it (an older broker was run on this data?). " +
                    "The broker uses {CurrentPath}; changes made to the legacy file are ignored.",
                    legacy, current, current);
            }
            catch
            {
                // diagnostics must never break resolution
            }
        }

        /// <summary>
        /// Check every store the broker keeps state in: the state directory itself, the LoT
        /// state files, and the python scripts directory.
        /// An empty result means the broker may start.
        /// </summary>
        public static IReadOnlyList<StateFileProblem> Check()
        {
            var problems = new List<StateFileProblem>();
            var binaryPath = Path.Combine(StationRuntime.CFBasePath, "bin");

            try
            {
                Directory.CreateDirectory(binaryPath);

                // A temporary file tests write permission without touching a real store file.
                var probePath = Path.Combine(binaryPath, ".write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probePath, string.Empty);
                File.Delete(probePath);
            }
            catch (Exception e)
            {
                // Without a writable state directory nothing downstream can work - report it alone.
                problems.Add(new StateFileProblem("state directory", binaryPath, $"cannot write there: {e.Message}"));
                // Returning early skips the per-store checks, which would only repeat the same
                // write failure.
                return problems;
            }

            // Resolve runs here, so calling Check also performs the legacy-to-new migration as a
            // side effect.
            var stateFiles = new (string Store, Func<string> Resolve)[]
            {
                ("actions", () => Resolve(LotStateFiles.Actions, ActionsLegacy)),
                ("rules", () => Resolve(LotStateFiles.Rules, RulesLegacy)),
                ("models", () => Resolve(LotStateFiles.Models, ModelsLegacy)),
                ("routes", () => Resolve(LotStateFiles.Routes, RoutesLegacy)),
                ("project ownership", () => Resolve(LotStateFiles.EntityOwnership, LotStateFiles.EntityOwnershipLegacy)),
                ("python scripts", () => Path.Combine(binaryPath, "Python.Scripts")),
            };

            foreach (var (storeName, resolveFile) in stateFiles)
            {
                string path;
                try
                {
                    path = resolveFile();
                }
                catch (StateFileException e)
                {
                    problems.Add(new StateFileProblem(storeName, e.Path, e.Message));
                    continue;
                }
                catch (Exception e)
                {
                    problems.Add(new StateFileProblem(storeName, binaryPath, e.Message));
                    continue;
                }

                // A nonexistent file is not a problem (written on first run); an existing one
                // must be openable for reading and writing.
                if (File.Exists(path))
                {
                    try
                    {
                        // FileShare.ReadWrite lets the probe succeed while another handle is open;
                        // only permission or I/O errors count as problems.
                        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                        // Reading one byte confirms actual read access; an empty file simply
                        // returns -1.
                        stream.ReadByte();
                    }
                    catch (Exception e) when (e is UnauthorizedAccessException or IOException)
                    {
                        problems.Add(new StateFileProblem(storeName, path,
                            $"cannot be opened for reading and writing: {e.Message}"));
                    }
                }
            }

            return problems;
        }

        /// <summary>One multi-line, operator-facing report of every problem (stderr + log).</summary>
        public static string Describe(IReadOnlyList<StateFileProblem> problems)
        {
            var report = new System.Text.StringBuilder();
            // Only the state-directory entry keeps its full path; for files only the name is kept,
            // and Distinct merges repeats.
            var files = String.Join(", ", System.Linq.Enumerable.Select(problems, p =>
                p.Store == "state directory" ? p.Path : Path.GetFileName(p.Path)).Distinct());
            report.Append("The broker cannot start: LoT state ").Append(problems.Count == 1 ? "file " : "files ").Append(files).Append(" cannot be used.").AppendLine();
            foreach (var problem in problems)
            {
                report.Append("  ").Append(problem.Store).Append(": ").Append(problem.Path).Append(" - ").AppendLine(problem.Reason);
            }
            report.AppendLine("Fix: give the user the broker runs as read and write access to the file (for example chown and chmod it; the container image runs as uid 10001),");
            report.AppendLine("or move the file aside if the broker should start without it. It does not start on its own with a file it cannot use,");
            report.Append("because an empty set of rules or actions would change what the broker allows and runs. Exit code ").Append(ExitCode).Append('.');
            return report.ToString();
        }

        /// <summary>
        /// Station startup gate: stop before any of those files is opened - a degraded start
        /// (empty rules) is worse than no start, because it changes what the broker allows and runs.
        /// </summary>
        public static void RequireUsableOrExit()
        {
            var problems = Check();
            if (problems.Count == 0)
            {
                return;
            }

            var report = Describe(problems);
            Console.Error.WriteLine(report);
            // The log is flushed before exiting, or the fatal entry buffered in the async sinks
            // would be lost.
            Log.Fatal("{Message}", report);
            Log.CloseAndFlush();
            // With the default Environment.Exit this never returns; a test replacement does
            // return, so callers must not rely on it stopping execution.
            ExitProcess(ExitCode);
        }

        // Overridable in tests (assert the exit code without terminating the test host).
        internal static Action<int> ExitProcess = Environment.Exit;

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // best-effort cleanup: a stale .migrating.tmp is harmless
            }
        }

        private static readonly object MigrationLock = new();
    }
}
