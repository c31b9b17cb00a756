/*
 * Holds the static state shared across LOTGlobals: caches keyed by string for topic resolution,
 * parsed JSON, raw payloads, compiled regexes and reflected properties, plus execution and
 * cache-hit counters, a per-type table of async fetch functions, a regex timeout and
 * epoch-millisecond bounds. A timer calls CleanupCache every ten minutes, with its first run ten
 * minutes after the class is initialised. TopicAggregateStats folds numeric values into a count,
 * sum, minimum and maximum. LotLoopBudget measures how many bytes the current thread allocated
 * between consecutive Check calls and throws when one interval goes over its limit.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Dynamic;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using TalroTix.MQTT;
using Coravel.Invocable;
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;

namespace TalroTix.LOT
{
    public partial class LOTGlobals
    {
        /// <summary>
        /// Aggregate of the numeric values of the topics matched by a topic filter.
        /// </summary>
        internal struct TopicAggregateStats
        {
            /// <summary>
            /// Count of zero means Min and Max hold no real value yet, and Add relies on this to
            /// seed them.
            /// </summary>
            public int Count;
            public double Sum;
            public double Min;
            public double Max;

            /// <summary>
            /// Example: adding 5, 2, 9 gives Count 3, Sum 16, Min 2, Max 9. The first value sets
            /// both bounds, 2 lowers Min and 9 raises Max.
            /// </summary>
            public void Add(double value)
            {
                if (Count == 0)
                {
                    Min = value;
                    Max = value;
                }
                else
                {
                    if (value < Min) Min = value;
                    if (value > Max) Max = value;
                }

                Sum += value;
                Count++;
            }
        }
        // Cache for topic resolution results to avoid repeated regex parsing
        private static readonly ConcurrentDictionary<string, string> TopicResolutionCache = new();

        // Cache for JSON documents to avoid repeated deserialization.
        private static readonly ConcurrentDictionary<string, JsonDocument> JsonDocumentCache = new();

        // Raw payload text per topic.
        private static readonly ConcurrentDictionary<string, string> TopicPayloadCache = new();

        // Counters
        private static long totalScriptExecutions = 0;
        private static long cacheHits = 0;
        private static long cacheMisses = 0;

        // Model fetch functions for each type
        private static readonly Dictionary<string, Dictionary<string, Func<string, Task<string>>>> _modelFetchFunctions = new Dictionary<string, Dictionary<string, Func<string, Task<string>>>>();

        // Cache cleanup timer
        private static readonly System.Threading.Timer CacheCleanupTimer = new System.Threading.Timer(CleanupCache, null,
            TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));

        // Characters that mark a topic filter as a wildcard pattern.
        private static readonly char[] Wildcards = ['+', '#'];

        // Cryptographic RNG shared across calls.
        private static readonly RandomNumberGenerator SharedRng = RandomNumberGenerator.Create();

        // Regex.IsMatch deadline for .REGEX / MATCHES.
        private static readonly TimeSpan RegexMatchTimeout = TimeSpan.FromMilliseconds(100);

        // Cache of already-compiled patterns.
        private static readonly ConcurrentDictionary<string, Regex> BoundedRegexCache = new();

        // Cache of looked-up properties.
        private static readonly ConcurrentDictionary<string, System.Reflection.PropertyInfo> _propertyInfoCache = new();

        // Range of epoch milliseconds that a DateTime can represent.
        private static readonly double MinEpochMilliseconds = (DateTime.MinValue - DateTime.UnixEpoch).TotalMilliseconds;
        private static readonly double MaxEpochMilliseconds = (DateTime.MaxValue - DateTime.UnixEpoch).TotalMilliseconds;

        /// <summary>
        /// Same instant as DateTime.UnixEpoch, with DateTimeKind.Utc.
        /// </summary>
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Create one instance per loop and call Check once per iteration, so each call measures the
    /// memory one iteration allocated.
    /// </summary>
    public sealed class LotLoopBudget
    {
        /// <summary>
        /// 67,108,864 bytes is 64 MiB, which FormatLimit prints as "64 MB".
        /// </summary>
        public const long LimitBytes = 67_108_864;
        private readonly string _kind;
        private readonly long _limit;
        /// <summary>
        /// Together with _lastAllocated this is the baseline. GC.GetAllocatedBytesForCurrentThread
        /// counts per thread, so the baseline is only comparable on the same thread.
        /// </summary>
        private int _threadId;
        private long _lastAllocated;

        public LotLoopBudget(string kind, long limitBytes = LimitBytes)
        {
            _kind = kind;
            _limit = limitBytes;
            _threadId = Environment.CurrentManagedThreadId;
            _lastAllocated = GC.GetAllocatedBytesForCurrentThread();
        }

        public void Check()
        {
            int threadId = Environment.CurrentManagedThreadId;
            long allocated = GC.GetAllocatedBytesForCurrentThread();
            // Counters from different threads cannot be subtracted. When the thread changes, the
            // code resets the baseline and skips the check for this interval.
            if (threadId != _threadId)
            {
                _threadId = threadId;
                _lastAllocated = allocated;
                return;
            }

            // The delta covers only the time since the previous Check. Example: limit 64 MB,
            // baseline 100 MB, now 170 MB gives a delta of 70 MB, which throws. The baseline is
            // updated before the throw.
            long delta = allocated - _lastAllocated;
            _lastAllocated = allocated;
            if (delta > _limit)
                throw new InvalidOperationException(
                    $"{_kind} iteration exceeded the {FormatLimit(_limit)} loop memory limit");
        }

        /// <summary>
        /// Exact multiples print as whole numbers, and other values print with up to two decimals.
        /// Examples: 1,048,576 gives "1 MB", 1,536 gives "1.5 KB", and 500 gives "500 bytes".
        /// </summary>
        internal static string FormatLimit(long bytes)
        {
            const long MB = 1024 * 1024;
            const long KB = 1024;
            return bytes >= MB
                ? (bytes % MB == 0 ? (bytes / MB).ToString(CultureInfo.InvariantCulture) : (bytes / (double)MB).ToString("0.##", CultureInfo.InvariantCulture)) + " MB"
                : bytes >= KB
                    ? (bytes % KB == 0 ? (bytes / KB).ToString(CultureInfo.InvariantCulture) : (bytes / (double)KB).ToString("0.##", CultureInfo.InvariantCulture)) + " KB"
                    : bytes.ToString(CultureInfo.InvariantCulture) + " bytes";
        }
    }
}
