using System;
using System.Collections.Concurrent;
using System.Linq;
using TalroTix.Station;
using TalroTix.Telemetry;

namespace TalroTix.MQTT
{
    /// <summary>
    /// Rate limiting to prevent DDoS attacks by limiting messages per client within a time window
    /// </summary>
    public class MqttRateLimiter
    {
        /// <summary>
        /// Keyed by client id plus endpoint, so the same client id coming from two endpoints gets
        /// two separate budgets.
        /// </summary>
        private readonly ConcurrentDictionary<string, (int Count, DateTime FirstAttempt)> _messageAttempts;
        private readonly ConcurrentDictionary<string, DateTime> _lastCleanup;
        private readonly ConcurrentDictionary<string, bool> _limitExceededLogged;
        private readonly int _maxMessagesPerWindow;
        private readonly TimeSpan _windowDuration;

        /// <summary>
        /// With the default maxMessagesPerWindow of 0 the limiter allows everything; a negative
        /// value is not treated as disabled.
        /// </summary>
        public MqttRateLimiter(int maxMessagesPerWindow = 0, int windowSeconds = 60)
        {
            _messageAttempts = new ConcurrentDictionary<string, (int Count, DateTime FirstAttempt)>();
            _lastCleanup = new ConcurrentDictionary<string, DateTime>();
            _limitExceededLogged = new ConcurrentDictionary<string, bool>();
            _maxMessagesPerWindow = maxMessagesPerWindow;
            _windowDuration = TimeSpan.FromSeconds(windowSeconds);
        }

        /// <summary>
        /// Checks if a message should be allowed based on rate limiting
        /// </summary>
        /// <param name="clientId">The client identifier</param>
        /// <param name="endpoint">The endpoint/remote IP address</param>
        /// <param name="blockReason">Reason if blocked</param>
        /// <returns>True if message is allowed, false if rate limit exceeded</returns>
        public bool CheckRateLimit(string clientId, string endpoint, out string blockReason)
        {
            blockReason = string.Empty;

            // If rate limiting is disabled (max = 0), allow all messages
            if (_maxMessagesPerWindow == 0)
            {
                return true;
            }

            var now = DateTime.UtcNow;
            // The parts are joined with "_", so different pairs can produce the same key, for
            // example "a_b"+"c" and "a"+"b_c".
            var key = $"{clientId}_{endpoint}";

            // Periodic cleanup (every 5 minutes)
            if (_lastCleanup.TryGetValue("global", out DateTime lastCleanup))
            {
                // Cleanup runs from inside a message check, so a limiter that receives no traffic
                // never prunes its entries.
                if ((now - lastCleanup).TotalMinutes >= 5)
                {
                    CleanupOldEntries(now);
                    _lastCleanup["global"] = now;
                }
            }
            else
            {
                _lastCleanup["global"] = now;
            }

            // Get or create entry for this client
            var entry = _messageAttempts.GetOrAdd(key, _ => (0, now));

            // Check if window has expired - reset if so
            if (now - entry.FirstAttempt >= _windowDuration)
            {
                // The message that opens a new window counts as the first one, hence a count of 1.
                _messageAttempts[key] = (1, now);
                _limitExceededLogged.TryRemove(key, out _);
                // Read-then-write on the tuple is not atomic; concurrent calls for the same key
                // can each read the same count, so the limit is approximate.
                return true;
            }

            // Check if limit exceeded
            if (entry.Count >= _maxMessagesPerWindow)
            {
                // A blocked message does not raise the count, so the count stays at the maximum
                // until the window expires.
                blockReason = $"Rate limit exceeded: {entry.Count} messages in {(now - entry.FirstAttempt).TotalSeconds:F1}s (max: {_maxMessagesPerWindow}/{_windowDuration.TotalSeconds}s)";

                // Log first occurrence of limit exceeded
                if (!_limitExceededLogged.ContainsKey(key))
                {
                    // Only the first block per key in a window is logged; the flag is cleared when
                    // the window resets or cleanup removes the key.
                    _limitExceededLogged[key] = true;
                    _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RateLimiter",
                        $"Rate limit exceeded for client {clientId} from {endpoint}", blockReason);
                }

                // This counter goes up on every blocked message, not only on the one that was
                // logged.
                Telemetry.FleetMetrics.BrokerCounters.IncrementRateLimited();
                return false;
            }

            // Increment count
            _messageAttempts[key] = (entry.Count + 1, entry.FirstAttempt);
            return true;
        }

        /// <summary>
        /// Cleans up old entries that are beyond the time window
        /// </summary>
        private void CleanupOldEntries(DateTime now)
        {
            // Entries older than 10 minutes are removed, which only works as intended while the
            // window is shorter than that; with a longer window a blocked client's entry can be
            // dropped, and its count reset, mid-window.
            var keysToRemove = _messageAttempts
                .Where(kvp => now - kvp.Value.FirstAttempt > TimeSpan.FromMinutes(10))
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in keysToRemove)
            {
                _messageAttempts.TryRemove(key, out _);
                _limitExceededLogged.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Returns whether rate limiting is enabled
        /// </summary>
        public bool IsEnabled => _maxMessagesPerWindow > 0;

        /// <summary>
        /// Gets current statistics for monitoring
        /// </summary>
        public string GetStatistics()
        {
            if (_maxMessagesPerWindow == 0)
            {
                return "Rate limiting: Disabled";
            }

            return $"Tracked clients: {_messageAttempts.Count}, Window: {_windowDuration.TotalSeconds}s, Max: {_maxMessagesPerWindow} msg/window";
        }
    }
}
