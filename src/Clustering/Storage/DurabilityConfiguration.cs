/*
 * Holds write-ahead-log settings with defaults, and ApplyEnvironmentOverrides replaces a setting
 * only when its environment variable is set and not blank, so any value assigned after that call
 * wins over the environment.
 */
using System;

namespace TalroTix.Clustering.Storage
{
    /// <summary>
    /// Operator-tunable settings for the cluster's write-ahead log, with
    /// env-var overrides applied below.
    /// </summary>
    public class DurabilityConfiguration
    {
        public bool Enabled { get; set; } = false;
        public string DataDir { get; set; }
        /// <summary>`interval` (default) or `always`.</summary>
        public string FsyncPolicy { get; set; } = "interval";
        /// <summary>Periodic-fsync interval for `interval` policy in
        /// milliseconds.</summary>
        public int FsyncIntervalMs { get; set; } = 50;
        /// <summary>
        /// Any policy string other than "always", in any case, counts as interval-based fsync,
        /// since FsyncPolicy is not validated.
        /// </summary>
        public bool FsyncAlways => string.Equals(FsyncPolicy, "always", StringComparison.OrdinalIgnoreCase);
        /// <summary>`json` (default).</summary>
        public string Codec { get; set; } = "json";
        /// <summary>
        /// 8 * 1024 * 1024 = 8,388,608 bytes; this and CheckpointEveryAppends have no environment
        /// override here.
        /// </summary>
        public long MaxSegmentBytes { get; set; } = 8L * 1024L * 1024L;
        public int CheckpointEveryAppends { get; set; } = 4096;

        public void ApplyEnvironmentOverrides()
        {
            var enabled = Environment.GetEnvironmentVariable("CALROREL_DURABILITY_ENABLED");
            if (!string.IsNullOrWhiteSpace(enabled))
            {
                // Only "1" or "true" enable; any other non-blank value such as "yes" sets Enabled
                // to false.
                Enabled = enabled == "1" || string.Equals(enabled, "true", StringComparison.OrdinalIgnoreCase);
            }

            var fsync = Environment.GetEnvironmentVariable("CALROREL_DURABILITY_FSYNC");
            if (!string.IsNullOrWhiteSpace(fsync)) FsyncPolicy = fsync;

            var interval = Environment.GetEnvironmentVariable("CALROREL_DURABILITY_FSYNC_INTERVAL_MS");
            // Non-numeric, zero or negative values are ignored, keeping the previous interval.
            if (!string.IsNullOrWhiteSpace(interval) && int.TryParse(interval, out var intervalMs) && intervalMs > 0)
            {
                FsyncIntervalMs = intervalMs;
            }

            var dir = Environment.GetEnvironmentVariable("CALROREL_DURABILITY_DATA_DIR");
            if (!string.IsNullOrWhiteSpace(dir)) DataDir = dir;

            var codec = Environment.GetEnvironmentVariable("CALROREL_DURABILITY_CODEC");
            if (!string.IsNullOrWhiteSpace(codec)) Codec = codec;
        }
    }
}
