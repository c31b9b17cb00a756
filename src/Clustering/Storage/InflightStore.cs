using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Text.Json;
using Serilog;

namespace TalroTix.Clustering.Storage
{
    /// <summary>
    /// Durable store for the in-flight (not yet acknowledged) QoS ≥ 1 PUBLISH messages destined
    /// to each MQTT client. Entries are dropped when the client acknowledges them or when its
    /// session is deleted.
    ///
    /// <para>Lifecycle of a message:</para>
    /// <list type="number">
    /// <item><see cref="OnEnqueued"/> adds the message to the receiver's in-memory queue and
    ///       appends an enqueue record to the WAL.</item>
    /// <item><see cref="OnAcknowledged"/> removes the oldest pending message for that topic and
    ///       appends an ack record to the WAL.</item>
    /// <item>On startup the WAL is replayed, and <see cref="GetPending"/> returns what is still
    ///       pending for a client.</item>
    /// </list>
    ///
    /// <para>Each client's queue is bounded by the configured maximum: when it is full, the
    /// oldest entry is dropped, counted in <see cref="DroppedCount"/> and reported in a
    /// rate-limited warning. The WAL is compacted by a periodic checkpoint of the in-memory
    /// state.</para>
    /// </summary>
    public sealed class InflightStore : IDisposable
    {
        /// <summary>
        /// Every enqueue, ack and session delete is appended to this log while the client's queue
        /// lock is held, so the log order for one client matches its in-memory order.
        /// </summary>
        private readonly MqttWal _wal;
        private readonly BackgroundCheckpointer _checkpointer;
        /// <summary>
        /// Never below 16, set in the constructor, so a small setting cannot turn every append into
        /// a checkpoint.
        /// </summary>
        private readonly int _checkpointEveryAppends;
        /// <summary>
        /// Never below 1: a zero or negative setting still keeps the newest message for each
        /// client.
        /// </summary>
        private readonly int _maxPendingPerClient;
        private int _appendsSinceCheckpoint;
        private long _totalPending;
        private long _droppedCount;
        // Drops are reported as one rate-limited warning carrying the count rather than one
        // warning per drop, so a client that never acknowledges cannot flood the log.
        private long _unreportedDrops;
        private long _lastDropWarningTicks;
        private static readonly TimeSpan DropWarningInterval = TimeSpan.FromSeconds(10);
        private volatile bool _disposed;
        private readonly ConcurrentDictionary<string, ClientQueue> _clients =
            new ConcurrentDictionary<string, ClientQueue>(StringComparer.Ordinal);
        /// <summary>
        /// The gate is taken for read by enqueue, ack and session delete, and for write by a
        /// checkpoint, so a snapshot never sees a queue changing halfway through an operation.
        /// </summary>
        private readonly ReaderWriterLockSlim _gate = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        public sealed class PendingMessage
        {
            public string MessageId { get; set; }
            public string Topic { get; set; }
            public byte[] Payload { get; set; }
            public int Qos { get; set; }
            public bool Retain { get; set; }
        }

        // One client's pending messages in FIFO order, indexed by topic so that an
        // acknowledgement removes the oldest pending message on that topic.
        private sealed class ClientQueue
        {
            public readonly object Lock = new object();
            public readonly LinkedList<PendingMessage> Order = new LinkedList<PendingMessage>();
            public readonly Dictionary<string, Queue<LinkedListNode<PendingMessage>>> ByTopic =
                new Dictionary<string, Queue<LinkedListNode<PendingMessage>>>(StringComparer.Ordinal);
            /// <summary>
            /// Set only by session delete, after the queue has been removed from _clients; any
            /// thread still holding this instance must not write to it.
            /// </summary>
            public bool Deleted;

            public void Add(PendingMessage msg)
            {
                var node = Order.AddLast(msg);
                // The per-topic queue is created on first use and removed once it empties, so
                // ByTopic holds only topics that still have pending messages.
                if (!ByTopic.TryGetValue(msg.Topic, out var topicQueue))
                    ByTopic[msg.Topic] = topicQueue = new Queue<LinkedListNode<PendingMessage>>();
                topicQueue.Enqueue(node);
            }

            // Removes the OLDEST pending msg for a topic.
            public bool RemoveOldest(string topic)
            {
                // An ack for a topic that has nothing pending is a no-op, so a duplicate or late
                // ack changes nothing.
                if (!ByTopic.TryGetValue(topic, out var topicQueue) || topicQueue.Count == 0) return false;
                var node = topicQueue.Dequeue();
                if (topicQueue.Count == 0) ByTopic.Remove(topic);
                Order.Remove(node);
                return true;
            }

            // Keeps the queue bounded for a client that stops acknowledging: the oldest
            // message is dropped first.
            public void DropOldest()
            {
                var node = Order.First;
                if (node == null) return;
                // The oldest message overall is also the oldest on its own topic, so removing
                // through the topic index keeps Order and ByTopic in step.
                RemoveOldest(node.Value.Topic);
            }
        }

        public InflightStore(MqttWal wal, int checkpointEveryAppends, int maxPendingPerClient)
        {
            _wal = wal ?? throw new ArgumentNullException(nameof(wal));
            _checkpointEveryAppends = Math.Max(16, checkpointEveryAppends);
            _maxPendingPerClient = Math.Max(1, maxPendingPerClient);
            _checkpointer = new BackgroundCheckpointer(_wal, "inflight");
            // Replay runs before the store is reachable, so the unlocked queue edits in Recover
            // cannot race with live calls.
            Recover();
        }

        public int TotalPending => (int)Interlocked.Read(ref _totalPending);

        /// <summary>Count of oldest-message drops since startup — tells an operator that a client
        /// received messages faster than it acknowledged them.</summary>
        public long DroppedCount => Interlocked.Read(ref _droppedCount);

        public void OnEnqueued(string receiverClientId, string topic, byte[] payload, int qos, bool retain)
        {
            // QoS 0 messages are never tracked, because they need no acknowledgement.
            if (string.IsNullOrEmpty(receiverClientId) || topic == null || qos < 1) return;
            if (_disposed) return;
            var pm = new PendingMessage
            {
                MessageId = Guid.NewGuid().ToString("N"),
                Topic = topic,
                Payload = payload ?? Array.Empty<byte>(),
                Qos = qos,
                Retain = retain
            };
            _gate.EnterReadLock();
            try
            {
                // A session being deleted is removed from _clients and marked Deleted under its
                // queue lock, so an enqueue that obtained that queue just before must not add to
                // it. Re-resolve the queue if it is gone.
                while (true)
                {
                    // GetOrAdd may build a queue that another thread discards; only the instance
                    // stored in the dictionary is ever locked and filled.
                    var q = _clients.GetOrAdd(receiverClientId, _ => new ClientQueue());
                    lock (q.Lock)
                    {
                        // Looping again makes GetOrAdd return either a new queue or the one a
                        // concurrent enqueue created after the removal.
                        if (q.Deleted) continue;
                        // Bounded — see ClientQueue.
                        if (q.Order.Count >= _maxPendingPerClient)
                        {
                            q.DropOldest();
                            // The dropped message writes no WAL record; replay enforces the same
                            // bound, so it drops that message as well.
                            Interlocked.Decrement(ref _totalPending);
                            Interlocked.Increment(ref _droppedCount);
                            ReportDrop(receiverClientId);
                        }
                        q.Add(pm);
                        Interlocked.Increment(ref _totalPending);
                        _wal.Append(new WalRecord
                        {
                            Type = WalRecordType.InflightEnqueue,
                            Key = receiverClientId,
                            SecondaryKey = topic,
                            Payload = pm.Payload,
                            Qos = qos,
                            Retain = retain,
                            Meta = pm.MessageId
                        });
                        break;
                    }
                }
            }
            finally
            {
                _gate.ExitReadLock();
            }
            // This runs after the read lock is released, because the gate does not allow recursion
            // and a checkpoint takes the write lock.
            MaybeCheckpoint();
        }

        private void ReportDrop(string receiverClientId)
        {
            Interlocked.Increment(ref _unreportedDrops);
            // Lock-free rate limit: only the call that wins the CAS emits, everything else just
            // counts.
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastDropWarningTicks);
            // A failed CAS means another thread emitted in this window, and this drop stays
            // counted for the next warning.
            if (now - last < DropWarningInterval.Ticks ||
                Interlocked.CompareExchange(ref _lastDropWarningTicks, now, last) != last) return;
            // Everything counted so far is covered by this one message; drops that land during it
            // start the next window.
            long dropsSoFar = Interlocked.Exchange(ref _unreportedDrops, 0);
            Log.Warning("InflightStore: queue for client '{Client}' is full ({Max} messages); " +
                        "dropped {Count} undelivered QoS>=1 message(s), oldest first, across all " +
                        "clients since the last warning. The client is offline or not keeping up; " +
                        "raise MaxPendingMessagesPerClient if this is expected.",
                receiverClientId, _maxPendingPerClient, dropsSoFar);
        }

        public void OnAcknowledged(string receiverClientId, string topic)
        {
            if (string.IsNullOrEmpty(receiverClientId) || topic == null) return;
            if (_disposed) return;
            _gate.EnterReadLock();
            try
            {
                // No queue means no pending messages, whether the client never had any or its
                // session was deleted.
                if (!_clients.TryGetValue(receiverClientId, out var q)) return;
                lock (q.Lock)
                {
                    if (q.Deleted || !q.RemoveOldest(topic)) return;
                    Interlocked.Decrement(ref _totalPending);
                    _wal.Append(new WalRecord
                    {
                        Type = WalRecordType.InflightAck,
                        Key = receiverClientId,
                        SecondaryKey = topic
                    });
                }
            }
            finally
            {
                _gate.ExitReadLock();
            }
            MaybeCheckpoint();
        }

        public void OnSessionDeleted(string clientId)
        {
            if (string.IsNullOrEmpty(clientId)) return;
            if (_disposed) return;
            _gate.EnterReadLock();
            try
            {
                if (!_clients.TryRemove(clientId, out var q)) return;
                lock (q.Lock)
                {
                    q.Deleted = true;
                    // The whole queue is subtracted in one step; the queue itself is left as it
                    // is, and the Deleted flag keeps other threads out of it.
                    Interlocked.Add(ref _totalPending, -q.Order.Count);
                    _wal.Append(new WalRecord
                    {
                        Type = WalRecordType.SessionDelete,
                        Key = clientId
                    });
                }
            }
            finally
            {
                _gate.ExitReadLock();
            }
            MaybeCheckpoint();
        }

        public IReadOnlyList<PendingMessage> GetPending(string clientId)
        {
            // Null stands for "nothing pending" both for an unknown client and for an empty queue;
            // callers never get an empty list.
            if (clientId == null || !_clients.TryGetValue(clientId, out var q)) return null;
            lock (q.Lock)
            {
                if (q.Order.Count == 0) return null;
                // The list is copied under the lock so the caller can enumerate it while acks
                // change the live queue.
                return new List<PendingMessage>(q.Order);
            }
        }

        private void Recover()
        {
            var result = _wal.Recover();
            foreach (var rec in result.Records)
            {
                switch (rec.Type)
                {
                    case WalRecordType.Checkpoint:
                        // A checkpoint holds the full state at its point in the log, so everything
                        // rebuilt before it is discarded.
                        _clients.Clear();
                        RestoreCheckpoint(rec);
                        break;

                    case WalRecordType.InflightEnqueue:
                        if (rec.Key == null || rec.SecondaryKey == null) break;
                        var qe = _clients.GetOrAdd(rec.Key, _ => new ClientQueue());
                        // Replay keeps the same bound as the live path: drop the oldest to make room.
                        if (qe.Order.Count >= _maxPendingPerClient) qe.DropOldest();
                        qe.Add(new PendingMessage
                        {
                            MessageId = rec.Meta ?? Guid.NewGuid().ToString("N"),
                            Topic = rec.SecondaryKey,
                            Payload = rec.Payload ?? Array.Empty<byte>(),
                            Qos = rec.Qos,
                            Retain = rec.Retain
                        });
                        break;

                    case WalRecordType.InflightAck:
                        if (rec.Key == null || rec.SecondaryKey == null) break;
                        if (_clients.TryGetValue(rec.Key, out var qa))
                            qa.RemoveOldest(rec.SecondaryKey);
                        break;

                    case WalRecordType.SessionDelete:
                        if (rec.Key != null) _clients.TryRemove(rec.Key, out _);
                        break;
                }
            }
            // Drop empty queues and recount.
            long pending = 0;
            // Removing during enumeration is allowed on ConcurrentDictionary.
            foreach (var kv in _clients)
            {
                if (kv.Value.Order.Count == 0)
                {
                    _clients.TryRemove(kv.Key, out _);
                    continue;
                }
                pending += kv.Value.Order.Count;
            }
            Interlocked.Exchange(ref _totalPending, pending);
            if (pending > 0)
                Log.Information("InflightStore: recovered {Count} pending QoS>=1 message(s) from WAL", pending);
        }

        private void MaybeCheckpoint()
        {
            int n = Interlocked.Increment(ref _appendsSinceCheckpoint);
            if (n < _checkpointEveryAppends) return;
            // Whichever thread crosses the threshold resets the counter; another thread reaching
            // it at the same time is refused by TryBegin.
            Interlocked.Exchange(ref _appendsSinceCheckpoint, 0);

            _gate.EnterWriteLock();
            List<SnapshotQueue> snapshot;
            long seq;
            try
            {
                if (_disposed) return;
                seq = _checkpointer.TryBegin();
                // A negative sequence means a checkpoint is already running or cannot start, and
                // this call skips it.
                if (seq < 0) return;
                snapshot = new List<SnapshotQueue>(_clients.Count);
                foreach (var kv in _clients)
                {
                    if (kv.Value.Order.Count == 0) continue;
                    // The list of message references is copied under the write lock, so later
                    // queue changes cannot alter the snapshot while it is serialized outside the
                    // lock.
                    snapshot.Add(new SnapshotQueue { id = kv.Key, msgs = new List<PendingMessage>(kv.Value.Order) });
                }
            }
            catch (Exception e)
            {
                Log.Warning(e, "InflightStore: checkpoint failed (log keeps growing until the next attempt)");
                return;
            }
            finally
            {
                _gate.ExitWriteLock();
            }
            // Serializing and writing happen without the gate, so enqueues and acks are not held
            // up by checkpoint I/O.
            _checkpointer.Run(seq, snapshot, s => JsonSerializer.SerializeToUtf8Bytes(s));
        }

        private void RestoreCheckpoint(WalRecord rec)
        {
            if (rec.Payload == null || rec.Payload.Length == 0) return;
            try
            {
                var snapshot = JsonSerializer.Deserialize<List<SnapshotQueue>>(rec.Payload);
                if (snapshot == null) return;
                foreach (var entry in snapshot)
                {
                    if (entry.id == null) continue;
                    if (entry.msgs == null || entry.msgs.Count == 0) continue;
                    var q = new ClientQueue();
                    // Entries without a topic are skipped, because ByTopic cannot key on null.
                    foreach (var m in entry.msgs) if (m?.Topic != null) q.Add(m);
                    _clients[entry.id] = q;
                }
            }
            catch (Exception e)
            {
                // The post-checkpoint records still replay onto whatever state exists at this
                // point.
                Log.Error(e, "InflightStore: failed to restore checkpoint; continuing with post-checkpoint records only");
            }
        }

        private sealed class SnapshotQueue
        {
            public string id { get; set; }
            public List<PendingMessage> msgs { get; set; }
        }

        public void Dispose()
        {
            _disposed = true;
            _wal.Dispose();
        }
    }
}
