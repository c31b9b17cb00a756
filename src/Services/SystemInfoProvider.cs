/*
 * Collects host operating-system and Python runtime details into one shared snapshot and hands out
 * copies of it. Initialize builds the snapshot under a lock. UpdatePythonInfo refreshes only the
 * Python part and the timestamp, and does nothing before Initialize has run. GetSystemInfo returns
 * a deep copy, or an empty object before Initialize, so callers cannot change the shared state. OS
 * details come from RuntimeInformation plus per-platform probes (/etc/os-release or /proc/version
 * on Linux, sw_vers on macOS), and Python details come from PythonExecutor, PythonEmbeddedRuntime,
 * an environment variable and trial launches of common interpreter names.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using TalroTix.Python;
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using Serilog;

namespace TalroTix.Services
{
    public static class SystemInfoProvider
    {
        private const String SYSTEM_INFO_TOPIC = "$SYS/os";
        /// <summary>
        /// Null until Initialize runs. Every read and write happens under _lock.
        /// </summary>
        private static SystemInfo _systemInfo;
        private static readonly Object _lock = new Object();

        public static void Initialize()
        {
            lock (_lock)
            {
                // The probes, including process launches, run while the lock is held, so
                // concurrent GetSystemInfo calls wait until they finish.
                _systemInfo = new SystemInfo
                {
                    OperatingSystem = GetOperatingSystem(),
                    PythonInfo = GetPythonInfo(),
                    Timestamp = DateTime.UtcNow
                };

                Serilog.Log.Information("System Info Provider initialized (OS metadata for /info endpoint)");
            }
        }

        public static void UpdatePythonInfo()
        {
            lock (_lock)
            {
                // Before Initialize there is no snapshot to update, and the call is a no-op.
                if (_systemInfo != null)
                {
                    _systemInfo.PythonInfo = GetPythonInfo();
                    _systemInfo.Timestamp = DateTime.UtcNow;
                }
            }
        }

        public static SystemInfo GetSystemInfo()
        {
            lock (_lock)
            {
                // Callers receive a copy, so later updates never show up in an object already
                // handed out.
                return _systemInfo?.Clone() ?? new SystemInfo();
            }
        }

        /// <summary>
        /// Gets operating system information
        /// </summary>
        private static OperatingSystemInfo GetOperatingSystem()
        {
            var osInfo = new OperatingSystemInfo
            {
                Platform = RuntimeInformation.OSDescription,
                Architecture = RuntimeInformation.OSArchitecture.ToString(),
                Framework = RuntimeInformation.FrameworkDescription,
                ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString()
            };

            // Determine OS type and version
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                osInfo.Type = "Windows";
                // On Windows the version is the numeric OS version, not a product name.
                osInfo.Version = Environment.OSVersion.Version.ToString();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                osInfo.Type = "Linux";
                osInfo.Version = GetLinuxVersion();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                osInfo.Type = "macOS";
                osInfo.Version = GetMacOSVersion();
            }
            else
            {
                osInfo.Type = "Unknown";
                osInfo.Version = "Unknown";
            }

            return osInfo;
        }

        /// <summary>
        /// Gets Python information
        /// </summary>
        private static PythonInfo GetPythonInfo()
        {
            // Every text field starts as "N/A", so the caller always sees a value even when Python
            // is missing.
            var pythonInfo = new PythonInfo
            {
                IsAvailable = PythonExecutor.IsPythonAvailable(),
                Version = "N/A",
                ExecutablePath = "N/A",
                DllPath = "N/A",
                EmbeddedRuntimeAvailable = false,
                EmbeddedRuntimePath = "N/A"
            };

            if (pythonInfo.IsAvailable)
            {
                // The interpreter version and path are probed only when PythonExecutor reports
                // Python as available. ExecutablePath holds a bare command name from
                // FindPythonExecutable, not a full path.
                pythonInfo.Version = PythonExecutor.GetPythonVersion() ?? "N/A";
                pythonInfo.ExecutablePath = FindPythonExecutable() ?? "N/A";
                pythonInfo.DllPath = Environment.GetEnvironmentVariable("PYTHONNET_PYDLL") ?? "N/A";
            }

            // Check for embedded runtime
            pythonInfo.EmbeddedRuntimeAvailable = PythonEmbeddedRuntime.IsEmbeddedPythonAvailable();
            if (pythonInfo.EmbeddedRuntimeAvailable)
            {
                pythonInfo.EmbeddedRuntimePath = PythonEmbeddedRuntime.GetPythonExecutablePath() ?? "N/A";
            }

            return pythonInfo;
        }

        /// <summary>
        /// Gets Linux distribution version
        /// </summary>
        private static String GetLinuxVersion()
        {
            try
            {
                // Try to read from /etc/os-release
                if (File.Exists("/etc/os-release"))
                {
                    var lines = File.ReadAllLines("/etc/os-release");
                    foreach (var line in lines)
                    {
                        if (line.StartsWith("PRETTY_NAME="))
                        {
                            // "PRETTY_NAME=" is 12 characters, so the rest of the line is kept
                            // with its surrounding quotes trimmed. For example,
                            // PRETTY_NAME="Example Linux 1.0" yields Example Linux 1.0.
                            return line.Substring(12).Trim('"');
                        }
                    }
                }
                
                // Fallback to /proc/version
                if (File.Exists("/proc/version"))
                {
                    // Used only when os-release is missing or has no PRETTY_NAME line; it returns
                    // the whole kernel banner.
                    return File.ReadAllText("/proc/version").Trim();
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to get Linux version");
            }

            // Reached when neither file gives a value or a read throws.
            return Environment.OSVersion.Version.ToString();
        }

        /// <summary>
        /// Gets macOS version
        /// </summary>
        private static String GetMacOSVersion()
        {
            try
            {
                var processInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "sw_vers",
                    Arguments = "-productVersion",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                using var process = System.Diagnostics.Process.Start(processInfo);
                if (process != null)
                {
                    // Output is read to the end before WaitForExit, so the child process cannot
                    // stall on a full output pipe.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    // Any failure, or a null process, falls through to the numeric OS version.
                    return output.Trim();
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to get macOS version");
            }

            return Environment.OSVersion.Version.ToString();
        }

        /// <summary>
        /// Gets Python version by executing python --version
        /// </summary>
        private static String GetPythonVersionFromExecutable()
        {
            try
            {
                var pythonExecutable = FindPythonExecutable();
                if (!String.IsNullOrEmpty(pythonExecutable))
                {
                    var processInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = pythonExecutable,
                        Arguments = "--version",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    using var process = System.Diagnostics.Process.Start(processInfo);
                    if (process != null)
                    {
                        var output = process.StandardOutput.ReadToEnd();
                        var error = process.StandardError.ReadToEnd();
                        process.WaitForExit();

                        // Python version can be output to stdout or stderr depending on the version
                        var version = !String.IsNullOrEmpty(output) ? output : error;
                        return version.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to get Python version from executable");
            }

            return null;
        }

        /// <summary>
        /// Finds Python executable path
        /// </summary>
        private static String FindPythonExecutable()
        {
            // Try common Python executable names
            var commonNames = new[] { "python", "python3", "python.exe", "python3.exe" };
            
            // Names are tried in the listed order. The first one that exits with code 0 within a
            // second is returned, and launch failures move on to the next name.
            foreach (var name in commonNames)
            {
                try
                {
                    var processInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = name,
                        Arguments = "--version",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    using var process = System.Diagnostics.Process.Start(processInfo);
                    if (process != null)
                    {
                        // If the process is still running after the second, HasExited is false and
                        // the name counts as not found.
                        process.WaitForExit(1000); // Wait max 1 second
                        if (process.HasExited && process.ExitCode == 0)
                        {
                            return name;
                        }
                    }
                }
                catch
                {
                    // Continue to next name
                }
            }

            // Null when no name succeeds; GetPythonInfo turns that into "N/A".
            return null;
        }
    }

    /// <summary>
    /// System information class that matches the $SYS/os topic payload
    /// </summary>
    public class SystemInfo
    {
        public OperatingSystemInfo OperatingSystem { get; set; }
        public PythonInfo PythonInfo { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Copies the nested objects as well, so a clone shares no mutable state with the snapshot;
        /// the strings inside can be shared because they are immutable.
        /// </summary>
        public SystemInfo Clone()
        {
            return new SystemInfo
            {
                OperatingSystem = OperatingSystem?.Clone(),
                PythonInfo = PythonInfo?.Clone(),
                Timestamp = Timestamp
            };
        }
    }

    /// <summary>
    /// Operating system information
    /// </summary>
    public class OperatingSystemInfo
    {
        public String Type { get; set; }
        public String Version { get; set; }
        public String Platform { get; set; }
        public String Architecture { get; set; }
        public String Framework { get; set; }
        public String ProcessArchitecture { get; set; }

        /// <summary>
        /// Copies each property. Every property is a string, so this copy is fully independent.
        /// </summary>
        public OperatingSystemInfo Clone()
        {
            return new OperatingSystemInfo
            {
                Type = Type,
                Version = Version,
                Platform = Platform,
                Architecture = Architecture,
                Framework = Framework,
                ProcessArchitecture = ProcessArchitecture
            };
        }
    }

    /// <summary>
    /// Python information
    /// </summary>
    public class PythonInfo
    {
        public Boolean IsAvailable { get; set; }
        public String Version { get; set; }
        public String ExecutablePath { get; set; }
        public String DllPath { get; set; }
        public Boolean EmbeddedRuntimeAvailable { get; set; }
        public String EmbeddedRuntimePath { get; set; }

        /// <summary>
        /// Copies each property of the Python details, so the copy is independent of the shared
        /// snapshot.
        /// </summary>
        public PythonInfo Clone()
        {
            return new PythonInfo
            {
                IsAvailable = IsAvailable,
                Version = Version,
                ExecutablePath = ExecutablePath,
                DllPath = DllPath,
                EmbeddedRuntimeAvailable = EmbeddedRuntimeAvailable,
                EmbeddedRuntimePath = EmbeddedRuntimePath
            };
        }
    }
}
