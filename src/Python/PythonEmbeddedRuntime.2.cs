/*
 * Locates, unpacks and checks a Python runtime kept in a "python_runtime" folder under the
 * application directory. InitializeEmbeddedPython first unpacks a zip resource from this assembly
 * if that folder is absent, then points PYTHONHOME at the folder, then checks it for native
 * libraries built for the current OS. The public path getters and IsEmbeddedPythonAvailable work
 * this folder out again from GetApplicationDirectory on each call instead of reading the stored
 * field. When nothing usable is found, most members log and return false or null, while a failed
 * unpack or startup is logged and rethrown.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Serilog;

namespace TalroTix.Python
{
    /// <summary>
    /// Manages embedded Python runtime for Calrorel Edge device to host local machine
    /// </summary>
    public static class PythonEmbeddedRuntime
    {
        /// <summary>
        /// Assigned only by InitializeEmbeddedPython; no other member reads it, because each one
        /// rebuilds the folder path itself.
        /// </summary>
        private static string _pythonHome;
        /// <summary>
        /// Set only after a run with no exception, so a call that throws leaves it false and the
        /// next call tries again.
        /// </summary>
        private static bool _isInitialized = false;
        
        /// <summary>
        /// Initialize embedded Python runtime when broker starts
        /// </summary>
        public static void InitializeEmbeddedPython()
        {
            // Later calls do nothing, even if the folder has changed since the first successful
            // run.
            if (_isInitialized) return;
            
            // Unpacking comes first so that the availability check below already sees a folder
            // created from the resource.
            try
            {
                // Extract embedded Python runtime if needed
                ExtractEmbeddedPython();
                
                // Set up Python environment variables
                var appDirectory = GetApplicationDirectory();
                // Throwing here goes through the catch below, which logs a second error and
                // rethrows, so the caller gets the exception.
                if (string.IsNullOrEmpty(appDirectory))
                {
                    Log.Error("Application directory is null or empty, cannot initialize embedded Python runtime");
                    throw new InvalidOperationException("Application directory is null or empty");
                }
                
                // GetApplicationDirectory can fall back to the current or temp directory, so this
                // folder may not be next to the binaries.
                _pythonHome = Path.Combine(appDirectory, "python_runtime");

                // Always pin PYTHONHOME to the shipped runtime, overriding any value
                // already set in the environment.
                Environment.SetEnvironmentVariable("PYTHONHOME", _pythonHome);

                // Check if we have embedded Python runtime at all
                if (IsEmbeddedPythonAvailable())
                {
                    // No native library is loaded here; this only reports that a matching library
                    // file was found.
                    Log.Information("Embedded Python runtime initialized at: {PythonHome}", _pythonHome);
                }
                else
                {
                    // A missing or wrong-platform runtime is not an error: setup still counts as
                    // done and PYTHONHOME stays set to a path that may not exist.
                    LogWarningForMissingOrIncompatibleRuntime(_pythonHome);
                }
                
                // Reached in both branches above, so the flag means setup ran, not that Python can
                // be used.
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to initialize embedded Python runtime");
                // Rethrowing leaves _isInitialized false so a caller can retry.
                throw;
            }
        }
        
        /// <summary>
        /// Extract embedded Python runtime from assembly resources or installed location
        /// </summary>
        private static void ExtractEmbeddedPython()
        {
            // A missing resource, a missing directory or an existing folder all return quietly;
            // only a failure while unpacking raises an error.
            var appDirectory = GetApplicationDirectory();
            if (string.IsNullOrEmpty(appDirectory))
            {
                Log.Warning("Application directory is null or empty, cannot extract embedded Python");
                return;
            }
            
            var pythonDir = Path.Combine(appDirectory, "python_runtime");
            
            // Check if we already have extracted Python runtime
            if (Directory.Exists(pythonDir))
            {
                // Whatever is already in the folder is kept as it is, even a partial earlier
                // unpack, and is never refreshed from the resource.
                Log.Debug("Python runtime already exists at: {PythonDir}", pythonDir);
                return;
            }
            
            // Try to extract from embedded resources (only if present in broker assembly)
            var resourceName = GetEmbeddedResourceName();
            if (string.IsNullOrEmpty(resourceName))
            {
                // The usual case when the runtime is shipped beside the binaries or not shipped at
                // all.
                Log.Debug("No embedded Python runtime resource in the broker assembly");
                return;
            }
            
            // Extract embedded Python runtime
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // The resource name came from this same assembly, but the stream is still checked
                // for null before anything is written.
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream != null)
                {
                    // The folder is created only once a stream exists, so a null stream leaves no
                    // empty folder to block a later attempt.
                    Directory.CreateDirectory(pythonDir);
                    
                    // The resource must be a zip archive; its entries are unpacked relative to
                    // pythonDir.
                    using var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read);
                    archive.ExtractToDirectory(pythonDir);
                    
                    Log.Debug("Embedded Python runtime extracted to: {PythonDir}", pythonDir);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to extract embedded Python runtime");
                // An exception thrown after the folder was created leaves it in place, so the next
                // run skips unpacking.
                throw;
            }
        }
        
        /// <summary>
        /// Get the embedded resource name for Python runtime
        /// </summary>
        private static string GetEmbeddedResourceName()
        {
            // The result feeds only ExtractEmbeddedPython; null means no resource matched.
            var assembly = Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();
            
            // Look for Python runtime resources
            foreach (var resource in resourceNames)
            {
                // Any name containing "python" passes, which already covers "python_runtime", so
                // the first such name in the list GetManifestResourceNames returns is used.
                if (resource.Contains("python_runtime") || resource.Contains("python"))
                {
                    return resource;
                }
            }
            
            return null;
        }
        
        
        /// <summary>
        /// Get application directory - simple and safe approach
        /// </summary>
        private static string GetApplicationDirectory()
        {
            // Resolution order is AppContext.BaseDirectory, then the current directory, then the
            // temp path, and "." only if reading the temp path throws as well.
            try
            {
                // Primary method: Use AppContext.BaseDirectory
                var baseDir = AppContext.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                {
                    return baseDir;
                }
                
                // Fallback: Use current directory
                Log.Warning("AppContext.BaseDirectory is null or empty, falling back to current directory");
                var currentDir = Directory.GetCurrentDirectory();
                if (!string.IsNullOrEmpty(currentDir))
                {
                    return currentDir;
                }
                
                // Last resort: Use temp directory
                Log.Error("All directory resolution methods failed, using temp directory");
                // Callers then build a "python_runtime" path under the temp directory, where it is
                // unlikely to be present.
                return Path.GetTempPath();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get application directory, using temp directory as last resort");
                
                try
                {
                    return Path.GetTempPath();
                }
                catch
                {
                    Log.Fatal("Cannot determine any valid directory path");
                    // A relative path, so the folder is then looked up from the process's working
                    // directory.
                    return "."; // Emergency fallback
                }
            }
        }
        

        /// <summary>
        /// Check if the embedded Python runtime has native libs compatible with this OS/arch.
        /// </summary>
        public static bool IsEmbeddedPythonAvailable()
        {
            // The result depends only on matching files being present; nothing is loaded, and any
            // I/O exception becomes false.
            try
            {
                var appDirectory = GetApplicationDirectory();
                if (string.IsNullOrEmpty(appDirectory))
                {
                    Log.Warning("Application directory is null or empty, embedded Python runtime not available");
                    return false;
                }

                var pythonDir = Path.Combine(appDirectory, "python_runtime");
                // No folder means false with no log; InitializeEmbeddedPython logs the missing
                // case at debug level.
                if (!Directory.Exists(pythonDir))
                {
                    return false;
                }

                // For example, a Linux host whose folder holds only lib/libpython3.11.so.1.0 finds
                // one match and returns true.
                var nativeLibraries = GetNativePythonLibraries(pythonDir);
                if (nativeLibraries.Length > 0)
                {
                    return true;
                }

                // The hint is only logged; the result is still false.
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
        /// Picks one name pattern by OS and searches every subfolder; any OS that is not Windows or
        /// macOS uses the Linux pattern.
        /// </summary>
        private static string[] GetNativePythonLibraries(string pythonDir)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Directory.GetFiles(pythonDir, "python*.dll", SearchOption.AllDirectories);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return Directory.GetFiles(pythonDir, "libpython*.dylib", SearchOption.AllDirectories);
            }

            // The trailing "*" also matches versioned names such as libpython3.11.so.1.0, not only
            // names ending in ".so".
            return Directory.GetFiles(pythonDir, "libpython*.so*", SearchOption.AllDirectories);
        }

        /// <summary>
        /// All three patterns are searched whatever the host OS, so a library built for another
        /// platform can be named in the message.
        /// </summary>
        private static void LogWrongPlatformHintIfPresent(string pythonDir)
        {
            var linuxSo = Directory.GetFiles(pythonDir, "libpython*.so*", SearchOption.AllDirectories);
            var macDylib = Directory.GetFiles(pythonDir, "libpython*.dylib", SearchOption.AllDirectories);
            var windowsDll = Directory.GetFiles(pythonDir, "python*.dll", SearchOption.AllDirectories);

            // Only three mismatches produce a message; for example, a macOS host whose folder
            // holds only .dll files logs nothing here.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && linuxSo.Length > 0 && macDylib.Length == 0)
            {
                Log.Warning(
                    "Embedded python_runtime contains Linux libraries (.so) but this broker is running on macOS. " +
                    "Run ./scripts/embed-python.sh to fetch the host runtime, then rebuild.");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && windowsDll.Length > 0 && linuxSo.Length == 0)
            {
                Log.Warning(
                    "Embedded python_runtime contains Windows libraries (.dll) but this broker is running on Linux. " +
                    "Run ./scripts/embed-python.sh to fetch the host runtime, then rebuild.");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && linuxSo.Length > 0 && windowsDll.Length == 0)
            {
                Log.Warning(
                    "Embedded python_runtime contains Linux libraries (.so) but this broker is running on Windows. " +
                    "Run .\\scripts\\embed-python.ps1 to fetch the host runtime, then rebuild.");
            }
        }

        /// <summary>
        /// Called only after IsEmbeddedPythonAvailable has returned false, so it explains why
        /// instead of changing any state.
        /// </summary>
        private static void LogWarningForMissingOrIncompatibleRuntime(string pythonDir)
        {
            // A missing folder is an expected setup and is logged at debug level, not as a
            // warning.
            if (!Directory.Exists(pythonDir))
            {
                Log.Debug(
                    "No embedded Python runtime at {PythonDir} (not bundled in this image; " +
                    "use the slim Dockerfile, a host Python install, or calrorel-runner for script support)",
                    pythonDir);
                return;
            }

            LogWrongPlatformHintIfPresent(pythonDir);

            // The check is repeated so the general warning appears whether or not a platform hint
            // was logged.
            if (GetNativePythonLibraries(pythonDir).Length == 0)
            {
                Log.Warning(
                    "Embedded Python runtime at {PythonDir} has no compatible native libraries for this platform.",
                    pythonDir);
            }
        }
        
        /// <summary>
        /// Get the path to the embedded Python executable
        /// </summary>
        public static string GetPythonExecutablePath()
        {
            // The returned path is only built, not checked, so callers must test that the file
            // exists before starting it.
            try
            {
                var appDirectory = GetApplicationDirectory();
                if (string.IsNullOrEmpty(appDirectory))
                {
                    Log.Warning("Application directory is null or empty, cannot get Python executable path");
                    return null;
                }
                
                var pythonDir = Path.Combine(appDirectory, "python_runtime");
                
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // On Windows the executable is expected at the top of the folder; on other
                    // systems it is expected under bin as python3.
                    return Path.Combine(pythonDir, "python.exe");
                }
                else
                {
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
        /// Get the path to the embedded Python DLL
        /// </summary>
        public static string GetPythonDllPath()
        {
            // Returns the first matching library file if there is one, otherwise a fixed Python
            // 3.9 name that may not exist.
            try
            {
                var appDirectory = GetApplicationDirectory();
                if (string.IsNullOrEmpty(appDirectory))
                {
                    Log.Warning("Application directory is null or empty, cannot get Python DLL path");
                    return null;
                }
                
                var pythonDir = Path.Combine(appDirectory, "python_runtime");
                
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Search for any python*.dll file
                    var pythonDlls = Directory.GetFiles(pythonDir, "python*.dll", SearchOption.AllDirectories);
                    if (pythonDlls.Length > 0)
                    {
                        // With more than one match, such as python3.dll and python311.dll,
                        // whichever file is listed first is returned.
                        return pythonDlls[0];
                    }
                    // This fallback is returned without checking whether the file exists.
                    return Path.Combine(pythonDir, "python39.dll");
                }
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    var pythonDylibs = Directory.GetFiles(pythonDir, "libpython*.dylib", SearchOption.AllDirectories);
                    if (pythonDylibs.Length > 0)
                    {
                        return pythonDylibs[0];
                    }
                    return Path.Combine(pythonDir, "lib", "libpython3.9.dylib");
                }

                // On Linux, search for any libpython*.so* file, versioned names included
                var pythonSos = Directory.GetFiles(pythonDir, "libpython*.so*", SearchOption.AllDirectories);
                if (pythonSos.Length > 0)
                {
                    return pythonSos[0];
                }

                // Fallback: known 3.9 name (e.g. partial or legacy archive layouts)
                return Path.Combine(pythonDir, "lib", "libpython3.9.so");
            }
            catch (Exception ex)
            {
                // An exception gives null and not the fallback path, so null can mean either a
                // failed search or an unknown application directory.
                Log.Warning(ex, "Failed to get Python DLL path");
                return null;
            }
        }
    }
}
