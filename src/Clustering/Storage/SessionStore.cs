/*
 * Keeps MQTT client sessions and their subscriptions in an in-memory map under one lock, and makes
 * every change durable by appending a WAL record while that lock is still held. The constructor
 * replays the WAL through Recover before any hook can run. A Checkpoint record in that replay
 * discards all earlier state and loads the snapshot stored in it. After a configured number of
 * appends (at least 16), MaybeCheckpoint copies the map into a snapshot and hands it to the
 * background checkpointer. The query methods build new lists inside the lock, but those lists hold
 * the same SubscriptionInfo objects the store keeps.
 */
using System.Text.Json;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Serilog;

namespace TalroTix.Clustering.Storage;

/// <summary>
/// Durable MQTT session state on top of <see cref="MqttWal"/>. Tracks, per client
/// ID: the session record (user name + v5 session-expiry interval), the live
/// connect/disconnect status, and every active subscription.
/// </summary>
public sealed class SessionStore : IDisposable
{
    /// <summary>One persisted subscription, enough to replay into the client's broker-side state on resume.</summary>
    public sealed class SubscriptionInfo
    {
        public string Topic { get; set; }
        public int Qos { get; set; }
        public bool NoLocal { get; set; }
        public bool RetainAsPublished { get; set; }
        public int RetainHandling { get; set; }
    }

    /// <summary>A persisted client session, queryable for resume or management UI.</summary>
    public sealed class PersistedSession
    {
        public string ClientId { get; init; }
        public string UserName { get; init; }
        public uint ExpiryInterval { get; init; }   // v5 seconds; 0 = ends at disconnect, MaxValue = never
        public DateTime? DisconnectedUtc { get; init; }
        public IReadOnlyList<SubscriptionInfo> Subscriptions { get; init; }
        public bool IsExpired(DateTime nowUtc)
        {
            if (ExpiryInterval == 0 || ExpiryInterval == uint.MaxValue) return false;  // 0 = already ended; MaxValue = never expires
            // A connected session has a null DisconnectedUtc and never counts as expired. Example:
            // a session disconnected at 10:00:00 with an interval of 60 is expired only when
            // nowUtc is after 10:01:00.
            return DisconnectedUtc.HasValue && nowUtc > DisconnectedUtc.Value.AddSeconds(ExpiryInterval);
        }
    }

    /// <summary>
    /// These short property names are the JSON keys of the SessionUpsert payload. If they are
    /// renamed, older payloads still parse, but with exp 0 and dt null.
    /// </summary>
    private sealed class SessionState { public uint exp { get; set; } public long? dt { get; set; } }
    private sealed class Session
    {
        public string UserName;
        public uint ExpiryInterval;
        public long? DisconnectedTicks;      // UTC ticks, null while connected
        /// <summary>
        /// Subscriptions are keyed by the exact topic filter, so subscribing again to the same
        /// filter replaces the earlier entry.
        /// </summary>
        public readonly Dictionary<string, SubscriptionInfo> Subscriptions = new(StringComparer.Ordinal);
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    private readonly MqttWal _wal;
    private readonly int _checkpointEveryAppends;
    private readonly BackgroundCheckpointer _checkpointer;
    /// <summary>
    /// This counter is only changed inside MaybeCheckpoint, and every caller of MaybeCheckpoint
    /// holds _lock.
    /// </summary>
    private int _appendsSinceCheckpoint;

    public SessionStore(MqttWal wal, int checkpointEveryAppends)
    {
        _wal = wal ?? throw new ArgumentNullException(nameof(wal));
        // A smaller setting is raised to 16, so a value of 5 still checkpoints every 16 appends.
        _checkpointEveryAppends = Math.Max(16, checkpointEveryAppends);
        _checkpointer = new BackgroundCheckpointer(_wal, "sessions");
        // Replay finishes before the constructor returns, so the hooks always start from the
        // recovered state.
        Recover();
    }

    public int Count { get { lock (_lock) return _sessions.Count; } }

    // --- MQTTnet event hooks ---

    public void OnSessionUpsert(string clientId, string userName, uint expiryInterval = 0)
    {
        if (string.IsNullOrEmpty(clientId)) return;
        lock (_lock)
        {
            if (_sessions.TryGetValue(clientId, out var s))
            {
                // No WAL record is written when nothing changed. A reconnect of a disconnected
                // session always writes one, because DisconnectedTicks is set.
                if (string.Equals(s.UserName, userName, StringComparison.Ordinal) && s.ExpiryInterval == expiryInterval && s.DisconnectedTicks == null)
                    return;   // identical, already-connected record — nothing to do
                s.UserName = userName;
                s.ExpiryInterval = expiryInterval;
                s.DisconnectedTicks = null;   // connected again; cancels any pending expiry
            }
            else
            {
                _sessions[clientId] = new Session { UserName = userName, ExpiryInterval = expiryInterval };
            }
            // Both the new-session path and the changed-session path write the full current
            // record.
            AppendUpsert(clientId, _sessions[clientId]);
        }
    }

    public void OnSessionDisconnected(string clientId, DateTime whenUtc)
    {
        if (string.IsNullOrEmpty(clientId)) return;
        lock (_lock)
        {
            // A disconnect for an unknown client is ignored and writes nothing.
            if (!_sessions.TryGetValue(clientId, out var s)) return;
            // ToUniversalTime treats a DateTime with Unspecified kind as local time before it is
            // stored as UTC ticks.
            s.DisconnectedTicks = whenUtc.ToUniversalTime().Ticks;
            AppendUpsert(clientId, s);
        }
    }

    // Re-writing the whole small SessionState payload over SessionUpsert keeps
    // recovery-time resolution trivial — no separate "marked disconnected" record
    // type needed, and ordering stays the plain sequential WAL order.
    private void AppendUpsert(string clientId, Session session)
    {
        // Meta carries the user name. The payload holds only the expiry and the disconnect ticks.
        _wal.Append(new WalRecord
        {
            Type = WalRecordType.SessionUpsert,
            Key = clientId,
            Meta = session.UserName,
            Payload = JsonSerializer.SerializeToUtf8Bytes(new SessionState { exp = session.ExpiryInterval, dt = session.DisconnectedTicks })
        });
        MaybeCheckpoint();
    }

    public void OnSessionDeleted(string clientId)
    {
        if (string.IsNullOrEmpty(clientId)) return;
        lock (_lock)
        {
            // Nothing is logged unless a session was actually removed, so a repeated delete
            // appends nothing.
            if (!_sessions.Remove(clientId)) return;
            _wal.Append(new WalRecord { Type = WalRecordType.SessionDelete, Key = clientId });
            MaybeCheckpoint();
        }
    }

    public void OnSubscribed(string clientId, SubscriptionInfo subscription)
    {
        if (string.IsNullOrEmpty(clientId) || subscription?.Topic == null) return;
        lock (_lock)
        {
            // A subscription for an unknown client creates a bare session with a null user name
            // and expiry 0. No SessionUpsert is written for it; recovery rebuilds it from the
            // SubscriptionAdd record alone.
            if (!_sessions.TryGetValue(clientId, out var s)) { s = new Session(); _sessions[clientId] = s; }
            // The caller's object is stored as is, not copied.
            s.Subscriptions[subscription.Topic] = subscription;
            _wal.Append(new WalRecord
            {
                Type = WalRecordType.SubscriptionAdd,
                Key = clientId,
                SecondaryKey = subscription.Topic,
                Meta = JsonSerializer.Serialize(subscription)
            });
            MaybeCheckpoint();
        }
    }

    public void OnUnsubscribed(string clientId, string topicFilter)
    {
        if (string.IsNullOrEmpty(clientId) || topicFilter == null) return;
        lock (_lock)
        {
            // An unknown client, or a filter that is not stored, writes no record.
            if (!_sessions.TryGetValue(clientId, out var s) || !s.Subscriptions.Remove(topicFilter)) return;
            _wal.Append(new WalRecord { Type = WalRecordType.SubscriptionRemove, Key = clientId, SecondaryKey = topicFilter });
            MaybeCheckpoint();
        }
    }

    // --- Snapshotting / replay ---

    /// <summary>Current sessions — connected and disconnected. Expired records are included; callers can check them with <see cref="PersistedSession.IsExpired"/>.</summary>
    public IReadOnlyList<PersistedSession> Snapshot()
    {
        // The returned subscription objects are the live stored instances, so changing one changes
        // the store's state without writing a WAL record.
        lock (_lock)
            return _sessions.Select(kvp => new PersistedSession
            {
                ClientId = kvp.Key,
                UserName = kvp.Value.UserName,
                ExpiryInterval = kvp.Value.ExpiryInterval,
                DisconnectedUtc = kvp.Value.DisconnectedTicks.HasValue ? new DateTime(kvp.Value.DisconnectedTicks.Value, DateTimeKind.Utc) : null,
                Subscriptions = kvp.Value.Subscriptions.Values.ToList()
            }).ToList();
    }

    /// <summary>Subscriptions a given client has persisted. Null when the client has no stored session.</summary>
    public IReadOnlyList<SubscriptionInfo> GetSubscriptions(string clientId)
    {
        lock (_lock)
            return clientId != null && _sessions.TryGetValue(clientId, out var s) ? s.Subscriptions.Values.ToList() : null;
    }

    /// <summary>True for a stored session record at all, connected or disconnected.</summary>
    public bool HasSession(string clientId)
    {
        lock (_lock) return clientId != null && _sessions.ContainsKey(clientId);
    }

    /// <summary>
    /// Whether a message on <paramref name="topic"/> has any point queuing for
    /// <paramref name="clientId"/>'s stored session. True for null arguments, for
    /// unknown clients and for sessions without subscriptions; otherwise true only
    /// when one of the session's QoS-1-or-2 subscriptions matches the topic
    /// (matched with MQTTnet's topic filter comparer).
    /// </summary>
    public bool MayReceiveAtLeastOnce(string clientId, string topic)
    {
        if (clientId == null || topic == null) return true;
        lock (_lock)
        {
            // Example: a client whose only subscription is QoS 0 on "a/#" gets false for topic
            // "a/b", because the loop skips that subscription. An unknown client gets true.
            if (!_sessions.TryGetValue(clientId, out var s) || s.Subscriptions.Count == 0) return true;
            foreach (var sub in s.Subscriptions.Values)
                if (sub.Qos >= 1 && MqttTopicFilterComparer.Compare(topic, sub.Topic) == MqttTopicFilterCompareResult.IsMatch)
                    return true;
            return false;
        }
    }

    private void Recover()
    {
        // The WAL is read before the lock is taken; during construction no other thread can reach
        // this instance yet.
        var recovery = _wal.Recover();
        lock (_lock)
        {
            foreach (var rec in recovery.Records)
            {
                switch (rec.Type)
                {
                    case WalRecordType.SessionUpsert:
                        if (rec.Key == null) break;
                        // An upsert for a known key overwrites only the scalar fields, so
                        // subscriptions replayed earlier are kept.
                        if (!_sessions.TryGetValue(rec.Key, out var sess)) _sessions[rec.Key] = sess = new Session();
                        sess.UserName = rec.Meta;
                        var state = TryParseState(rec.Payload);
                        // A payload that is missing or fails to parse leaves the session with
                        // expiry 0 and marked connected.
                        sess.ExpiryInterval = state?.exp ?? 0;
                        sess.DisconnectedTicks = state?.dt;
                        break;
                    case WalRecordType.SessionDelete:
                        if (rec.Key != null) _sessions.Remove(rec.Key);
                        break;
                    case WalRecordType.SubscriptionAdd:
                        if (rec.Key == null || rec.SecondaryKey == null) break;
                        if (!_sessions.TryGetValue(rec.Key, out var s2)) _sessions[rec.Key] = s2 = new Session();
                        // If meta fails to parse, the subscription falls back to QoS 0 with all
                        // flags false.
                        var sub = TryParseSubscription(rec.Meta) ?? new SubscriptionInfo { Topic = rec.SecondaryKey };
                        // The map is keyed by SecondaryKey even when the parsed JSON has its own
                        // topic, and a null topic is filled in from that key.
                        sub.Topic ??= rec.SecondaryKey;
                        s2.Subscriptions[rec.SecondaryKey] = sub;
                        break;
                    case WalRecordType.SubscriptionRemove:
                        if (rec.Key != null && rec.SecondaryKey != null && _sessions.TryGetValue(rec.Key, out var s3))
                            s3.Subscriptions.Remove(rec.SecondaryKey);
                        break;
                    case WalRecordType.Checkpoint:
                        // A checkpoint replaces everything replayed before it. Records after it
                        // are then applied on top of the restored state.
                        _sessions.Clear();
                        RestoreCheckpoint(rec);
                        break;
                }
            }
        }
        // Count takes the lock again, so this line must stay outside the lock block above.
        if (Count > 0) Log.Information("SessionStore: recovered {Count} persistent session(s) from WAL", Count);
    }

    private static SessionState TryParseState(byte[] payload)
    {
        if (payload == null || payload.Length == 0) return null;
        // Any deserialization error is swallowed and gives null, so the caller falls back to
        // defaults.
        try { return JsonSerializer.Deserialize<SessionState>(payload); } catch { return null; }
    }

    private static SubscriptionInfo TryParseSubscription(string meta)
    {
        if (string.IsNullOrEmpty(meta)) return null;
        try { return JsonSerializer.Deserialize<SubscriptionInfo>(meta); } catch { return null; }
    }

    private void MaybeCheckpoint()
    {
        // Example with a threshold of 16: the 16th append resets the counter to 0 and attempts a
        // checkpoint. The reset happens before the attempt, so a skipped or failed attempt waits
        // another 16 appends.
        if (++_appendsSinceCheckpoint < _checkpointEveryAppends) return;
        _appendsSinceCheckpoint = 0;
        try
        {
            // TryBegin gives the epoch for this checkpoint run, or a negative value.
            var epoch = _checkpointer.TryBegin();
            if (epoch < 0) return;   // previous checkpoint still running; this threshold crossing is skipped, not stacked
            // The snapshot is built under the caller's lock, so it reflects one consistent state.
            // Its subs are new lists that reference the same SubscriptionInfo objects.
            var snapshot = _sessions.Select(kvp => new SnapshotSession
            {
                id = kvp.Key,
                user = kvp.Value.UserName,
                exp = kvp.Value.ExpiryInterval,
                dt = kvp.Value.DisconnectedTicks,
                subs = kvp.Value.Subscriptions.Values.ToList()
            }).ToList();
            _checkpointer.Run(epoch, snapshot, s => JsonSerializer.SerializeToUtf8Bytes(s));
        }
        catch (Exception ex) { Log.Warning(ex, "SessionStore: checkpoint failed (log keeps growing until the next attempt)"); }
    }

    /// <summary>
    /// These property names form the checkpoint JSON schema that RestoreCheckpoint reads back.
    /// </summary>
    private sealed class SnapshotSession
    {
        public string id { get; set; }
        public string user { get; set; }
        public uint exp { get; set; }
        public long? dt { get; set; }
        public List<SubscriptionInfo> subs { get; set; }
    }

    private void RestoreCheckpoint(WalRecord rec)
    {
        // Recover has already cleared the map, so an empty checkpoint payload leaves no sessions.
        if (rec.Payload == null || rec.Payload.Length == 0) return;
        try
        {
            var snapshot = JsonSerializer.Deserialize<List<SnapshotSession>>(rec.Payload);
            if (snapshot == null) return;
            foreach (var entry in snapshot)
            {
                // Entries without an id are skipped, and subscriptions without a topic are dropped
                // below.
                if (entry.id == null) continue;
                var s = new Session { UserName = entry.user, ExpiryInterval = entry.exp, DisconnectedTicks = entry.dt };
                if (entry.subs != null)
                    foreach (var sub in entry.subs)
                        if (sub?.Topic != null) s.Subscriptions[sub.Topic] = sub;
                // If two entries share an id, the later entry wins.
                _sessions[entry.id] = s;
            }
        }
        catch (Exception ex) { Log.Error(ex, "SessionStore: failed to restore checkpoint; continuing with post-checkpoint records only"); }
    }

    /// <summary>
    /// Disposing the store also disposes the WAL that was passed in, so the store owns it.
    /// </summary>
    public void Dispose() => _wal.Dispose();
}
