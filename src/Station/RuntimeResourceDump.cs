/*
 * Gathers a point-in-time picture of process memory, runtime identity, GC state and configuration,
 * thread pool limits, container hints, selected environment variables and Linux cgroup files.
 * Collect calls one collector per section and assembles the results into a
 * RuntimeResourceSnapshot. The collectors share no state, so their order does not matter. Process
 * and GC readings put an exception message in Error instead of throwing, while configuration,
 * environment and cgroup reads swallow failures and keep whatever they gathered. ReadCgroupLimits
 * reuses the raw cgroup map and turns it into CPU cores and a memory byte ceiling, preferring the
 * process's own cgroup over the root files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using Serilog;

namespace TalroTix.Station
{
    /// <summary>
    /// Live runtime snapshot for leak triage: process memory, GC/thread pool configuration,
    /// and container resource-limit signals. Nothing here is persisted — every call reads
    /// the current process state.
    /// </summary>
    public static class RuntimeResourceDump
    {
        /// <summary>
        /// Each call reads live state afresh, so two calls can differ as collection counts and
        /// completed work items keep moving. The runtime and thread pool sections have no exception
        /// handling of their own, so a failure there escapes Collect.
        /// </summary>
        public static RuntimeResourceSnapshot Collect()
        {
            return new RuntimeResourceSnapshot
            {
                Process = CollectProcess(),
                Runtime = CollectRuntime(),
                Gc = CollectGc(),
                ThreadPool = CollectThreadPool(),
                Container = CollectContainerSignals(),
                DotNetEnv = CollectDotNetEnv(),
                Cgroup = CollectCgroup()
            };
        }

        private static ProcessResourceInfo CollectProcess()
        {
            try
            {
                // The using declaration disposes the Process object when the method returns,
                // releasing the handle it holds after the values have been read into the result.
                using var p = System.Diagnostics.Process.GetCurrentProcess();
                return new ProcessResourceInfo
                {
                    Pid = p.Id,
                    WorkingSetBytes = p.WorkingSet64,
                    PrivateMemoryBytes = p.PrivateMemorySize64,
                    VirtualMemoryBytes = p.VirtualMemorySize64
                };
            }
            catch (Exception ex)
            {
                // On failure only Error is set, and Pid and the byte counts stay 0, so a zero here
                // means unread rather than empty.
                return new ProcessResourceInfo { Error = ex.Message };
            }
        }

        private static RuntimeInfo CollectRuntime()
        {
            return new RuntimeInfo
            {
                OsDescription = RuntimeInformation.OSDescription,
                OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
                FrameworkDescription = RuntimeInformation.FrameworkDescription,
                RuntimeIdentifier = RuntimeInformation.RuntimeIdentifier,
                ProcessorCount = Environment.ProcessorCount,
                Is64BitProcess = Environment.Is64BitProcess,
                EnableWriteXorExecute = ResolveEnableWriteXorExecute()
            };
        }

        /// <summary>
        /// Resolves DOTNET_EnableWriteXorExecute from both the DOTNET_ env var and the
        /// runtimeconfig / AppContext knob it maps to (System.Runtime.EnableWriteXorExecute).
        /// Defaults to true when neither is set.
        /// </summary>
        private static bool ResolveEnableWriteXorExecute()
        {
            // DOTNET_ is checked first and the COMPlus_ prefix only when that is missing or blank.
            // A value that is set but unparsable, such as "yes", falls through to the AppContext
            // lookup instead of failing.
            var envValue = Environment.GetEnvironmentVariable("DOTNET_EnableWriteXorExecute");
            if (string.IsNullOrWhiteSpace(envValue))
            {
                envValue = Environment.GetEnvironmentVariable("COMPlus_EnableWriteXorExecute");
            }
            if (!string.IsNullOrWhiteSpace(envValue) &&
                TryParseBooleanConfiguration(envValue, hex: true, out var fromEnv))
            {
                return fromEnv;
            }
            // AppContext data may be a real bool or a runtimeconfig string. Strings are parsed as
            // decimal, so "0" gives false and "2" gives true, and anything else gives the default.
            return AppContext.GetData("System.Runtime.EnableWriteXorExecute") switch
            {
                bool flag => flag,
                string raw when TryParseBooleanConfiguration(raw, hex: false, out var parsed) => parsed,
                _ => true // runtime default is on
            };
        }

        private static GcResourceInfo CollectGc()
        {
            // Configuration and collection counts are gathered before the try so the fallback
            // result below can still carry them when GetGCMemoryInfo throws.
            var config = CollectGcConfiguration();
            var collections = CollectGcCollectionCounts();
            try
            {
                // GetGCMemoryInfo describes the last garbage collection, so heap, fragmentation
                // and generation reflect that moment rather than the instant of this call.
                var mem = GC.GetGCMemoryInfo();
                return new GcResourceInfo
                {
                    IsServerGc = System.Runtime.GCSettings.IsServerGC,
                    LatencyMode = System.Runtime.GCSettings.LatencyMode.ToString(),
                    LargeObjectHeapCompactionMode = System.Runtime.GCSettings.LargeObjectHeapCompactionMode.ToString(),
                    TotalAvailableMemoryBytes = mem.TotalAvailableMemoryBytes,
                    HighMemoryLoadThresholdBytes = mem.HighMemoryLoadThresholdBytes,
                    HeapSizeBytes = mem.HeapSizeBytes,
                    MemoryLoadBytes = mem.MemoryLoadBytes,
                    TotalCommittedBytes = mem.TotalCommittedBytes,
                    FragmentedBytes = mem.FragmentedBytes,
                    Generation = mem.Generation,
                    PauseTimePercentage = mem.PauseTimePercentage,
                    TotalPauseDurationMs = GC.GetTotalPauseDuration().TotalMilliseconds,
                    CollectionCounts = collections,
                    Configuration = config
                };
            }
            catch (Exception ex)
            {
                // The memory-info and pause fields are left at 0 here; only the GCSettings values,
                // counts and configuration survive the failure.
                return new GcResourceInfo
                {
                    IsServerGc = System.Runtime.GCSettings.IsServerGC,
                    LatencyMode = System.Runtime.GCSettings.LatencyMode.ToString(),
                    LargeObjectHeapCompactionMode = System.Runtime.GCSettings.LargeObjectHeapCompactionMode.ToString(),
                    CollectionCounts = collections,
                    Configuration = config,
                    Error = ex.Message
                };
            }
        }

        private static GcCollectionCounts CollectGcCollectionCounts()
        {
            // Counts are cumulative since process start, and collecting an older generation also
            // counts for the younger ones, so Gen0 >= Gen1 >= Gen2.
            return new GcCollectionCounts
            {
                Gen0 = GC.CollectionCount(0),
                Gen1 = GC.CollectionCount(1),
                Gen2 = GC.CollectionCount(2)
            };
        }

        private static Dictionary<string, object> CollectGcConfiguration()
        {
            // Keys compare case-insensitively, so a later key differing only in case overwrites an
            // earlier one instead of sitting beside it.
            var config = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var raw = GC.GetConfigurationVariables();
                foreach (var kv in raw)
                {
                    if (string.IsNullOrEmpty(kv.Key))
                    {
                        continue;
                    }
                    // Values are normalized so the map holds only strings, bools and numeric
                    // primitives.
                    config[kv.Key] = NormalizeConfigValue(kv.Value);
                }
            }
            catch
            {
                // GC.GetConfigurationVariables may be unavailable under some native hosts.
            }

            // Surface the resolved server-GC knob.
            var serverGc = ResolveConfiguredServerGc();
            if (serverGc.HasValue)
            {
                // Because the dictionary ignores case, this replaces any ServerGC entry the GC
                // reported with the value resolved from the environment and runtimeconfig. When
                // nothing is configured, the GC's own entry, if any, stays.
                config["ServerGC"] = serverGc.Value;
            }

            return config;
        }

        /// <summary>
        /// Resolves the server-GC opt-in from the DOTNET_gcServer / COMPlus_gcServer env vars
        /// and the System.GC.Server runtimeconfig knob. Returns null when none is set.
        /// </summary>
        private static bool? ResolveConfiguredServerGc()
        {
            // Same lookup order as the write-xor-execute knob: DOTNET_gcServer, then
            // COMPlus_gcServer, then the System.GC.Server AppContext entry. Environment values are
            // parsed as hex, so "0x1" and "1" both mean true.
            var envValue = Environment.GetEnvironmentVariable("DOTNET_gcServer");
            if (string.IsNullOrWhiteSpace(envValue))
            {
                envValue = Environment.GetEnvironmentVariable("COMPlus_gcServer");
            }
            if (!string.IsNullOrWhiteSpace(envValue) &&
                TryParseBooleanConfiguration(envValue, hex: true, out var fromEnv))
            {
                return fromEnv;
            }
            switch (AppContext.GetData("System.GC.Server"))
            {
                case bool flag:
                    return flag;
                case string raw when TryParseBooleanConfiguration(raw, hex: false, out var parsed):
                    return parsed;
            }
            // Null rather than false signals that nothing configured server GC, letting the caller
            // leave the ServerGC entry out.
            return null;
        }

        /// <summary>
        /// bool.TryParse runs first, so "true" or "False" succeed in either mode; only then is a
        /// number tried. For example, hex mode turns "0x10" into "10", parses 16 and yields true,
        /// decimal mode turns "0" into false, and "on" fails in both modes with value false.
        /// </summary>
        private static bool TryParseBooleanConfiguration(string raw, bool hex, out bool value)
        {
            raw = raw.Trim();
            if (bool.TryParse(raw, out value))
            {
                return true;
            }
            if (hex && raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                // The prefix is stripped only in hex mode because NumberStyles.HexNumber does not
                // accept "0x" itself. In decimal mode "0x1" simply fails to parse.
                raw = raw[2..];
            }
            // Environment knobs are read as hex (with or without 0x), runtimeconfig values as decimal.
            var styles = hex ? NumberStyles.HexNumber : NumberStyles.Integer;
            if (long.TryParse(raw, styles, CultureInfo.InvariantCulture, out var flag))
            {
                // Any nonzero number counts as true, including negative values in decimal mode.
                value = flag != 0;
                return true;
            }
            value = false;
            return false;
        }

        private static object NormalizeConfigValue(object value)
        {
            // Strings, bools and numeric primitives keep their type. Any other object becomes its
            // invariant-culture string, and null becomes an empty string.
            return value switch
            {
                null => "",
                string s => s,
                bool b => b,
                byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal => value,
                _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
            };
        }

        private static ThreadPoolResourceInfo CollectThreadPool()
        {
            // The three reads are separate calls, so together they are not one atomic snapshot.
            // The available counts are the configured maximum minus the threads currently active,
            // for each pool kind.
            ThreadPool.GetMinThreads(out var minWorker, out var minIocp);
            ThreadPool.GetMaxThreads(out var maxWorker, out var maxIocp);
            ThreadPool.GetAvailableThreads(out var availWorker, out var availIocp);
            return new ThreadPoolResourceInfo
            {
                MinWorker = minWorker,
                MinIocp = minIocp,
                MaxWorker = maxWorker,
                MaxIocp = maxIocp,
                AvailableWorker = availWorker,
                AvailableIocp = availIocp,
                ThreadCount = ThreadPool.ThreadCount,
                PendingWorkItemCount = ThreadPool.PendingWorkItemCount,
                CompletedWorkItemCount = ThreadPool.CompletedWorkItemCount
            };
        }

        private static ContainerSignalInfo CollectContainerSignals()
        {
            // Values are raw environment strings, null when unset. Both spellings of the
            // running-in-container variable are read. DockerEnvFileExists only checks for the
            // marker file at the filesystem root.
            return new ContainerSignalInfo
            {
                DotNetRunningInContainer = Environment.GetEnvironmentVariable("DOTNET_RunningInContainer"),
                DotNetRunningInContainerUpper = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"),
                KubernetesServiceHost = Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST"),
                DockerEnvFileExists = File.Exists("/.dockerenv")
            };
        }

        private static Dictionary<string, string> CollectDotNetEnv()
        {
            var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // GetEnvironmentVariables returns a non-generic IDictionary, hence the
                // DictionaryEntry loop and the ToString calls on key and value.
                foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
                {
                    var key = entry.Key?.ToString();
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }
                    // All names are matched case-insensitively: three prefixes and two exact
                    // names. Unset values are stored as empty strings.
                    if (key.StartsWith("DOTNET_GC", StringComparison.OrdinalIgnoreCase) ||
                        key.StartsWith("DOTNET_ThreadPool", StringComparison.OrdinalIgnoreCase) ||
                        key.StartsWith("COMPlus_", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(key, "DOTNET_EnableWriteXorExecute", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(key, "DOTNET_SYSTEM_GLOBALIZATION_INVARIANT", StringComparison.OrdinalIgnoreCase))
                    {
                        env[key] = entry.Value?.ToString() ?? "";
                    }
                }
            }
            catch
            {
                // ignore — some hosts may not surface env listing
            }
            return env;
        }

        /// <summary>
        /// Reads effective cgroup CPU/memory limits (bytes / vCPU cores) when running under
        /// a container controller. Returns empty limits when none are discoverable (bare metal).
        /// </summary>
        public static CgroupLimits ReadCgroupLimits()
        {
            // CollectCgroup already returns an empty map off Linux, but returning early skips that
            // call. default leaves both CpuQuota and MemLimit null, the same result as a Linux
            // host with no limits.
            if (!OperatingSystem.IsLinux())
            {
                return default;
            }
            return ParseCgroupLimits(CollectCgroup());
        }

        internal static CgroupLimits ParseCgroupLimits(IReadOnlyDictionary<string, string> raw)
        {
            // Sources are tried in order and the first non-null one wins: the process's own v2
            // cpu.max, the root v2 cpu.max, then the process's own and the root v1 quota/period
            // pair. For example, a self entry "max 100000" gives null, so a root cpu.max of
            // "150000 100000" is used and gives 1.5.
            var cpuMax = ParseCpuMax(Find(raw, "self.cpu.max"))
                         ?? ParseCpuMax(Find(raw, "cpu.max"))
                         ?? ParseCfsQuota(Find(raw, "self.cpu.cfs_quota_us"), Find(raw, "self.cpu.cfs_period_us"))
                         ?? ParseCfsQuota(Find(raw, "cpu.cfs_quota_us"), Find(raw, "cpu.cfs_period_us"));

            // Memory follows the same precedence: own v2 memory.max, root v2 memory.max, own v1
            // limit, then root v1 limit. Unlimited markers parse to null so the next source is
            // consulted.
            var memLimit = ParseMemoryLimit(Find(raw, "self.memory.max"))
                           ?? ParseMemoryLimit(Find(raw, "memory.max"))
                           ?? ParseMemoryLimit(Find(raw, "self.memory.limit_in_bytes"))
                           ?? ParseMemoryLimit(Find(raw, "memory.limit_in_bytes"));

            return new CgroupLimits(cpuMax, memLimit);
        }

        /// <summary>
        /// Raw keys have the form "label (path)", so matching the label plus " (" finds an entry
        /// whatever its path, while "cpu.max" never matches "self.cpu.max". When several keys share
        /// a label, the first one enumerated is returned.
        /// </summary>
        private static string? Find(IReadOnlyDictionary<string, string> raw, string label)
        {
            var prefix = label + " (";
            foreach (var kv in raw)
            {
                if (kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return kv.Value;
                }
            }
            return null;
        }

        private static double? ParseCpuMax(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            // cgroup v2 cpu.max holds "quota period", e.g. "200000 100000". A quota of "max" means
            // no CPU limit, and a value with fewer than two fields is unusable.
            var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts[0] == "max")
            {
                return null;
            }
            return ParseCfsQuota(parts[0], parts[1]);
        }

        private static double? ParseCfsQuota(string? quota, string? period)
        {
            // Both values must be positive integers. v1 writes -1 as the quota when unlimited,
            // which fails the q <= 0 test. Example: quota 50000 over period 100000 gives 0.5
            // cores.
            if (!long.TryParse(quota, NumberStyles.Integer, CultureInfo.InvariantCulture, out var q) ||
                !long.TryParse(period, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ||
                q <= 0 || p <= 0)
            {
                return null;
            }
            return (double)q / (double)p;
        }

        private static long? ParseMemoryLimit(string? value)
        {
            // v2 writes "max" when there is no memory limit.
            if (string.IsNullOrWhiteSpace(value) || value == "max")
            {
                return null;
            }
            // cgroup v1 uses 9223372036854771712 (~9.2e18) as unlimited — ignore sentinels.
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) || v <= 0)
            {
                return null;
            }
            // Values at or above 2^62 (about 4.6e18 bytes) are treated as unlimited, which covers
            // the v1 sentinel. Anything smaller is returned as a byte count, e.g. "536870912"
            // gives 512 MiB.
            return v < (1L << 62) ? v : null;
        }

        private static Dictionary<string, string> CollectCgroup()
        {
            // Ordinal keys match the ordinal prefix test in Find. A missing file adds no entry at
            // all, so an absent key means the file was not found or could not be read.
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!OperatingSystem.IsLinux())
            {
                return result;
            }

            // Root v2 files come first, then the v1 per-controller mounts, and whichever layout is
            // absent adds no entries. memory.high and the cpuset entries are collected for display
            // only; ParseCgroupLimits never reads them.
            TryReadFile(result, "cpu.max", "/sys/fs/cgroup/cpu.max");
            TryReadFile(result, "memory.max", "/sys/fs/cgroup/memory.max");
            TryReadFile(result, "memory.high", "/sys/fs/cgroup/memory.high");
            TryReadFile(result, "cpuset.cpus", "/sys/fs/cgroup/cpuset.cpus");
            TryReadFile(result, "cpu.cfs_quota_us", "/sys/fs/cgroup/cpu/cpu.cfs_quota_us");
            TryReadFile(result, "cpu.cfs_period_us", "/sys/fs/cgroup/cpu/cpu.cfs_period_us");
            TryReadFile(result, "memory.limit_in_bytes", "/sys/fs/cgroup/memory/memory.limit_in_bytes");
            TryReadFile(result, "cpuset.cpus(v1)", "/sys/fs/cgroup/cpuset/cpuset.cpus");

            // Adds "self."-prefixed entries for the cgroup this process belongs to, which
            // ParseCgroupLimits prefers over the root files read above.
            TryReadSelfCgroupPaths(result);

            return result;
        }

        private static void TryReadSelfCgroupPaths(Dictionary<string, string> result)
        {
            try
            {
                if (!File.Exists("/proc/self/cgroup"))
                {
                    return;
                }
                foreach (var line in File.ReadLines("/proc/self/cgroup"))
                {
                    // Each line is "hierarchy-id:controllers:path", and limiting the split to
                    // three parts keeps any colons inside the path intact.
                    var parts = line.Split(':', 3);
                    if (parts.Length < 3)
                    {
                        continue;
                    }
                    var controllers = parts[1];
                    var path = parts[2];
                    // A path of "/" would point back at the root files already read, so it is
                    // skipped along with empty paths.
                    if (string.IsNullOrEmpty(path) || path == "/")
                    {
                        continue;
                    }

                    // An empty controller list marks the v2 unified entry, e.g. "0::/app.slice",
                    // whose files sit directly under /sys/fs/cgroup plus that path.
                    if (string.IsNullOrEmpty(controllers))
                    {
                        var baseDir = "/sys/fs/cgroup" + path;
                        TryReadFile(result, "self.cpu.max", Path.Combine(baseDir, "cpu.max"));
                        TryReadFile(result, "self.memory.max", Path.Combine(baseDir, "memory.max"));
                        TryReadFile(result, "self.cpuset.cpus", Path.Combine(baseDir, "cpuset.cpus"));
                        continue;
                    }

                    // v1 lines name their controllers, e.g. "4:cpu,cpuacct:/app". The leading
                    // slash is trimmed because Path.Combine would otherwise discard the mount
                    // prefix and return the bare path.
                    if (controllers.Contains("cpu", StringComparison.Ordinal))
                    {
                        var baseDir = Path.Combine("/sys/fs/cgroup/cpu", path.TrimStart('/'));
                        TryReadFile(result, "self.cpu.cfs_quota_us", Path.Combine(baseDir, "cpu.cfs_quota_us"));
                        TryReadFile(result, "self.cpu.cfs_period_us", Path.Combine(baseDir, "cpu.cfs_period_us"));
                    }
                    else if (controllers.Contains("memory", StringComparison.Ordinal))
                    {
                        var baseDir = Path.Combine("/sys/fs/cgroup/memory", path.TrimStart('/'));
                        TryReadFile(result, "self.memory.limit_in_bytes", Path.Combine(baseDir, "memory.limit_in_bytes"));
                    }
                }
            }
            catch
            {
                // best-effort only
            }
        }

        private static void TryReadFile(Dictionary<string, string> result, string label, string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }
                // Contents are trimmed so trailing newlines do not break later numeric parsing. A
                // file that vanishes or cannot be read after the Exists check is ignored by the
                // catch.
                result[label + " (" + path + ")"] = File.ReadAllText(path).Trim();
            }
            catch
            {
                // best-effort
            }
        }
    }

    /// <summary>Effective cgroup ceilings — cpu is cores (quota / period), mem is bytes.</summary>
    public readonly record struct CgroupLimits(double? CpuQuota, long? MemLimit);

    /// <summary>
    /// Every section is nullable, but Collect assigns each one; partial data is shown by an Error
    /// property where the section has one.
    /// </summary>
    public sealed class RuntimeResourceSnapshot
    {
        public ProcessResourceInfo? Process { get; init; }
        public RuntimeInfo? Runtime { get; init; }
        public GcResourceInfo? Gc { get; init; }
        public ThreadPoolResourceInfo? ThreadPool { get; init; }
        public ContainerSignalInfo? Container { get; init; }
        public Dictionary<string, string>? DotNetEnv { get; init; }
        /// <summary>
        /// Keys are "label (path)" strings and values are the trimmed file contents; empty off
        /// Linux.
        /// </summary>
        public Dictionary<string, string>? Cgroup { get; init; }
    }

    public sealed class ProcessResourceInfo
    {
        public int Pid { get; init; }
        public long WorkingSetBytes { get; init; }
        public long PrivateMemoryBytes { get; init; }
        public long VirtualMemoryBytes { get; init; }
        public string? Error { get; init; }
    }

    public sealed class RuntimeInfo
    {
        public string OsDescription { get; init; }
        public string OsArchitecture { get; init; }
        public string ProcessArchitecture { get; init; }
        public string FrameworkDescription { get; init; }
        public string RuntimeIdentifier { get; init; }
        public int ProcessorCount { get; init; }
        public bool Is64BitProcess { get; init; }
        public bool EnableWriteXorExecute { get; init; }
    }

    /// <summary>
    /// The memory-info fields describe the last completed collection. On the fallback path they are
    /// 0 and Error holds the exception message.
    /// </summary>
    public sealed class GcResourceInfo
    {
        public bool IsServerGc { get; init; }
        public string LatencyMode { get; init; }
        public string LargeObjectHeapCompactionMode { get; init; }
        public long TotalAvailableMemoryBytes { get; init; }
        public long HighMemoryLoadThresholdBytes { get; init; }
        public long HeapSizeBytes { get; init; }
        public long MemoryLoadBytes { get; init; }
        public long TotalCommittedBytes { get; init; }
        public long FragmentedBytes { get; init; }
        public int Generation { get; init; }
        public double PauseTimePercentage { get; init; }
        public double TotalPauseDurationMs { get; init; }
        public GcCollectionCounts CollectionCounts { get; init; }
        /// <summary>
        /// Case-insensitive map from GC setting name to a string, bool or number, plus the resolved
        /// ServerGC entry when one is configured.
        /// </summary>
        public Dictionary<string, object> Configuration { get; init; }
        public string? Error { get; init; }
    }

    public sealed class GcCollectionCounts
    {
        public int Gen0 { get; init; }
        public int Gen1 { get; init; }
        public int Gen2 { get; init; }
    }

    /// <summary>
    /// Min, max and available counts come in pairs: worker threads and I/O completion port threads.
    /// </summary>
    public sealed class ThreadPoolResourceInfo
    {
        public int MinWorker { get; init; }
        public int MinIocp { get; init; }
        public int MaxWorker { get; init; }
        public int MaxIocp { get; init; }
        public int AvailableWorker { get; init; }
        public int AvailableIocp { get; init; }
        public int ThreadCount { get; init; }
        public long PendingWorkItemCount { get; init; }
        public long CompletedWorkItemCount { get; init; }
    }

    public sealed class ContainerSignalInfo
    {
        public string? DotNetRunningInContainer { get; init; }
        public string? DotNetRunningInContainerUpper { get; init; }
        public string? KubernetesServiceHost { get; init; }
        public bool DockerEnvFileExists { get; init; }
    }
}
