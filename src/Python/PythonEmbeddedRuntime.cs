using System;
using System.IO;
using System.Reflection;
using System.IO.Compression;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Serilog;

namespace TalroTix.Python
{
    /// <summary>
    /// Locates, unpacks and validates the bundled Python runtime under the application directory
    /// and points PYTHONHOME at it only when a native interpreter library for this host OS is
    /// present.
    /// </summary>
    public static class PythonEmbeddedRuntime
    {
        /// <summary>
        /// Set only after a successful pass, so a call that throws leaves it false and the next
        /// call repeats the whole setup.
        /// </summary>
        private static bool _isInitialized = false;
        private static string _pythonHome;

        /// <summary>
        /// Age beyond which an extraction scratch directory is presumed to be
        /// orphaned rather than still in use by another process.
        /// </summary>
        internal static readonly TimeSpan StaleExtractionAge = TimeSpan.FromMinutes(10);

        /// <summary>Suffix appended to the runtime directory while it is extracted.</summary>
        internal const string ExtractionSuffix = ".extract-";

        /// <summary>
        /// Name of the Python runtime archive the build/deploy step embeds as a manifest
        /// resource (scripts/embed-python.*), matched case-insensitively and allowing an
        /// assembly-name prefix introduced by a namespace-style ManifestResourceName.
        /// </summary>
        internal const string RuntimeResourceFileName = "python_runtime.zip";

        /// <summary>
        /// Initialize embedded Python runtime
        /// </summary>
        public static void InitializeEmbeddedPython()
        {
            // This check and the assignment at the end are not synchronized, so two threads
            // entering together can both run the setup.
            if (_isInitialized)
                return;

            try
            {
                // Extract embedded Python if needed
                ExtractEmbeddedPython();

                // Set up Python environment
                var appDir = GetApplicationDirectory();
                if (string.IsNullOrEmpty(appDir))
                {
                    Log.Error("Application directory is null or empty, cannot initialize embedded Python runtime");
                    throw new InvalidOperationException("Application directory is null or empty");
                }
                
                // Recomputed here instead of reusing the extraction path, but both derive from the
                // same application directory, so they agree.
                _pythonHome = Path.Combine(appDir, "python_runtime");

                // Only set PYTHONHOME if the directory actually exists with native libraries
                if (IsEmbeddedPythonAvailable())
                {
                    // Set only for the usable case; a user-supplied PYTHONHOME is overwritten here
                    // but left alone in the else branch unless it names the bundled directory.
                    Environment.SetEnvironmentVariable("PYTHONHOME", _pythonHome);
                    Log.Information("Embedded Python runtime initialized at: {PythonHome}", _pythonHome);
                }
                else
                {
                    // No bundled runtime in this image (e.g. the slim image): don't
                    // export a PYTHONHOME the host interpreter's encodings import would
                    // fall back to (often a bare /usr/local root) and abort PyInit_encodings.
                    ClearBundledPythonHome();
                    LogWarningForMissingOrIncompatibleRuntime(_pythonHome);
                }
                
                // Also reached when no runtime was found, so a later call will not retry
                // extraction in this process.
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to initialize embedded Python runtime");
                // Rethrown so startup sees the failure; _isInitialized stays false.
                throw;
            }
        }

        /// <summary>
        /// Remove a PYTHONHOME that points at the absent bundled runtime directory.
        /// PythonExecutor sets PYTHONHOME=&lt;app dir&gt;/python_runtime before handing it to
        /// Python.NET, and the initialization chain then checks that variable first; if it
        /// survived into an image without a bundled python_runtime, the host interpreter
        /// tries to import `encodings` from the variable's root (often a bare /usr/local
        /// root that holds no stdlib) and aborts PyInit_encodings before any script can run.
        /// Only the exact bundled location is cleared, and only when that directory is absent
        /// or not usable, so a user's own PYTHONHOME still wins when a runtime is present.
        /// </summary>
        public static void ClearBundledPythonHome()
        {
            var pythonHome = Environment.GetEnvironmentVariable("PYTHONHOME");
            if (string.IsNullOrEmpty(pythonHome))
                return;

            var appDir = GetApplicationDirectory();
            if (string.IsNullOrEmpty(appDir))
                return;

            // Only the exact bundled location is cleared; any other PYTHONHOME the user set is
            // kept.
            if (!IsBundledRuntimeHome(pythonHome, Path.Combine(appDir, "python_runtime")))
                return;

            // Clear it EXPLICITLY (not merely remove the value): PythonExecutor sets
            // PYTHONHOME=<bundled dir> as an OS variable, which Python.NET's native init
            // would inherit if the broker process were ever handed the missing directory.
            Environment.SetEnvironmentVariable("PYTHONHOME", null);
            Log.Debug("Cleared PYTHONHOME {PythonHome}: the bundled Python runtime is not in use", pythonHome);
        }

        /// <summary>
        /// True when <paramref name="pythonHome"/> is exactly the bundled runtime directory
        /// (the one PythonExecutor derives from the application directory), considering only
        /// its absence or unusability a cause for clearing.
        /// </summary>
        internal static bool IsBundledRuntimeHome(string pythonHome, string bundledDir)
        {
            try
            {
                // Windows paths are case-insensitive, so "C:\App" and "c:\app\" must match there;
                // elsewhere case matters.
                var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                // Trailing separators are trimmed so "/app/python_runtime/" and
                // "/app/python_runtime" compare equal.
                var home = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pythonHome));
                var bundled = Path.TrimEndingDirectorySeparator(Path.GetFullPath(bundledDir));
                return string.Equals(home, bundled, comparison);
            }
            catch
            {
                // GetFullPath throws on malformed or invalid paths; such a value is treated as not
                // the bundled directory, so it is never cleared.
                return false;
            }
        }

        private static void ExtractEmbeddedPython()
        {
            var appDir = GetApplicationDirectory();
            if (string.IsNullOrEmpty(appDir))
            {
                Log.Warning("Application directory is null or empty, cannot extract embedded Python");
                return;
            }
            
            var pythonDir = Path.Combine(appDir, "python_runtime");

            // A previous atomic extraction that was interrupted (killed process,
            // power loss) can leave scratch directories behind; reap stale ones on
            // this startup path, independent of whether the target already exists.
            CleanupStaleExtractions(pythonDir, DateTime.UtcNow - StaleExtractionAge);

            // A directory that exists but lacks the host native library falls through and is
            // re-extracted.
            if (IsUsableRuntimeDirectory(pythonDir))
            {
                Log.Debug("Python runtime already exists at: {PythonDir}", pythonDir);
                return;
            }

            // Looked up before touching the target, so an image without the resource leaves an
            // unusable directory as it is.
            var resourceName = GetEmbeddedResourceName();
            if (string.IsNullOrEmpty(resourceName))
            {
                Log.Debug("No embedded Python runtime resource in the broker assembly");
                return;
            }

            if (Directory.Exists(pythonDir))
            {
                Log.Warning(
                    "Python runtime at {PythonDir} is not usable; extracting the embedded runtime again",
                    pythonDir);
            }

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        // The stream is null only if the name vanished between listing and
                        // opening; then nothing is extracted and no error is raised.
                        ExtractRuntimeArchive(stream, pythonDir);
                        Log.Debug("Embedded Python runtime extracted to: {PythonDir}", pythonDir);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to extract embedded Python runtime");
                throw;
            }
        }

        /// <summary>
        /// Remove leftover atomic-extraction scratch directories next to
        /// <paramref name="targetDir"/> ("&lt;runtime dir&gt;.extract-&lt;guid&gt;") whose
        /// last-write time is older than <paramref name="olderThanUtc"/>. Scratch
        /// directories that are still being written (recent timestamps) are left
        /// alone; all errors are swallowed because this runs on the startup path.
        /// </summary>
        /// <returns>Number of leftover directories removed.</returns>
        internal static int CleanupStaleExtractions(string targetDir, DateTime olderThanUtc)
        {
            var removed = 0;
            try
            {
                var fullTarget = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDir));
                var parentDir = Path.GetDirectoryName(fullTarget);
                if (string.IsNullOrEmpty(parentDir) || !Directory.Exists(parentDir))
                    return 0;

                // With target "/app/python_runtime" the pattern is "python_runtime.extract-*",
                // which also matches the ".extract-old-" rollback directories from
                // RemoveUnusableTarget.
                var pattern = Path.GetFileName(fullTarget) + ExtractionSuffix + "*";
                foreach (var dir in Directory.GetDirectories(parentDir, pattern))
                {
                    var lastWrite = Directory.GetLastWriteTimeUtc(dir);
                    // Directories newer than the cutoff are skipped; with the 10 minute default,
                    // one written 9 minutes ago survives this sweep.
                    if (lastWrite >= olderThanUtc)
                        continue; // possibly an in-flight extraction by another process

                    TryDeleteDirectory(dir);
                    // Counted only if it is really gone, since TryDeleteDirectory swallows
                    // failures.
                    if (!Directory.Exists(dir))
                    {
                        removed++;
                        Log.Information("Removed leftover Python runtime extraction {Dir}", dir);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not sweep leftover Python runtime extractions next to {Dir}", targetDir);
            }

            return removed;
        }

        /// <summary>
        /// Atomically extract a zip runtime archive into <paramref name="targetDir"/>:
        /// the archive is extracted into a sibling scratch directory first, which is
        /// then promoted with a single directory move, so readers never observe a
        /// half-extracted target. If extraction fails, the scratch directory is deleted
        /// and the exception is rethrown; callers are not expected to clean up. If a
        /// concurrent process wins the promotion race and a usable runtime appears at
        /// the target, the scratch copy is discarded.
        /// </summary>
        internal static void ExtractRuntimeArchive(
            Stream archiveStream,
            string targetDir,
            Func<string, bool> isUsable = null)
        {
            isUsable ??= IsUsableRuntimeDirectory;
            var fullTarget = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDir));
            // A fresh GUID per call keeps concurrent extractions in separate scratch directories;
            // "N" gives 32 hex digits with no dashes.
            var scratchDir = fullTarget + ExtractionSuffix + Guid.NewGuid().ToString("N");

            try
            {
                Directory.CreateDirectory(scratchDir);
                using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read))
                    archive.ExtractToDirectory(scratchDir);

                // Checked after extraction, not before, because another process may have finished
                // while this one was unpacking.
                if (Directory.Exists(fullTarget))
                {
                    if (isUsable(fullTarget))
                    {
                        // a concurrent extraction won the race while we were extracting
                        TryDeleteDirectory(scratchDir);
                        return;
                    }

                    // Directory.Move cannot replace an existing directory, so the broken target
                    // must be moved aside first.
                    RemoveUnusableTarget(fullTarget);
                }

                try
                {
                    Directory.Move(scratchDir, fullTarget);
                }
                catch (IOException) when (Directory.Exists(fullTarget) && isUsable(fullTarget))
                {
                    TryDeleteDirectory(scratchDir); // lost the race; the winner's runtime is good
                }
            }
            catch
            {
                // Covers failures in every step, including a half-written scratch tree from a
                // corrupt archive.
                TryDeleteDirectory(scratchDir);
                throw;
            }
        }

        /// <summary>
        /// Move an unusable target aside to a unique rollback path so the atomic
        /// promotion that follows can rename the scratch directory into place. The
        /// rollback directory is removed immediately when TryDeleteDirectory can; a
        /// stubborn directory (process holding it open) is left behind and reaped by
        /// CleanupStaleExtractions on a later startup once it is old enough.
        /// If the target cannot be renamed away at all, the exception propagates so
        /// extraction is tried again on the next start.
        /// </summary>
        private static void RemoveUnusableTarget(string fullTarget)
        {
            // The rollback name carries a new GUID so repeated or concurrent rollbacks never
            // collide.
            var rollbackDir = fullTarget + ".extract-old-" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.Move(fullTarget, rollbackDir);
            }
            catch (IOException) when (!Directory.Exists(fullTarget))
            {
                // The when filter keeps genuine move failures, such as files held open,
                // propagating while the target still exists.
                return; // something else moved or removed it; nothing left to remove
            }

            // Deletion failure is only logged; the leftover matches the stale sweep pattern and is
            // removed on a later startup.
            TryDeleteDirectory(rollbackDir);
        }

        /// <summary>
        /// True if the directory looks like a usable Python runtime for this host
        /// platform (native interpreter library present), the same check
        /// IsEmbeddedPythonAvailable uses for the extraction target.
        /// </summary>
        internal static bool IsUsableRuntimeDirectory(string pythonDir)
        {
            try
            {
                // Any IO or permission error counts as unusable, which leads to re-extraction
                // instead of a crash.
                return Directory.Exists(pythonDir) && GetNativePythonLibraries(pythonDir).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        private static void TryDeleteDirectory(string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not remove partial Python runtime extraction at {Dir}", dir);
            }
        }

        private static string GetEmbeddedResourceName()
        {
            var assembly = Assembly.GetExecutingAssembly();
            return SelectRuntimeResourceName(assembly.GetManifestResourceNames());
        }

        /// <summary>
        /// Pick the embedded runtime archive out of a manifest resource list:
        /// case-insensitively the exact <see cref="RuntimeResourceFileName"/>, or any
        /// manifest name with a dot-separated suffix ending in that file name (the
        /// assembly-name prefix a namespace-style ManifestResourceName introduces).
        /// Returns null when the archive is not embedded.
        /// </summary>
        internal static string SelectRuntimeResourceName(IEnumerable<string> resourceNames)
        {
            foreach (var candidate in resourceNames)
            {
                // Returns the first match in manifest order; for example both "python_runtime.zip"
                // and "App.Res.python_runtime.zip" qualify, but "xpython_runtime.zip" does not
                // because of the required dot.
                if (string.Equals(candidate, RuntimeResourceFileName, StringComparison.OrdinalIgnoreCase) ||
                    candidate.EndsWith("." + RuntimeResourceFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }
            return null;
        }

        private static string GetApplicationDirectory()
        {
            try
            {
                // Try the standard application base directory first
                var appDir = AppContext.BaseDirectory;
                // An empty result falls through to the current directory and then the temp path,
                // so a python_runtime might be sought somewhere unexpected.
                if (!string.IsNullOrEmpty(appDir))
                    return appDir;

                // Fallback to current directory
                Log.Warning("AppContext.BaseDirectory is null or empty, falling back to current directory");
                var currentDir = Directory.GetCurrentDirectory();
                if (!string.IsNullOrEmpty(currentDir))
                    return currentDir;

                // Final fallback to a temporary directory
                Log.Error("All directory resolution methods failed, using temp directory");
                return Path.GetTempPath();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get application directory, using temp directory as last resort");
                // Ultimate fallback - but this should never fail
                try
                {
                    return Path.GetTempPath();
                }
                catch
                {
                    // If even temp directory fails, log and return a safe default
                    Log.Fatal("Cannot determine any valid directory path");
                    // Relative "." resolves against the current directory at each later use.
                    return ".";
                }
            }
        }

        /// <summary>
        /// Check if embedded Python is available
        /// </summary>
        public static bool IsEmbeddedPythonAvailable()
        {
            try
            {
                var appDir = GetApplicationDirectory();
                if (string.IsNullOrEmpty(appDir))
                {
                    Log.Warning("Application directory is null or empty, embedded Python runtime not available");
                    return false;
                }
                
                var pythonDir = Path.Combine(appDir, "python_runtime");
                if (!Directory.Exists(pythonDir))
                    return false;

                // Platform-specific native library: a Linux .so is a different binary and
                // cannot load into a macOS or Windows process (OSError 7007 in practice).
                var found = GetNativePythonLibraries(pythonDir);
                if (found.Length > 0)
                    return true;

                // Directory exists but the expected native library is missing/wrong platform.
                LogWrongPlatformHintIfPresent(pythonDir);
                return false;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to check if embedded Python is available");
                return false;
            }
        }

        /// <summary>
        /// CPython native library filenames for the host OS only.
        /// (Do not match python39.zip, lib-dynload/*.so, etc.)
        /// </summary>
        private static string[] GetNativePythonLibraries(string pythonDir)
        {
            // Patterns are host-specific so a runtime copied from another OS is reported as
            // unusable rather than loaded.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return Directory.GetFiles(pythonDir, "python*.dll", SearchOption.AllDirectories);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return Directory.GetFiles(pythonDir, "libpython*.dylib", SearchOption.AllDirectories);

            // Linux and other Unix-like systems
            return Directory.GetFiles(pythonDir, "libpython*.so*", SearchOption.AllDirectories);
        }

        private static void LogWrongPlatformHintIfPresent(string pythonDir)
        {
            var linuxLibs = Directory.GetFiles(pythonDir, "libpython*.so*", SearchOption.AllDirectories);
            var macLibs = Directory.GetFiles(pythonDir, "libpython*.dylib", SearchOption.AllDirectories);
            var winLibs = Directory.GetFiles(pythonDir, "python*.dll", SearchOption.AllDirectories);

            // Only three mismatches get a hint; other combinations only produce the generic
            // warning in the caller.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && linuxLibs.Length > 0 && macLibs.Length == 0)
            {
                Log.Warning("Embedded python_runtime contains Linux libraries (.so) but this broker is running on macOS. Run ./scripts/embed-python.sh to fetch the host runtime, then rebuild.");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && winLibs.Length > 0 && linuxLibs.Length == 0)
            {
                Log.Warning("Embedded python_runtime contains Windows libraries (.dll) but this broker is running on Linux. Run ./scripts/embed-python.sh to fetch the host runtime, then rebuild.");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && linuxLibs.Length > 0 && winLibs.Length == 0)
            {
                Log.Warning("Embedded python_runtime contains Linux libraries (.so) but this broker is running on Windows. Run .\\scripts\\embed-python.ps1 to fetch the host runtime, then rebuild.");
            }
        }

        private static void LogWarningForMissingOrIncompatibleRuntime(string pythonDir)
        {
            if (!Directory.Exists(pythonDir))
            {
                // Not an error: a slim image deliberately ships without the runtime, and
                // hosts with their own Python also work.
                Log.Debug("No embedded Python runtime at {PythonDir} (not bundled in this image; use the slim Dockerfile, a host Python install, or calrorel-runner for script support)", pythonDir);
                return;
            }

            LogWrongPlatformHintIfPresent(pythonDir);
            // Re-checked after the hint so the generic warning appears even when no specific
            // mismatch was recognized.
            if (GetNativePythonLibraries(pythonDir).Length == 0)
            {
                Log.Warning("Embedded Python runtime at {PythonDir} has no compatible native libraries for this platform.", pythonDir);
            }
        }

        /// <summary>
        /// Get Python executable path
        /// </summary>
        public static string GetPythonExecutablePath()
        {
            try
            {
                var appDir = GetApplicationDirectory();
                if (string.IsNullOrEmpty(appDir))
                {
                    Log.Warning("Application directory is null or empty, cannot get Python executable path");
                    return null;
                }
                
                var pythonDir = Path.Combine(appDir, "python_runtime");
                
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return Path.Combine(pythonDir, "python.exe");
                }
                else
                {
                    // Only builds the path; existence is not checked, so callers can receive a
                    // path to a missing file.
                    return Path.Combine(pythonDir, "bin", "python3");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to get Python executable path");
                return null;
            }
        }

        /// <summary>
        /// Get Python native library path for the host platform
        /// </summary>
        public static string GetPythonDllPath()
        {
            try
            {
                var appDir = GetApplicationDirectory();
                if (string.IsNullOrEmpty(appDir))
                {
                    Log.Warning("Application directory is null or empty, cannot get Python DLL path");
                    return null;
                }
                
                var pythonDir = Path.Combine(appDir, "python_runtime");

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Find DLL files - try common Python versions
                    var dlls = Directory.GetFiles(pythonDir, "python*.dll", SearchOption.AllDirectories);
                    if (dlls.Length > 0)
                        return dlls[0];
                    
                    // Fallback to default
                    return Path.Combine(pythonDir, "python39.dll");
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    var dylibs = Directory.GetFiles(pythonDir, "libpython*.dylib", SearchOption.AllDirectories);
                    if (dylibs.Length > 0)
                        return dylibs[0];
                    
                    return Path.Combine(pythonDir, "lib", "libpython3.9.dylib");
                }
                else
                {
                    // Same pattern as GetNativePythonLibraries, so a runtime holding only
                    // versioned names like libpython3.11.so.1.0 is found as well.
                    var sos = Directory.GetFiles(pythonDir, "libpython*.so*", SearchOption.AllDirectories);
                    if (sos.Length > 0)
                        return sos[0];
                    
                    return Path.Combine(pythonDir, "lib", "libpython3.9.so");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to get Python DLL path");
                return null;
            }
        }
    }
}
