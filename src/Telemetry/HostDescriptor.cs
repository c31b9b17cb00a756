using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using TalroTix.Clustering;
using TalroTix.Station;

namespace TalroTix.Telemetry
{
  // HOW THIS BROKER DESCRIBES THE MACHINE IT RUNS ON.
  //
  // Four things are collected - where it runs, how it runs, when it
  // started, and what the machine looks like. `os`, `arch` and `started_at`
  // cannot change while the process is running; the cgroup limits are read
  // once, on first use, and `container` is worked out on every call.
  // The orchestrator changes how an instance is identified and whether
  // it restarts it, so it is reported too.
  //
  // What is deliberately NOT here:
  //   * hostname / username / IPs - identifying + invasive, opt-in only.
  //   * the broker image tag (1.0.5-community) - already reported as
  //     component.version; a second copy invites them to disagree.

  public static class HostDescriptor
  {
    // When the OS process started, NOT when this call happened.
    // `DateTime.UtcNow` here would report the moment the first beat was built,
    // which is seconds into the run - and, worse, a different instant every
    // time the process restarted, so no two readings of a broker that had
    // restarted ever agreed.
    static readonly Lazy<DateTime> ProcessStartedUtc = new(ResolveProcessStartUtc);

    /// <summary>
    /// Lazy, so the cgroup files are read at most once per process; a limit changed while the
    /// broker runs is not picked up until restart.
    /// </summary>
    static readonly Lazy<CgroupLimits> Cgroup = new(RuntimeResourceDump.ReadCgroupLimits);

    public static DateTime ProcessStartedAtUtc => ProcessStartedUtc.Value;

    public static CgroupLimits CgroupLimits => Cgroup.Value;

    /// <summary>
    /// The cgroup CPU quota when one is set, otherwise the processor count.
    /// </summary>
    public static double CpuCapacity =>
      Cgroup.Value.CpuQuota is > 0 and var q ? q : Environment.ProcessorCount;

    /// <summary>
    /// The public entry point binds the real environment and file system; the internal overload
    /// takes them as parameters so tests can vary each input.
    /// </summary>
    public static object BuildReportHost() =>
      BuildReportHost(Environment.GetEnvironmentVariable, File.Exists, CgroupLimits, ClusterForReport());

    internal static object BuildReportHost(Func<string, string> env, Func<string, bool> fileExists,
      CgroupLimits cgroup, object cluster)
    {
      // Any non-empty value counts; a set but blank variable is treated as not under the
      // orchestrator.
      var orchestrator = !string.IsNullOrEmpty(env("KUBERNETES_SERVICE_HOST"));
      // Build can be -1 when the OS reports no build part; Math.Max clamps it so the string reads
      // "10.0.0" rather than "10.0.-1".
      var os = Environment.OSVersion.Version;
      return new
      {
        started_at = ProcessStartedAtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
        os = Os(),
        os_version = $"{os.Major}.{os.Minor}.{Math.Max(0, os.Build)}",
        arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        clr = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
        container = orchestrator || IsContainer(env, fileExists),
        orchestrator = orchestrator ? "kubernetes" : null,
        processor_count = Environment.ProcessorCount,
        limits = new
        {
          cpu_capacity = cgroup.CpuQuota is { } q ? (double?)Math.Round(q, 3) : null,
          memory_limit_bytes = cgroup.MemLimit,
        },
        cluster,
        previous_exit = ShutdownMarker.PreviousExitForReport(),
        previous_started_at = ShutdownMarker.PreviousStartedAtForReport(),
      };
    }

    // The broker's own view of standalone/leader/follower, living on every host so the
    // fleet registry can report cluster membership per broker (contract v1 §4.4.1, additive).
    static object ClusterForReport()
    {
      // Any exception from the cluster status, not only an uninitialised one, falls through to the
      // standalone shape, so a report is still built.
      try
      {
        var s = ClusterLeadership.GetStatus();
        if (s.Enabled)
          return new
          {
            enabled = true,
            role = s.Role.ToString().ToLowerInvariant(),
            member_count = s.Members?.Count ?? 0,
            cluster_id = string.IsNullOrWhiteSpace(s.ClusterId) ? null : s.ClusterId,
          };
      }
      catch { /* clustering never initialised - nothing to report */ }

      // Same four fields as the enabled shape, with nulls and zero, so a consumer sees one schema
      // whether or not clustering is on.
      return new { enabled = false, role = (string)null, member_count = 0, cluster_id = (string)null };
    }

    /// <summary>
    /// Reading the process start time can throw where the platform denies it; the fallback is the
    /// moment of the first call, cached by the Lazy so it still never changes afterwards.
    /// </summary>
    static DateTime ResolveProcessStartUtc()
    {
      try
      {
        using var process = Process.GetCurrentProcess();
        return process.StartTime.ToUniversalTime();
      }
      catch { return DateTime.UtcNow; }
    }

    public static Newtonsoft.Json.Linq.JObject BuildCensusHost() =>
      BuildCensusHost(Environment.GetEnvironmentVariable, File.Exists);

    internal static Newtonsoft.Json.Linq.JObject BuildCensusHost(Func<string, string> env, Func<string, bool> fileExists)
    {
      // Same detection as the report host, so the census and the report cannot disagree about
      // container or orchestrator.
      var orchestrator = !string.IsNullOrEmpty(env("KUBERNETES_SERVICE_HOST"));
      return new Newtonsoft.Json.Linq.JObject
      {
        ["os"] = Os(),
        ["arch"] = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        ["container"] = orchestrator || IsContainer(env, fileExists),
        ["orchestrator"] = orchestrator ? new Newtonsoft.Json.Linq.JValue("kubernetes")
                                        : Newtonsoft.Json.Linq.JValue.CreateNull(),
      };
    }

    // The operating system kind, in the contract's lowercase enum. Stable per
    // process and deterministic: no newline differences, no locale.
    internal static string Os() =>
      OperatingSystem.IsLinux() ? "linux" :
      OperatingSystem.IsWindows() ? "windows" :
      OperatingSystem.IsMacOS() ? "macos" : "unknown";

    // Detected from the runtime's OWN container variables rather than from the image
    // tag, with `/.dockerenv` as the fallback for runtimes that do not export
    // them (Docker creates the file).
    internal static bool IsContainer(Func<string, string> env, Func<string, bool> fileExists) =>
      IsTrue(env("DOTNET_RUNNING_IN_CONTAINER")) ||
      IsTrue(env("DOTNET_RunningInContainer")) ||
      fileExists("/.dockerenv");

    /// <summary>
    /// Case and surrounding whitespace are ignored; null, "1" or "yes" count as false.
    /// </summary>
    static bool IsTrue(string value) =>
      string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
  }
}
