using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Python.Runtime;
using Serilog;
using System.Text.RegularExpressions;
using TalroTix.Commands;
using TalroTix.Services;
using TalroTix.Telemetry.FleetMetrics;
using TalroTix.LOT;
using TalroTix.Runner;
using Calrorel.Runner.V1;

namespace TalroTix.Python
{
    public static class PythonExecutor
    {
        // Lock object for thread safety 
        private static readonly object _lock = new();

        // Dictionary to store Python scripts
        internal static readonly Dictionary<string, string> _pythonScripts = new();

        // Dictionary to store function names for each script
        internal static readonly Dictionary<string, List<string>> _scriptFunctions = new();

        // Event Variables 
        private static bool _isInitialized = false;

        // Work queue consumed by the dedicated Python thread
        private static readonly BlockingCollection<Action> _taskQueue = new();

        // Completed by the Python thread once the runtime is up (or failed)
        private static readonly TaskCompletionSource<bool> _initTcs = new();

        // Directory the script modules are written to, and the combined scripts file
        internal static string? _scriptsDirectory;
        internal static string? _pythonScriptsFilePath;

        // Environment entries this process prepended for the loaded runtime
        private static string? _prependedPathEntry;
        private static string? _dyldLibraryDir;

        public static event Action<string, string, string>? OnFunctionRegistered;
        public static event Action<string, string>? OnFunctionRemoved;

        // Runner-backed mode: scripts are owned by calrorel-runner instead of
        // embedded Python.NET. Selected at Initialize() when RunnerIntegration
        // is enabled.
        private static bool _runnerMode = false;

        public static bool IsPythonAvailable()
        {
            return _isInitialized || _runnerMode;
        }

        public static bool RunnerMode => _runnerMode;

        private static string? _runnerPythonVersion;

        private static string? _runnerBackend;
        private static string? _runnerIsolationLevel;

        public static string? RunnerBackend => _runnerBackend;
        public static string? RunnerIsolationLevel => _runnerIsolationLevel;

        /// <summary>
        /// Best-effort capabilities refresh.
        /// </summary>
        public static void RefreshRunnerCapabilities(TimeSpan timeout)
        {
            // Outside runner mode there is nothing to refresh; callers may invoke this freely.
            if (!_runnerMode)
            {
                return;
            }

            try
            {
                using var cts = new CancellationTokenSource(timeout);
                var caps = RunnerIntegration.Client.GetCapabilitiesAsync(cts.Token).GetAwaiter().GetResult();
                var py = caps.Runtimes.FirstOrDefault(r => r.Language == Language.Python);
                // Keeps the last known version when the runner reports no Python runtime or no
                // versions, rather than clearing it to null.
                var version = py?.Versions.FirstOrDefault() ?? _runnerPythonVersion;
                _runnerPythonVersion = version;
                _runnerBackend = caps.Backend;
                _runnerIsolationLevel = caps.IsolationLevel.ToString();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "RefreshRunnerCapabilities failed");
            }
        }

        public static void Initialize()
        {
            if (_isInitialized || _runnerMode)
            {
                return;
            }

            if (RunnerIntegration.Enabled)
            {
                // In runner mode the scripts are loaded into memory only; nothing is imported
                // in-process, and calls send the stored source to the runner.
                lock (_lock)
                {
                    if (_runnerMode) return;
                    LoadPythonScriptsFromFile();
                    _runnerMode = true;
                }

                // The probe runs outside the lock and only logs on failure; runner mode stays on
                // even when the runner is not reachable yet.
                ProbeRunner();
                SystemInfoProvider.UpdatePythonInfo();
                return;
            }

            lock (_lock)
            {
                if (_isInitialized) return;

                try
                {
                    string? disablePython = Environment.GetEnvironmentVariable("CALROREL_DISABLE_PYTHON");
                    if (!string.IsNullOrEmpty(disablePython) &&
                        (disablePython.ToLowerInvariant() == "true" || disablePython == "1"))
                    {
                        Log.Information("Python is disabled via CALROREL_DISABLE_PYTHON environment variable");
                        return;
                    }

                    if (!SetPythonDllPath(false))
                    {
                        Log.Debug("System Python not found, trying embedded runtime...");

                        try
                        {
                            PythonEmbeddedRuntime.InitializeEmbeddedPython();
                            if (!SetPythonDllPath(true))
                            {
                                PythonEmbeddedRuntime.ClearBundledPythonHome();
                                Log.Information("Python runtime not available - scripts disabled");
                                return;
                            }
                        }
                        catch
                        {
                            PythonEmbeddedRuntime.ClearBundledPythonHome();
                            Log.Information("Python runtime not available - scripts disabled");
                            return;
                        }
                    }

                    Log.Debug("Starting Python runtime...");
                    _pythonThread = new Thread(PythonThreadLoop) { Name = "PythonThread", IsBackground = true };
                    _pythonThread.Start();

                    // The wait is bounded at 15 seconds; on a timeout the Python thread keeps
                    // running, but _isInitialized stays false, so every Dispatch throws.
                    if (!_initTcs.Task.Wait(TimeSpan.FromSeconds(15)))
                    {
                        Log.Warning("Python initialization timed out - scripts disabled");
                        return;
                    }

                    // A faulted result means PythonThreadLoop has already logged why, so this
                    // returns quietly and leaves scripts disabled.
                    if (_initTcs.Task.IsFaulted) return;

                    _isInitialized = true;
                    SystemInfoProvider.UpdatePythonInfo();
                    // Scripts are loaded only after _isInitialized is set, so
                    // ParsePythonScriptsFromFile can dispatch the sys.path update for each script.
                    LoadPythonScriptsFromFile();
                }
                catch (Exception ex)
                {
                    Log.Warning("Python initialization failed: {Message}", ex.Message);
                    _isInitialized = false;
                    // After CompleteAdding, any later Add to the queue throws, so no work can be
                    // queued against a runtime that failed to start.
                    _taskQueue.CompleteAdding();
                }
            }
        }

        private static void ProbeRunner()
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var caps = RunnerIntegration.Client.GetCapabilitiesAsync(cts.Token).GetAwaiter().GetResult();
                var py = caps.Runtimes.FirstOrDefault(r => r.Language == Language.Python);
                _runnerPythonVersion = py?.Versions.FirstOrDefault();
                _runnerBackend = caps.Backend;
                _runnerIsolationLevel = caps.IsolationLevel.ToString();
                Log.Information(
                    "calrorel-runner ready: backend={Backend} isolation={Isolation} python={Python}",
                    caps.Backend, caps.IsolationLevel, _runnerPythonVersion ?? "n/a");
            }
            catch (Exception ex)
            {
                Log.Warning(
                    "calrorel-runner not reachable at startup (uds={Uds} tcp={Tcp}); will retry " +
                    "on first call: {Message}",
                    RunnerIntegration.Options.UdsPath,
                    RunnerIntegration.Options.TcpAddress ?? "(none)",
                    ex.Message);
            }
        }

        private static void PythonThreadLoop()
        {
            try
            {
                Log.Debug("Initializing Python.NET runtime...");
                PythonEngine.Initialize();

                // Release the GIL at the end of init so subsequent Dispatch
                // calls can take it via Py.GIL() without deadlocking with the
                // calling thread.
                PythonEngine.BeginAllowThreads();

                Log.Information("Python runtime initialized successfully");
                // Initialize waits on this result for up to 15 seconds; until it is set, no
                // Dispatch can succeed because _isInitialized stays false.
                _initTcs.SetResult(true);

                foreach (var task in _taskQueue.GetConsumingEnumerable())
                {
                    try
                    {
                        // Runs every queued item under the GIL on this single thread, so Python
                        // work is serialized in queue order; an exception from one item is logged
                        // and the loop moves on to the next.
                        using (Py.GIL()) task();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Python task execution failed: {Message}", ex.Message);
                    }
                }
            }
            catch (TypeInitializationException ex) when (ex.InnerException is MissingMethodException)
            {
                Log.Warning("Python initialization failed - incompatible Python version or library mismatch detected");
                Log.Information("Python scripts are disabled. Ensure Python 3.9-3.11 is properly configured or set CALROREL_DISABLE_PYTHON=true");

                // The guard matters because SetResult may already have run before the consuming
                // loop threw; a second completion would throw InvalidOperationException inside the
                // catch.
                if (!_initTcs.Task.IsCompleted)
                {
                    _initTcs.SetException(new InvalidOperationException("Python initialization failed due to version incompatibility"));
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Python initialization failed: {Message}", ex.Message);
                Log.Information("Python scripts are disabled");

                if (!_initTcs.Task.IsCompleted)
                {
                    _initTcs.SetException(new InvalidOperationException("Python initialization failed"));
                }
            }
            finally
            {
                // Reached both after a failed start and after CompleteAdding ends the consuming
                // loop, so the runtime is shut down on the same thread that initialized it.
                try
                {
                    if (PythonEngine.IsInitialized)
                    {
                        PythonEngine.Shutdown();
                        Log.Debug("Python runtime shutdown completed");
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("Python shutdown error (non-critical): {Message}", ex.Message);
                }
            }
        }

        // ================== Python DLL Detection ==================

        private static bool SetPythonDllPath(bool embedded)
        {
            try
            {
                string? existingDll = Environment.GetEnvironmentVariable("PYTHONNET_PYDLL");
                if (!string.IsNullOrEmpty(existingDll) && File.Exists(existingDll))
                {
                    // Check for path mismatch that can cause Python.NET initialization issues
                    string? pythonHome = Environment.GetEnvironmentVariable("PYTHONHOME");
                    if (!string.IsNullOrEmpty(pythonHome) && pythonHome.Contains("/nix/store"))
                    {
                        string? dllDir = Path.GetDirectoryName(Path.GetDirectoryName(existingDll));

                        // If DLL and HOME are from different Nix builds, update DLL to match HOME
                        if (dllDir != pythonHome)
                        {
                            Log.Warning("Python path mismatch detected - DLL: {DllPath}, HOME: {HomePath}. This may cause initialization issues.", dllDir, pythonHome);

                            // Try to find matching Python library in HOME
                            string libExtension = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "dylib" : "so";
                            string matchingLib = Path.Combine(pythonHome, "lib", $"libpython3.12.{libExtension}");
                            if (File.Exists(matchingLib))
                            {
                                Log.Information("Found matching DLL for PYTHONHOME: {CorrectDll}", matchingLib);
                                Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", matchingLib);
                                existingDll = matchingLib;
                            }
                        }

                        // Check if we're using debug Python (which can cause issues)
                        if (existingDll.Contains("/debug/"))
                        {
                            Log.Warning("Debug Python library detected: {Dll}. This may cause Python.NET compatibility issues.", existingDll);
                        }
                        else
                        {
                            Log.Information("Using pre-configured Python environment from Docker/Nix: {Dll}", existingDll);
                        }

                        PrepareMacOsDyldPath(existingDll);
                        return true;
                    }

                    if (ValidatePythonDll(existingDll))
                    {
                        ConfigurePythonEnv(existingDll);
                        Log.Debug("Using existing Python DLL: {Dll}", existingDll);
                        return true;
                    }

                    Log.Debug("Existing Python DLL is invalid, searching for alternatives");
                    Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", null);
                }

                string? pythonDll = embedded ? GetEmbeddedPythonDll() : FindSystemPythonDll();
                if (!string.IsNullOrEmpty(pythonDll))
                {
                    PrepareMacOsDyldPath(pythonDll);

                    if (ValidatePythonDll(pythonDll))
                    {
                        Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", pythonDll);
                        ConfigurePythonEnv(pythonDll);
                        Log.Debug("Using Python DLL: {Dll}", pythonDll);
                        return true;
                    }
                }

                return TryFallbackDllDetection();
            }
            catch (Exception ex)
            {
                Log.Debug("Python DLL detection failed: {Error}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// libpython records its own parent directory as @rpath when compiled by a
        /// nix toolchain. On macOS nothing relocates that path, so the loader cannot
        /// resolve libpython's own dependencies (e.g. libexpat.1.dylib) even though
        /// setting PYTHONHOME is otherwise sufficient there. Point DLL resolution at
        /// that same directory when it is known.
        /// </summary>
        private static void PrepareMacOsDyldPath(string pythonLibraryPath)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return;
            }

            string? libDir = Path.GetDirectoryName(pythonLibraryPath);
            if (string.IsNullOrEmpty(libDir) || !Directory.Exists(libDir))
            {
                return;
            }

            Environment.SetEnvironmentVariable("DYLD_LIBRARY_PATH", libDir);
            Environment.SetEnvironmentVariable("DYLD_FALLBACK_LIBRARY_PATH", libDir);
            _dyldLibraryDir = libDir;
        }

        private static void ConfigurePythonEnv(string pythonDll)
        {
            string libDir = Path.GetDirectoryName(pythonDll) ?? "";
            string home = libDir;

            if (Path.GetFileName(libDir) == "lib")
            {
                string? parent = Path.GetDirectoryName(libDir);
                if (!string.IsNullOrEmpty(parent) && Directory.Exists(Path.Combine(parent, "bin")))
                {
                    home = parent;
                }
            }

            Environment.SetEnvironmentVariable("PYTHONHOME", home);
            PrepareMacOsDyldPath(pythonDll);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(home, "Lib"));
                Environment.SetEnvironmentVariable("PATH", home + ";" + Environment.GetEnvironmentVariable("PATH"));
                _prependedPathEntry = home;
            }
            else
            {
                string currentPath = Environment.GetEnvironmentVariable("PATH") ?? "";
                Environment.SetEnvironmentVariable("PATH", Path.Combine(home, "bin") + ":" + currentPath);
                _prependedPathEntry = Path.Combine(home, "bin");
            }

            Log.Debug("Configured PYTHONHOME={Home}", home);
        }

        private static string? FindSystemPythonDll()
        {
            // Use executable-based detection only
            string? executableDll = FindPythonDllFromExecutable();
            if (!string.IsNullOrEmpty(executableDll))
            {
                return executableDll;
            }

            Log.Debug("System Python detection failed");
            return null;
        }

        private static string? GetEmbeddedPythonDll()
        {
            // Use PythonEmbeddedRuntime to get the DLL path (handles assembly directory)
            if (!PythonEmbeddedRuntime.IsEmbeddedPythonAvailable())
            {
                Log.Debug("No embedded Python runtime found");
                return null;
            }

            string dllPath = PythonEmbeddedRuntime.GetPythonDllPath();
            if (string.IsNullOrEmpty(dllPath))
            {
                Log.Debug("Embedded Python DLL path is null or empty");
                return null;
            }

            // Verify the embedded runtime has required components
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                string libDir = Path.Combine(Path.GetDirectoryName(dllPath) ?? "", "Lib");
                if (File.Exists(dllPath) && Directory.Exists(libDir))
                {
                    Log.Debug("Using embedded Python DLL: {Dll}", dllPath);
                    return dllPath;
                }

                Log.Debug("Embedded runtime is invalid or missing Lib directory");
                return null;
            }

            if (File.Exists(dllPath))
            {
                Log.Debug("Using embedded Python library: {Dll}", dllPath);
                return dllPath;
            }

            Log.Debug("Embedded Python library file does not exist: {Dll}", dllPath);
            return null;
        }

        private static string? FindPythonDllFromExecutable()
        {
            // Skip detection if embedded Python runtime is active
            string? currentPythonHome = Environment.GetEnvironmentVariable("PYTHONHOME");
            if (currentPythonHome != null && currentPythonHome.Contains("python_runtime"))
            {
                Log.Debug("Skipping system detection because embedded runtime is active");
                return null;
            }

            string[] possibleExecutables = { "python", "python3", "py" };
            const string versionScript = "import sys; print(f'{sys.version_info.major}.{sys.version_info.minor}')";

            // Cross-platform script to get Python library path
            string[] librarySearchScripts = {
                "import sysconfig, os, sys;lib=sysconfig.get_config_var('LDLIBRARY') or '';libdir=sysconfig.get_config_var('BINDIR') or sysconfig.get_config_var('LIBDIR') or '';lib=lib or f'python{sys.version_info.major}{sys.version_info.minor}.dll';print(os.path.join(libdir, lib) if libdir else lib)"
            };

            foreach (string exeName in possibleExecutables)
            {
                try
                {
                    string? version = RunPythonCommand(exeName, versionScript);
                    if (string.IsNullOrEmpty(version)) continue;

                    Log.Debug("Found Python {Version} using command: {Cmd}", version, exeName);

                    if (Version.TryParse(version, out Version? versionNum) && versionNum < new Version(3, 7))
                    {
                        Log.Debug("Python version {Version} is too old (requires 3.7+), skipping", version);
                        continue;
                    }

                    // Try to get library path using Python script
                    foreach (string script in librarySearchScripts)
                    {
                        string? dllResult = RunPythonCommand(exeName, script);
                        if (string.IsNullOrEmpty(dllResult)) continue;

                        string dllPath = dllResult.Trim();

                        // Check multiple possible locations
                        string[] locations = {
                            dllPath,
                            Path.Combine(Path.GetDirectoryName(dllPath) ?? "", Path.GetFileName(dllPath)),
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", Path.GetFileName(dllPath))
                        };

                        foreach (string location in locations)
                        {
                            if (File.Exists(location))
                            {
                                Log.Debug("Found Python {Version} DLL: {Dll}", version, location);
                                return location;
                            }
                        }

                        Log.Debug("Python DLL path does not exist: {Path}", dllPath);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("Detection failed for {Cmd}: {Error}", exeName, ex.Message);
                }
            }

            return null;
        }

        private static string? RunPythonCommand(string pythonCmd, string code)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = pythonCmd,
                    Arguments = $"-c \"{code}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = Process.Start(psi);
                if (process == null) return null;

                string output = process.StandardOutput.ReadToEnd().Trim();
                string error = process.StandardError.ReadToEnd().Trim();

                process.WaitForExit(5000);

                if (process.ExitCode == 0 && !string.IsNullOrEmpty(output))
                {
                    return output;
                }

                if (!string.IsNullOrEmpty(error))
                    Log.Debug("Python command stderr: {Error}", error);

                return null;
            }
            catch (Exception ex)
            {
                Log.Debug("Failed to run Python command: {Error}", ex.Message);
                return null;
            }
        }

        private static bool ValidatePythonDll(string dllPath)
        {
            try
            {
                if (!File.Exists(dllPath))
                {
                    Log.Debug("Python library does not exist: {Dll}", dllPath);
                    return false;
                }

                IntPtr handle, pyInit, pyFinalize;

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    handle = LoadLibrary(dllPath);
                    if (handle == IntPtr.Zero)
                    {
                        Log.Debug("Cannot load Python DLL: {Dll}", dllPath);
                        return false;
                    }
                    pyInit = GetProcAddress(handle, "Py_Initialize");
                    pyFinalize = GetProcAddress(handle, "Py_Finalize");
                    FreeLibrary(handle);
                }
                else
                {
                    handle = dlopen(dllPath, RTLD_NOW);
                    if (handle == IntPtr.Zero)
                    {
                        Log.Debug("Cannot load Python shared library: {Dll}", dllPath);
                        return false;
                    }
                    pyInit = dlsym(handle, "Py_Initialize");
                    pyFinalize = dlsym(handle, "Py_Finalize");
                    dlclose(handle);
                }

                if (pyInit == IntPtr.Zero || pyFinalize == IntPtr.Zero)
                {
                    Log.Debug("Python library missing essential symbols: {Dll}", dllPath);
                    return false;
                }

                Log.Debug("Python library validation passed: {Dll}", dllPath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Python library validation failed: {Dll}", dllPath);
                return false;
            }
        }

        private static bool TryFallbackDllDetection()
        {
            Log.Debug("Searching for Python installations...");

            try
            {
                string[] commonPaths = {
            @"C:\Python39\python39.dll", @"C:\Python310\python310.dll",
            @"C:\Python311\python311.dll", @"C:\Python312\python312.dll",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python39\python39.dll"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python310\python310.dll"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python311\python311.dll"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python312\python312.dll")
        };

                foreach (string path in commonPaths)
                {
                    if (ValidatePythonDll(path))
                    {
                        Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", path);
                        ConfigurePythonEnv(path);
                        Log.Debug("Found compatible Python DLL: {Dll}", path);
                        return true;
                    }
                }

                string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
                string[] pathDirs = pathEnv.Split(';', StringSplitOptions.RemoveEmptyEntries);

                foreach (string dir in pathDirs)
                {
                    try
                    {
                        string[] possibleDlls = Directory.GetFiles(dir, "python*.dll", SearchOption.TopDirectoryOnly);
                        foreach (string dll in possibleDlls)
                        {
                            if (ValidatePythonDll(dll))
                            {
                                Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", dll);
                                ConfigurePythonEnv(dll);
                                Log.Debug("Found Python DLL in PATH: {Dll}", dll);
                                return true;
                            }
                        }
                    }
                    catch { }
                }

                Log.Debug("No compatible Python installation found");
                return false;
            }
            catch (Exception ex)
            {
                Log.Debug("Python search failed: {Error}", ex.Message);
                return false;
            }
        }

        // ================== Platform Library Loading ==================
        // Use libdl for dlopen/dlsym/dlclose
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        // Linux
        [DllImport("libdl.so.2", SetLastError = true, EntryPoint = "dlopen")]
        private static extern IntPtr dlopen_linux(string filename, int flags);

        [DllImport("libdl.so.2", SetLastError = true, EntryPoint = "dlsym")]
        private static extern IntPtr dlsym_linux(IntPtr handle, string symbol);

        [DllImport("libdl.so.2", SetLastError = true, EntryPoint = "dlclose")]
        private static extern int dlclose_linux(IntPtr handle);

        // macOS - Use libdl.dylib which contains the full set of dl* functions
        [DllImport("libdl.dylib", SetLastError = true, EntryPoint = "dlopen")]
        private static extern IntPtr dlopen_macos(string filename, int flags);

        [DllImport("libdl.dylib", SetLastError = true, EntryPoint = "dlsym")]
        private static extern IntPtr dlsym_macos(IntPtr handle, string symbol);

        [DllImport("libdl.dylib", SetLastError = true, EntryPoint = "dlclose")]
        private static extern int dlclose_macos(IntPtr handle);

        // Platform abstraction layer
        private static IntPtr dlopen(string filename, int flags) => RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? dlopen_macos(filename, flags) : dlopen_linux(filename, flags);
        private static IntPtr dlsym(IntPtr handle, string symbol) => RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? dlsym_macos(handle, symbol) : dlsym_linux(handle, symbol);
        private static int dlclose(IntPtr handle) => RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? dlclose_macos(handle) : dlclose_linux(handle);

        private const int RTLD_NOW = 2;

        // ================== Python Thread Management ==================

        // Background thread that owns the Python runtime for its lifetime.
        private static Thread? _pythonThread;

        // Each dispatched work item carries its own state. A timed-out caller
        // marks the item abandoned/interrupted instead of leaving "the work
        // item the caller dispatched" in flight with no way to stop it.
        private sealed class PythonWorkItem
        {
            public int State = WorkPending;
        }

        private const int WorkPending = 0;
        private const int WorkRunning = 1;
        private const int WorkAbandoned = 2;
        private const int WorkInterrupted = 3;
        private const int WorkDone = 4;

        // Managed thread id of the Python thread, captured once it is up.
        // PythonEngine.Interrupt needs it to abort an in-flight call.
        private static ulong _pythonThreadId;

        // How much the two cancellation mechanisms were exercised; a
        // monotonic rise over a window means the Python engine is wedged
        // somewhere neither could reach.
        private static long _abandonedWorkItems;
        private static long _interruptedWorkItems;

        internal static long AbandonedWorkItems =>
            Interlocked.Read(ref _abandonedWorkItems);

        internal static long InterruptedWorkItems =>
            Interlocked.Read(ref _interruptedWorkItems);

        /// <summary>
        /// Runs on the Python thread with the GIL held. The state check under the item lock decides
        /// the race with AbandonOrInterrupt: whichever side moves the item out of Pending first
        /// wins.
        /// </summary>
        private static void RunWorkItem(PythonWorkItem item, Action body)
        {
            // A caller that already gave up (or had other work queued ahead)
            // must not spend a worker slot running stale work.
            lock (item)
            {
                if (item.State != WorkPending)
                {
                    return;
                }

                item.State = WorkRunning;
            }

            // The id is captured lazily from the first item that runs; if it cannot be read it
            // stays 0, and timed-out running calls are then only counted, never interrupted.
            if (_pythonThreadId == 0)
            {
                try
                {
                    _pythonThreadId = PythonEngine.GetPythonThreadID();
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Python thread id not available; timed-out calls cannot be interrupted");
                }
            }

            try
            {
                body();
            }
            finally
            {
                bool wasInterrupted;

                // Marking the item Done under its lock stops a late interrupt task from firing
                // PythonEngine.Interrupt into whatever item the thread runs next.
                lock (item)
                {
                    wasInterrupted = item.State == WorkInterrupted;
                    item.State = WorkDone;
                }

                // An interrupt that was queued but never delivered would otherwise abort the next,
                // unrelated call.
                if (wasInterrupted)
                {
                    FlushPendingInterrupt();
                }
            }
        }

        // CPython delivers a pending Py_AddPendingCall only while a bytecode
        // frame evaluates, so an Interrupt fired while the Python thread sits
        // outside any frame would survive that caller and abort the next,
        // unrelated call. A body's failure here is ignored on purpose.
        private static void FlushPendingInterrupt()
        {
            try
            {
                // A two-iteration loop guarantees at least one back-edge: an
                // empty `while True: break` folds to a constant condition.
                PythonEngine.Exec("for _cf_i in range(2):\n    pass\n");
            }
            catch (Exception)
            {
                // No frame to consume the flag -> nothing was pending.
            }
        }

        /// <summary>
        /// Called by a caller that timed out. Pending items become Abandoned and are skipped when
        /// dequeued. Running items become Interrupted. Done or already-abandoned items are left as
        /// they are.
        /// </summary>
        private static void AbandonOrInterrupt(PythonWorkItem item)
        {
            lock (item)
            {
                if (item.State == WorkPending)
                {
                    item.State = WorkAbandoned;
                    Interlocked.Increment(ref _abandonedWorkItems);
                    return;
                }

                if (item.State != WorkRunning)
                {
                    return;
                }

                item.State = WorkInterrupted;
            }

            Interlocked.Increment(ref _interruptedWorkItems);

            // A zero id means the Python thread id was never captured, so there is no target for
            // Interrupt.
            var threadId = _pythonThreadId;
            if (threadId == 0)
            {
                return;
            }

            // PythonEngine.Interrupt only queues the exception;
            // CPython delivers it at the victim thread's next bytecode back-edge and
            // does nothing for a thread blocked in C code with the GIL released (for
            // example a time.sleep). The common case - a user script looping while it
            // holds the GIL - resumes within milliseconds.
            Task.Run(() =>
            {
                try
                {
                    using (Py.GIL())
                    {
                        // The state is re-checked under the lock because the body may have
                        // finished between the timeout and this task taking the GIL.
                        lock (item)
                        {
                            if (item.State == WorkInterrupted)
                            {
                                PythonEngine.Interrupt(threadId);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Could not interrupt a timed-out Python call");
                }
            });
        }

        /// <summary>
        /// The base wait is 30 seconds. An ambient run may change it through GetPythonDispatchWait.
        /// </summary>
        private static TimeSpan DispatchWait(LOTGlobals? run)
        {
            TimeSpan wait = TimeSpan.FromSeconds(30);

            if (run == null)
            {
                return wait;
            }

            return run.GetPythonDispatchWait(wait);
        }

        private static Exception DispatchTimeout(LOTGlobals? run)
        {
            // The run's own timeout exception is reported only when its action deadline has
            // actually passed; otherwise the generic 30-second message is used, even if the run
            // shortened the wait.
            if (run?.ActionDeadlineUtc != null
                && DateTime.UtcNow >= run.ActionDeadlineUtc.Value)
            {
                return run.CreateTimeoutException("embedded Python");
            }

            return new TimeoutException("Python operation timed out after 30 seconds.");
        }

        private static T Dispatch<T>(Func<T> func)
        {
            if (!_isInitialized)
                throw new InvalidOperationException("Python runtime is not initialized.");

            var run = LotRunAmbient.Current;
            var wait = DispatchWait(run);

            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var item = new PythonWorkItem();

            // Exceptions from func are stored in the task completion source rather than thrown, so
            // they reach the caller and do not end up in the Python thread's catch-all log.
            _taskQueue.Add(() => RunWorkItem(item, () =>
            {
                try { tcs.TrySetResult(func()); }
                catch (Exception ex) { tcs.TrySetException(ex); }
            }));

            // On timeout the work item may still be queued or running; AbandonOrInterrupt decides
            // which, then the caller gets a timeout exception.
            if (!WaitQuietly(tcs.Task, wait))
            {
                AbandonOrInterrupt(item);
                throw DispatchTimeout(run);
            }

            // Unwraps the AggregateException so callers see the exception Python.NET actually
            // raised.
            try { return tcs.Task.Result; }
            catch (AggregateException ae) { throw ae.InnerException ?? ae; }
        }

        private static void Dispatch(Action action)
        {
            if (!_isInitialized)
                throw new InvalidOperationException("Python runtime is not initialized.");

            var run = LotRunAmbient.Current;
            var wait = DispatchWait(run);

            var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var item = new PythonWorkItem();

            _taskQueue.Add(() => RunWorkItem(item, () =>
            {
                try { action(); tcs.TrySetResult(null); }
                catch (Exception ex) { tcs.TrySetException(ex); }
            }));

            // Same protocol as the generic overload, without a return value.
            if (!WaitQuietly(tcs.Task, wait))
            {
                AbandonOrInterrupt(item);
                throw DispatchTimeout(run);
            }

            try { tcs.Task.GetAwaiter().GetResult(); }
            catch (AggregateException ae) { throw ae.InnerException ?? ae; }
        }

        /// <summary>
        /// Returns true for a faulted task so the caller treats it as finished and then rethrows
        /// the real exception.
        /// </summary>
        private static bool WaitQuietly(Task task, TimeSpan wait)
        {
            // Task.Wait(TimeSpan) alone also throws AggregateException when the task
            // has faulted. Normalize that up-front so callers always land on the
            // "did the task finish within the new wait" check and then read the
            // typed exception via tcs.Task.Result / GetAwaiter().GetResult().
            try { return task.Wait(wait); }
            catch (AggregateException) { return true; }
        }

        // ================== Script Execution ==================
        public static string ExecuteCode(string code)
        {
            if (RunnerIntegration.Enabled)
            {
                if (string.IsNullOrWhiteSpace(code))
                    throw new ArgumentException("Code cannot be empty.");

                return RunnerIntegration.Client.ExecuteCodeAsync(code)
                    .GetAwaiter().GetResult();
            }

            if (!_isInitialized)
                throw new InvalidOperationException("Python not available.");

            if (string.IsNullOrWhiteSpace(code))
                throw new ArgumentException("Code cannot be empty.");

            // Stdout is swapped into a StringIO inside try/finally, so it is restored even when
            // the user code raises. The temporary names live in __main__ and are deleted after
            // they are read.
            string wrappedCode = "import io as _io, sys as _sys\n" +
                                "_agent_buf = _io.StringIO()\n" +
                                "_agent_old_stdout = _sys.stdout\n" +
                                "_sys.stdout = _agent_buf\n" +
                                "try:\n" +
                                IndentCode(code) + "\n" +
                                "finally:\n" +
                                "    _sys.stdout = _agent_old_stdout\n" +
                                "_agent_output = _agent_buf.getvalue()\n";

            return Dispatch(() =>
            {
                PythonEngine.RunSimpleString(wrappedCode);
                dynamic mainModule = Py.Import("__main__");
                using (mainModule)
                {
                    string result = mainModule.GetAttr("_agent_output").As<string>();
                    // Clean up temp vars in Python
                    PythonEngine.RunSimpleString("del _agent_buf, _agent_old_stdout, _agent_output");
                    return result;
                }
            });
        }

        /// <summary>
        /// Every line, including blank ones, gets four spaces so the code forms a valid try: block.
        /// For example, "x=1\nprint(x)" becomes "    x=1\n    print(x)".
        /// </summary>
        private static string IndentCode(string code) =>
            string.Join("\n", code.Split('\n').Select(l => "    " + l));

        public static object CallFunction(string script, string func, params object[] args)
        {
            // Normalize CLR values (Script::Value primitives) before any branch so
            // both the runner and embedded paths see portable, CLR-free values.
            args = CallPythonArgs.NormalizeLotValues(args);

            if (RunnerIntegration.Enabled)
            {
                return CallFunctionViaRunner(script, func, args);
            }

            if (!_isInitialized)
                throw new InvalidOperationException("Python not available.");

            if (string.IsNullOrEmpty(script) || string.IsNullOrEmpty(func))
                throw new ArgumentException("Invalid function call.");

            var stopwatch = Stopwatch.StartNew();
            // With params object[], passing a single null gives [null]; that case is treated as a
            // call with no arguments.
            if (args != null && args.Length == 1 && args[0] == null)
            {
                // user passed a single null via params object[]: prefer no args
                args = Array.Empty<object>();
            }
            try
            {
                Log.Debug("Calling Python function: {Script}.{Function}", script, func);
                var result = Dispatch(() =>
                {
                    Log.Debug("Attempting to import Python module: {Script}", script);
                    dynamic pyModule = Py.Import(script);
                    Log.Debug("Successfully imported module: {Script}", script);
                    dynamic pyFunc = pyModule.GetAttr(func);
                    Log.Debug("Got function: {Function} from module: {Script}", func, script);

                    // Arguments are converted to Python objects on the Python thread, because
                    // building a PyObject needs the GIL.
                    PyObject[] pyArgs = args?.Select(ToPythonArg).ToArray() ?? Array.Empty<PyObject>();
                    dynamic pythonResult = pyFunc.Invoke(pyArgs);

                    // Convert the Python result and release it
                    using (pythonResult)
                    {
                        return ConvertFromPython(pythonResult);
                    }
                });

                stopwatch.Stop();
                return result;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                FleetMetricsRuntime.RecordPythonError(script, ex);
                Log.Error(ex, "Python function call failed: {Script}.{Function}", script, func);
                throw;
            }
        }

        /// <summary>
        /// Called only under the GIL. Binary values are checked first, so a byte payload stored as
        /// a list never falls through to the List&lt;object&gt; branch.
        /// </summary>
        private static PyObject ToPythonArg(object? arg)
        {
            // Any LOT binary value becomes a genuine Python bytes object, so a
            // script can distinguish a binary datum (base64.b64decode, bytes
            // indexing) from text. Element-wise marshaling of the underlying
            // List<object> would hand it loose ints 0..255 at best.
            byte[]? binary = CallPythonArgs.AsBinary(arg);
            if (binary != null)
            {
                using var builtins = Py.Import("builtins");
                using var bytesType = builtins.GetAttr("bytes");
                using var fromHex = bytesType.GetAttr("fromhex");
                // The bytes are sent as a hex string and rebuilt with bytes.fromhex. For example,
                // { 0x01, 0xFF } becomes "01FF", which becomes b'\x01\xff'.
                using var hex = new PyString(Convert.ToHexString(binary));
                return fromHex.Invoke(hex);
            }

            if (arg is IDictionary<string, object> dict)
            {
                // Create Python dictionary directly
                var pyDict = new PyDict();
                foreach (var kvp in dict)
                {
                    using (var key = new PyString(kvp.Key))
                    using (var value = ToPythonArg(kvp.Value))
                    {
                        // Disposing key and value here is fine because setting a PyDict item
                        // leaves the dict holding its own references.
                        pyDict[key] = value;
                    }
                }
                return pyDict;
            }
            else if (arg is List<object> list)
            {
                // Create Python list directly
                var pyList = new PyObject[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    pyList[i] = ToPythonArg(list[i]);
                }
                return new PyList(pyList);
            }
            else if (arg == null)
            {
                return PyObject.None;
            }
            else
            {
                // For primitive types and other dynamics, convert directly without intermediate dynamic storage
                return global::Python.Runtime.ConverterExtension.ToPython(arg);
            }
        }

        /// <summary>
        /// Generic managed conversion is tried first. The name-based switch below only handles
        /// results that conversion returns as a PyObject or fails on.
        /// </summary>
        private static object? ConvertFromPython(PyObject py)
        {
            if (py == null || py.IsNone())
                return null;

            // Try common conversions first using runtime's own mechanics
            try
            {
                // Most primitive: try basic System.Object conversion
                var anyResult = py.AsManagedObject(typeof(object));
                if (anyResult != null && !(anyResult is PyObject))
                    return anyResult;
            }
            catch { }

            // Dynamic type detection via Python class name (doesn't rely on conversion extensions)
            string typeName;
            using (var nameAttr = py.GetAttr("__class__").GetAttr("__name__"))
            {
                typeName = nameAttr.As<string>() ?? nameAttr.ToString() ?? string.Empty;
            }

            switch (typeName)
            {
                case "bytes":
                case "bytearray":
                case "memoryview":
                    // Keep binary data distinct from text; round-trips through
                    // AsBinary() back to a Python bytes object.
                    using (var builtins = Py.Import("builtins"))
                    using (var listType = builtins.GetAttr("list"))
                    using (var bytesList = listType.Invoke(py))
                    using (var items = new PyList(bytesList))
                    {
                        // Going through list(py) works the same way for bytes, bytearray and
                        // memoryview, since each yields ints from 0 to 255.
                        var buffer = new byte[items.Length()];
                        for (int i = 0; i < buffer.Length; i++)
                        {
                            using (var item = items[i])
                            {
                                buffer[i] = (byte)item.As<int>();
                            }
                        }
                        return buffer;
                    }

                case "list":
                    using (var list = new PyList(py))
                    {
                        var result = new object?[list.Length()];
                        for (int i = 0; i < result.Length; i++)
                        {
                            using (var item = list[i])
                                result[i] = ConvertFromPython(item);
                        }
                        return result;
                    }

                case "tuple":
                    using (var tuple = new PyTuple(py))
                    {
                        var result = new object?[tuple.Length()];
                        for (int i = 0; i < result.Length; i++)
                        {
                            using (var item = tuple[i])
                                result[i] = ConvertFromPython(item);
                        }
                        return result;
                    }

                case "dict":
                    using (var dict = new PyDict(py))
                    {
                        var result = new Dictionary<string, object?>();
                        foreach (var key in dict.Keys())
                        {
                            using (key)
                            {
                                // Dictionary keys become strings, so {1: 'a'} comes back keyed by
                                // "1". Two different keys with the same text keep only the last
                                // value.
                                string keyStr = key.As<string>() ?? key.ToString() ?? string.Empty;
                                using (var val = dict[key])
                                    result[keyStr] = ConvertFromPython(val);
                            }
                        }
                        return result;
                    }

                case "str":
                    return py.As<string>();

                case "bool":
                    return py.As<bool>();

                case "int":
                    return py.As<long>();

                case "float":
                    return py.As<double>();

                // Any other type is returned as its str() text, so the caller gets a string
                // instead of a live Python object.
                default:
                    return py.ToString();
            }
        }

        /// <summary>
        /// Caps the runner transport's call timeout to the ambient run's remaining
        /// TIMEOUT budget, so a runner call gives up at the script's deadline
        /// instead of outliving it.
        /// </summary>
        /// <param name="callTimeout">Transport CallTimeout (upper cap on a runner call).</param>
        /// <param name="run">Ambient run; read from the current async scope when null.</param>
        /// <returns>effective per-call timeout</returns>
        internal static TimeSpan CapRunnerCallTimeout(
            TimeSpan callTimeout,
            LOTGlobals? run = null)
        {
            run ??= LotRunAmbient.Current;
            if (run == null) return callTimeout;

            // The transport timeout is capped by the run's remaining budget. When there is no
            // ambient run, it is used unchanged.
            return run.GetPythonDispatchWait(callTimeout);
        }

        /// <summary>
        /// Converts a runner-transport timeout/cancellation exception into the
        /// same action-timeout exception the in-process path produces via
        /// DispatchTimeout, when we are genuinely past the ambient TIMEOUT
        /// deadline. If we are still inside the budget, or the exception is not
        /// a timeout/cancellation, the exception is left unchanged.
        /// </summary>
        internal static void RethrowRunnerTimeoutAsActionDeadline(
            Exception ex, LOTGlobals? run)
        {
            // Only rewrites the exception once the deadline has passed. An earlier transport
            // timeout keeps its own type.
            if (run?.ActionDeadlineUtc == null
                || DateTime.UtcNow < run.ActionDeadlineUtc.Value)
            {
                return;
            }

            // Already converted, so it is not wrapped a second time.
            if (ex is LotActionTimeoutException) return;
            if (ex is not TimeoutException && ex is not OperationCanceledException) return;

            throw run.CreateTimeoutException("CALL PYTHON (runner)", ex);
        }

        private static object? CallFunctionViaRunner(string script, string func, object[] args)
        {
            if (string.IsNullOrEmpty(script) || string.IsNullOrEmpty(func))
                throw new ArgumentException("Invalid function call.");

            string code;
            lock (_lock)
            {
                // The read is done under _lock because AddPython and RemovePython change this
                // dictionary. The runner gets the full script source on every call, not a module
                // name.
                _pythonScripts.TryGetValue(script, out code!);
            }

            if (string.IsNullOrEmpty(code))
                throw new InvalidOperationException(
                    "Python script not registered: " + script);

            var run = LotRunAmbient.Current;
            // Deadline-aware cap: prevents the transport CallTimeout from
            // outliving the caller's ambient TIMEOUT.
            var effectiveCallTimeout =
                CapRunnerCallTimeout(RunnerIntegration.Options.CallTimeout, run);

            var sw = Stopwatch.StartNew();
            try
            {
                Log.Debug("Calling Python function via runner: {Script}.{Function}", script, func);
                var task = RunnerIntegration.Client.CallFunctionAsync(
                    code, func, args, effectiveCallTimeout);
                // The run may give up at its deadline before the task completes. The task result
                // is read only after this wait.
                run?.WaitWithinDeadline(task, "CALL PYTHON (runner)");

                var result = task.GetAwaiter().GetResult();

                sw.Stop();
                Log.Debug("Runner call {Script}.{Function} completed in {Elapsed} ms",
                    script, func, sw.ElapsedMilliseconds);
                return result;
            }
            catch (Exception ex)
            {
                sw.Stop();

                // Throws when the deadline has passed. In that case the error metric and the error
                // log below are skipped.
                RethrowRunnerTimeoutAsActionDeadline(ex, run);

                FleetMetricsRuntime.RecordPythonError(script, ex);
                Log.Error(ex, "Python function call via runner failed: {Script}.{Function}",
                    script, func);
                throw;
            }
        }

        public static bool RemoveScript(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            lock (_lock)
            {
                if (_pythonScripts.ContainsKey(name))
                {
                    // Remove function mappings
                    if (_scriptFunctions.TryGetValue(name, out var functions))
                    {
                        foreach (var func in functions)
                        {
                            OnFunctionRemoved?.Invoke(name, func);
                        }
                        _scriptFunctions.Remove(name);
                    }

                    _pythonScripts.Remove(name);

                    if (_isInitialized)
                    {
                        Dispatch(() =>
                        {
                            // Remove from Python's sys.modules cache
                            PythonEngine.RunSimpleString($"import sys; sys.modules.pop('{name}', None)");
                            Log.Debug("Removed Python script from sys.modules: {ScriptName}", name);
                        });
                    }

                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Parse-only syntax check for Python source, run in the embedded
        /// interpreter on its dedicated Python thread: compile() runs the
        /// tokenizer + parser and nothing else; nothing is evaluated or defined.
        /// Returns null when the interpreter is unavailable.
        /// </summary>
        internal static PythonSyntaxOutcome? TryCheckSyntax(string source, string name)
        {
            if (!_isInitialized)
            {
                return null;
            }

            return Dispatch(() =>
            {
                using PyObject builtins = Py.Import("builtins");
                try
                {
                    using PyObject compiled = builtins.InvokeMethod(
                        "compile",
                        new PyString(source),
                        new PyString(string.IsNullOrEmpty(name) ? "<cell>" : name),
                        new PyString("exec"));
                    // Any successful compile gives an outcome with a null message and position
                    // 0,0.
                    return new PythonSyntaxOutcome(null, 0, 0);
                }
                catch (PythonException ex)
                {
                    PyObject? value = ex.Value;
                    // A SyntaxError carries lineno and offset. Any other exception type, or an
                    // attribute set to None, gives 0.
                    int line = ReadIntAttr(value, "lineno");
                    int column = ReadIntAttr(value, "offset");
                    string message = value != null && value.HasAttr("msg")
                        ? value.GetAttr("msg")?.ToString() ?? ex.Message
                        : ex.Message;
                    return new PythonSyntaxOutcome(
                        $"{ex.Type.Name}: {message}", line, column);
                }
            });
        }

        private static int ReadIntAttr(PyObject? value, string attr)
        {
            if (value == null || !value.HasAttr(attr))
            {
                return 0;
            }

            using PyObject attrObj = value.GetAttr(attr);
            return attrObj.IsNone() ? 0 : attrObj.As<int>();
        }

        public static string GetPythonVersion()
        {
            if (_runnerMode)
            {
                return _runnerPythonVersion is { Length: > 0 }
                    ? _runnerPythonVersion
                    : "Runner (version unknown)";
            }

            if (!_isInitialized) return "Not Available";
            try
            {
                // Use C# dynamic only; avoid crossing Python ↔ C# type boundary
                dynamic version = Dispatch(() =>
                {
                    dynamic sys = Py.Import("sys");
                    using (sys) return sys.version.ToString();
                });
                return version ?? "Not Available";
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to get Python version");
                return "Not Available";
            }
        }

        public static IEnumerable<string> GetRegisteredScripts()
        {
            lock (_lock)
            {
                return _pythonScripts.Keys.ToArray();
            }
        }

        public static List<string> GetScriptFunctions(string name)
        {
            // These lookups take no lock and return nothing while in runner mode.
            // GetScriptFunctions returns the stored list itself, so a caller holding it can see
            // later changes.
            if (!_isInitialized || !_scriptFunctions.ContainsKey(name))
                return new List<string>();

            return _scriptFunctions[name];
        }

        public static string? GetScriptCode(string name)
        {
            if (!_isInitialized || !_pythonScripts.ContainsKey(name))
                return null;

            return _pythonScripts[name];
        }

        // ================== Command Operations ==================

        public static CommandResult AddPython(string argument)
        {
            var result = new CommandResult();
            try
            {
                if (!IsPythonAvailable())
                {
                    return new CommandResult { Success = false, Message = "Python runtime not available" };
                }

                string pythonCode = argument.Trim();
                if (string.IsNullOrWhiteSpace(pythonCode))
                {
                    return new CommandResult { Success = false, Message = "Invalid format. Python code is empty." };
                }

                string? scriptName = ExtractScriptNameFromComment(pythonCode);
                if (string.IsNullOrEmpty(scriptName))
                {
                    return new CommandResult { Success = false, Message = "Script name comment not found. Please add '# Script Name: <scriptName>'." };
                }

                if (!Regex.IsMatch(scriptName, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                {
                    return new CommandResult { Success = false, Message = "Invalid script name. Use valid Python module identifier." };
                }

                // Pre-flight artifact-budget check: a NEW script costs 2 artifacts;
                // replacing an EXISTING one is always admitted.
                bool addsNewScript = !_pythonScripts.ContainsKey(scriptName);
                if (addsNewScript)
                {
                    int current = Licensing.LicenseManager.GetCurrentArtifactCount();
                    int budget = LOT.TierLimits.ArtifactLimit;
                    // A new script costs 2 artifacts. For example, with 9 of 10 used, 9 + 2 > 10
                    // and the add is refused.
                    if (current + 2 > budget)
                    {
                        Licensing.LicenseManager.NoteLimitHit("maxArtifacts");
                        return new CommandResult
                        {
                            Success = false,
                            Message = $"Artifact budget exceeded. Python scripts cost 2 artifacts each. " +
                                      $"Current: {current}/{budget}. " +
                                      "Please contact Calrorel: <a href=\"https://vendor.example/contact\">Calrorel</a>"
                        };
                    }
                }

                string? previousCode = null;
                lock (_lock)
                {
                    // Remove existing script if it exists
                    if (_pythonScripts.ContainsKey(scriptName))
                    {
                        Log.Information("Replacing existing Python script: {ScriptName}", scriptName);
                        previousCode = _pythonScripts[scriptName];

                        if (_isInitialized)
                        {
                            try
                            {
                                Dispatch(() =>
                                {
                                    // The old module is popped from sys.modules so the import
                                    // below runs the new file's top-level code. A failure here is
                                    // only logged, and the replacement goes ahead.
                                    PythonEngine.RunSimpleString($"import sys; sys.modules.pop('{scriptName}', None)");
                                });
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex, "Failed to remove existing script {ScriptName} from Python runtime", scriptName);
                            }
                        }

                        _pythonScripts.Remove(scriptName);
                        _scriptFunctions.Remove(scriptName);
                    }

                    // Add new script
                    _pythonScripts[scriptName] = pythonCode;

                    // Extract function names
                    var functionNames = ExtractFunctionNames(pythonCode);
                    _scriptFunctions[scriptName] = functionNames;

                    // Write to file
                    EnsureScriptsDirectory();
                    string filePath = Path.Combine(_scriptsDirectory!, scriptName + ".py");
                    // The module file is written before the import below, because Python imports
                    // it from the scripts directory.
                    File.WriteAllText(filePath, pythonCode);
                    SavePythonScriptsToFile();
                }

                // Validate package dependencies before attempting to import
                // Skip validation during startup since Python is not yet initialized
                if (_isInitialized)
                {
                    Log.Debug("Validating package dependencies for script '{ScriptName}'...", scriptName);
                    var dependencyCheck = ValidatePackageDependencies(pythonCode, scriptName);
                    // Missing packages only add warnings. The import below decides whether the
                    // script is accepted.
                    if (dependencyCheck.Warnings?.Count > 0)
                    {
                        // Add warnings about missing packages but don't fail the script loading
                        result.Warnings.AddRange(dependencyCheck.Warnings);
                        Log.Information("Script '{ScriptName}' loaded with missing optional dependencies: {Dependencies}",
                            scriptName, string.Join(", ", dependencyCheck.Warnings));
                    }
                    else
                    {
                        Log.Debug("All dependencies validated for script '{ScriptName}'. Proceeding with import...", scriptName);
                    }
                }

                // Test import only if Python is (re)initialized
                if (_isInitialized)
                {
                    try
                    {
                        Log.Debug("Validating and defining functions for script '{ScriptName}' by loading it as a Python module...", scriptName);
                        Dispatch(() =>
                        {
                            // Add scripts directory to sys.path (this also handles the case where we need to reload the module)
                            EnsureSysPathIncludesScriptsDirectory();

                            // If module was previously imported, reload it to re-execute top-level code.
                            // Otherwise, import it for the first time.
                            dynamic importlib = Py.Import("importlib");
                            try
                            {
                                // If the module is still in sys.modules, it is reloaded so the
                                // top-level code runs again.
                                dynamic pyModule = Py.Import(scriptName);
                                importlib.reload(pyModule);
                                Log.Debug("Module '{ScriptName}' reloaded. Top-level code executed for function definition.", scriptName);
                            }
                            catch (PythonException ex) when (ex.Message.Contains("ModuleNotFoundError"))
                            {
                                Py.Import(scriptName);
                                Log.Debug("New module '{ScriptName}' imported. Top-level code executed for function definition.", scriptName);
                            }
                        });
                        Log.Debug("Script '{ScriptName}' is valid and its functions are ready to be called.", scriptName);
                    }
                    catch (Exception ex)
                    {
                        // Remove from memory and File since import failed, restoring any replaced script
                        lock (_lock)
                        {
                            _pythonScripts.Remove(scriptName);
                            _scriptFunctions.Remove(scriptName);
                            string failedPath = Path.Combine(_scriptsDirectory!, scriptName + ".py");
                            if (previousCode != null)
                            {
                                _pythonScripts[scriptName] = previousCode;
                                _scriptFunctions[scriptName] = ExtractFunctionNames(previousCode);
                                File.WriteAllText(failedPath, previousCode);
                            }
                            else
                            {
                                TryDeleteFileSafe(failedPath);
                            }
                            SavePythonScriptsToFile();
                        }

                        result.Success = false;
                        result.Message = $"Python import failed: {ex.Message}";
                        result.Errors.Add(ex.ToString());
                        Log.Error(ex, "Python import failed for script: {ScriptName}", scriptName);
                        return result;
                    }
                }

                // Register functions
                foreach (var function in _scriptFunctions[scriptName])
                {
                    OnFunctionRegistered?.Invoke(scriptName, function, _pythonScripts[scriptName]);
                }

                result.Success = true;
                result.EntityName = scriptName;
                result.Message = scriptName;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.ToString());
                Log.Error(ex, "Exception in AddPython for argument: {Argument}", argument);
            }
            return result;
        }

        public static CommandResult RemovePython(string argument)
        {
            var result = new CommandResult();
            try
            {
                string scriptName = (argument ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(scriptName))
                {
                    return new CommandResult { Success = false, Message = "Invalid format. Expected: <scriptName>" };
                }

                bool removed = false;

                lock (_lock)
                {
                    // RemoveScript takes _lock again. That works because C# lock is re-entrant on
                    // the same thread.
                    removed = RemoveScript(scriptName);

                    // Remove file (only a module file directly inside the scripts directory)
                    EnsureScriptsDirectory();
                    string scriptsRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_scriptsDirectory!));
                    string filePath = Path.GetFullPath(Path.Combine(scriptsRoot, scriptName + ".py"));
                    // A file is deleted only when its full path sits directly in the scripts
                    // directory, so a name like "../x" deletes nothing outside it.
                    if (string.Equals(Path.GetDirectoryName(filePath), scriptsRoot, StringComparison.Ordinal))
                    {
                        TryDeleteFileSafe(filePath);
                    }
                    SavePythonScriptsToFile();
                }

                if (removed)
                {
                    result.Success = true;
                    result.EntityName = scriptName;
                    result.Message = scriptName;
                }
                else
                {
                    result.Success = false;
                    result.Message = $"Script '{scriptName}' was not found";
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.ToString());
                Log.Error(ex, "Exception in RemovePython for argument: {Argument}", argument);
            }
            return result;
        }

        public static CommandResult InstallPythonPackageCommand(string argument)
        {
            var result = new CommandResult();
            try
            {
                string packageName = (argument ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(packageName))
                {
                    result.Success = false;
                    result.Message = "Invalid format. Expected: <packageName>[==version]";
                    return result;
                }

                // Only allow typical pip spec characters
                if (!Regex.IsMatch(packageName, @"^[A-Za-z0-9][A-Za-z0-9._-]*(\[[A-Za-z0-9._,-]+\])?((===|==|>=|<=|!=|~=|<|>)[A-Za-z0-9._*+!-]+)?$"))
                {
                    result.Success = false;
                    result.Message = $"Invalid package spec: '{packageName}'. Expected <packageName>[extras][==version].";
                    return result;
                }

                // pip install is given 60 seconds; after that RunPip stops the process tree.
                var pip = RunPip(new[] { "-m", "pip", "install", packageName }, timeoutMs: 60000);
                result.Data = pip.ToData();

                if (!pip.Started)
                {
                    result.Success = false;
                    result.Message = pip.Stderr;
                    result.Errors.Add(pip.Stderr);
                    return result;
                }

                bool ok = pip.ExitCode == 0;
                result.Success = ok;
                result.Message = ok
                    ? packageName
                    : (string.IsNullOrWhiteSpace(pip.Stderr) ? pip.Stdout : pip.Stderr);
                if (!ok)
                {
                    result.Errors.Add(pip.Stderr);
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.ToString());
            }
            return result;
        }

        public static CommandResult GetInstalledPythonPackages(string argument)
        {
            var result = new CommandResult();
            try
            {
                var pip = RunPip(new[] { "-m", "pip", "list", "--format=freeze" }, timeoutMs: 30000);
                result.Data = pip.ToData();

                if (!pip.Started)
                {
                    result.Success = false;
                    result.Message = pip.Stderr;
                    result.Errors.Add(pip.Stderr);
                    return result;
                }

                bool ok = pip.ExitCode == 0;
                result.Success = ok;
                result.Message = ok
                    ? pip.Stdout.Trim()
                    : (string.IsNullOrWhiteSpace(pip.Stderr) ? pip.Stdout : pip.Stderr);
                if (!ok)
                {
                    result.Errors.Add(pip.Stderr);
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.ToString());
            }
            return result;
        }

        // Provenance labels for the interpreter pip runs under
        internal const string InterpreterSourceBundled = "bundled";
        internal const string InterpreterSourcePythonHome = "pythonhome";
        internal const string InterpreterSourcePythonDll = "pydll";
        internal const string InterpreterSourcePath = "path";

        /// <summary>The interpreter pip runs under, where it was found, and its major.minor when known.</summary>
        internal readonly record struct PipInterpreter(string FileName, string Source, string? Version = null);

        /// <summary>Outcome of one pip run.</summary>
        internal readonly record struct PipRunResult(
            PipInterpreter Interpreter,
            bool Started,
            int ExitCode,
            string Stdout,
            string Stderr,
            string? InterpreterVersion = null,
            string? Warning = null)
        {
            public JsonObject ToData()
            {
                var data = new JsonObject { ["interpreterSource"] = Interpreter.Source };

                if (!string.IsNullOrEmpty(InterpreterVersion))
                {
                    data["interpreterVersion"] = InterpreterVersion;
                }

                if (!string.IsNullOrEmpty(Warning))
                {
                    data["warning"] = Warning;
                }

                return data;
            }
        }

        // A Python runtime reports where it lives as a loader entry: python39.dll on
        // Windows, libpython3.12.so / libpython3.12.dylib on Linux and macOS. Macs are
        // the one place pip can genuinely run under a *different* minor version than the
        // DLL loaded here - they ship python3 as a stub that resolves to the newest
        // python3.x installed - so this number is the ground truth the pip probe has to
        // match, not a guess derived from directory names.
        private static readonly Regex LibraryVersionPattern = new(
            @"^(?:lib)?python(?<major>3)\.?(?<minor>\d{1,2})[a-z]*(?:\.(?:dll|dylib|so)(?:\.[0-9.]+)?)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // A Python.framework component directory is the dotted major.minor version itself
        // (/Library/Frameworks/Python.framework/Versions/3.12/lib/libpython3.12.dylib).
        private static readonly Regex FrameworkVersionPattern = new(
            @"^(?<major>3)\.(?<minor>\d{1,2})$",
            RegexOptions.CultureInvariant);

        /// <summary>Extracts the "3.12" from a Python runtime path, or null when the path
        /// says nothing conclusive. Windows uses "python39.dll" (3 + two digits, no dot);
        /// Unix uses libpython3.12.so|.dylib, python3.12, python3.12.3.</summary>
        internal static string? ParsePythonLibraryVersion(string? libraryPath)
        {
            if (string.IsNullOrWhiteSpace(libraryPath))
            {
                return null;
            }

            // Backslashes are turned into forward slashes so a Windows path splits the same way on
            // any host.
            string name = Path.GetFileName(libraryPath.Replace('\\', '/').TrimEnd('/'));

            Match match = LibraryVersionPattern.Match(name);
            if (match.Success)
            {
                return match.Groups["major"].Value + "." + match.Groups["minor"].Value;
            }

            // Inside Python.framework the loader file is literally named "Python" with no
            // version in its name at all -- read it from the versions/<X.Y> segment.
            if (string.Equals(name, "Python", StringComparison.Ordinal))
            {
                string parent = Path.GetFileName(
                    Path.GetDirectoryName(libraryPath.Replace('\\', '/')) ?? string.Empty);
                Match fwMatch = FrameworkVersionPattern.Match(parent ?? string.Empty);
                if (fwMatch.Success)
                {
                    return fwMatch.Groups["major"].Value + "." + fwMatch.Groups["minor"].Value;
                }
            }

            return null;
        }

        /// <summary>
        /// The directories a Python runtime can be rooted at, for one library path.
        /// A nix build keeps libpython in &lt;home&gt;/lib; a python.org framework keeps it in
        /// .../Versions/X.Y/lib with the interpreter in .../Versions/X.Y/bin. Both the
        /// directory above "lib" and the "lib" directory itself are candidates, in that
        /// preference order.
        /// </summary>
        internal static IReadOnlyList<string> PythonLibraryHomes(string libraryPath)
        {
            var homes = new List<string>();

            string? libDir = Path.GetDirectoryName(libraryPath);
            if (string.IsNullOrEmpty(libDir))
            {
                return homes;
            }

            string leaf = Path.GetFileName(libDir);
            if (string.Equals(leaf, "lib", StringComparison.OrdinalIgnoreCase)
                || string.Equals(leaf, "lib64", StringComparison.OrdinalIgnoreCase))
            {
                string? parent = Path.GetDirectoryName(libDir);
                if (!string.IsNullOrEmpty(parent))
                {
                    homes.Add(parent);
                }
            }

            // For example, /nix/store/h/lib/libpython3.12.so gives [/nix/store/h,
            // /nix/store/h/lib].
            homes.Add(libDir);
            return homes;
        }

        /// <summary>True for C:\Program Files\WindowsApps, where the Microsoft Store python.exe
        /// execution-alias stub lives and merely opens the Store.</summary>
        internal static bool IsWindowsAppsStubDirectory(string dir)
        {
            string trimmed = dir.Trim().Trim('"').TrimEnd('\\', '/');
            return string.Equals(
                Path.GetFileName(trimmed.Replace('\\', '/')),
                "WindowsApps",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves which interpreter pip runs under, preferring the exact runtime the broker
        /// loaded so pip never drifts to another installation on PATH.
        /// Pure (nothing is read from disk except via <paramref name="fileExists"/>), so the
        /// provenance rules are unit-testable on every platform.
        /// </summary>
        /// <param name="childPath">The child's PATH value (empty string when unset).</param>
        /// <param name="fileExists">Allowlist check; pass a test double in tests.</param>
        /// <param name="loadedLibrary">PythonNetLibraryPath (PYTHONNET_PYDLL) of the loaded
        /// runtime. When its major.minor can be parsed it is the *primary* discriminator:
        /// candidates whose version contradicts it are excluded outright, and candidates
        /// whose version cannot be read are treated as contradicting (fail closed).</param>
        internal static PipInterpreter ResolvePipInterpreter(
            bool bundledUsable,
            string? bundledExe,
            string? activeHome,
            string? childPath,
            bool isWindows,
            Func<string, bool> fileExists,
            string? loadedLibrary = null)
        {
            // 1. The bundled embedded runtime, when it ships a usable interpreter.
            if (bundledUsable && !string.IsNullOrWhiteSpace(bundledExe) && fileExists(bundledExe))
            {
                return new PipInterpreter(bundledExe, InterpreterSourceBundled);
            }

            // Windows apps stub directories are dropped from the PATH list before any search.
            char sep = isWindows ? ';' : ':';
            var pathEntries = (childPath ?? string.Empty)
                .Split(sep, StringSplitOptions.RemoveEmptyEntries)
                .Select(d => d.Trim().Trim('"'))
                // A Windows Apps entry shadows the real interpreter with an execution-alias
                // stub that only opens the Store (exit -2 / 9009 on a normal machine).
                .Where(d => d.Length > 0 && !(isWindows && IsWindowsAppsStubDirectory(d)))
                .ToList();

            // Version the runtime the broker loaded reports -- the ground truth this host can
            // actually offer, regardless of naming (python39.dll, libpython3.12.so,
            // libpython3.12.dylib, or a Python.framework component directory whose loader file
            // is just "Python").
            string? loadedVersion = ParsePythonLibraryVersion(loadedLibrary);

            // 2/3. When the loaded runtime's major.minor is known it is the primary
            // discriminator: nothing may be selected unless its version can be POSITIVELY
            // CONFIRMED to match it. Strongest candidate first, then a PATH python whose own
            // version agrees; every miss falls through to the explicit error below.
            if (loadedVersion != null && !string.IsNullOrWhiteSpace(loadedLibrary))
            {
                // On POSIX the executable name carries the exact version, e.g. python3.12. On
                // Windows only python.exe exists, so the version can be checked only through the
                // directory it sits in.
                string exeName = isWindows ? "python.exe" : "python" + loadedVersion;

                // Every root a real runtime for this DLL can live under, strongest first:
                // the directory above "lib" (nix store / python.org Versions/X.Y) and then the
                // "lib"-leaf heuristic for a python.org framework, whose interpreter sits in
                // Versions/X.Y/bin next to the Versions/X.Y/lib the DLL was loaded from.
                IReadOnlyList<string> homes = PythonLibraryHomes(loadedLibrary);

                // The broker's own active home wins when it is also this DLL's root. On Windows
                // the relationship is only trusted when the DLL is directly inside that home
                // (Lib\site-packages must belong to it). On POSIX the path is purely LEXICAL:
                // a nix PYTHONHOME can be a symbolic profile path (/run/current-system/sw) while
                // PYTHONNET_PYDLL carries the fully resolved /nix/store/...-python3-X.Y.Z path,
                // so prefix equality there would wrongly abandon a perfectly matching runtime.
                if (!string.IsNullOrWhiteSpace(activeHome))
                {
                    string homeSameDir = isWindows
                        ? Path.Combine(activeHome, exeName)
                        : Path.Combine(activeHome, "bin", exeName);

                    // On POSIX activeHome is always accepted, since the versioned exe name already
                    // limits the match.
                    bool homeIsOurs = !isWindows
                        || homes.Any(h => SameDirectory(h, activeHome, isWindows));

                    if (homeIsOurs && fileExists(homeSameDir))
                    {
                        return new PipInterpreter(homeSameDir, InterpreterSourcePythonHome, loadedVersion);
                    }
                }

                // Then each root of the loaded library, strongest first.
                foreach (var home in homes)
                {
                    string guess = isWindows
                        ? Path.Combine(home, exeName)
                        : Path.Combine(home, "bin", exeName);
                    if (fileExists(guess))
                    {
                        return new PipInterpreter(guess, InterpreterSourcePythonDll, loadedVersion);
                    }
                }

                // PATH only counts on POSIX, and only with a stub-free entry; on Windows it is
                // never used while the loaded version is known (it could be another release).
                // The entry must hold an interpreter named for exactly <version>.
                if (!isWindows)
                {
                    foreach (var entry in pathEntries)
                    {
                        string candidate = Path.Combine(entry, exeName);
                        if (fileExists(candidate))
                        {
                            return new PipInterpreter(candidate, InterpreterSourcePath, loadedVersion);
                        }
                    }
                }
            }

            // Unknown loaded version: nothing to be "the same as", so the broker's own home is
            // the next most direct evidence.
            if (!string.IsNullOrWhiteSpace(activeHome))
            {
                string[] guesses = isWindows
                    ? new[] { Path.Combine(activeHome, "python.exe") }
                    : new[]
                    {
                        Path.Combine(activeHome, "bin", "python3"),
                        Path.Combine(activeHome, "bin", "python"),
                    };

                foreach (var guess in guesses)
                {
                    if (fileExists(guess))
                    {
                        return new PipInterpreter(guess, InterpreterSourcePythonHome);
                    }
                }
            }

            // Final resort, bounded to names a Python runtime actually uses.
            string[] names = isWindows
                ? new[] { "python.exe", "python3.exe" }
                : new[] { "python3", "python" };

            foreach (var name in names)
            {
                foreach (var entry in pathEntries)
                {
                    string candidate = Path.Combine(entry, name);
                    if (fileExists(candidate))
                    {
                        return new PipInterpreter(candidate, InterpreterSourcePath);
                    }
                }
            }

            // The last fallback is a bare name, left for the operating system to resolve. If it
            // cannot be started, RunPip reports a start failure.
            return new PipInterpreter(isWindows ? "python" : "python3", InterpreterSourcePath);
        }

        /// <summary>Directory equality that follows Windows file-system rules: case-insensitive
        /// with either separator, because HOME values arrive in varying spellings.</summary>
        private static bool SameDirectory(string a, string b, bool isWindows)
        {
            try
            {
                var comparison = isWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                return string.Equals(
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                    comparison);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// pip writes its packages for whichever interpreter runs it; compare the minor
        /// version that interpreter actually uses (-c, so it imports the same way pip's does)
        /// with the version the broker's in-process scripts will import under.
        /// </summary>
        internal static string? BuildVersionMismatchWarning(
            string? inProcessVersion, string? interpreterVersion, string source)
        {
            if (string.IsNullOrEmpty(inProcessVersion) || string.IsNullOrEmpty(interpreterVersion))
            {
                return null;
            }

            if (string.Equals(inProcessVersion, interpreterVersion, StringComparison.Ordinal))
            {
                return null;
            }

            return $"pip ran under Python {interpreterVersion} ({source}), but the broker's " +
                   $"in-process Python is {inProcessVersion}: packages listed or installed here " +
                   $"may not be importable from Python scripts. Install python{inProcessVersion} " +
                   $"on PATH or set PYTHONNET_PYDLL to the runtime pip should match.";
        }

        /// <summary>Reduces "Python 3.12.3", "python3.12.3" or "3.11" to "3.12"/"3.11".
        /// Unanchored on purpose: the version may be embedded in a longer token.</summary>
        internal static string? ParseMajorMinor(string? versionText)
        {
            if (string.IsNullOrWhiteSpace(versionText))
            {
                return null;
            }

            // The lookarounds stop the match inside longer numbers. For example, "13.12" does not
            // match, and "Python 3.12.3" gives "3.12".
            Match match = Regex.Match(versionText, @"(?<!\d)(3)\.(\d{1,2})(?!\d)");
            if (!match.Success)
            {
                return null;
            }

            return $"{match.Groups[1].Value}.{match.Groups[2].Value}";
        }

        /// <summary>
        /// Applies the provenance rules to the child's environment: the bundled home
        /// settings never survive into a pip child that runs a different interpreter,
        /// and PATH never keeps the prepended home.
        /// </summary>
        internal static void ApplyPipChildEnvironment(
            IDictionary<string, string> environment,
            string interpreter,
            string? activeHome,
            string? prependedPathEntry,
            string? dyldLibraryDir,
            bool isWindows)
        {
            // When pip runs a different interpreter, the loaded runtime's home variables are
            // removed so they cannot send it to the wrong standard library.
            if (!IsInterpreterOfHome(interpreter, activeHome, isWindows))
            {
                environment.Remove("PYTHONHOME");
                environment.Remove("PYTHONPATH");
                environment.Remove("PYTHONNET_PYDLL");

                // Only remove the fallback when it is the very directory this generation
                // prepended for itself; a value the operator exported stays untouched.
                if (!string.IsNullOrEmpty(dyldLibraryDir))
                {
                    foreach (var key in new[] { "DYLD_LIBRARY_PATH", "DYLD_FALLBACK_LIBRARY_PATH" })
                    {
                        // A DYLD value is removed only when it equals the exact directory this
                        // process set.
                        if (environment.TryGetValue(key, out var current) && current == dyldLibraryDir)
                        {
                            environment.Remove(key);
                        }
                    }
                }
            }

            // On Windows the environment key may be spelled "Path", so it is looked up without
            // regard to case.
            string? pathKey = environment.Keys.FirstOrDefault(
                k => string.Equals(
                    k,
                    "PATH",
                    isWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

            if (pathKey != null)
            {
                environment[pathKey] = RemovePathEntry(environment[pathKey], prependedPathEntry, isWindows);
            }
        }

        /// <summary>Removes exactly one matching PATH entry (case-insensitive on Windows,
        /// trailing-separator agnostic), leaving the rest untouched and in order.</summary>
        internal static string? RemovePathEntry(string? path, string? entry, bool isWindows)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(entry))
            {
                return path;
            }

            char sep = isWindows ? ';' : ':';
            var comparison = isWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            // StringSplitOptions.None keeps empty entries, so the PATH comes back unchanged except
            // for the one removed entry.
            var parts = path.Split(sep, StringSplitOptions.None).ToList();

            int removeAt = parts.FindIndex(p =>
                string.Equals(
                    p.TrimEnd('/', '\\'),
                    entry.TrimEnd('/', '\\'),
                    comparison));

            if (removeAt < 0)
            {
                return path;
            }

            parts.RemoveAt(removeAt);

            return string.Join(sep, parts);
        }

        /// <summary>True only when the resolved interpreter lives under the active home
        /// directory. Trailing separators and (on Windows) case do not matter.</summary>
        internal static bool IsInterpreterOfHome(string interpreter, string? home, bool isWindows)
        {
            if (string.IsNullOrWhiteSpace(home)
                || string.IsNullOrWhiteSpace(interpreter)
                || !Path.IsPathRooted(interpreter))
            {
                return false;
            }

            try
            {
                var comparison = isWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

                string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(home));
                string child = Path.GetFullPath(interpreter);

                // The separator is added after root, so a sibling like /opt/py3 is never treated
                // as inside /opt/py.
                return child.StartsWith(root + Path.DirectorySeparatorChar, comparison)
                    || child.StartsWith(root + Path.AltDirectorySeparatorChar, comparison);
            }
            catch
            {
                return false;
            }
        }

        internal static PipRunResult RunPip(IReadOnlyList<string> arguments, int timeoutMs)
        {
            bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

            // Snapshot before anything mutates it; the resolver never sees the PATH entry
            // this process prepended for the loaded runtime.
            string? originalHome = Environment.GetEnvironmentVariable("PYTHONHOME");
            // _prependedPathEntry is removed from PATH before resolving, so the broker's own
            // change to PATH cannot pick the interpreter.
            string? prependedPath = _prependedPathEntry;
            string? childPath = RemovePathEntry(Environment.GetEnvironmentVariable("PATH"), prependedPath, isWindows);
            string? dyldDir = _dyldLibraryDir;

            // The version the broker loaded rides along so an interpreter that merely shares it
            // (Homebrew + python.org on one Mac, both 3.12) is never mistaken for it.
            string? pythonNetDll = Environment.GetEnvironmentVariable("PYTHONNET_PYDLL");

            PipInterpreter resolved = ResolvePipInterpreter(
                PythonEmbeddedRuntime.IsEmbeddedPythonAvailable(),
                PythonEmbeddedRuntime.GetPythonExecutablePath(),
                originalHome,
                childPath,
                isWindows,
                File.Exists,
                pythonNetDll);

            var psi = new ProcessStartInfo
            {
                FileName = resolved.FileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            // ArgumentList (not Arguments) so an interpreter path containing
            // spaces or quotes is never mangled by manual quoting.
            foreach (var arg in arguments)
            {
                psi.ArgumentList.Add(arg);
            }

            ApplyPipChildEnvironment(psi.Environment, resolved.FileName, originalHome, prependedPath, dyldDir, isWindows);

            // Which runtime will actually service pip: the recorded version when the resolver
            // already declared it, otherwise the child's own word for it.
            string? loadedVersion = resolved.Source == InterpreterSourceBundled
                ? null
                : ParsePythonLibraryVersion(pythonNetDll);

            string? interpreterVersion = resolved.Version;
            if (loadedVersion != null && interpreterVersion == null)
            {
                // The probe gets the same environment as pip, so it reports the version pip will
                // actually run under. It costs one extra process start, up to 5 seconds.
                interpreterVersion = ProbeInterpreterVersion(psi);
            }

            string? warning = BuildVersionMismatchWarning(loadedVersion, interpreterVersion, resolved.Source);

            Log.Information(
                "Running pip with {Interpreter} ({Source}, Python {Version})",
                resolved.FileName, resolved.Source, interpreterVersion ?? "unknown");

            if (warning != null)
            {
                Log.Warning("pip interpreter {Interpreter}: {Warning}", resolved.FileName, warning);
            }

            Process? process;
            try
            {
                process = Process.Start(psi);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not start pip interpreter {Interpreter} ({Source})",
                    resolved.FileName, resolved.Source);
                return new PipRunResult(
                    resolved,
                    false,
                    -1,
                    string.Empty,
                    DescribeStartFailure(resolved, interpreterVersion, ex),
                    interpreterVersion,
                    warning);
            }

            if (process is null)
            {
                return new PipRunResult(resolved, false, -1, string.Empty, "Failed to start pip process", interpreterVersion, warning);
            }

            using (process)
            {
                // Drain both streams concurrently: pip can fill the stderr pipe buffer
                // while stdout is still being written, which would otherwise deadlock.
                var stdoutTask = process.StandardOutput.ReadToEndAsync();
                var stderrTask = process.StandardError.ReadToEndAsync();

                if (!process.WaitForExit(timeoutMs))
                {
                    // Kill the whole tree, not just the interpreter. On Windows `python -m pip`
                    // commonly arrives through the py.exe launcher, which spawns the interpreter
                    // as a CHILD process; a plain Kill() then dies with the launcher and leaves
                    // that child running - still holding the pipes and the embedded runtime's
                    // DLLs.
                    try { process.Kill(entireProcessTree: true); } catch { }
                    // After a forced stop, the output gathered so far is still returned.
                    // SafeResult waits at most 5 seconds for each stream.
                    process.WaitForExit(5000);

                    return new PipRunResult(
                        resolved,
                        true,
                        -1,
                        SafeResult(stdoutTask),
                        $"pip did not finish within {timeoutMs / 1000}s and was stopped. {SafeResult(stderrTask)}".Trim(),
                        interpreterVersion,
                        warning);
                }

                // The parameterless wait ensures the redirected streams have reached their end
                // before ExitCode and the output are read.
                process.WaitForExit();

                return new PipRunResult(
                    resolved,
                    true,
                    process.ExitCode,
                    SafeResult(stdoutTask),
                    SafeResult(stderrTask),
                    interpreterVersion,
                    warning);
            }
        }

        /// <summary>
        /// The operator-facing reason pip could not be started, naming the provenance of
        /// the interpreter that was tried. The raw engine error is rewritten so it names the
        /// interpreter by its provenance instead of echoing its file name.
        /// </summary>
        internal static string DescribeStartFailure(PipInterpreter interpreter, string? version, Exception ex)
        {
            string generation = version != null ? $"{interpreter.Source}, Python {version}" : interpreter.Source;

            // A Win32Exception is rebuilt from its native code alone, so the message does not
            // contain the file path.
            string inner = ex is System.ComponentModel.Win32Exception win
                ? new System.ComponentModel.Win32Exception(win.NativeErrorCode).Message
                : string.IsNullOrEmpty(interpreter.FileName)
                    ? ex.Message
                    : ex.Message.Replace(interpreter.FileName, $"<{interpreter.Source} interpreter>", StringComparison.Ordinal);

            return $"Could not start Python interpreter ({generation}): {inner}";
        }

        /// <summary>Reads the interpreter's own major.minor through a throwaway process that
        /// gets the pip run's environment. Every failure means "unknown" - never throws.</summary>
        private static string? ProbeInterpreterVersion(ProcessStartInfo pipPsi)
        {
            try
            {
                var probe = new ProcessStartInfo
                {
                    FileName = pipPsi.FileName,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                probe.ArgumentList.Add("-c");
                probe.ArgumentList.Add("import sys; print('%d.%d' % sys.version_info[:2])");

                // The probe's inherited environment is cleared and replaced with the pip child's
                // environment.
                probe.Environment.Clear();
                foreach (var kvp in pipPsi.Environment)
                {
                    probe.Environment[kvp.Key] = kvp.Value;
                }

                using var process = Process.Start(probe);
                if (process is null)
                {
                    return null;
                }

                var stdout = process.StandardOutput.ReadToEndAsync();
                // Stderr is read, and the result is not used, only so a full pipe cannot stall the
                // probe.
                process.StandardError.ReadToEndAsync();

                if (!process.WaitForExit(5000))
                {
                    // entireProcessTree, not Kill(): the child may be a launcher that
                    // spawns the real interpreter (see RunPip).
                    try { process.Kill(entireProcessTree: true); } catch { }
                    return null;
                }

                return process.ExitCode == 0 ? ParseMajorMinor(SafeResult(stdout)) : null;
            }
            catch (Exception ex)
            {
                Log.Debug("Could not read the version of {Interpreter}: {Error}", pipPsi.FileName, ex.Message);
                return null;
            }
        }

        private static string SafeResult(Task<string> task)
        {
            try { return task.Wait(5000) ? task.Result : string.Empty; }
            catch { return string.Empty; }
        }

        internal static List<string> ExtractImportStatements(string code)
        {
            var imports = new List<string>();
            try
            {
                // Split code into lines
                var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();

                    // Skip comments and empty lines
                    if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.StartsWith("#"))
                        continue;

                    // Match import statements: import module or from module import ...
                    var importMatch = Regex.Match(trimmedLine, @"^import\s+([a-zA-Z_][a-zA-Z0-9_]*(?:\.[a-zA-Z_][a-zA-Z0-9_]*)*)");
                    if (importMatch.Success)
                    {
                        // Only the root package counts, so "import os.path" records "os". Relative
                        // "from . import x" lines and imports inside strings are not matched.
                        var moduleName = importMatch.Groups[1].Value.Split('.')[0]; // Get root module name
                        if (!imports.Contains(moduleName))
                            imports.Add(moduleName);
                    }
                    else
                    {
                        var fromImportMatch = Regex.Match(trimmedLine, @"^from\s+([a-zA-Z_][a-zA-Z0-9_]*(?:\.[a-zA-Z_][a-zA-Z0-9_]*)*)");
                        if (fromImportMatch.Success)
                        {
                            var moduleName = fromImportMatch.Groups[1].Value.Split('.')[0]; // Get root module name
                            if (!imports.Contains(moduleName))
                                imports.Add(moduleName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to extract import statements from Python code");
            }

            return imports.Distinct().ToList();
        }

        // Built-in Python modules that don't need pip installation
        internal static readonly HashSet<string> BuiltinDependencyModules = new HashSet<string>
        {
            "os", "sys", "json", "datetime", "time", "re", "math", "random", "collections",
            "itertools", "functools", "operator", "string", "struct", "io", "pathlib",
            "urllib", "http", "email", "html", "xml", "csv", "configparser",
            "logging", "unittest", "typing", "asyncio", "threading", "multiprocessing",
            "subprocess", "socket", "ssl", "hashlib", "hmac", "secrets", "uuid", "pickle",
            "copy", "weakref", "gc", "inspect", "importlib", "pkgutil", "modulefinder",
            "runpy", "ast", "dis", "code", "codeop", "compileall", "keyword", "token",
            "tokenize", "traceback", "linecache", "pdb", "profile", "pstats", "timeit",
            "trace", "cProfile"
        };

        private static CommandResult ValidatePackageDependencies(string scriptCode, string scriptName)
        {
            try
            {
                var imports = ExtractImportStatements(scriptCode);
                if (imports.Count == 0)
                {
                    Log.Debug("No imports found in script '{ScriptName}'", scriptName);
                    return new CommandResult { Success = true, Message = "No dependencies to check" };
                }

                Log.Debug("Found {ImportCount} imports in script '{ScriptName}': {Imports}",
                    imports.Count, scriptName, string.Join(", ", imports));

                // Check for missing packages
                var builtinModules = BuiltinDependencyModules;

                // Known external packages that might be commonly missing
                var packageMappings = new Dictionary<string, string>
                {
                    { "serial", "pyserial" },
                    { "cv2", "opencv-python" },
                    { "PIL", "Pillow" },
                    { "sklearn", "scikit-learn" },
                    { "yaml", "PyYAML" },
                    { "bs4", "beautifulsoup4" },
                    { "jwt", "PyJWT" },
                    { "dateutil", "python-dateutil" },
                    { "psutil", "psutil" },
                    { "paramiko", "paramiko" },
                    { "pycrypto", "pycryptodome" },
                    { "Crypto", "pycryptodome" },
                    { "lxml", "lxml" },
                    { "matplotlib", "matplotlib" },
                    { "numpy", "numpy" },
                    { "pandas", "pandas" },
                    { "scipy", "scipy" },
                    { "flask", "Flask" },
                    { "django", "Django" },
                    { "sqlalchemy", "SQLAlchemy" },
                    { "pymongo", "pymongo" },
                    { "redis", "redis" },
                    { "celery", "celery" },
                    { "jinja2", "Jinja2" },
                    { "werkzeug", "Werkzeug" },
                    { "click", "click" },
                    { "babel", "Babel" },
                    { "pytz", "pytz" },
                    { "six", "six" },
                    { "urllib3", "urllib3" },
                    { "certifi", "certifi" },
                    { "chardet", "chardet" },
                    { "idna", "idna" }
                };

                return Dispatch(() =>
                {
                    var missingPackagesForWarnings = new List<string>();

                    foreach (var import in imports)
                    {
                        if (builtinModules.Contains(import))
                        {
                            Log.Debug("Skipping built-in module: {ImportName}", import);
                            continue;
                        }

                        try
                        {
                            // Try to import the module to check if it's available
                            using (Py.Import(import))
                            {
                                Log.Debug("Package '{ImportName}' is available", import);
                                // Module imported successfully, dispose it immediately
                            }
                        }
                        catch (PythonException pyEx) when (pyEx.Message.Contains("ModuleNotFoundError") || pyEx.Message.Contains("ImportError"))
                        {
                            // Check if we have a mapping for this import name
                            string packageName = packageMappings.TryGetValue(import, out var mappedName) ? mappedName : import;

                            Log.Debug("Missing package: import {ImportName} requires package {PackageName}", import, packageName);
                            missingPackagesForWarnings.Add(packageName);
                        }
                        catch (PythonException pyEx)
                        {
                            Log.Warning(pyEx, "Error importing package {ImportName}: {Error}", import, pyEx.Message);
                            // If we can't determine, add it to be safe
                            string packageName = packageMappings.TryGetValue(import, out var mappedName) ? mappedName : import;
                            missingPackagesForWarnings.Add(packageName);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Unexpected error checking package {ImportName}: {Error}", import, ex.Message);
                            string packageName = packageMappings.TryGetValue(import, out var mappedName) ? mappedName : import;
                            missingPackagesForWarnings.Add(packageName);
                        }
                    }

                    // Missing packages never fail the load; only the Warnings list reaches
                    // AddPython.
                    if (missingPackagesForWarnings.Count > 0)
                    {
                        string missingList = string.Join(", ", missingPackagesForWarnings);
                        string installCommands = string.Join(", ", missingPackagesForWarnings.Select(pkg => $"-installPythonPackage {pkg}"));

                        // Return success=true but include warnings for missing packages
                        // This allows the script to load but warns about missing dependencies
                        return new CommandResult
                        {
                            Success = true, // allow loading, just add warnings
                            Message = $"Script loaded successfully. Optional packages missing: {missingList}. Install them using: {installCommands}",
                            Warnings = missingPackagesForWarnings.Select(pkg => $"Package '{pkg}' not found - install with -installPythonPackage {pkg}").ToList()
                        };
                    }

                    return new CommandResult
                    {
                        Success = true,
                        Message = "All dependencies are available"
                    };
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to validate package dependencies for script '{ScriptName}'", scriptName);
                return new CommandResult
                {
                    Success = false,
                    Message = $"Error validating dependencies: {ex.Message}",
                    Errors = { ex.ToString() }
                };
            }
        }

        private static void EnsureScriptsDirectory()
        {
            if (string.IsNullOrEmpty(_scriptsDirectory))
            {
                // Use StationRuntime.CFBasePath when it is set
                string baseDir = !string.IsNullOrEmpty(Station.StationRuntime.CFBasePath)
                    ? Station.StationRuntime.CFBasePath
                    : AppContext.BaseDirectory ?? Directory.GetCurrentDirectory();
                _scriptsDirectory = Path.Combine(baseDir, "python_scripts");
            }

            // Repeated calls are harmless, since CreateDirectory does nothing when the directory
            // already exists.
            Directory.CreateDirectory(_scriptsDirectory);
        }

        // Track whether we've ensured the scripts directory is in sys.path
        private static bool _scriptsPathAddedToSysPath = false;

        private static void EnsureSysPathIncludesScriptsDirectory()
        {
            // The flag is reset when the scripts file is reloaded, so sys.path is checked again
            // after a reload.
            if (_scriptsPathAddedToSysPath)
            {
                Log.Debug("Scripts directory already added to sys.path, skipping");
                return;
            }

            try
            {
                dynamic sys = Py.Import("sys");
                string scriptsDir = _scriptsDirectory!; // We know it's set by EnsureScriptsDirectory
                var pathList = sys.path;
                bool alreadyAdded = false;

                Log.Debug("Checking if scripts directory is in sys.path: {ScriptsDirectory}", scriptsDir);

                foreach (var path in pathList)
                {
                    if (path.ToString() == scriptsDir)
                    {
                        alreadyAdded = true;
                        break;
                    }
                }

                if (!alreadyAdded)
                {
                    sys.path.append(scriptsDir);
                    Log.Information("Added scripts directory to sys.path: {ScriptsDirectory}", scriptsDir);
                }
                else
                {
                    Log.Debug("Scripts directory already in sys.path: {ScriptsDirectory}", scriptsDir);
                }
                _scriptsPathAddedToSysPath = true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to add scripts path to sys.path: {ScriptsDirectory}", _scriptsDirectory);
                throw;
            }
        }

        private static List<string> ExtractFunctionNames(string code)
        {
            var functionNames = new List<string>();
            try
            {
                var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                foreach (var rawLine in lines)
                {
                    var line = rawLine;
                    // Nested and method definitions are also counted because leading whitespace is
                    // allowed, so names may be listed that are not top-level functions.
                    var match = Regex.Match(line, @"^\s*def\s+([A-Za-z_][A-Za-z0-9_]*)\s*\(");
                    if (match.Success)
                    {
                        functionNames.Add(match.Groups[1].Value);
                    }
                }
            }
            catch
            {
                // ignore parsing errors
            }
            return functionNames.Distinct().ToList();
        }

        private static void TryDeleteFileSafe(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private static string? ExtractScriptNameFromComment(string code)
        {
            try
            {
                var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                // Only the first 10 lines are searched, so a name comment placed lower is not
                // found.
                foreach (var rawLine in lines.Take(10))
                {
                    var line = rawLine.Trim();
                    if (line.StartsWith("#"))
                    {
                        var match = Regex.Match(line, @"#\s*Script\s+Name\s*:\s*([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            var scriptName = match.Groups[1].Value.Trim();
                            Log.Debug("Extracted script name from comment: {ScriptName}", scriptName);
                            return scriptName;
                        }
                    }
                }

                Log.Warning("No '# Script Name: <name>' comment found in Python code");
                return null;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error extracting script name from comment");
                return null;
            }
        }

        internal static void LoadPythonScriptsFromFile()
        {
            try
            {
                _pythonScriptsFilePath = Station.StationRuntime.ConfigPathPythonScripts;
                if (!File.Exists(_pythonScriptsFilePath))
                {
                    Log.Information("Python scripts file does not exist, creating empty file");
                    File.WriteAllText(_pythonScriptsFilePath, "");
                    return;
                }

                var scriptsContent = File.ReadAllText(_pythonScriptsFilePath);
                if (string.IsNullOrWhiteSpace(scriptsContent))
                {
                    Log.Information("Python scripts file is empty");
                    return;
                }

                // Reset the flag so we'll re-ensure the scripts directory in sys.path after loading scripts
                _scriptsPathAddedToSysPath = false;
                ParsePythonScriptsFromFile(scriptsContent);
                Log.Information("Loaded {Count} Python scripts from file", _pythonScripts.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load Python scripts from file");
            }
        }

        // Splits the combined scripts file into one chunk per script record at
        // every `# Script Name: <name>` line start. Script bodies may contain
        // blank lines, so records are never split on anything else.
        //
        // The boundary requires a known comment name (so an ordinary code
        // comment can never split on its own); comment lines directly above a
        // header stay with its record, and anything else before the first
        // recognized header is not a record and is skipped by the caller.
        private static readonly Regex ScriptRecordBoundary = new(
            @"(?<!^[ \t]*#[^\r\n]*\r?\n)(?=^(?:[ \t]*#[^\r\n]*\r?\n)*[ \t]*(?:#[^\r\n]*)?#[ \t]*Script[ \t]+Name[ \t]*:[ \t]*[A-Za-z_])",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        private static void ParsePythonScriptsFromFile(string scriptsContent)
        {
            try
            {
                var scripts = ScriptRecordBoundary.Split(scriptsContent);

                foreach (var rawScript in scripts)
                {
                    // Skip whitespace chunks (between concatenated scripts)
                    if (string.IsNullOrWhiteSpace(rawScript.Trim()))
                        continue;

                    var scriptCode = rawScript.Trim();
                    var scriptName = ExtractScriptNameFromComment(rawScript);
                    if (string.IsNullOrEmpty(scriptName))
                    {
                        Log.Warning("Skipping Python script without valid name comment");
                        continue;
                    }

                    _pythonScripts[scriptName] = scriptCode;

                    // Extract function names
                    var functionNames = ExtractFunctionNames(rawScript);
                    _scriptFunctions[scriptName] = functionNames;

                    // Write to file
                    EnsureScriptsDirectory();
                    string filePath = Path.Combine(_scriptsDirectory!, scriptName + ".py");
                    File.WriteAllText(filePath, scriptCode);

                    // Add scripts directory to sys.path during loading
                    if (_isInitialized)
                    {
                        try
                        {
                            Dispatch(() =>
                            {
                                EnsureSysPathIncludesScriptsDirectory();
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Failed to add scripts directory to sys.path during loading");
                        }
                    }

                    // Register functions
                    foreach (var function in functionNames)
                    {
                        OnFunctionRegistered?.Invoke(scriptName, function, rawScript);
                    }

                    Log.Debug("Loaded Python script: {ScriptName} with {FunctionCount} functions", scriptName, functionNames.Count);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to parse Python scripts from file content");
            }
        }

        internal static void SavePythonScriptsToFile()
        {
            try
            {
                if (string.IsNullOrEmpty(_pythonScriptsFilePath))
                {
                    _pythonScriptsFilePath = Station.StationRuntime.ConfigPathPythonScripts;
                }

                var scriptsToWrite = new List<string>();
                foreach (var code in _pythonScripts.Values)
                {
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        // A body without its header comment would be saved, but on reload it would
                        // join the record above it, because records split only on headers.
                        scriptsToWrite.Add(code.Trim());
                    }
                }

                // Records are joined with a blank line. ParsePythonScriptsFromFile splits them
                // apart again on the header lines, not on blank lines.
                var content = string.Join(Environment.NewLine + Environment.NewLine, scriptsToWrite);
                File.WriteAllText(_pythonScriptsFilePath, content);
                Log.Debug("Saved {Count} Python scripts to file", _pythonScripts.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save Python scripts to file");
            }
        }

        public static CommandResult RemoveAllPythonScripts()
        {
            var result = new CommandResult();
            try
            {
                lock (_lock)
                {
                    var scriptNames = _pythonScripts.Keys.ToList();

                    // Clear all scripts
                    _pythonScripts.Clear();
                    _scriptFunctions.Clear();

                    // Clear the file
                    if (!string.IsNullOrEmpty(_pythonScriptsFilePath))
                    {
                        // The combined file is cleared only when its path is already known.
                        // Otherwise it is left as it is.
                        File.WriteAllText(_pythonScriptsFilePath, "");
                    }

                    // Remove script files
                    EnsureScriptsDirectory();
                    foreach (var scriptName in scriptNames)
                    {
                        string filePath = Path.Combine(_scriptsDirectory!, scriptName + ".py");
                        TryDeleteFileSafe(filePath);
                    }

                    if (_isInitialized)
                    {
                        Dispatch(() =>
                        {
                            // Remove from Python's sys.modules cache
                            foreach (var scriptName in scriptNames)
                            {
                                try
                                {
                                    PythonEngine.RunSimpleString($"import sys; sys.modules.pop('{scriptName}', None)");
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning(ex, "Failed to remove script {ScriptName} from Python runtime", scriptName);
                                }
                            }
                        });
                    }

                    result.Success = true;
                    result.Message = $"All Python scripts removed successfully.";
                    Log.Information("All Python scripts removed successfully");
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Failed to remove all Python scripts: {ex.Message}";
                result.Errors.Add(ex.ToString());
                Log.Error(ex, "Failed to remove all Python scripts");
            }
            return result;
        }
    }
}
