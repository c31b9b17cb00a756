using System;
using System.Text;
using System.Text.Json;

namespace TalroTix.Sparkplug
{
    /// <summary>
    /// The Host Application's online/offline STATE body.
    /// </summary>
    public static class SparkplugHostState
    {
        /// <summary>
        /// Parses a STATE body.
        /// <para>
        /// <c>online</c> must be a real JSON boolean; <c>timestamp</c> is optional.
        /// Empty, malformed or non-boolean bodies return false.
        /// </para>
        /// </summary>
        /// <returns><c>true</c> when the document carries a boolean
        /// <c>online</c>.</returns>
        public static bool TryParse(byte[] payload, out bool online, out long timestamp)
        {
            online = false;
            timestamp = 0;

            if (payload == null || payload.Length == 0)
            {
                return false;
            }

            try
            {
                // Throws JsonException for malformed UTF-8 or JSON, which is caught below.
                using var doc = JsonDocument.Parse(payload);
                var root = doc.RootElement;
                // A top-level array, string or number is rejected even if it contains "online".
                if (root.ValueKind != JsonValueKind.Object) return false;
                // Strict: JSON boolean only.
                if (!root.TryGetProperty("online", out var flag)
                    || (flag.ValueKind != JsonValueKind.True && flag.ValueKind != JsonValueKind.False))
                    return false;
                online = flag.GetBoolean();

                // A missing, fractional or out-of-range timestamp leaves 0 rather than failing the
                // parse.
                if (root.TryGetProperty("timestamp", out var ts) && ts.ValueKind == JsonValueKind.Number
                    && ts.TryGetInt64(out var t))
                    timestamp = t;

                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a host STATE body with a lowercase boolean <c>online</c> and a
        /// <c>timestamp</c>.
        /// </summary>
        public static byte[] Build(bool online, long timestampMs)
        {
            // Interpolation uses the current culture, but a long has no group separators by
            // default, so 1700000000000 prints as digits only.
            var json = $"{{\"online\":{(online ? "true" : "false")},\"timestamp\":{timestampMs}}}";
            return Encoding.UTF8.GetBytes(json);
        }
    }
}
