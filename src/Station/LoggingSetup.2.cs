using System;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;

namespace TalroTix.Station
{
    /// <summary>
    /// Logger configuration for the Station.
    /// 
    /// Log output:
    /// - Console: Serilog output, plain text by default, one JSON object per line when the
    ///   process runs in a container (CALROREL_CLOUD_LOGGING env / container auto-detect).
    /// - File (status.log): only in plain-text mode, JSON formatted, rolled daily, capped at
    ///   1 GB per file and retainedFileCountLimit=7 files.
    /// </summary>
    public static class LoggingSetup
    {
        /// <summary>
        /// The log format decision: true writes JSON to the console, false writes plain text
        /// to the console and also logs to the status file.
        /// </summary>
        public static bool UseJsonLogging()
        {
            // Explicit switch wins both ways (1/true forces JSON, any other value forces plain).
            var env = Environment.GetEnvironmentVariable("CALROREL_CLOUD_LOGGING");
            // A variable that is set but blank falls through to container auto-detection instead
            // of forcing plain text.
            if (!string.IsNullOrWhiteSpace(env))
            {
                var v = env.Trim();
                return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
            }

            // Auto-detect: Docker sets the env var, Kubernetes sets the service host,
            // and the dockerenv file covers runtimes that set neither.
            return string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase)
                   || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST"))
                   || File.Exists("/.dockerenv");
        }

        /// <summary>
        /// Order matters: the node identity is set before the logger is built so the first JSON
        /// event already carries it, and LevelSwitch is initialised from CALROREL_LOG_LEVEL before
        /// this runs.
        /// </summary>
        public static void Initialize()
        {
            // Cluster nodes pin the node name here so the JSON "node" property identifies the host.
            ApplyNodeIdentityFromEnv();

            // Read once; changing the container variables later has no effect on an already built
            // logger.
            var jsonLogging = UseJsonLogging();
            var config = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(LevelSwitch)
                .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
                .Enrich.FromLogContext()
                // Async wrapper on the console sink: a slow or redirected stdout never blocks
                // the logging caller; the 10k-event buffer drops events when it is full.
                .WriteTo.Async(a =>
                {
                    // JSON mode writes only to the console and skips the status file, leaving
                    // collection to the container runtime.
                    if (jsonLogging)
                    {
                        a.Console(new CalrorelJsonFormatter());
                    }
                    else
                    {
                        a.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext} {Message:lj} {Properties:j}{NewLine}{Exception}");
                    }
                })
                // TracePoint ingestion works regardless of log format.
                .WriteTo.Sink(new TracePointSink());

            if (!jsonLogging)
            {
                // The file sink also uses the JSON formatter, so the status file is
                // machine-readable even when the console shows plain text.
                config = config.WriteTo.Async(file => file.File(
                    new CalrorelJsonFormatter(),
                    Path.Combine(StationRuntime.LogPath, "status.log"),
                    // At most 1 GB per file inside the daily window.
                    fileSizeLimitBytes: 1024L * 1024 * 1024,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: false,
                    // ~1 week of daily files, oldest deleted automatically.
                    retainedFileCountLimit: 7));
            }

            // Replaces the global logger; events logged before this call go to whatever logger was
            // set before.
            Log.Logger = config.CreateLogger();
        }

        /// <summary>
        /// Sets the node identity the JSON formatter writes; empty clears it.
        /// </summary>
        public static void SetNode(string nodeName)
        {
            // Blank or whitespace names become null so the formatter treats them like an unset
            // node.
            CalrorelJsonFormatter.Node = string.IsNullOrWhiteSpace(nodeName) ? null : nodeName;
        }

        /// <summary>
        /// Runtime level control — applied immediately, no restart needed.
        /// Returns false when the value is not a valid Serilog level.
        /// </summary>
        public static bool TrySetLevel(string level, out LogEventLevel applied)
        {
            // On failure, applied reports the unchanged current level, so callers can always show
            // the level in effect.
            applied = LevelSwitch.MinimumLevel;
            if (string.IsNullOrWhiteSpace(level))
            {
                return false;
            }

            // Case-insensitive, so "debug" and "Debug" both parse; a numeric string such as "3"
            // also parses, because Enum.TryParse accepts numbers.
            if (!Enum.TryParse(level.Trim(), true, out LogEventLevel parsed))
            {
                return false;
            }

            LevelSwitch.MinimumLevel = parsed;
            applied = parsed;
            return true;
        }

        private static void ApplyNodeIdentityFromEnv()
        {
            var clusterEnabled = Environment.GetEnvironmentVariable("CALROREL_CLUSTER_ENABLED");
            // Same rule as the logging switch: only "1" or "true" (any case, trimmed) count as
            // enabled.
            var isClusterNode = !string.IsNullOrWhiteSpace(clusterEnabled)
                && (clusterEnabled.Trim() == "1" || string.Equals(clusterEnabled.Trim(), "true", StringComparison.OrdinalIgnoreCase));
            if (!isClusterNode)
            {
                // Standalone nodes never set a name here, even when HOSTNAME is available.
                return; // non-cluster default: "node" stays empty, the JSON log keeps its standalone shape
            }

            // explicit name, container hostname, host name
            var nodeName = Environment.GetEnvironmentVariable("CALROREL_CLUSTER_NODE_NAME");
            if (string.IsNullOrWhiteSpace(nodeName))
            {
                // In containers HOSTNAME is usually the container or pod name, which tells
                // replicas apart better than a shared machine name.
                nodeName = Environment.GetEnvironmentVariable("HOSTNAME");
            }
            if (string.IsNullOrWhiteSpace(nodeName))
            {
                nodeName = Environment.MachineName;
            }

            CalrorelJsonFormatter.Node = nodeName;
        }

        /// <summary>CALROREL_LOG_LEVEL, read at startup.</summary>
        private static LogEventLevel ResolveInitialLevel()
        {
            var env = Environment.GetEnvironmentVariable("CALROREL_LOG_LEVEL");
            // An invalid or empty value falls back to Information and is not reported.
            if (!string.IsNullOrWhiteSpace(env) && Enum.TryParse(env.Trim(), true, out LogEventLevel parsed))
            {
                return parsed;
            }

            return LogEventLevel.Information;
        }

        /// <summary>Shared runtime level switch for every Serilog sink.</summary>
        public static readonly LoggingLevelSwitch LevelSwitch = new(ResolveInitialLevel());
    }
}
