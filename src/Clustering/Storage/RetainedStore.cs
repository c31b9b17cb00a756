using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MQTTnet;
using MQTTnet.Protocol;
using Serilog;

namespace TalroTix.Clustering.Storage;

/// <summary>
/// Durable retained messages: an in-memory map (recovered at construction by replaying the
/// WAL over the latest checkpoint) kept crash-safe by append-only <see cref="MqttWal"/>
/// records — every set is <see cref="WalRecordType.RetainedSet"/>, every clear/clear-all an
/// explicit record. Callers invoke <see cref="OnRetainedChanged"/> before forwarding the
/// message on, so an acknowledged PUBLISH never outlives a crash.
/// </summary>
public sealed class RetainedStore : IDisposable
{
    private readonly MqttWal _wal;
    private readonly object _lock = new();
    private readonly Dictionary<string, Entry> _messages = new(StringComparer.Ordinal);
    private readonly int _checkpointEveryAppends;
    private int _appendsSinceCheckpoint;
    private readonly BackgroundCheckpointer _checkpointer;

    public RetainedStore(MqttWal wal, int checkpointEveryAppends)
    {
        _wal = wal ?? throw new ArgumentNullException(nameof(wal));
        // Checkpoints are taken at least every 16 appends, whatever value is configured.
        _checkpointEveryAppends = Math.Max(16, checkpointEveryAppends);
        _checkpointer = new BackgroundCheckpointer(_wal, "retained"); // off the publisher's hot path
        Recover();
    }

    public int Count { get { lock (_lock) return _messages.Count; } }

    /// <summary>Snapshot of stored retained messages, for MQTTnet's LoadMessagesAsync.</summary>
    public List<MqttApplicationMessage> LoadAll()
    {
        lock (_lock)
        {
            var list = new List<MqttApplicationMessage>(_messages.Count);
            foreach (var kvp in _messages)
            {
                list.Add(new MqttApplicationMessageBuilder()
                    .WithTopic(kvp.Key)
                    .WithPayload(kvp.Value.Payload ?? Array.Empty<byte>())
                    .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)kvp.Value.Qos)
                    .WithRetainFlag(true)
                    .Build());
            }
            return list;
        }
    }

    public void OnRetainedChanged(MqttApplicationMessage changed)
    {
        if (changed?.Topic == null) return;
        // Payload is copied into a private array, so the stored entry does not alias the message's
        // buffer.
        var payload = changed.Payload.IsEmpty ? Array.Empty<byte>() : changed.Payload.ToArray();

        // An empty retained publish clears the message.
        var isClear = payload.Length == 0;

        lock (_lock)
        {
            if (isClear)
            {
                // Clearing a topic that holds nothing writes no record and does not count toward a
                // checkpoint.
                if (!_messages.Remove(changed.Topic)) return; // nothing retained → nothing to record
                // Append runs inside the store lock, so memory order and log order always match;
                // under FsyncAlways it also waits for the fsync.
                _wal.Append(new WalRecord { Type = WalRecordType.RetainedClear, Key = changed.Topic });
            }
            else
            {
                // The in-memory map is changed before Append; if Append throws, memory and the log
                // disagree until the next restart.
                _messages[changed.Topic] = new Entry { Payload = payload, Qos = (int)changed.QualityOfServiceLevel };
                _wal.Append(new WalRecord
                {
                    Type = WalRecordType.RetainedSet,
                    Key = changed.Topic,
                    Payload = payload,
                    Qos = (int)changed.QualityOfServiceLevel,
                    Retain = true
                });
            }
            MaybeCheckpoint();
        }
    }

    public void OnRetainedCleared()
    {
        lock (_lock)
        {
            _messages.Clear();
            _wal.Append(new WalRecord { Type = WalRecordType.RetainedClearAll });
            MaybeCheckpoint();
        }
    }

    // ------------------------------------------------------------ recovery

    private void Recover()
    {
        var result = _wal.Recover();
        lock (_lock)
        {
            foreach (var rec in result.Records)
            {
                switch (rec.Type)
                {
                    case WalRecordType.Checkpoint:
                        // A checkpoint replaces everything replayed before it rather than merging
                        // with it.
                        _messages.Clear();
                        RestoreCheckpoint(rec);
                        break;
                    case WalRecordType.RetainedSet:
                        if (rec.Key != null)
                            _messages[rec.Key] = new Entry { Payload = rec.Payload ?? Array.Empty<byte>(), Qos = rec.Qos };
                        break;
                    case WalRecordType.RetainedClear:
                        if (rec.Key != null) _messages.Remove(rec.Key);
                        break;
                    case WalRecordType.RetainedClearAll:
                        _messages.Clear();
                        break;
                }
            }
        }
        // Count takes _lock again; it is read after the replay lock is released.
        if (Count > 0) Log.Information("RetainedStore: recovered {Count} retained message(s) from WAL", Count);
    }

    private void MaybeCheckpoint()
    {
        if (++_appendsSinceCheckpoint < _checkpointEveryAppends) return;
        // The counter resets even when the checkpoint fails or is skipped, so attempts come at
        // most once every N appends.
        _appendsSinceCheckpoint = 0;
        try
        {
            // Split checkpoint: fsync + segment-roll is the only part that *needs* the main lock
            // (the snapshot must cover an exact sealed horizon). Serializing the snapshot
            // of potentially-large retained state runs on a background task, so busy
            // publishers don't pay for it on every Nth call.
            var horizon = _checkpointer.TryBegin();
            // A negative horizon means no checkpoint started; the counter is already reset, so the
            // next try comes N appends later.
            if (horizon < 0) return; // one already in flight, or WAL closed
            // The entries are copied under the store lock that the caller holds, so the snapshot
            // matches the horizon; only serialization happens elsewhere.
            var snapshot = _messages
                .Select(kvp => new SnapshotEntry { t = kvp.Key, p = kvp.Value.Payload, q = kvp.Value.Qos })
                .ToList();
            _checkpointer.Run(horizon, snapshot, s => JsonSerializer.SerializeToUtf8Bytes(s));
        }
        catch (Exception e)
        {
            Log.Warning(e, "RetainedStore: checkpoint failed (log keeps growing until the next attempt)");
        }
    }

    private void RestoreCheckpoint(WalRecord rec)
    {
        // An empty payload restores nothing, so the state after a checkpoint is whatever the later
        // records rebuild.
        if (rec.Payload == null || rec.Payload.Length == 0) return;
        try
        {
            var snapshot = JsonSerializer.Deserialize<List<SnapshotEntry>>(rec.Payload);
            if (snapshot == null) return;
            foreach (var e in snapshot)
            {
                if (e.t != null) _messages[e.t] = new Entry { Payload = e.p ?? Array.Empty<byte>(), Qos = e.q };
            }
        }
        catch (Exception e)
        {
            // A broken snapshot is logged and skipped, not fatal; its segments may already be
            // gone, so state covered by it is lost.
            Log.Error(e, "RetainedStore: failed to restore checkpoint; continuing with post-checkpoint records only");
        }
    }

    /// <summary>
    /// Disposing the store also disposes the WAL it was given.
    /// </summary>
    public void Dispose() => _wal.Dispose();

    private sealed class Entry
    {
        public byte[] Payload;
        public int Qos;
    }

    private sealed class SnapshotEntry
    {
        /// <summary>
        /// These short property names are the JSON field names stored in snapshots; renaming them
        /// breaks restores of existing snapshots.
        /// </summary>
        public string t { get; set; }
        public byte[] p { get; set; }
        public int q { get; set; }
    }
}
