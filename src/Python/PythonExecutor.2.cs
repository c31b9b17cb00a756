/*
 * Runs Python scripts for the process in one of two modes. When runner integration is enabled,
 * scripts and snippets go to an external runner client. Otherwise an in-process Python.NET engine
 * is used, and one dedicated thread owns it. Initialize picks the mode. For the in-process engine
 * it finds a Python shared library through environment variables, interpreter probing and fixed
 * install paths, then starts the engine thread. Dispatch queues work to that thread and blocks
 * until the result is back. Scripts are held in two name-keyed dictionaries guarded by _lock,
 * mirrored to a combined scripts file and to one .py file per script, and announced through the
 * registration events; pip commands run as child processes.
 */
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Python.Runtime;

namespace TalroTix.Python
{
  /// <summary>
  /// All state is static, so every caller on every thread shares one registry, one mode and at most
  /// one engine thread per process.
  /// </summary>
  public static class PythonExecutor
  {
    /// <summary>
    /// Guards the two script dictionaries and the file writes that mirror them, and the runner
    /// branch of Initialize. Methods such as RemovePython call RemoveScript while already holding
    /// it; C# lock is reentrant on the same thread, so that nested acquisition does not block.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Maps the name read from the "# Script Name:" header to the full trimmed source. This is the
    /// text written to the combined file, and in runner mode it is the source sent with every call.
    /// </summary>
    internal static readonly Dictionary<string, string> _pythonScripts = new();
    /// <summary>
    /// Maps a script name to the def names found by ExtractFunctionNames; these names drive the
    /// OnFunctionRegistered and OnFunctionRemoved events.
    /// </summary>
    internal static readonly Dictionary<string, List<string>> _scriptFunctions = new();
    /// <summary>
    /// Becomes true only after the engine thread has reported a successful start; Dispatch and
    /// every in-process code path check it first, and it stays false in runner mode.
    /// </summary>
    private static bool _isInitialized = false;
    /// <summary>
    /// Set by Initialize under the lock after scripts are loaded; because Initialize returns early
    /// when either flag is set, the in-process engine and runner mode are never both active.
    /// </summary>
    private static bool _runnerMode = false; // 2.0 — Runner-delegated scripts
    /// <summary>
    /// Caches that the scripts directory is on sys.path so the sys.path scan runs once;
    /// LoadPythonScriptsFromFile resets it before parsing.
    /// </summary>
    private static bool _scriptsPathAddedToSysPath = false;
    /// <summary>
    /// Filled by ProbeRunner and RefreshRunnerCapabilities from the runner's capability reply; all
    /// three stay null until the runner has answered once.
    /// </summary>
    private static string? _runnerPythonVersion;
    private static string? _runnerBackend;
    private static string? _runnerIsolationLevel;
    /// <summary>
    /// Set lazily by EnsureScriptsDirectory to a "python_scripts" folder under the base path; every
    /// .py write and delete uses it.
    /// </summary>
    internal static string? _scriptsDirectory;
    /// <summary>
    /// Path of the combined scripts file, taken from the station configuration on load or save.
    /// </summary>
    internal static string? _pythonScriptsFilePath;

    // STA-pinned Python runtime: a single thread owns the GIL for the process lifetime.
    // Used for the legacy (non-runner) path only. In 2.0 we delegate to calrorel-runner.
    private static readonly BlockingCollection<Action> _taskQueue = new();
    /// <summary>
    /// Runs PythonThreadLoop; marked background so it does not keep the process alive at exit.
    /// </summary>
    private static Thread? _pythonThread;
    /// <summary>
    /// Completed once by the engine thread, with true after start-up or with an exception on
    /// failure; Initialize waits on it for at most 15 seconds.
    /// </summary>
    private static readonly TaskCompletionSource<bool> _initTcs = new();

    /// <summary>
    /// Raised with script name, function name and script source for each function, after a
    /// successful AddPython and for each script parsed from the file.
    /// </summary>
    public static event Action<string, string, string>? OnFunctionRegistered;
    /// <summary>
    /// Raised with script name and function name for each function recorded for a script, from
    /// RemoveScript only.
    /// </summary>
    public static event Action<string, string>? OnFunctionRemoved;

    /// <summary>
    /// True in either mode; RunnerMode tells which one is active.
    /// </summary>
    public static bool IsPythonAvailable()
    {
      return _isInitialized || _runnerMode;
    }

    /// <summary>True when Python execution is delegated to calrorel-runner (2.0).</summary>
    public static bool RunnerMode => _runnerMode;

    /// <summary>Execution backend reported by the runner, or null when not in runner mode / not yet probed.</summary>
    public static string? RunnerBackend => _runnerBackend;

    /// <summary>Isolation level reported by the runner, or null when not in runner mode / not yet probed.</summary>
    public static string? RunnerIsolationLevel => _runnerIsolationLevel;

    /// <summary>
    /// Re-queries GetCapabilities on the runner so RunnerBackend / RunnerIsolationLevel get filled in
    /// once it is reachable. No-op when not in runner mode.
    /// </summary>
    public static void RefreshRunnerCapabilities(TimeSpan timeout)
    {
      // Only runner mode has capabilities to query.
      if (!_runnerMode)
        return;
      try
      {
        // The token cancels the capability call once the timeout elapses; GetResult makes the call
        // block the caller.
        using var cts = new CancellationTokenSource(timeout);
        var caps = TalroTix.Runner.RunnerIntegration.Client.GetCapabilitiesAsync(cts.Token).GetAwaiter().GetResult();
        // Takes the first runtime entry whose language is Python, and from it the first listed
        // version.
        var pythonRuntime = caps.Runtimes.FirstOrDefault(r => r.Language == Calrorel.Runner.V1.Language.Python);
        // Unlike ProbeRunner, a reply without a Python runtime keeps the version already known
        // instead of clearing it.
        _runnerPythonVersion = pythonRuntime?.Versions.FirstOrDefault() ?? _runnerPythonVersion;
        _runnerBackend = caps.Backend;
        _runnerIsolationLevel = caps.IsolationLevel.ToString();
      }
      catch (Exception ex)
      {
        // Failures are logged at debug level only, so earlier values stay in place.
        Serilog.Log.Debug(ex, "RefreshRunnerCapabilities failed");
      }
    }

    public static void Initialize()
    {
      // Cheap early exit without the lock; each branch checks its flag again under the lock.
      if (_isInitialized || _runnerMode)
        return;

      // Runner integration is checked before the disable variable, so CALROREL_DISABLE_PYTHON
      // affects only the in-process engine.
      if (TalroTix.Runner.RunnerIntegration.Enabled)
      {
        // 2.0 path: delegate to calrorel-runner. No DLL detection, no STA thread.
        lock (_lock)
        {
          if (_runnerMode) return;
          // Scripts load before the flag is set, and _isInitialized stays false in this mode, so
          // parsing registers scripts and raises events without any sys.path work.
          LoadPythonScriptsFromFile();
          _runnerMode = true;
        }
        // Runs outside the lock, so a slow or unreachable runner (up to 3 seconds) does not hold
        // up other users of _lock.
        ProbeRunner();
        TalroTix.Services.SystemInfoProvider.UpdatePythonInfo();
        return;
      }

      lock (_lock)
      {
        if (_isInitialized) return;

        try
        {
          // Check for Python disable environment variable
          var disablePython = Environment.GetEnvironmentVariable("CALROREL_DISABLE_PYTHON");
          // Accepts "true" in any letter case or "1"; any other value, such as "yes", carries on
          // with detection.
          if (!string.IsNullOrEmpty(disablePython) && (disablePython.ToLowerInvariant() == "true" || disablePython == "1"))
          {
            Serilog.Log.Information("Python is disabled via CALROREL_DISABLE_PYTHON environment variable");
            return;
          }

          // Try to detect system Python first, then fallback to embedded
          if (!SetPythonDllPath(embedded: false))
          {
            // System Python is tried first; the embedded runtime is set up and tried only when
            // that fails.
            Log.Debug("System Python not found, trying embedded runtime...");
            try
            {
              // Any exception from preparing the embedded runtime is treated the same as finding
              // no library.
              PythonEmbeddedRuntime.InitializeEmbeddedPython();
              if (!SetPythonDllPath(embedded: true))
              {
                Serilog.Log.Information("Python runtime not available - scripts disabled");
                return;
              }
            }
            catch
            {
              Serilog.Log.Information("Python runtime not available - scripts disabled");
              return;
            }
          }

          // Start the STA-pinned thread and wait for init to complete (timeout: 15s).
          Log.Debug("Starting Python runtime...");
          // The engine starts on its own thread so that all later Python work can be queued to
          // that one thread.
          _pythonThread = new Thread(PythonThreadLoop) { Name = "PythonThread", IsBackground = true };
          _pythonThread.Start();

          // Blocks the caller for up to 15 seconds. On timeout the thread keeps running, but
          // _isInitialized stays false, so Dispatch goes on rejecting work.
          if (!_initTcs.Task.Wait(TimeSpan.FromSeconds(15)))
          {
            Serilog.Log.Warning("Python initialization timed out - scripts disabled");
            return;
          }
          // A faulted task means PythonThreadLoop has already logged the reason.
          if (_initTcs.Task.IsFaulted) return;

          // Set before scripts are loaded so that ParsePythonScriptsFromFile sees the engine as
          // ready and puts the scripts directory on sys.path through Dispatch.
          _isInitialized = true;

          // Python is initialized - update system info service now that detection is complete
          TalroTix.Services.SystemInfoProvider.UpdatePythonInfo();

          LoadPythonScriptsFromFile();
        }
        catch (Exception ex)
        {
          Serilog.Log.Warning("Python initialization failed: {Message}", ex.Message);
          _isInitialized = false;
          // Completing the queue ends the consuming loop of a thread that was already started,
          // which then shuts the engine down in its finally block.
          _taskQueue.CompleteAdding();
          return;
        }
      }
    }

    // Best-effort probe: tries once, doesn't throw. Updates the runner Python version when reachable.
    private static void ProbeRunner()
    {
      try
      {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var caps = TalroTix.Runner.RunnerIntegration.Client
          .GetCapabilitiesAsync(cts.Token).GetAwaiter().GetResult();
        var pythonRuntime = caps.Runtimes.FirstOrDefault(r => r.Language == Calrorel.Runner.V1.Language.Python);
        // Overwrites the version with null when the reply lists no Python runtime;
        // GetPythonVersion then reports the version as unknown.
        _runnerPythonVersion = pythonRuntime?.Versions.FirstOrDefault();
        _runnerBackend = caps.Backend;
        _runnerIsolationLevel = caps.IsolationLevel.ToString();
        Serilog.Log.Information("calrorel-runner ready: backend={Backend} isolation={Isolation} python={Python}",
          caps.Backend, caps.IsolationLevel, _runnerPythonVersion ?? "n/a");
      }
      catch (Exception ex)
      {
        Serilog.Log.Warning("calrorel-runner not reachable at startup (uds={Uds} tcp={Tcp}); will retry on first call: {Message}",
          TalroTix.Runner.RunnerIntegration.Options.UdsPath,
          TalroTix.Runner.RunnerIntegration.Options.TcpAddress ?? "(none)",
          ex.Message);
      }
    }

    // Runs on the STA thread; holds the GIL for the thread lifetime and drains the task queue.
    private static void PythonThreadLoop()
    {
      try
      {
        Log.Debug("Initializing Python.NET runtime...");
        // Do NOT call PythonEngine.Startup() or PythonEngine.Exec() here.
        // PythonEngine.Initialize() acquires the GIL and holds it; calling Exec() from the
        // background init thread later causes a lock ordering deadlock. All Python operations
        // that follow are dispatched through the task queue to this STA thread instead.
        PythonEngine.Initialize();
        // Initialize leaves the GIL held by this thread; releasing it here lets each queued task
        // take it again through Py.GIL for just its own run.
        PythonEngine.BeginAllowThreads();
        Log.Information("Python runtime initialized successfully");
        // Initialize is released only now; actions queued before this point are not lost, because
        // the loop below drains them in order.
        _initTcs.SetResult(true);

        // Blocks while the queue is empty and ends only after CompleteAdding once the remaining
        // items are drained.
        foreach (var task in _taskQueue.GetConsumingEnumerable())
        {
          // The GIL is held only for the length of one task. An exception escaping a task is
          // logged and the loop goes on; Dispatch wrappers already route their own exceptions to
          // the caller.
          try { using var _ = Py.GIL(); task(); }
          catch (Exception ex) { Serilog.Log.Warning("Python task execution failed: {Message}", ex.Message); }
        }
      }
      catch (TypeInitializationException ex) when (ex.InnerException is MissingMethodException)
      {
        // A MissingMethodException inside a type-initialization failure is read as a library
        // mismatch with the bound Python build.
        Serilog.Log.Warning("Python initialization failed - incompatible Python version or library mismatch detected");
        Serilog.Log.Information("Python scripts are disabled. Ensure Python 3.9-3.11 is properly configured or set CALROREL_DISABLE_PYTHON=true");
        // The guard matters because SetException on a completed source throws; a failure after a
        // successful start is only logged.
        if (!_initTcs.Task.IsCompleted) _initTcs.SetException(new InvalidOperationException("Python initialization failed due to version incompatibility"));
      }
      catch (Exception ex)
      {
        Serilog.Log.Warning("Python initialization failed: {Message}", ex.Message);
        Serilog.Log.Information("Python scripts are disabled");
        if (!_initTcs.Task.IsCompleted) _initTcs.SetException(new InvalidOperationException("Python initialization failed"));
      }
      finally
      {
        try
        {
          // Runs after a start-up failure and after the queue loop ends, and shuts the engine down
          // only if it actually started.
          if (PythonEngine.IsInitialized)
          {
            PythonEngine.Shutdown();
            Serilog.Log.Debug("Python runtime shutdown completed");
          }
        }
        catch (Exception ex) { Serilog.Log.Debug("Python shutdown error (non-critical): {Message}", ex.Message); }
      }
    }

    /// <summary>
    /// Returns true once a library path has been chosen and PYTHONNET_PYDLL points to it. It tries,
    /// in order: a preset PYTHONNET_PYDLL, then the embedded or system candidate chosen by the
    /// flag, then TryFallbackDllDetection. Any exception yields false.
    /// </summary>
    private static bool SetPythonDllPath(bool embedded)
    {
      try
      {
        // Check existing environment variable first
        var envDll = Environment.GetEnvironmentVariable("PYTHONNET_PYDLL");
        if (!string.IsNullOrEmpty(envDll) && System.IO.File.Exists(envDll))
        {
          // Check if we're in Docker/Nix with specific Python environment
          var homeEnv = Environment.GetEnvironmentVariable("PYTHONHOME");
          if (!string.IsNullOrEmpty(homeEnv) && homeEnv.Contains("/nix/store"))
          {
            // We're in a Nix/Docker environment with configured paths
            // But check if the DLL corresponds to the PYTHONHOME
            var pythonDllDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(envDll)); // Get parent dir of lib
            if (pythonDllDir != homeEnv)
            {
              Log.Warning("Python path mismatch detected - DLL: {DllPath}, HOME: {HomePath}. This may cause initialization issues.", pythonDllDir, homeEnv);
              // Try to find the correct DLL for the PYTHONHOME
              var isMac = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX);
              var libExt = isMac ? "dylib" : "so";
              // The replacement candidate is always named libpython3.12, with .dylib on macOS and
              // .so elsewhere; if that file is absent, the preset path is kept despite the
              // mismatch.
              var correctDllPath = System.IO.Path.Combine(homeEnv, "lib", $"libpython3.12.{libExt}");
              if (System.IO.File.Exists(correctDllPath))
              {
                Log.Information("Found matching DLL for PYTHONHOME: {CorrectDll}", correctDllPath);
                Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", correctDllPath);
                envDll = correctDllPath;
              }
            }
            
            // A path containing "/debug/" is only logged; it is still used.
            if (envDll.Contains("/debug/"))
            {
              Log.Warning("Debug Python library detected: {Dll}. This may cause Python.NET compatibility issues.", envDll);
            }
            else
            {
              Log.Information("Using pre-configured Python environment from Docker/Nix: {Dll}", envDll);
            }
            PrepareMacOsDyldPath(envDll);
            // This branch skips ValidatePythonDll and ConfigurePythonEnv, leaving PYTHONHOME and
            // PATH exactly as the environment set them.
            return true; // Trust the Docker/Nix configuration
          }
          
          // Outside a /nix/store home, a preset library must load and export Py_Initialize and
          // Py_Finalize before it is used.
          if (ValidatePythonDll(envDll))
          {
            ConfigurePythonEnv(envDll);
            Log.Debug("Using existing Python DLL: {Dll}", envDll);
            return true;
          }
          else
          {
            Log.Debug("Existing Python DLL is invalid, searching for alternatives");
            // Clearing the variable keeps a rejected path from staying in place if every later
            // search also fails.
            Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", null);
          }
        }

        // Try to find embedded Python or system Python
        string? dllPath = embedded ? GetEmbeddedPythonDll() : FindSystemPythonDll();

        // A null or empty candidate goes straight to the fallback search.
        if (!string.IsNullOrEmpty(dllPath))
        {
          // Runs before validation so that, on macOS, loading the candidate can find libraries in
          // its own folder.
          PrepareMacOsDyldPath(dllPath);
          if (ValidatePythonDll(dllPath))
          {
            Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", dllPath);
            ConfigurePythonEnv(dllPath);
            Log.Debug("Using Python DLL: {Dll}", dllPath);
            return true;
          }
        }

        // Try alternative detection methods as fallback
        return TryFallbackDllDetection();
      }
      catch (Exception ex)
      {
        Log.Debug("Python DLL detection failed: {Error}", ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Does nothing off macOS or when the library's folder is missing; otherwise both loader
    /// variables are replaced, not extended, with that one folder.
    /// </summary>
    private static void PrepareMacOsDyldPath(string pythonLibraryPath)
    {
      if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return;
      var libDir = Path.GetDirectoryName(pythonLibraryPath);
      if (string.IsNullOrEmpty(libDir) || !Directory.Exists(libDir)) return;

      // Ensure loader can resolve dylib dependencies of the selected python interpreter.
      Environment.SetEnvironmentVariable("DYLD_LIBRARY_PATH", libDir);
      Environment.SetEnvironmentVariable("DYLD_FALLBACK_LIBRARY_PATH", libDir);
    }

    private static void ConfigurePythonEnv(string pythonDll)
    {
      // Starts with the library's folder as PYTHONHOME.
      var dllDir = Path.GetDirectoryName(pythonDll) ?? "";
      // Strip lib/ subdirectory if present (macOS/Linux: bin/python + lib/libpython.so)
      var home = dllDir;
      // Steps up one level only when the folder is named "lib" and its parent has "bin". For
      // example, /opt/py/lib/libpython3.11.so with /opt/py/bin gives home /opt/py;
      // C:\Python311\python311.dll gives home C:\Python311.
      if (Path.GetFileName(dllDir) == "lib")
      {
        var parent = Path.GetDirectoryName(dllDir);
        if (!string.IsNullOrEmpty(parent) && Directory.Exists(Path.Combine(parent, "bin")))
          home = parent;
      }

      Environment.SetEnvironmentVariable("PYTHONHOME", home);
      PrepareMacOsDyldPath(pythonDll);

      // On Windows the standard library lives in home\Lib and the DLL sits in home, so home goes
      // first in PATH with ';'. Elsewhere home/bin goes first with ':'.
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(home, "Lib"));
        Environment.SetEnvironmentVariable("PATH", $"{home};{Environment.GetEnvironmentVariable("PATH")}");
      }
      else
      {
        // python-build-standalone: bin/python + lib/libpython + lib/python3.x/ stdlib
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        Environment.SetEnvironmentVariable("PATH", $"{Path.Combine(home, "bin")}:{path}");
      }
      Log.Debug("Configured PYTHONHOME={Home}", home);
    }

    /// <summary>
    /// Delegates to interpreter probing; it has no other source.
    /// </summary>
    private static string? FindSystemPythonDll()
    {
      // Use dynamic detection only
      var dllPath = FindPythonDllFromExecutable();
      if (!string.IsNullOrEmpty(dllPath)) return dllPath;

      Log.Debug("System Python detection failed");
      return null;
    }

    /// <summary>
    /// Requires the embedded runtime to report itself available and to give a non-empty library
    /// path.
    /// </summary>
    private static string? GetEmbeddedPythonDll()
    {
      if (!PythonEmbeddedRuntime.IsEmbeddedPythonAvailable())
      {
        Log.Debug("No embedded Python runtime found");
        return null;
      }

      var dllPath = PythonEmbeddedRuntime.GetPythonDllPath();
      if (string.IsNullOrEmpty(dllPath))
      {
        Log.Debug("Embedded Python DLL path is null or empty");
        return null;
      }

      // On Windows a Lib folder next to the DLL is also required; other platforms only need the
      // library file itself.
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        var libDir = Path.Combine(Path.GetDirectoryName(dllPath) ?? "", "Lib");
        if (File.Exists(dllPath) && Directory.Exists(libDir))
        {
          Log.Debug("Using embedded Python DLL: {Dll}", dllPath);
          return dllPath;
        }
        else
        {
          Log.Debug("Embedded runtime is invalid or missing Lib directory");
          return null;
        }
      }

      if (File.Exists(dllPath))
      {
        Log.Debug("Using embedded Python library: {Dll}", dllPath);
        return dllPath;
      }

      Log.Debug("Embedded Python library file does not exist: {Dll}", dllPath);
      return null;
    }

    /// <summary>
    /// Asks each interpreter command for its version and library location, and returns the first
    /// library path that exists on disk.
    /// </summary>
    private static string? FindPythonDllFromExecutable()
    {
      // Skip system Python detection if embedded Python is configured
      var currentPythonHome = Environment.GetEnvironmentVariable("PYTHONHOME");
      // A PYTHONHOME containing "python_runtime" is taken to mean the embedded runtime is
      // configured, so no system interpreter is probed.
      if (currentPythonHome?.Contains("python_runtime") == true)
      {
        Log.Debug("Skipping system detection because embedded runtime is active");
        return null;
      }
      
      // Commands are tried in this order; a command that is missing or fails just moves on to the
      // next.
      string[] pythonCommands = ["python", "python3", "py"];

      foreach (var cmd in pythonCommands)
      {
        try
        {
          // First check Python version - we need 3.7+
          var versionCode = "import sys; print(f'{sys.version_info.major}.{sys.version_info.minor}')";
          // Prints major.minor only, for example "3.11".
          var version = RunPythonCommand(cmd, versionCode);
          
          if (string.IsNullOrEmpty(version))
            continue;
          
          Log.Debug("Found Python {Version} using command: {Cmd}", version, cmd);

          // Check if this is in a supported version range
          if (Version.TryParse(version, out var parsedVersion))
          {
            // Version compares numbers, not text, so "3.10" counts as 3.10, not older than 3.7,
            // while "3.6" is skipped. A version string that fails to parse skips this check
            // entirely.
            if (parsedVersion < new Version(3, 7))
            {
              Log.Debug("Python version {Version} is too old (requires 3.7+), skipping", version);
              continue;
            }
            
            // Python.NET supports newer versions but we allow any 3.7+ for now
          }
        
          // Get the actual DLL path
          var dllCode = "import sysconfig, os, sys;lib=sysconfig.get_config_var('LDLIBRARY') or '';libdir=sysconfig.get_config_var('BINDIR') or sysconfig.get_config_var('LIBDIR') or '';if not lib: lib=f'python{sys.version_info.major}{sys.version_info.minor}.dll';print(os.path.join(libdir, lib) if libdir else lib)";
          // The snippet joins LDLIBRARY with BINDIR, or with LIBDIR when BINDIR is empty. When
          // LDLIBRARY is empty it builds a name from the version instead; for version 3.11 that is
          // python311.dll.
          var result = RunPythonCommand(cmd, dllCode);

          if (!string.IsNullOrEmpty(result))
          {
            var dllPath = result.Trim();

            // Try multiple path variations
            var pathsToTry = new[]
            {
              dllPath,
              Path.Combine(Path.GetDirectoryName(dllPath) ?? "", Path.GetFileName(dllPath)),
              Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", Path.GetFileName(dllPath))
            };

            // Tries three candidates in order: the printed path, the same path rebuilt from its
            // folder and file name, and that file name under the Windows System32 folder.
            foreach (var testPath in pathsToTry)
            {
              if (File.Exists(testPath))
              {
                Log.Debug("Found Python {Version} DLL: {Dll}", version, testPath);
                return testPath;
              }
            }
        
            Log.Debug("Python DLL path does not exist: {Path}", dllPath);
          }
        }
        catch (Exception ex)
        {
          Log.Debug("Detection failed for {Cmd}: {Error}", cmd, ex.Message);
        }
      }

      return null;
    }

    /// <summary>
    /// The code is passed after -c inside double quotes, so snippets given here must use single
    /// quotes only, as both snippets above do.
    /// </summary>
    private static string? RunPythonCommand(string pythonCmd, string code)
    {
      try
      {
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
          FileName = pythonCmd,
          Arguments = $"-c \"{code}\"",
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          UseShellExecute = false,
          CreateNoWindow = true
        };

        using var process = System.Diagnostics.Process.Start(startInfo);
        if (process == null)
          return null;

        // Reads all of stdout, then all of stderr, then waits for the exit for at most 5 seconds.
        var output = process.StandardOutput.ReadToEnd().Trim();
        var error = process.StandardError.ReadToEnd().Trim();
        process.WaitForExit(5000);

        // Only a zero exit code with non-empty output counts as an answer; any other case returns
        // null and logs stderr if there is any.
        if (process.ExitCode == 0 && !string.IsNullOrEmpty(output))
          return output;
        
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

    /// <summary>
    /// Loads the library, looks up Py_Initialize and Py_Finalize, then unloads it; both symbols
    /// must resolve. Loading runs the library's own initialisers but never calls either function.
    /// </summary>
    private static bool ValidatePythonDll(string dllPath)
    {
      try
      {
        if (!File.Exists(dllPath))
        {
          Log.Debug("Python library does not exist: {Dll}", dllPath);
          return false;
        }

        IntPtr handle, initFunc, finalizeFunc;
        // Windows uses the kernel32 imports; every other platform uses the dl wrappers below.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
          handle = LoadLibrary(dllPath);
          if (handle == IntPtr.Zero)
          {
            Log.Debug("Cannot load Python DLL: {Dll}", dllPath);
            return false;
          }
          initFunc = GetProcAddress(handle, "Py_Initialize");
          finalizeFunc = GetProcAddress(handle, "Py_Finalize");
          // The handle is released before the addresses are checked; the addresses are only
          // compared against zero, never called.
          FreeLibrary(handle);
        }
        else
        {
          // Linux / macOS
          handle = dlopen(dllPath, RTLD_NOW);
          if (handle == IntPtr.Zero)
          {
            Log.Debug("Cannot load Python shared library: {Dll}", dllPath);
            return false;
          }
          initFunc = dlsym(handle, "Py_Initialize");
          finalizeFunc = dlsym(handle, "Py_Finalize");
          dlclose(handle);
        }

        // A file that loads but lacks either entry point is rejected, for example a shared library
        // that is not Python at all.
        if (initFunc == IntPtr.Zero || finalizeFunc == IntPtr.Zero)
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

    /// <summary>
    /// Checks fixed Windows install folders for Python 3.9 to 3.12 first, then every PATH entry for
    /// python*.dll. The first file that validates is configured the same way as the other detection
    /// paths.
    /// </summary>
    private static bool TryFallbackDllDetection()
    {
      Log.Debug("Searching for Python installations...");
      
      try
      {
        // Try common Windows Python paths
        // Python 3.9.x, 3.10.x, 3.11.x, 3.12.x
        var commonPaths = new[]
        {
          @"C:\Python39\python39.dll",
          @"C:\Python310\python310.dll",
          @"C:\Python311\python311.dll",
          @"C:\Python312\python312.dll",
          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python39\python39.dll"),
          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python310\python310.dll"),
          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python311\python311.dll"),
          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python312\python312.dll"),
        };

        foreach (var path in commonPaths)
        {
          if (ValidatePythonDll(path))
          {
            Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", path);
            ConfigurePythonEnv(path);
            Log.Debug("Found compatible Python DLL: {Dll}", path);
            return true;
          }
        }

        // Try PATH environment variable
        var path_env = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH is split on ';', the Windows separator, and empty entries are dropped.
        var pathEntries = path_env.Split(';', StringSplitOptions.RemoveEmptyEntries);

        foreach (var entry in pathEntries)
        {
          try
          {
            // Searches only the top level of each entry; the pattern matches names such as
            // python3.dll and python311.dll, in the order the file system returns them.
            var dllFiles = Directory.GetFiles(entry, "python*.dll", SearchOption.TopDirectoryOnly);
            foreach (var dllFile in dllFiles)
            {
              if (ValidatePythonDll(dllFile))
              {
                Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", dllFile);
                ConfigurePythonEnv(dllFile);
                Log.Debug("Found Python DLL in PATH: {Dll}", dllFile);
                return true;
              }
            }
          }
          catch { } // Skip inaccessible directories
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

    // ---- Cross-platform native library interop ----

    // Linux and macOS shared library interop (dlopen via libdl)
    private const int RTLD_NOW = 0x2;

    /// <summary>
    /// The kernel32 imports are used only on the Windows branch of ValidatePythonDll.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LoadLibrary(string dllToLoad);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(IntPtr hModule);

    /// <summary>
    /// P/Invoke resolves a library on the first call, so declaring the Linux and macOS imports on
    /// every platform causes no load failure where they are never called.
    /// </summary>
    [DllImport("libdl.so.2", SetLastError = true, EntryPoint = "dlopen")]
    private static extern IntPtr dlopen_linux(string filename, int flags);

    [DllImport("libdl.so.2", SetLastError = true, EntryPoint = "dlsym")]
    private static extern IntPtr dlsym_linux(IntPtr handle, string symbol);

    [DllImport("libdl.so.2", SetLastError = true, EntryPoint = "dlclose")]
    private static extern int dlclose_linux(IntPtr handle);

    [DllImport("libdl.dylib", SetLastError = true, EntryPoint = "dlopen")]
    private static extern IntPtr dlopen_macos(string filename, int flags);

    [DllImport("libdl.dylib", SetLastError = true, EntryPoint = "dlsym")]
    private static extern IntPtr dlsym_macos(IntPtr handle, string symbol);

    [DllImport("libdl.dylib", SetLastError = true, EntryPoint = "dlclose")]
    private static extern int dlclose_macos(IntPtr handle);

    /// <summary>
    /// macOS goes to libdl.dylib; every other non-Windows platform goes to libdl.so.2. The next two
    /// wrappers split the same way.
    /// </summary>
    private static IntPtr dlopen(string filename, int flags)
    {
      return RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
        ? dlopen_macos(filename, flags)
        : dlopen_linux(filename, flags);
    }

    private static IntPtr dlsym(IntPtr handle, string symbol)
    {
      return RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
        ? dlsym_macos(handle, symbol)
        : dlsym_linux(handle, symbol);
    }

    private static int dlclose(IntPtr handle)
    {
      return RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
        ? dlclose_macos(handle)
        : dlclose_linux(handle);
    }

    // Helper to dispatch work to the STA-pinned thread and wait for the result.
    private static T Dispatch<T>(Func<T> func)
    {
      // Posts func to the engine thread and blocks for up to 30 seconds. An exception thrown
      // inside func is rethrown on the caller as the original exception, taken out of the
      // AggregateException. Calling Dispatch from inside a dispatched action would wait on the
      // queue that only this thread drains, so it could only end in the timeout.
      if (!_isInitialized)
        throw new InvalidOperationException("Python runtime is not initialized.");

      var tcs = new TaskCompletionSource<T>();
      _taskQueue.Add(() =>
      {
        try { tcs.TrySetResult(func()); } catch (Exception ex) { tcs.TrySetException(ex); }
      });
      // On timeout the action stays queued and may still run later; its result is then discarded.
      if (!tcs.Task.Wait(TimeSpan.FromSeconds(30)))
        throw new System.TimeoutException("Python operation timed out after 30 seconds.");
      // Only the first outcome set on the completion source counts; TrySet keeps a second attempt
      // from throwing.
      try { return tcs.Task.Result; } catch (AggregateException ae) when (ae.InnerException != null) { throw ae.InnerException; }
    }

    private static void Dispatch(Action action)
    {
      // Same contract as Dispatch<T>, for work with no result.
      if (!_isInitialized)
        throw new InvalidOperationException("Python runtime is not initialized.");

      var tcs = new TaskCompletionSource<object?>();
      _taskQueue.Add(() =>
      {
        try { action(); tcs.TrySetResult(null); } catch (Exception ex) { tcs.TrySetException(ex); }
      });
      if (!tcs.Task.Wait(TimeSpan.FromSeconds(30)))
        throw new System.TimeoutException("Python operation timed out after 30 seconds.");
      try { tcs.Task.GetAwaiter().GetResult(); } catch (AggregateException ae) when (ae.InnerException != null) { throw ae.InnerException; }
    }

    /// <summary>
    /// In runner mode the snippet goes to the runner as is. In-process, its printed output is
    /// captured and returned.
    /// </summary>
    public static string? ExecuteCode(string code)
    {
      // Runner mode: send the snippet to the runner. It returns a stringified result (or null).
      if (TalroTix.Runner.RunnerIntegration.Enabled)
      {
        // Runner mode checks only for empty code, not for availability; connection errors surface
        // from the client call.
        if (string.IsNullOrWhiteSpace(code))
          throw new ArgumentException("Code cannot be empty.");
        return TalroTix.Runner.RunnerIntegration.Client.ExecuteCodeAsync(code, default).GetAwaiter().GetResult();
      }

      if (!_isInitialized)
        throw new InvalidOperationException("Python not available.");
      if (string.IsNullOrWhiteSpace(code))
        throw new ArgumentException("Code cannot be empty.");

      // Wraps the snippet in try/finally with sys.stdout swapped for a StringIO, so output is
      // captured and stdout restored even if the snippet raises. For example, "print(1+1)" yields
      // "2\n". The value of the last expression is not returned.
      var wrappedCode = $"import io as _io, sys as _sys\n_agent_buf = _io.StringIO()\n_agent_old_stdout = _sys.stdout\n_sys.stdout = _agent_buf\ntry:\n{IndentCode(code)}\nfinally:\n    _sys.stdout = _agent_old_stdout\n_agent_output = _agent_buf.getvalue()\n";

      return Dispatch<string?>(() =>
      {
        PythonEngine.RunSimpleString(wrappedCode);
        using dynamic py = Py.Import("__main__");
        string? output = py._agent_output.As<string>();
        // Removes only the helper names; variables the snippet defines stay in __main__ for later
        // snippets.
        PythonEngine.RunSimpleString("del _agent_buf, _agent_old_stdout, _agent_output");
        return output;
      });
    }
    /// <summary>
    /// Adds four spaces to every line split on '\n'; "a\nb" becomes "    a\n    b". A trailing '\r'
    /// from CRLF input stays at the end of its line.
    /// </summary>
    private static string IndentCode(string code) => string.Join("\n", code.Split('\n').Select(l => "    " + l));

    /// <summary>
    /// In-process, the script name is used as a module name; it resolves through sys.path, which
    /// includes the scripts directory once a script has been added.
    /// </summary>
    public static object? CallFunction(string script, string func, params object[] args)
    {
      if (TalroTix.Runner.RunnerIntegration.Enabled)
        return CallFunctionViaRunner(script, func, args);

      if (!_isInitialized)
        throw new InvalidOperationException("Python not available.");
      if (string.IsNullOrEmpty(script) || string.IsNullOrEmpty(func))
        throw new ArgumentException("Invalid function call.");

      var stopwatch = System.Diagnostics.Stopwatch.StartNew();

      // A call whose only argument is null is treated as a call with no arguments, so f(None) is
      // never made this way.
      if (args is { Length: 1 } && args[0] is null)
        args = [];
      try
      {
        Log.Debug("Calling Python function: {Script}.{Function}", script, func);

        object? result = Dispatch(() =>
        {
          Log.Debug("Attempting to import Python module: {Script}", script);
          // Py.Import returns the module cached in sys.modules when present; that is why AddPython
          // and RemoveScript pop entries to force a fresh load.
          var module = Py.Import(script);
          Log.Debug("Successfully imported module: {Script}", script);

          dynamic pyFunction = module.GetAttr(func);
          Log.Debug("Got function: {Function} from module: {Script}", func, script);

          var pyArgs = args?.Select(a => a.ToPython()).ToArray() ?? [];

          dynamic pyResult = pyFunction.Invoke(pyArgs);
          using (pyResult)
          {
            return pyResult == null ? null : pyResult.As<object>();
          }
        });
        stopwatch.Stop();
        // A null result becomes a new plain object, so a successful call never returns null to the
        // caller.
        return result ?? new object();
      }
      catch (Exception ex)
      {
        // Failures of any kind, including the Dispatch timeout and import errors, are recorded in
        // metrics, logged and rethrown unchanged.
        stopwatch.Stop();
        // Record metrics for failed calls
        TalroTix.Telemetry.FleetMetrics.FleetMetricsRuntime.RecordPythonError(script, ex);
        Log.Error(ex, "Python function call failed: {Script}.{Function}", script, func);
        throw;
      }
    }

    /// <summary>
    /// Sends the full registered source with every call rather than a module name, so the script
    /// must be in _pythonScripts.
    /// </summary>
    private static object? CallFunctionViaRunner(string script, string func, object?[] args)
    {
      if (string.IsNullOrEmpty(script) || string.IsNullOrEmpty(func))
        throw new ArgumentException("Invalid function call.");

      string source;
      lock (_lock)
      {
        _pythonScripts.TryGetValue(script, out source!);
      }
      // An unregistered name fails here, before the runner is contacted.
      if (string.IsNullOrEmpty(source))
        throw new InvalidOperationException($"Python script not registered: {script}");

      var stopwatch = System.Diagnostics.Stopwatch.StartNew();
      try
      {
        Log.Debug("Calling Python function via runner: {Script}.{Function}", script, func);
        var res = TalroTix.Runner.RunnerIntegration.Client
          .CallFunctionAsync(source, func, args, default).GetAwaiter().GetResult();
        stopwatch.Stop();
        Log.Debug("Runner call {Script}.{Function} completed in {Elapsed} ms", script, func, stopwatch.ElapsedMilliseconds);
        return res ?? new object();
      }
      catch (Exception ex)
      {
        stopwatch.Stop();
        TalroTix.Telemetry.FleetMetrics.FleetMetricsRuntime.RecordPythonError(script, ex);
        Log.Error(ex, "Python function call via runner failed: {Script}.{Function}", script, func);
        throw;
      }
    }

    /// <summary>
    /// Returns true only for a registered name. Events are raised while _lock is held, and before
    /// the entries are deleted.
    /// </summary>
    public static bool RemoveScript(string name)
    {
      if (string.IsNullOrEmpty(name)) return false;

      lock (_lock)
      {
        if (_pythonScripts.ContainsKey(name))
        {
          // Remove functions from subscriptions
          if (_scriptFunctions.TryGetValue(name, out var functions))
          {
            foreach (var func in functions)
            {
              // Listeners run on the caller's thread inside the lock.
              OnFunctionRemoved?.Invoke(name, func);
            }
            _scriptFunctions.Remove(name);
          }

          _pythonScripts.Remove(name);

          // Remove from Python runtime
          if (_isInitialized)
          {
            // None of the actions queued in this class take _lock, so waiting on Dispatch while
            // holding it cannot wait on itself.
            Dispatch(() =>
            {
              // Dropping the sys.modules entry means the next import of this name loads the file
              // again from disk.
              PythonEngine.RunSimpleString($"import sys; sys.modules.pop('{name}', None)");
              Log.Debug("Removed Python script from sys.modules: {ScriptName}", name);
            });
          }

          // Don't remove the script file here - parent command (RemovePython) will handle it
          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Syntax-check Python source without executing it. Returns null when the Python
    /// runtime is unavailable so callers can keep working without Python.
    /// </summary>
    internal static PythonSyntaxOutcome? TryCheckSyntax(string source, string? name)
    {
      // Returns null whenever the in-process engine is not running, and that includes runner mode.
      if (!_isInitialized) return null;
      return Dispatch(() =>
      {
        using dynamic builtins = Py.Import("builtins");
        try
        {
          // In "exec" mode, compile parses the whole source without running it; the name, or
          // "<cell>" by default, appears in the error.
          builtins.compile(new PyString(source), new PyString(string.IsNullOrEmpty(name) ? "<cell>" : name!), new PyString("exec"));
          return new PythonSyntaxOutcome(null, 0, 0);
        }
        catch (PythonException pex)
        {
          var value = pex.Value;
          int line = ReadIntAttr(value, "lineno");
          int col = ReadIntAttr(value, "offset");
          string detail = value != null && value.HasAttr("msg") ? value.GetAttr("msg").ToString()! : pex.Message;
          return new PythonSyntaxOutcome($"{pex.Type.Name}: {detail}", line, col);
        }
      });
    }

    /// <summary>
    /// A missing attribute or None gives 0, so 0 means unknown; real SyntaxError positions start at
    /// 1.
    /// </summary>
    private static int ReadIntAttr(PyObject? value, string attr)
    {
      if (value == null || !value.HasAttr(attr)) return 0;
      using var a = value.GetAttr(attr);
      return a.IsNone() ? 0 : a.As<int>();
    }

    /// <summary>
    /// Runner mode reports the probed version, or fixed text when it is unknown; in-process, the
    /// full sys.version string is returned.
    /// </summary>
    public static string GetPythonVersion()
    {
      if (_runnerMode)
        return _runnerPythonVersion is { Length: > 0 } v ? v : "Runner (version unknown)";
      if (!_isInitialized) return "Not Available";

      try
      {
        var version = Dispatch(() =>
        {
          using dynamic sys = Py.Import("sys");
          // sys.version includes build details after the number, not only major.minor.
          return sys.version.ToString();
        });
        return version ?? "Not Available";
      }
      catch (Exception ex)
      {
        Log.Warning(ex, "Failed to get Python version");
        return "Not Available";
      }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while scripts change.
    /// </summary>
    public static IEnumerable<string> GetRegisteredScripts()
    {
      lock (_lock)
      {
        return [.. _pythonScripts.Keys];
      }
    }

    /// <summary>
    /// Returns the registry's own list instance. It is empty when the engine is not running, and
    /// that includes runner mode.
    /// </summary>
    public static List<string> GetScriptFunctions(string name)
    {
      return _isInitialized && _scriptFunctions.ContainsKey(name)
        ? _scriptFunctions[name]
        : [];
    }

    /// <summary>
    /// Like GetScriptFunctions, this yields nothing when the in-process engine is not running, even
    /// if the script is registered.
    /// </summary>
    public static string? GetScriptCode(string name)
    {
      return _isInitialized && _pythonScripts.ContainsKey(name)
        ? _pythonScripts[name]
        : null;
    }

    /// <summary>
    /// Takes the name from the header, checks the artifact budget for new names, swaps the registry
    /// entry and writes both files. In-process, it then checks imports and loads the module,
    /// restoring the previous state if loading fails. Only then are the functions announced.
    /// </summary>
    public static TalroTix.Commands.CommandResult AddPython(string argument)
    {
      var result = new TalroTix.Commands.CommandResult();

      try
      {
        if (!IsPythonAvailable())
          return new TalroTix.Commands.CommandResult { Success = false, Message = "Python runtime not available" };

        var argument2 = argument.Trim();
        if (string.IsNullOrWhiteSpace(argument2))
          return new TalroTix.Commands.CommandResult { Success = false, Message = "Invalid format. Python code is empty." };

        // Extract script name from first comment
        var scriptName = ExtractScriptNameFromComment(argument2);
        if (string.IsNullOrEmpty(scriptName))
          return new TalroTix.Commands.CommandResult { Success = false, Message = "Script name comment not found. Please add '# Script Name: <scriptName>'." };

        // Validate script name (just ensure it's a valid Python module name)
        if (!System.Text.RegularExpressions.Regex.IsMatch(scriptName, @"^[A-Za-z_][A-Za-z0-9_]*$"))
          return new TalroTix.Commands.CommandResult { Success = false, Message = "Invalid script name. Use valid Python module identifier." };

        // Decided before taking the lock; replacing an existing name costs nothing against the
        // budget.
        bool isNewScript = !_pythonScripts.ContainsKey(scriptName);

        // Check artifact limits for new Python scripts
        if (isNewScript)
        {
          // Python scripts cost 2 artifacts each
          const int PYTHON_SCRIPT_ARTIFACT_COST = 2;

          var currentArtifacts = TalroTix.Licensing.LicenseManager.GetCurrentArtifactCount();
          var artifactLimit = TalroTix.LOT.TierLimits.ArtifactLimit;

          // Each new script costs two artifacts. With a limit of 10, a current count of 8 passes
          // (8+2=10) and a count of 9 is rejected (9+2=11).
          if (currentArtifacts + PYTHON_SCRIPT_ARTIFACT_COST > artifactLimit)
          {
            return new TalroTix.Commands.CommandResult
            {
              Success = false,
              Message = $"Artifact budget exceeded. Python scripts cost {PYTHON_SCRIPT_ARTIFACT_COST} artifacts each. " +
                       $"Current: {currentArtifacts}/{artifactLimit}. " +
                       $"Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel</a>"
            };
          }
        }

        // The previous source and function list are kept so that an import failure below can
        // restore them.
        string? previousCode = null;
        List<string>? previousFunctions = null;
        lock (_lock)
        {
          if (_pythonScripts.ContainsKey(scriptName))
          {
            Serilog.Log.Information("Replacing existing Python script: {ScriptName}", scriptName);
            // Remove the old script from Python runtime
            if (_isInitialized)
            {
              try
              {
                // A failure to drop the old module is logged and the replacement goes ahead.
                Dispatch(() =>
                {
                  PythonEngine.RunSimpleString($@"import sys; sys.modules.pop('{scriptName}', None)");
                });
              }
              catch (Exception ex)
              {
                Serilog.Log.Warning(ex, "Failed to remove existing script {ScriptName} from Python runtime", scriptName);
              }
            }

            // Clean up managed state
            previousCode = _pythonScripts[scriptName];
            previousFunctions = _scriptFunctions.TryGetValue(scriptName, out var oldFunctions) ? oldFunctions : null;
            _pythonScripts.Remove(scriptName);
            _scriptFunctions.Remove(scriptName);
          }

          // Store the new script
          _pythonScripts[scriptName] = argument2;

          // Extract function names
          var functions = ExtractFunctionNames(argument2);
          _scriptFunctions[scriptName] = functions;

          // Write the individual script file
          EnsureScriptsDirectory();
          var filePath = Path.Combine(_scriptsDirectory!, scriptName + ".py");
          // The per-script file is what the engine imports once the scripts directory is on
          // sys.path; the combined file is what gets reloaded at start-up.
          File.WriteAllText(filePath, argument2);

          // Save to file
          SavePythonScriptsToFile();
        }

        if (_isInitialized)
        {
          Serilog.Log.Debug("Validating package dependencies for script '{ScriptName}'...", scriptName);

          // Only the warnings are used; the result's Success flag is not read, so even a failed
          // check lets loading continue.
          var dependencyValidation = ValidatePackageDependencies(argument2, scriptName);
          // Always add warnings to result for client display
          if (dependencyValidation.Warnings?.Count > 0)
          {
            result.Warnings.AddRange(dependencyValidation.Warnings);
            Serilog.Log.Information("Script '{ScriptName}' loaded with missing optional dependencies: {Dependencies}",
              scriptName, string.Join(", ", dependencyValidation.Warnings));
          }
          else
          {
            Serilog.Log.Debug("All dependencies validated for script '{ScriptName}'. Proceeding with import...", scriptName);
          }
        }

        // Load and validate the script as a Python module
        if (_isInitialized)
        {
          try
          {
            Serilog.Log.Debug("Validating and defining functions for script '{ScriptName}' by loading it as a Python module...", scriptName);

            Dispatch(() =>
            {
              // Ensure scripts directory is in Python's sys.path
              EnsureSysPathIncludesScriptsDirectory();

              dynamic importlib = Py.Import("importlib");
              try
              {
                // For a replaced script the module was popped above, so this import runs the new
                // file and reload runs its top-level code a second time.
                dynamic module = Py.Import(scriptName);
                importlib.reload(module); // Reload to ensure top-level code is re-executed
                Serilog.Log.Debug("Module '{ScriptName}' reloaded. Top-level code executed for function definition.", scriptName);
              }
              catch (PythonException pyEx) when (pyEx.Message.Contains("ModuleNotFoundError"))
              {
                // A first-time load is detected by the ModuleNotFoundError text in the exception
                // message.
                Py.Import(scriptName); // Import for the first time
                Serilog.Log.Debug("New module '{ScriptName}' imported. Top-level code executed for function definition.", scriptName);
              }
            });

            Serilog.Log.Debug("Script '{ScriptName}' is valid and its functions are ready to be called.", scriptName);
          }
          catch (Exception ex)
          {
            // Remove invalid script
            lock (_lock)
            {
              // On import failure a replaced script is restored to its previous version; a new
              // script is dropped from both registries. The combined scripts file is then rewritten.
              if (previousCode != null)
              {
                // A replaced script gets its previous source, function list and .py file back.
                _pythonScripts[scriptName] = previousCode;
                _scriptFunctions[scriptName] = previousFunctions ?? ExtractFunctionNames(previousCode);
                File.WriteAllText(Path.Combine(_scriptsDirectory!, scriptName + ".py"), previousCode);
              }
              else
              {
                // A new script is removed from both registries; the combined file is then
                // rewritten without it.
                _pythonScripts.Remove(scriptName);
                _scriptFunctions.Remove(scriptName);
              }
              SavePythonScriptsToFile();
            }

            result.Success = false;
            result.Message = "Python import failed: " + ex.Message;
            result.Errors.Add(ex.ToString());
            Serilog.Log.Error(ex, "Python import failed for script: {ScriptName}", scriptName);
            return result;
          }
        }

        // Register functions with MQTT
        foreach (var func in _scriptFunctions[scriptName])
        {
          // Listeners receive the source as stored in the registry.
          OnFunctionRegistered?.Invoke(scriptName, func, _pythonScripts[scriptName]);
        }

        result.Success = true;
        result.EntityName = scriptName;
        // On success both EntityName and Message carry the script name.
        result.Message = scriptName;
        return result;
      }
      catch (Exception ex)
      {
        result.Success = false;
        result.Message = ex.Message;
        result.Errors.Add(ex.ToString());
        Serilog.Log.Error(ex, "Exception in AddPython for argument: {Argument}", argument);
        return result;
      }
    }

    /// <summary>
    /// Removes the registry entry, deletes the .py file and rewrites the combined file. Success
    /// reflects only whether the name was registered.
    /// </summary>
    public static TalroTix.Commands.CommandResult RemovePython(string argument)
    {
      var result = new TalroTix.Commands.CommandResult();

      try
      {
        var scriptName = (argument ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(scriptName))
          return new TalroTix.Commands.CommandResult { Success = false, Message = "Invalid format. Expected: <scriptName>" };

        bool scriptRemoved = false;

        lock (_lock)
        {
          // RemoveScript takes _lock again; that is allowed because the lock is reentrant on this
          // thread.
          scriptRemoved = RemoveScript(scriptName);

          // Delete script file from disk
          EnsureScriptsDirectory();
          var scriptsRoot = Path.GetFullPath(_scriptsDirectory!);
          var preferredPath = Path.GetFullPath(Path.Combine(scriptsRoot, scriptName + ".py"));
          // The file is deleted only if the resolved path lies directly in the scripts folder. A
          // name "a" maps to <root>/a.py and is deleted; "../x" resolves outside the folder and is
          // left alone.
          if (string.Equals(Path.GetDirectoryName(preferredPath), Path.TrimEndingDirectorySeparator(scriptsRoot), StringComparison.Ordinal))
          {
            TryDeleteFileSafe(preferredPath);
          }

          // Update scripts file
          SavePythonScriptsToFile();
        }

        // The file deletion and the save above happen whether or not the name was registered.
        if (scriptRemoved)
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

        return result;
      }
      catch (Exception ex)
      {
        result.Success = false;
        result.Message = ex.Message;
        result.Errors.Add(ex.ToString());
        Serilog.Log.Error(ex, "Exception in RemovePython for argument: {Argument}", argument);
        return result;
      }
    }

    /// <summary>
    /// Install or update a Python package.
    /// </summary>
    /// <param name="argument">The package spec, e.g. PackageName or PackageName==2.31.0</param>
    /// <returns>Command result describing the pip execution outcome.</returns>
    public static TalroTix.Commands.CommandResult InstallPythonPackageCommand(string argument)
    {
      // Runs "python -m pip install" with the embedded interpreter when one exists, otherwise with
      // "python" from PATH.
      var result = new TalroTix.Commands.CommandResult();
      try
      {
        var spec = (argument ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(spec))
        {
          result.Success = false;
          result.Message = "Invalid format. Expected: <packageName>[==version]";
          return result;
        }

        // Allows a name starting with a letter or digit, optional [extras], and at most one
        // comparison with a version. For example, "requests==2.31.0" and "pkg[a,b]>=1.0" pass,
        // while "a b" fails because spaces are not allowed, so the spec stays one pip argument.
        if (!System.Text.RegularExpressions.Regex.IsMatch(spec, @"^[A-Za-z0-9][A-Za-z0-9._-]*(\[[A-Za-z0-9._,-]+\])?((===|==|>=|<=|!=|~=|<|>)[A-Za-z0-9._*+!-]+)?$"))
        {
          result.Success = false;
          result.Message = $"Invalid package spec: '{spec}'. Expected <packageName>[extras][==version].";
          return result;
        }

        // Prefer embedded runtime pip when available
        var pythonCmd = PythonEmbeddedRuntime.GetPythonExecutablePath();
        // An embedded path that is blank or missing on disk falls back to the interpreter found on
        // PATH.
        if (string.IsNullOrWhiteSpace(pythonCmd) || !System.IO.File.Exists(pythonCmd))
        {
          // fallback to system Python
          pythonCmd = "python";
        }

        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
          FileName = pythonCmd,
          Arguments = $"-m pip install {spec}",  // installs/updates to specified or latest version
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          UseShellExecute = false,
          CreateNoWindow = true
        };

        using var process = System.Diagnostics.Process.Start(startInfo);
        if (process == null)
        {
          result.Success = false;
          result.Message = "Failed to start pip process";
          return result;
        }

        var stdOutTask = process.StandardOutput.ReadToEndAsync();
        var stdErrTask = process.StandardError.ReadToEndAsync();
        // Both streams are read concurrently while waiting. If pip is still running after 60 s,
        // reading ExitCode throws, and the catch below reports it.
        process.WaitForExit(60000);

        var success = process.ExitCode == 0;
        var stdOut = stdOutTask.Result;
        var stdErr = stdErrTask.Result;
        result.Success = success;
        // Success reports the spec; failure reports stderr, or stdout when stderr is blank, and
        // adds stderr to Errors.
        result.Message = success ? spec : (string.IsNullOrWhiteSpace(stdErr) ? stdOut : stdErr);
        if (!success) result.Errors.Add(stdErr);
        return result;
      }
      catch (Exception ex)
      {
        result.Success = false;
        result.Message = ex.Message;
        result.Errors.Add(ex.ToString());
        return result;
      }
    }

    /// <summary>
    /// Lists installed packages in freeze format through the same interpreter choice as the install
    /// command; on success Message holds one "name==version" line per package.
    /// </summary>
    public static TalroTix.Commands.CommandResult GetInstalledPythonPackages(string argument)
    {
      var result = new TalroTix.Commands.CommandResult();
      try
      {
        // Prefer embedded runtime pip when available
        var pythonCmd = PythonEmbeddedRuntime.GetPythonExecutablePath();
        if (string.IsNullOrWhiteSpace(pythonCmd) || !System.IO.File.Exists(pythonCmd))
        {
          pythonCmd = "python";
        }

        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
          FileName = pythonCmd,
          Arguments = "-m pip list --format=freeze",  // Output format: packageName==version
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          UseShellExecute = false,
          CreateNoWindow = true
        };

        using var process = System.Diagnostics.Process.Start(startInfo);
        if (process == null)
        {
          result.Success = false;
          result.Message = "Failed to start pip process";
          return result;
        }

        var stdOut = process.StandardOutput.ReadToEnd();
        var stdErr = process.StandardError.ReadToEnd();
        process.WaitForExit(30000);

        var success = process.ExitCode == 0;
        result.Success = success;
        // Both streams were read to the end before the 30-second wait, so the wait only covers
        // process exit.
        result.Message = success ? stdOut.Trim() : (string.IsNullOrWhiteSpace(stdErr) ? stdOut : stdErr);
        if (!success) result.Errors.Add(stdErr);
        return result;
      }
      catch (Exception ex)
      {
        result.Success = false;
        result.Message = ex.Message;
        result.Errors.Add(ex.ToString());
        return result;
      }
    }

    /// <summary>
    /// Extracts import statements from Python code using regex patterns
    /// </summary>
    /// <param name="code">Python source code</param>
    /// <returns>List of import statements found in the code</returns>
    private static List<string> ExtractImportStatements(string code)
    {
      // Collects the root module of each top-level import line, for example "numpy" from "import
      // numpy as np" and "os" from "from os.path import join".
      var imports = new List<string>();

      try
      {
        // Pattern to match import statements: import module_name or from module_name import ...
        var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

        foreach (var line in lines)
        {
          // Lines are matched only from their start after trimming, so "import a, b" yields just
          // "a", and relative forms such as "from .x import y" are not matched.
          var trimmedLine = line.Trim();
          if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.StartsWith("#"))
            continue;

          // Match "import module_name" or "import module_name as alias"
          var importMatch = System.Text.RegularExpressions.Regex.Match(trimmedLine, @"^import\s+([a-zA-Z_][a-zA-Z0-9_]*(?:\.[a-zA-Z_][a-zA-Z0-9_]*)*)");
          if (importMatch.Success)
          {
            var moduleName = importMatch.Groups[1].Value.Split('.')[0]; // Get root module
            if (!imports.Contains(moduleName))
              imports.Add(moduleName);
            continue;
          }

          // Match "from module_name import ..." or "from module_name.submodule import ..."
          var fromMatch = System.Text.RegularExpressions.Regex.Match(trimmedLine, @"^from\s+([a-zA-Z_][a-zA-Z0-9_]*(?:\.[a-zA-Z_][a-zA-Z0-9_]*)*)");
          if (fromMatch.Success)
          {
            var moduleName = fromMatch.Groups[1].Value.Split('.')[0]; // Get root module
            if (!imports.Contains(moduleName))
              imports.Add(moduleName);
            continue;
          }
        }
      }
      catch (Exception ex)
      {
        Serilog.Log.Warning(ex, "Failed to extract import statements from Python code");
      }

      // Duplicates were already skipped while collecting, so the list keeps first-seen order.
      return imports.Distinct().ToList();
    }

    /// <summary>
    /// Validates that all Python packages imported in the script code are available
    /// </summary>
    /// <param name="scriptCode">The Python script code to validate</param>
    /// <param name="scriptName">Script name for error reporting</param>
    /// <returns>CommandResult indicating validation success or failure with detailed error message</returns>
    private static TalroTix.Commands.CommandResult ValidatePackageDependencies(string scriptCode, string scriptName)
    {
      // Tries to import every non-listed module on the engine thread and reports the failures as
      // warnings with the matching pip package name. Success is false only when the check itself
      // throws.
      try
      {
        var imports = ExtractImportStatements(scriptCode);

        if (imports.Count == 0)
        {
          Serilog.Log.Debug("No imports found in script '{ScriptName}'", scriptName);
          return new TalroTix.Commands.CommandResult { Success = true, Message = "No dependencies to check" };
        }

        Serilog.Log.Debug("Found {ImportCount} imports in script '{ScriptName}': {Imports}",
          imports.Count, scriptName, string.Join(", ", imports));

        // Standard library modules that are always available
        var builtinModules = new HashSet<string>
        {
          "os", "sys", "json", "datetime", "time", "re", "math", "random",
          "collections", "itertools", "functools", "operator", "string",
          "io", "pathlib", "urllib", "http", "email", "html", "xml",
          "csv", "configparser", "logging", "unittest", "typing",
          "asyncio", "threading", "multiprocessing", "subprocess",
          "socket", "ssl", "hashlib", "hmac", "secrets", "uuid",
          "pickle", "copy", "weakref", "gc", "inspect", "importlib",
          "pkgutil", "modulefinder", "runpy", "ast", "dis", "code",
          "codeop", "compileall", "keyword", "token", "tokenize",
          "traceback", "linecache", "pdb", "profile", "pstats",
          "timeit", "trace", "cProfile"
        };

        // Package name mappings (import name -> pip package name)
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

        // The imports run through Dispatch because they call into Python. Names in the fixed
        // standard-library set are skipped; any other standard module, such as "struct", is
        // imported like a third-party one.
        return Dispatch(() =>
        {
          var missingPackagesInner = new List<string>();

          foreach (var importName in imports)
          {
            // Skip built-in modules
            if (builtinModules.Contains(importName))
            {
              Serilog.Log.Debug("Skipping built-in module: {ImportName}", importName);
              continue;
            }

            // Determine pip package name
            string packageName = packageMappings.ContainsKey(importName) ? packageMappings[importName] : importName;

            // Importing runs the module's top-level code. The import name maps to a pip name
            // through the table above, for example cv2 to opencv-python; unmapped names are used
            // as is.
            try
            {
              // Try to import the module
              using var _ = Py.Import(importName);
              Serilog.Log.Debug("Package '{ImportName}' is available", importName);
            }
            catch (PythonException pyEx)
            {
              // Any Python import error marks the package as missing; errors other than
              // missing-module ones are logged at warning level as well.
              if (pyEx.Message.Contains("ModuleNotFoundError") || pyEx.Message.Contains("ImportError"))
              {
                Serilog.Log.Debug("Missing package: import {ImportName} requires package {PackageName}", importName, packageName);
              }
              else
              {
                Serilog.Log.Warning(pyEx, "Error importing package {ImportName}: {Error}", importName, pyEx.Message);
              }
              missingPackagesInner.Add(packageName);
            }
            catch (Exception ex)
            {
              Serilog.Log.Warning(ex, "Unexpected error checking package {ImportName}: {Error}", importName, ex.Message);
              missingPackagesInner.Add(packageName);
            }
          }

          // If any packages are missing, return a warning instead of failure
          // Scripts can still load successfully with optional dependencies missing
          if (missingPackagesInner.Count > 0)
          {
            // Names are listed as found, so two imports that map to one package, such as Crypto
            // and pycrypto, name pycryptodome twice.
            var uniqueMissingPackages = string.Join(", ", missingPackagesInner);
            var installCommands = string.Join(", ", missingPackagesInner.Select(pkg => $"-installPythonPackage {pkg}"));

            return new TalroTix.Commands.CommandResult
            {
              Success = true,  // Script still loads successfully
              Message = $"Script loaded successfully. Optional packages missing: {uniqueMissingPackages}. Install them using: {installCommands}",
              Warnings = missingPackagesInner.Select(pkg => $"Package '{pkg}' not found - install with -installPythonPackage {pkg}").ToList()
            };
          }

          // All packages are available or it's just built-in modules
          return new TalroTix.Commands.CommandResult { Success = true, Message = "All dependencies are available" };
        });
      }
      catch (Exception ex)
      {
        Serilog.Log.Error(ex, "Failed to validate package dependencies for script '{ScriptName}'", scriptName);
        // AddPython reads only Warnings from this result, so the script continues to load after
        // this failure.
        return new TalroTix.Commands.CommandResult
        {
          Success = false,
          Message = $"Error validating dependencies: {ex.Message}",
          Errors = { ex.ToString() }
        }; // Allow script to continue if validation fails unexpectedly
      }
    }

    /// <summary>
    /// Uses the station base path when set, otherwise the application base directory, and creates
    /// the folder on every call; creation does nothing if it already exists.
    /// </summary>
    private static void EnsureScriptsDirectory()
    {
      if (string.IsNullOrEmpty(_scriptsDirectory))
      {
        var baseDir = string.IsNullOrEmpty(Station.StationRuntime.CFBasePath)
          ? AppContext.BaseDirectory ?? Directory.GetCurrentDirectory()
          : Station.StationRuntime.CFBasePath;
        _scriptsDirectory = Path.Combine(baseDir, "python_scripts");
      }

      Directory.CreateDirectory(_scriptsDirectory);
    }

    /// <summary>
    /// Must run on the engine thread inside a dispatched action, and only after _scriptsDirectory
    /// is set; it neither takes the GIL nor sets the folder itself.
    /// </summary>
    private static void EnsureSysPathIncludesScriptsDirectory()
    {
      if (_scriptsPathAddedToSysPath)
      {
        Log.Debug("Scripts directory already added to sys.path, skipping");
        return;
      }

      try
      {
        dynamic sys = Py.Import("sys");
        var scriptsPath = _scriptsDirectory!;
        bool pathFound = false;

        Log.Debug("Checking if scripts directory is in sys.path: {ScriptsDirectory}", scriptsPath);

        // Check if scripts path is already in sys.path
        foreach (dynamic path in sys.path)
        {
          // Entries are compared as exact strings, so the same folder written with a different
          // separator or letter case counts as absent.
          if (path.ToString() == scriptsPath)
          {
            pathFound = true;
            break;
          }
        }

        if (!pathFound)
        {
          sys.path.append(scriptsPath);
          Log.Information("Added scripts directory to sys.path: {ScriptsDirectory}", scriptsPath);
        }
        else
        {
          Log.Debug("Scripts directory already in sys.path: {ScriptsDirectory}", scriptsPath);
        }

        // The flag is set only after success; a failure is rethrown to the dispatching caller, and
        // the next call tries again.
        _scriptsPathAddedToSysPath = true;
      }
      catch (Exception ex)
      {
        Log.Warning(ex, "Failed to add scripts path to sys.path: {ScriptsDirectory}", _scriptsDirectory);
        throw; // Re-throw so we know if this is a problem
      }
    }

    /// <summary>
    /// Finds every "def name(" after trimming, nested functions and class methods included. For
    /// example, "    def helper(x):" yields "helper". A line starting "async def" is not matched.
    /// Duplicates keep their first position.
    /// </summary>
    private static List<string> ExtractFunctionNames(string code)
    {
      var functionNames = new List<string>();

      try
      {
        var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

        foreach (var line in lines)
        {
          var trimmedLine = line.Trim();
          if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.StartsWith("#"))
            continue;

          // The name must be followed by optional spaces and "(" on the same line.
          var funcMatch = System.Text.RegularExpressions.Regex.Match(trimmedLine, @"^\s*def\s+([A-Za-z_][A-Za-z0-9_]*)\s*\(");
          if (funcMatch.Success)
          {
            functionNames.Add(funcMatch.Groups[1].Value);
          }
        }
      }
      catch
      {
        // Ignore parsing errors
      }

      return functionNames.Distinct().ToList();
    }

    /// <summary>
    /// File errors are swallowed, so callers carry on whether or not the delete worked.
    /// </summary>
    private static void TryDeleteFileSafe(string path)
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
        // Ignore deletion errors
      }
    }

    /// <summary>
    /// Only lines that start with "#" in the first 10 lines are searched, and the header is matched
    /// in any letter case.
    /// </summary>
    private static string? ExtractScriptNameFromComment(string code)
    {
      try
      {
        // The name stops at the first non-identifier character, so "# Script Name: my-tool" yields
        // "my".
        var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

        // Look for "# Script Name: <scriptName>" in the first few lines
        foreach (var line in lines.Take(10))
        {
          var trimmedLine = line.Trim();
          if (trimmedLine.StartsWith("#"))
          {
            var match = System.Text.RegularExpressions.Regex.Match(
              trimmedLine,
              @"#\s*Script\s+Name\s*:\s*([A-Za-z_][A-Za-z0-9_]*)",
              System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (match.Success)
            {
              var scriptName = match.Groups[1].Value.Trim();
              Serilog.Log.Debug("Extracted script name from comment: {ScriptName}", scriptName);
              return scriptName;
            }
          }
        }

        Serilog.Log.Warning("No '# Script Name: <name>' comment found in Python code");
        return null;
      }
      catch (Exception ex)
      {
        Serilog.Log.Warning(ex, "Error extracting script name from comment");
        return null;
      }
    }

    /// <summary>
    /// Re-reads the combined file into the registries without clearing them first; names in the
    /// file overwrite existing entries and other entries stay.
    /// </summary>
    internal static void LoadPythonScriptsFromFile()
    {
      try
      {
        _pythonScriptsFilePath = TalroTix.Station.StationRuntime.ConfigPathPythonScripts;

        // A missing file is created empty, so a later save always has a file to replace.
        if (!File.Exists(_pythonScriptsFilePath))
        {
          Serilog.Log.Information("Python scripts file does not exist, creating empty file");
          File.WriteAllText(_pythonScriptsFilePath, "");
          return;
        }

        var content = File.ReadAllText(_pythonScriptsFilePath);
        if (string.IsNullOrWhiteSpace(content))
        {
          Serilog.Log.Information("Python scripts file is empty");
          return;
        }

        // Reset the scripts path flag so it gets added during script loading
        _scriptsPathAddedToSysPath = false;

        // Parsing also rewrites each per-script .py file and raises the registration events.
        ParsePythonScriptsFromFile(content);
        Serilog.Log.Information("Loaded {Count} Python scripts from file", _pythonScripts.Count);
      }
      catch (Exception ex)
      {
        Serilog.Log.Error(ex, "Failed to load Python scripts from file");
      }
    }

    /// Splits the scripts file into one chunk per `# Script Name:` header.
    /// The look-ahead keeps the header, and any comment lines directly above it, at the start of each chunk.
    private static readonly System.Text.RegularExpressions.Regex ScriptRecordBoundary =
      new(@"(?<!^[ \t]*#[^\r\n]*\r?\n)(?=^(?:[ \t]*#[^\r\n]*\r?\n)*[ \t]*(?:#[^\r\n]*)?#[ \t]*Script[ \t]+Name[ \t]*:[ \t]*[A-Za-z_])",
          System.Text.RegularExpressions.RegexOptions.IgnoreCase |
          System.Text.RegularExpressions.RegexOptions.Multiline |
          System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// For example, content "# Script Name: a\ndef f(): pass\n\n# Script Name: b\ndef g(): pass"
    /// splits into two chunks, a and b. Text before the first header becomes a chunk with no name
    /// and is skipped.
    /// </summary>
    private static void ParsePythonScriptsFromFile(string scriptsContent)
    {
      try
      {
        // One record per "# Script Name:" header, so one broken record does not
        // cost the rest of the file. The header must match exactly what
        // ExtractScriptNameFromComment accepts ("# Script Name: X") so a malformed
        // header cannot truncate the previous, valid script's body.
        var scripts = ScriptRecordBoundary.Split(scriptsContent);

        // Whitespace-only chunks, such as the blank lines between records, are dropped.
        foreach (var script in scripts)
        {
          if (!string.IsNullOrWhiteSpace(script.Trim()))
          {
            var scriptName = ExtractScriptNameFromComment(script);
            if (string.IsNullOrEmpty(scriptName))
            {
              Serilog.Log.Warning("Skipping Python script without valid name comment");
              continue;
            }

            // The registry and the .py file hold the trimmed chunk; function extraction and the
            // event below use the untrimmed one.
            _pythonScripts[scriptName] = script.Trim();

            var functions = ExtractFunctionNames(script);
            _scriptFunctions[scriptName] = functions;

            // Write individual script files only (do not save entire file here)
            EnsureScriptsDirectory();
            var filePath = Path.Combine(_scriptsDirectory!, scriptName + ".py");
            File.WriteAllText(filePath, script.Trim());

            // When Python is already initialized (e.g., MQTT config reload after startup),
            // ensure the scripts directory is on sys.path so imports work.
            if (_isInitialized)
            {
              try
              {
                // Dispatched once per script, but after the first success the cached flag makes
                // the rest return at once.
                Dispatch(() => EnsureSysPathIncludesScriptsDirectory());
              }
              catch (Exception ex)
              {
                Serilog.Log.Warning(ex, "Failed to add scripts directory to sys.path during loading");
              }
            }

            // Register functions
            foreach (var func in functions)
            {
              // Listeners get the untrimmed chunk, which may carry trailing blank lines that the
              // registry copy lacks.
              OnFunctionRegistered?.Invoke(scriptName, func, script);
            }

            Serilog.Log.Debug("Loaded Python script: {ScriptName} with {FunctionCount} functions", scriptName, functions.Count);
          }
        }
      }
      catch (Exception ex)
      {
        Serilog.Log.Error(ex, "Failed to parse Python scripts from file content");
      }
    }

    /// <summary>
    /// Writes the whole combined file from the registry on each save; blank sources are left out.
    /// </summary>
    internal static void SavePythonScriptsToFile()
    {
      try
      {
        if (string.IsNullOrEmpty(_pythonScriptsFilePath))
        {
          _pythonScriptsFilePath = TalroTix.Station.StationRuntime.ConfigPathPythonScripts;
        }

        var scriptsToSave = new List<string>();
        foreach (var script in _pythonScripts.Values)
        {
          if (!string.IsNullOrWhiteSpace(script))
          {
            scriptsToSave.Add(script.Trim());
          }
        }

        // Records are joined by one empty line; two scripts A and B become "A", newline, newline,
        // "B". Parsing splits them again at their headers.
        var content = string.Join(Environment.NewLine + Environment.NewLine, scriptsToSave);
        File.WriteAllText(_pythonScriptsFilePath, content);
        Serilog.Log.Debug("Saved {Count} Python scripts to file", _pythonScripts.Count);
      }
      catch (Exception ex)
      {
        Serilog.Log.Error(ex, "Failed to save Python scripts to file");
      }
    }

    /// <summary>
    /// Empties the registries, the combined file, each per-script file and, in-process, each module
    /// entry. Unlike RemoveScript, it raises no OnFunctionRemoved events.
    /// </summary>
    public static TalroTix.Commands.CommandResult RemoveAllPythonScripts()
    {
      var result = new TalroTix.Commands.CommandResult();

      try
      {
        lock (_lock)
        {
          // Store list of scripts to remove from Python runtime
          var scriptNames = _pythonScripts.Keys.ToList();

          // Clear managed collections
          _pythonScripts.Clear();
          _scriptFunctions.Clear();

          // Clear the scripts file
          if (!string.IsNullOrEmpty(_pythonScriptsFilePath))
          {
            // The combined file is emptied only if its path was set by an earlier load or save.
            File.WriteAllText(_pythonScriptsFilePath, "");
          }

          // Delete individual script files
          EnsureScriptsDirectory();
          foreach (var scriptName in scriptNames)
          {
            var filePath = Path.Combine(_scriptsDirectory!, scriptName + ".py");
            TryDeleteFileSafe(filePath);
          }

          // Remove from Python runtime if initialized
          if (_isInitialized)
          {
            // Each pop has its own try, so one failing name does not stop the others.
            Dispatch(() =>
            {
              foreach (var scriptName in scriptNames)
              {
                try
                {
                  PythonEngine.RunSimpleString($@"import sys; sys.modules.pop('{scriptName}', None)");
                }
                catch (Exception ex)
                {
                  Serilog.Log.Warning(ex, "Failed to remove script {ScriptName} from Python runtime", scriptName);
                }
              }
            });
          }

          result.Success = true;
          result.Message = "All Python scripts removed successfully.";
          Serilog.Log.Information("All Python scripts removed successfully");
        }
      }
      catch (Exception ex)
      {
        result.Success = false;
        result.Message = $"Failed to remove all Python scripts: {ex.Message}";
        result.Errors.Add(ex.ToString());
        Serilog.Log.Error(ex, "Failed to remove all Python scripts");
      }

      return result;
    }
  }
}
