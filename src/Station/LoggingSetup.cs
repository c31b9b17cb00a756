using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace TalroTix.Station;

/// <summary>
/// Process logging setup: a switchable minimum level, an asynchronous console sink, a trace point
/// sink and, outside JSON mode, a JSON status file sink.
///
/// The console sink is parked at Verbose on purpose: the level switch decides what gets through.
/// </summary>
public static class LoggingSetup
{
    /// <summary>Minimum level for the logger. <see cref="TrySetLevel"/> moves it at runtime.</summary>
    public static readonly LoggingLevelSwitch LevelSwitch = new(ResolveInitialLevel());

    /// <summary>
    /// True when log lines should be emitted as single-line JSON (the Grafana Loki / Promtail contract).
    /// Explicit: CALROREL_CLOUD_LOGGING=1|true forces JSON, any other value forces human.
    /// Automatic: a container marker (DOTNET_RUNNING_IN_CONTAINER, KUBERNETES_SERVICE_HOST, /.dockerenv)
    /// selects JSON, because a container log is ingested by a log collector rather than read by a human
    /// in a terminal.
    /// </summary>
    public static bool UseJsonLogging()
    {
        // An empty or whitespace value counts as unset, so the container markers decide instead.
        string? explicitValue = Environment.GetEnvironmentVariable("CALROREL_CLOUD_LOGGING");

        if (!string.IsNullOrWhiteSpace(explicitValue))
        {
            string trimmed = explicitValue.Trim();
            // Any other non-blank value, such as "0", "false" or "yes", forces human output even
            // inside a container.
            return trimmed == "1" || string.Equals(trimmed, "true", StringComparison.OrdinalIgnoreCase);
        }

        // Only the exact text "true" (any case) counts for DOTNET_RUNNING_IN_CONTAINER, while
        // KUBERNETES_SERVICE_HOST counts whenever it is non-empty.
        return string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST"))
            || File.Exists("/.dockerenv");
    }

    public static void Initialize()
    {
        // Runs before the logger is built, so the node tag is on the formatter before the first
        // record is written.
        ApplyNodeIdentityFromEnv();

        // The switch sets the floor for every sink; ASP.NET Core categories stay at Warning or
        // above even when the switch is lowered to Verbose.
        var config = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LevelSwitch)
            .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
            .Enrich.FromLogContext();

        // The check re-reads the environment on every call, so a variable changed after startup
        // only takes effect at the next Initialize.
        if (UseJsonLogging())
        {
            // One JSON object per line on the console, for the log collector. No status file in this mode.
            config = config.WriteTo.Async(a => a.Console(new CalrorelJsonFormatter(),
                restrictedToMinimumLevel: LogEventLevel.Verbose), 10_000, blockWhenFull: false)
                .WriteTo.Sink(new TracePointSink());
        }
        else
        {
            // The async queue holds 10,000 events and drops new ones when full, so a slow console
            // never stalls a logging thread.
            config = config.WriteTo.Async(a => a.Console(
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext} {Message:lj} {Properties:j}{NewLine}{Exception}"), 10_000, blockWhenFull: false)
                .WriteTo.Sink(new TracePointSink()).WriteTo
                .Async(a => a.File(new CalrorelJsonFormatter(), Path.Combine(StationRuntime.LogPath, "status.log"),
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7,
                    fileSizeLimitBytes: 1024 * 1024 * 1024),
                    // Bounded queue that drops instead of blocking or growing, same as the console sink.
                    10_000, blockWhenFull: false);
        }

        // Replacing the global logger does not flush or close the previous one.
        Log.Logger = config.CreateLogger();
    }

    /// <summary>
    /// Tags every later log record with a cluster node id. Empty or null clears it (cluster disabled).
    /// </summary>
    public static void SetNode(string? nodeName) =>
        CalrorelJsonFormatter.Node = string.IsNullOrWhiteSpace(nodeName) ? null : nodeName;

    /// <summary>
    /// Moves the logger's minimum level at runtime.
    /// </summary>
    /// <param name="level">A Serilog level name, case-insensitive: Verbose, Debug, Information, Warning, Error, Fatal.</param>
    /// <param name="applied">The resulting minimum level on success, or the unchanged minimum level on failure.</param>
    /// <returns>True when <paramref name="level"/> was recognized.</returns>
    public static bool TrySetLevel( string level, out LogEventLevel applied )
    {
        // Set first, so both failure paths report the level that is still in force.
        applied = LevelSwitch.MinimumLevel;

        if ( string.IsNullOrWhiteSpace( level ) )
        {
            return false;
        }

        // Enum.TryParse also accepts numeric text, so "3" selects Warning and an out-of-range
        // number such as "42" is accepted as is.
        if ( !Enum.TryParse<LogEventLevel>( level.Trim(), ignoreCase: true, out LogEventLevel parsed ) )
        {
            return false;
        }

        // Takes effect at once for all sinks, because they all share this switch.
        LevelSwitch.MinimumLevel = parsed;
        applied = parsed;

        return true;
    }

    // CALROREL_CLUSTER_ENABLED turns on the node tag; CALROREL_CLUSTER_NODE_NAME names the node.
    private static void ApplyNodeIdentityFromEnv()
    {
        string? cluster = Environment.GetEnvironmentVariable("CALROREL_CLUSTER_ENABLED");
        // Uses the same "1" or "true" rule as CALROREL_CLOUD_LOGGING; any other value leaves the
        // node tag untouched rather than clearing it.
        bool enabled = !string.IsNullOrWhiteSpace(cluster)
            && (cluster.Trim() == "1" || string.Equals(cluster.Trim(), "true", StringComparison.OrdinalIgnoreCase));

        if (!enabled) return;

        // HOSTNAME (= pod name in Kubernetes) is only a fallback so a cluster that forgot
        // the name stays identifiable.
        string? name = Environment.GetEnvironmentVariable("CALROREL_CLUSTER_NODE_NAME");

        // Fallback order is the explicit name, then HOSTNAME, then the machine name, so a
        // non-empty tag is always set.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = Environment.GetEnvironmentVariable("HOSTNAME");
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            name = Environment.MachineName;
        }

        CalrorelJsonFormatter.Node = name;
    }

    // CALROREL_LOG_LEVEL names the initial level (one of the Serilog levels).
    // Missing or invalid values start at Information.
    private static LogEventLevel ResolveInitialLevel()
    {
        // Read once, when the static LevelSwitch is first initialised; later changes go through
        // TrySetLevel.
        string? raw = Environment.GetEnvironmentVariable("CALROREL_LOG_LEVEL");

        // The same numeric-text rule as TrySetLevel applies here.
        if (!string.IsNullOrWhiteSpace(raw)
            && Enum.TryParse<LogEventLevel>(raw.Trim(), ignoreCase: true, out LogEventLevel parsed))
        {
            return parsed;
        }

        return LogEventLevel.Information;
    }
}
