/*
 * Holds the runner settings and builds them from environment variables, falling back to defaults
 * for anything unset, blank or unparseable.
 */
using System;

namespace TalroTix.Runner
{
    /// <summary>
    /// Runtime configuration resolved from <c>CALROREL_RUNNER_*</c> environment variables.
    /// </summary>
    public sealed class RunnerOptions
    {
        public const string DefaultUdsPath = "/run/calrorel/runner.sock";
        /// <summary>
        /// Used for CallTimeout when no valid timeout is configured, giving 30 seconds.
        /// </summary>
        public const int DefaultTimeoutMs = 30_000;

        public const string EnvEnabled = "CALROREL_RUNNER_ENABLED";
        public const string EnvUds = "CALROREL_RUNNER_UDS";
        public const string EnvTcp = "CALROREL_RUNNER_TCP";
        public const string EnvTimeoutMs = "CALROREL_RUNNER_TIMEOUT_MS";

        /// <summary>Whether the runner is switched on.</summary>
        public bool Enabled { get; init; }

        /// <summary>UDS socket path.</summary>
        public string UdsPath { get; init; } = DefaultUdsPath;

        /// <summary>
        /// Optional "host:port" / "http://host:port" TCP address. When set it overrides UDS.
        /// </summary>
        public string TcpAddress { get; init; }

        /// <summary>Wall-time for a single function call.</summary>
        public TimeSpan CallTimeout { get; init; } = TimeSpan.FromMilliseconds(DefaultTimeoutMs);

        public static RunnerOptions FromEnvironment()
        {
            string uds = Environment.GetEnvironmentVariable(EnvUds);
            string tcp = Environment.GetEnvironmentVariable(EnvTcp);

            return new RunnerOptions
            {
                Enabled = ParseBool(Environment.GetEnvironmentVariable(EnvEnabled)),
                UdsPath = string.IsNullOrWhiteSpace(uds) ? DefaultUdsPath : uds.Trim(),
                TcpAddress = string.IsNullOrWhiteSpace(tcp) ? null : tcp.Trim(),
                CallTimeout = ParseTimeout(Environment.GetEnvironmentVariable(EnvTimeoutMs))
            };
        }

        private static bool ParseBool(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            value = value.Trim();
            // Only 1, true, yes and on count as enabled, the words case-insensitively; e.g. "TRUE"
            // enables, while "2", "enabled" or an unset variable leave it off.
            return value.Equals("1", StringComparison.Ordinal)
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || value.Equals("on", StringComparison.OrdinalIgnoreCase);
        }

        private static TimeSpan ParseTimeout(string value)
        {
            // Example: "1500" gives 1.5 seconds; "0", "-5", "abc" or a value beyond int range all
            // give the 30-second default.
            if (!string.IsNullOrWhiteSpace(value) &&
                int.TryParse(value.Trim(), out int ms) && ms > 0)
            {
                return TimeSpan.FromMilliseconds(ms);
            }

            return TimeSpan.FromMilliseconds(DefaultTimeoutMs);
        }
    }
}
