using TalroTix.Station;
using MQTTnet.Server;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Station
{
    /// <summary>
    /// Process-wide broker statistics held in static fields. Day-scoped counters are cleared at the
    /// UTC date rollover in UpdateStatsFileAsync; lifetime counters and the per-client sample map are left
    /// alone by that reset.
    /// </summary>
    public static class BrokerStatsAccumulator
    {
        private static int totalClientsConnected = 0;
        private static readonly ConcurrentDictionary<string, int> topicSubscriptionCounts = new ConcurrentDictionary<string, int>();
        private static readonly ConcurrentDictionary<string, int> topicPublishCounts = new ConcurrentDictionary<string, int>();
        private static long totalBytesSent = 0;
        private static long totalBytesReceived = 0;
        private static long totalPublishes = 0;
        /// <summary>
        /// Compared against DateTime.UtcNow.Date, so the archive day boundary is midnight UTC, not
        /// local midnight.
        /// </summary>
        private static DateTime lastUpdateDate = DateTime.UtcNow.Date; // Track the last update date

        // Lifetime counters are never cleared — the daily archive pass
        // (UpdateStatsFileAsync) resets the day-scoped counters above, while these
        // survive the rollover and give a cumulative view.
        private static long lifetimeBytesSent = 0;
        private static long lifetimeBytesReceived = 0;
        private static long lifetimePublishesReceived = 0;
        private static long lifetimeMessagesDelivered = 0;

        // Per-client counters from the previous sample, so re-sampling a client
        // accumulates only the delta, not the whole cumulative count. Keyed by
        // client id; the connected timestamp detects a disconnect/reconnect
        // under the same id (counter reset, not delta).
        private readonly struct ConnectionTrafficSample
        {
            /// <summary>
            /// Captures one client's cumulative counters together with the connect time that scopes
            /// them.
            /// </summary>
            public ConnectionTrafficSample(DateTime connectedTimestamp, long bytesSent, long bytesReceived,
                                           long publishesReceived, long messagesDelivered)
            {
                ConnectedTimestamp = connectedTimestamp;
                BytesSent = bytesSent;
                BytesReceived = bytesReceived;
                PublishesReceived = publishesReceived;
                MessagesDelivered = messagesDelivered;
            }

            public DateTime ConnectedTimestamp { get; }
            public long BytesSent { get; }
            public long BytesReceived { get; }
            public long PublishesReceived { get; }
            public long MessagesDelivered { get; }
        }

        private static readonly ConcurrentDictionary<string, ConnectionTrafficSample> lastConnectionBytes =
            new ConcurrentDictionary<string, ConnectionTrafficSample>();

        /// <summary>
        /// Volatile.Read gives readers the latest value written by Interlocked.Increment on another
        /// thread.
        /// </summary>
        public static int TotalClientsConnected => Volatile.Read(ref totalClientsConnected);

        // Read via Interlocked.Read so a 32-bit build can't tear on a concurrent Add.
        public static long TotalBytesSent => Interlocked.Read(ref totalBytesSent);
        public static long TotalBytesReceived => Interlocked.Read(ref totalBytesReceived);
        public static long TotalPublishes => Interlocked.Read(ref totalPublishes);

        public static long LifetimeBytesSent => Interlocked.Read(ref lifetimeBytesSent);
        public static long LifetimeBytesReceived => Interlocked.Read(ref lifetimeBytesReceived);
        public static long LifetimePublishesReceived => Interlocked.Read(ref lifetimePublishesReceived);
        public static long LifetimeMessagesDelivered => Interlocked.Read(ref lifetimeMessagesDelivered);

        // Sum of the per-topic-filter subscription counts.
        public static long TotalSubscriptions
        {
            // Sums a live ConcurrentDictionary without locking, so the total can mix counts from
            // before and after a concurrent update. An empty map gives 0.
            get
            {
                long total = 0;
                foreach (int count in topicSubscriptionCounts.Values)
                {
                    total += count;
                }
                return total;
            }
        }

        /// <summary>
        /// Counts connection events, not currently connected clients. The count only goes up until
        /// the daily reset.
        /// </summary>
        public static Task IncrementClientConnectionAsync()
        {
            Interlocked.Increment(ref totalClientsConnected);
            return Task.CompletedTask;
        }

        public static Task IncrementSubscriptionAsync(string topic)
        {
            // AddOrUpdate may run the update lambda more than once under contention. Only one
            // result is stored, so each call still adds exactly one.
            topicSubscriptionCounts.AddOrUpdate(
                topic,
                1,
                (_, count) => count + 1);
            return Task.CompletedTask;
        }

        public static Task IncrementPublishAsync(string topic)
        {
            topicPublishCounts.AddOrUpdate(
                topic,
                1,
                (_, count) => count + 1);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds straight to the day counter and leaves the lifetime counters untouched, unlike
        /// SampleConnectionTraffic. A negative value lowers the total.
        /// </summary>
        public static void UpdateBytesSent(long bytes)
        {
            Interlocked.Add(ref totalBytesSent, bytes);
        }

        public static void UpdateBytesReceived(long bytes)
        {
            Interlocked.Add(ref totalBytesReceived, bytes);
        }

        // One connection sample. Adds only the per-client delta (the counters
        // are cumulative per connection, so re-sampling the same client must
        // not re-add its whole count) and reports the message deltas since the
        // last sample together with the connected client count.
        public static TrafficSample SampleConnectionTraffic(IList<MqttClientStatus> clients)
        {
            // A null list counts nothing and skips pruning. It returns an all-zero TrafficSample.
            if (clients == null)
            {
                return default;
            }

            long bytesSentDelta = 0, bytesReceivedDelta = 0;
            long publishesDelta = 0, messagesDeliveredDelta = 0;
            int connectedClients = 0;

            foreach (MqttClientStatus client in clients)
            {
                // Clients without an id can't be keyed for delta tracking. They are left out of
                // the totals and of the connected count.
                if (client?.Id == null)
                {
                    continue;
                }

                var current = new ConnectionTrafficSample(
                    client.ConnectedTimestamp,
                    client.BytesSent,
                    client.BytesReceived,
                    client.ReceivedApplicationMessagesCount,
                    client.SentApplicationMessagesCount);

                connectedClients++;

                // A matching connect timestamp means the same session, so only the growth since
                // the last sample counts. For example, bytes sent going from 1200 to 1500 adds
                // 300.
                if (lastConnectionBytes.TryGetValue(client.Id, out ConnectionTrafficSample last) &&
                    last.ConnectedTimestamp == current.ConnectedTimestamp)
                {
                    // Math.Max keeps a counter that went backwards from subtracting from the
                    // totals.
                    bytesSentDelta += Math.Max(0, current.BytesSent - last.BytesSent);
                    bytesReceivedDelta += Math.Max(0, current.BytesReceived - last.BytesReceived);
                    publishesDelta += Math.Max(0, current.PublishesReceived - last.PublishesReceived);
                    messagesDeliveredDelta += Math.Max(0, current.MessagesDelivered - last.MessagesDelivered);
                }
                else
                {
                    // First sighting, or a reconnect reset the counter — count its full value once.
                    bytesSentDelta += current.BytesSent;
                    bytesReceivedDelta += current.BytesReceived;
                    publishesDelta += current.PublishesReceived;
                    messagesDeliveredDelta += current.MessagesDelivered;
                }

                // Stores the latest sample even when its delta was zero, so the next sample
                // measures from here.
                lastConnectionBytes[client.Id] = current;
            }

            // Each total is touched only when its delta is positive, which avoids needless
            // interlocked writes on idle samples.
            if (bytesSentDelta > 0)
            {
                Interlocked.Add(ref totalBytesSent, bytesSentDelta);
                Interlocked.Add(ref lifetimeBytesSent, bytesSentDelta);
            }

            if (bytesReceivedDelta > 0)
            {
                Interlocked.Add(ref totalBytesReceived, bytesReceivedDelta);
                Interlocked.Add(ref lifetimeBytesReceived, bytesReceivedDelta);
            }

            if (publishesDelta > 0)
            {
                Interlocked.Add(ref totalPublishes, publishesDelta);
                Interlocked.Add(ref lifetimePublishesReceived, publishesDelta);
            }

            // Deliveries have no day-scoped counter, only the lifetime one.
            if (messagesDeliveredDelta > 0)
            {
                Interlocked.Add(ref lifetimeMessagesDelivered, messagesDeliveredDelta);
            }

            // Runs after the map is updated, so every client sampled in this pass survives the
            // prune.
            PruneDisconnectedClients(clients);

            return new TrafficSample(publishesDelta, messagesDeliveredDelta, connectedClients);
        }

        // Drop per-client entries for clients that are no longer connected so
        // the map doesn't grow forever. Pruning only when there are more entries
        // than live clients keeps the common steady-state case allocation-free.
        private static void PruneDisconnectedClients(IList<MqttClientStatus> clients)
        {
            // The map can only hold stale ids when it has more entries than the live list has
            // clients. Ids dropped from the list while the counts stay equal are pruned later.
            if (lastConnectionBytes.Count <= clients.Count)
            {
                return;
            }

            var live = new HashSet<string>(clients.Count);
            foreach (MqttClientStatus client in clients)
            {
                if (client?.Id != null)
                {
                    live.Add(client.Id);
                }
            }

            // Enumerating a ConcurrentDictionary while removing from it is allowed and does not
            // throw.
            foreach (string id in lastConnectionBytes.Keys)
            {
                if (!live.Contains(id))
                {
                    lastConnectionBytes.TryRemove(id, out _);
                }
            }
        }

        // Tests only: reset the never-cleared lifetime counters between cases.
        internal static void ResetLifetimeForTests()
        {
            Interlocked.Exchange(ref lifetimeBytesSent, 0);
            Interlocked.Exchange(ref lifetimeBytesReceived, 0);
            Interlocked.Exchange(ref lifetimePublishesReceived, 0);
            Interlocked.Exchange(ref lifetimeMessagesDelivered, 0);
            lastConnectionBytes.Clear();
        }

        // Check for a date change
        private static bool CheckDateChange()
        {
            // Only a forward date move triggers a rollover. A clock set back leaves lastUpdateDate
            // unchanged.
            var currentDate = DateTime.UtcNow.Date;
            if (currentDate > lastUpdateDate)
            {
                lastUpdateDate = currentDate;
                return true;
            }
            return false;
        }

        public static async Task UpdateStatsFileAsync()
        {
            // Archive yesterday's totals and start a fresh day before the
            // unconditional write below, so the new day's file gets its first
            // entry too.
            if (CheckDateChange())
            {
                // lastUpdateDate is already advanced at this point, so AddDays(-1) names the day
                // that just ended. If several days passed unnoticed, that is still only the single
                // day before today.
                await WriteToFileAsync(lastUpdateDate.AddDays(-1)); // archive completed day
                // Runs after the archive write, so the archive holds the full previous-day totals.
                // Updates arriving between the write and the reset are lost.
                ResetStatistics();
            }

            await WriteToFileAsync(lastUpdateDate);
        }

        private static void ResetStatistics()
        {
            Interlocked.Exchange(ref totalClientsConnected, 0);
            topicSubscriptionCounts.Clear();
            topicPublishCounts.Clear();
            Interlocked.Exchange(ref totalBytesSent, 0);
            Interlocked.Exchange(ref totalBytesReceived, 0);
            Interlocked.Exchange(ref totalPublishes, 0);
        }

        /// <summary>
        /// Same shape as the archived entry, but returned as a string and not written to disk.
        /// </summary>
        public static string CurrentStats()
        {
            var entry = new
            {
                Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds(),
                TotalClientsConnected,
                topicSubscriptionCounts,
                topicPublishCounts,
                TotalBytesSent,
                TotalBytesReceived
            };

            return JsonConvert.SerializeObject(entry, Formatting.Indented);
        }

        private static async Task WriteToFileAsync(DateTime date)
        {
            // The date, formatted yyyyMMdd, gives one file per UTC day. Each call adds one
            // snapshot to that day's array.
            var fileName = $"FluxCapacitorStats_{date:yyyyMMdd}.json";
            var filePath = Path.Combine(StationRuntime.ConfigPathStats, fileName);

            var entry = new
            {
                Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds(),
                TotalClientsConnected,
                topicSubscriptionCounts,
                topicPublishCounts,
                TotalBytesSent,
                TotalBytesReceived
            };

            var jsonData = JsonConvert.SerializeObject(entry, Formatting.Indented);

            // A new file starts as a one-element JSON array, so the append path can always rely on
            // a trailing ']'.
            if (!File.Exists(filePath))
            {
                // Create a new file with the first JSON object inside an array
                var initialJson = $"[{jsonData}]";
                await File.WriteAllTextAsync(filePath, initialJson);
            }
            else
            {
                // Append new JSON object to the existing array
                await AppendToJsonArrayAsync(filePath, jsonData);
            }
        }

        // Appends the entry before the closing ']' of the file's top-level array.
        private static async Task AppendToJsonArrayAsync(string filePath, string jsonData)
        {
            // Opening with FileMode.Open throws if the file is gone between the Exists check and
            // this point.
            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite);

            // Position the stream at the last character (which should be ']')
            fileStream.Seek(-1, SeekOrigin.End);

            // Writing from End-1 overwrites the closing ']' and then writes it again after the new
            // element, so the file stays a valid array as long as it ended in ']' with no trailing
            // whitespace.
            using var writer = new StreamWriter(fileStream);

            // Write a comma after the last place in the JSON array
            await writer.WriteAsync($",{Environment.NewLine}{jsonData}]");
        }
    }

    // Snapshot of MQTT traffic — messagesIn/Out are the publish and delivery
    // deltas since the previous sample; connectedClients is the current count.
    public readonly struct TrafficSample
    {
        /// <summary>
        /// Carries one sample's message deltas and the count of clients with an id.
        /// </summary>
        public TrafficSample(long messagesIn, long messagesOut, int connectedClients)
        {
            MessagesIn = messagesIn;
            MessagesOut = messagesOut;
            ConnectedClients = connectedClients;
        }

        public long MessagesIn { get; }
        public long MessagesOut { get; }
        public int ConnectedClients { get; }
    }
}
