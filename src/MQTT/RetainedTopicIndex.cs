using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TalroTix.LOT;
using MQTTnet;
using MQTTnet.Server;
using Serilog;

namespace TalroTix.MQTT
{
    /// <summary>
    /// Fast existence index over the broker's retained topics.
    ///
    /// Keeps a concurrent topic -> latest-retained-payload store current off
    /// MQTTnet's retained events, so an existence probe is a single in-memory
    /// hash lookup.
    /// </summary>
    public static class RetainedTopicIndex
    {
        // Whether KeyIndex mirrors the whole Topics dictionary. It starts
        // disabled and is built on the first request for the key snapshot.
        private static volatile bool _keyIndexEnabled;

        /// <summary>
        /// Number of retained topics in the store; reads the dictionary directly and never builds
        /// the key mirror.
        /// </summary>
        public static int Count
        {
            get { return Topics.Count; }
        }

        internal static ImmutableSortedSet<string> KeySnapshot
        {
            get
            {
                // The first read builds the mirror, so every later Set and Remove keeps it
                // current.
                EnableKeyIndex();
                return KeyIndex.Snapshot;
            }
        }

        /// <summary>
        /// Double-checked build: the volatile flag lets the common path return without taking the
        /// lock.
        /// </summary>
        internal static void EnableKeyIndex()
        {
            if (_keyIndexEnabled) return;

            lock (KeyIndexBuildLock)
            {
                if (_keyIndexEnabled) return;
                // The flag is raised before the copy so that a concurrent Set or Remove already
                // updates the mirror while the loop runs; a topic added mid-copy is then present
                // either way.
                _keyIndexEnabled = true;

                foreach (var pair in Topics)
                {
                    KeyIndex.Add(pair.Key);
                }

                // Drop any key that left the store while the mirror was being built.
                foreach (var key in KeyIndex.Snapshot)
                {
                    // A Remove racing the copy can run before its key is added here, so the pass
                    // against the store drops any such leftover.
                    if (!Topics.ContainsKey(key)) KeyIndex.Remove(key);
                }
            }
        }

        public static void AttachToServer(MqttServer server)
        {
            if (server == null) throw new ArgumentNullException(nameof(server));

            // Seeds the index from the persisted retained set when the broker loads it at startup.
            server.LoadingRetainedMessageAsync += OnLoadingRetainedMessages;
            server.RetainedMessageChangedAsync += OnRetainedMessageChanged;
            server.RetainedMessagesClearedAsync += OnRetainedMessagesCleared;
        }

        /// <summary>
        /// Whether the retained message tree contains the topic filter.
        /// Allocation-free on the common exact-topic path; a '+'/'#' filter
        /// falls back to a scan that uses the broker's own subscription matcher.
        /// </summary>
        public static bool Exists(string topic)
        {
            if (string.IsNullOrEmpty(topic)) return false;
            // An exact key hit also answers a filter that happens to be stored literally as a
            // topic.
            if (Topics.ContainsKey(topic)) return true;                 // fast path: exact retained topic, O(1)

            // Without a '+'/'#' wildcard the exact lookup above is the whole answer.
            if (topic.IndexOf('+') < 0 && topic.IndexOf('#') < 0) return false;

            // Only wildcard filters reach the linear scan; an exact miss without '+' or '#' never
            // does.
            return AnyRetainedMatches(topic);
        }

        /// <summary>
        /// Whether any retained topic matches the filter. First-match exit, so a
        /// present path stops scanning cheaply; still O(retained topics).
        /// </summary>
        private static bool AnyRetainedMatches(string filter)
        {
            foreach (var pair in Topics)
            {
                // The first argument is the filter and the second the concrete topic; swapping
                // them would test the wrong direction.
                if (TalroTix.Helpers.Helpers.IsAllowedTopic(filter, pair.Key)) return true;
            }
            return false;
        }

        /// <summary>
        /// The latest retained payload for a topic.
        /// </summary>
        public static bool TryGetPayload(string topic, out string payload)
        {
            // An empty topic never hits the store and always yields a null payload.
            if (string.IsNullOrEmpty(topic)) { payload = null; return false; }
            return Topics.TryGetValue(topic, out payload);
        }

        /// <summary>Records a retained message; a null payload is stored as empty.</summary>
        public static void Set(string topic, string payload)
        {
            if (string.IsNullOrEmpty(topic)) return;
            Topics[topic] = payload ?? string.Empty;
            // Store first, then mirror, so a key in the mirror always had its payload written
            // before it appeared.
            if (_keyIndexEnabled) KeyIndex.Add(topic);
        }

        /// <summary>
        /// Drops one topic.
        /// </summary>
        public static void Remove(string topic)
        {
            if (string.IsNullOrEmpty(topic)) return;
            // Mirror first, then store, the reverse of Set, so the mirror never lists a topic the
            // store has already dropped.
            if (_keyIndexEnabled) KeyIndex.Remove(topic);
            Topics.TryRemove(topic, out _);
        }

        /// <summary>
        /// The retained topics at or below the given root, snapshotted.
        /// </summary>
        public static List<string> TopicsUnder(string root)
        {
            var found = new List<string>();
            if (string.IsNullOrEmpty(root)) return found;

            foreach (var pair in Topics)
            {
                var key = pair.Key;
                if (!key.StartsWith(root, StringComparison.Ordinal)) continue;
                // The boundary check keeps "a/b" from matching "a/bc": the root must be the whole
                // key or be followed by '/'. With root "a/b", "a/b" and "a/b/c" are found.
                if (key.Length == root.Length || key[root.Length] == '/') found.Add(key);
            }
            return found;
        }

        public static void Clear()
        {
            // The mirror is cleared before the store.
            KeyIndex.Clear();
            // Writes landing between the two clears can leave the mirror and store briefly out of
            // step.
            Topics.Clear();
        }

        // The store, keyed by the retained topic, valued with the latest payload
        // published retained on it (UTF-8). Ordinal-compared: MQTT topics are
        // byte strings.
        private static readonly ConcurrentDictionary<string, string> Topics =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        // The distinct retained topics, kept in a fixed ordinal order.
        private static readonly TopicKeyIndex KeyIndex = new TopicKeyIndex();

        // Serialises building the mirror.
        private static readonly object KeyIndexBuildLock = new object();

        private static Task OnLoadingRetainedMessages(LoadingRetainedMessagesEventArgs args)
        {
            // Never let indexing fail the retained store load.
            try
            {
                Seed(args.LoadedRetainedMessages);
            }
            catch (Exception ex)
            {
                // Logged and swallowed so a bad recovered message cannot stop the broker's
                // retained load; the event still completes.
                Log.Error(ex, "RetainedTopicIndex: failed to seed from the recovered retained set; TOPIC EXISTS sees only new retained messages until they are republished.");
            }

            return Task.CompletedTask;
        }

        private static void Seed(IList<MqttApplicationMessage> messages)
        {
            // A null or empty recovered set leaves the index as it is.
            if (messages == null || messages.Count == 0) return;
            foreach (var message in messages)
            {
                Apply(message);
            }
            Log.Information("RetainedTopicIndex: indexed {Count} retained topic(s) recovered at startup.", Topics.Count);
        }

        private static Task OnRetainedMessageChanged(RetainedMessageChangedEventArgs args)
        {
            try
            {
                Apply(args.ChangedRetainedMessage);
            }
            catch (Exception ex)
            {
                // Logged at debug and swallowed: a failed indexing step must not fail the broker's
                // retained change.
                Log.Debug(ex, "RetainedTopicIndex: retained change not indexed");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Wholesale reset of the retained store.
        /// </summary>
        private static Task OnRetainedMessagesCleared(EventArgs args)
        {
            Clear();

            return Task.CompletedTask;
        }

        private static void Apply(MqttApplicationMessage message)
        {
            // Messages without a topic are ignored instead of being keyed as null.
            if (message?.Topic == null) return;

            // A retained message with an empty payload is how MQTT clears one
            // retained topic; every other retained message stores its payload.
            if (message.Payload.IsEmpty)
            {
                // An empty retained payload deletes the topic, so an exists probe turns false
                // afterwards.
                Remove(message.Topic);
            }
            else
            {
                Set(message.Topic, DecodePayload(message));
            }
        }

        private static string DecodePayload(MqttApplicationMessage message)
        {
            var payload = message.Payload;
            // A single-segment payload is decoded straight from its span, which avoids copying it
            // into an array first.
            if (payload.IsSingleSegment)
            {
                return Encoding.UTF8.GetString(payload.FirstSpan);
            }
            // A multi-segment sequence is flattened into one array so a character split across
            // segments decodes correctly.
            return Encoding.UTF8.GetString(payload.ToArray());
        }
    }
}
