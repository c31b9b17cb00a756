/*
 * Builds a SnowpipeConfig from the SNOWPIPE_CONFIG route settings, passing each found value
 * through the caller's resolve function and trimming it. String fields stay null when their key is
 * absent. Integer fields take their defaults when a value is absent or empty, but throw
 * ArgumentException when a value is present yet unparsable or below its minimum. A non-empty
 * CHANNEL other than ELASTIC also throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// Snowpipe ingest config, parsed from the "SNOWPIPE_CONFIG" route setting. Holds where rows
    /// land and how the ingester batches and retries.
    /// </summary>
    public class SnowpipeConfig
    {
        public const string ElasticChannel = "ELASTIC";

        public string Database { get; set; }
        public string Schema { get; set; }
        public string Pipe { get; set; }
        public string Channel { get; set; } = ElasticChannel;   // only ELASTIC is supported
        public int BatchMaxRows { get; set; } = 1000;
        public int BatchMaxMs { get; set; } = 1000;
        public int MaxRetrySeconds { get; set; } = 3600;
        public int QueueCapacity { get; set; } = 100000;

        /// <summary>
        /// Strict parse: only the ELASTIC channel is accepted, malformed or too-small numbers throw,
        /// and unknown keys are ignored.
        /// </summary>
        public static SnowpipeConfig FromSettings(Dictionary<string, string> settings, Func<string, string> resolve)
        {
            string Get(string key)
            {
                // A null dictionary acts like one with every key missing, and resolve is only
                // called for keys that are present.
                if (settings == null || !settings.TryGetValue(key, out var raw)) return null;
                return resolve(raw)?.Trim();
            }

            int GetInt(string key, int fallback, int min)
            {
                var text = Get(key);
                if (string.IsNullOrEmpty(text)) return fallback;
                // Minimums differ per key. MAX_RETRY_SECONDS accepts 0, while BATCH_MAX_MS needs
                // at least 10, so a BATCH_MAX_MS of "5" throws.
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < min)
                    throw new ArgumentException($"'{key}' in SNOWPIPE_CONFIG must be an integer of at least {min}.");
                return value;
            }

            var channel = Get("CHANNEL");
            // The comparison ignores case, so "elastic" passes, but the result always stores the
            // constant rather than the supplied spelling.
            if (!string.IsNullOrEmpty(channel) && !channel.Equals(ElasticChannel, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"CHANNEL '{channel}' in SNOWPIPE_CONFIG is not supported; only {ElasticChannel} (the default) is.");

            // The channel check has already run at this point, so a bad channel is reported before
            // any integer error.
            return new SnowpipeConfig
            {
                Database       = Get("DATABASE"),
                Schema         = Get("SCHEMA"),
                Pipe           = Get("PIPE"),
                Channel        = ElasticChannel,
                BatchMaxRows   = GetInt("BATCH_MAX_ROWS", 1000, 1),
                BatchMaxMs     = GetInt("BATCH_MAX_MS", 1000, 10),
                MaxRetrySeconds = GetInt("MAX_RETRY_SECONDS", 3600, 0),
                QueueCapacity  = GetInt("QUEUE_CAPACITY", 100000, 1)
            };
        }
    }
}
