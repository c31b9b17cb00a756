using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Clustering.Lot;
using Serilog;

namespace TalroTix.Clustering.Replication;

/// <summary>
/// State transfer for a KEEP cache after a partition heals.
///
/// A KEEP value is overwritten in place: the hash for a topic carries no ordinal or sequence, only a
/// timestamp, and the store applies whichever record arrives last. On a heal both sides hold a locally
/// accepted write the other never received, so appending their records into each other's queues would
/// interleave two independently produced values into one queue and reconnect would play that back as
/// if it were a history. Neither side may advance either lineage.
///
/// Instead the queue lineages are abandoned wholesale and each node simply adopts the other's current
/// value for every KEEP topic, last-writer-wins on the full (ticks, counter, nodeIndex) version so
/// every node converges on the same winner. Only the current value is ever carried.
/// </summary>
public sealed class KeepSnapshotExchange
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private sealed class Wire
    {
        [JsonPropertyName("t")] public string? Topic { get; set; }
        [JsonPropertyName("p")] public string? Payload { get; set; }
        [JsonPropertyName("s")] public long Stamp { get; set; }
    }

    private readonly string _selfNode;
    private readonly string _secret;
    private readonly IReplicationTransport _transport;
    private readonly Func<IReadOnlyList<(string Topic, byte[] Payload, long Stamp)>> _source;
    private readonly Func<string, byte[], long, bool> _apply;
    private readonly int _chunkEntries;
    private readonly int _chunkBytes;
    // Peers answer a request once per heal, never periodically, so an empty snapshot would
    // leave the requester unable to tell an answer apart from a lost reply and would ask
    // again. One entry per node keeps that from being resent.
    private readonly ConcurrentDictionary<string, bool> _answered = new(StringComparer.Ordinal);

    public KeepSnapshotExchange(
        string selfNode,
        string sharedSecret,
        IReplicationTransport transport,
        Func<IReadOnlyList<(string Topic, byte[] Payload, long Stamp)>> source,
        Func<string, byte[], long, bool> apply,
        int chunkEntries = 500,
        int chunkBytes = 256 * 1024)
    {
        _selfNode = selfNode;
        _secret = sharedSecret;
        _transport = transport;
        _source = source;
        _apply = apply;
        // Both limits are clamped to at least one so splitting always makes progress.
        _chunkEntries = Math.Max(1, chunkEntries);
        _chunkBytes = Math.Max(1, chunkBytes);
    }

    /// <summary>
    /// True once a peer has answered a snapshot request. An empty answer counts, so the caller can
    /// stop asking instead of mistaking silence for a retry.
    /// </summary>
    public bool HasAnswered(string peer) => _answered.ContainsKey(peer);

    public async Task<bool> RequestAsync(string peer)
    {
        var request = new ReplicationEnvelope
        {
            Type = ReplicationMessageType.CacheSnapshotRequest,
            OriginNode = _selfNode,
            TargetNode = peer,
        };
        request.Sign(_secret);
        try
        {
            return await _transport.SendAsync(peer, request).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "KEEP snapshot request to {Peer} could not be sent", peer);
            return false;
        }
    }

    /// <summary>
    /// Sends the caller's current KEEP values to a peer, in chunks small enough to leave HTTP/2
    /// headroom under the 1 MiB frame ceiling.
    /// </summary>
    public async Task<int> PushAsync(string peer)
    {
        var all = _source();
        var chunks = Split(all);
        for (var i = 0; i < chunks.Count; i++)
        {
            var chunk = new ReplicationEnvelope
            {
                Type = ReplicationMessageType.CacheSnapshotChunk,
                OriginNode = _selfNode,
                TargetNode = peer,
                Sequence = i,
                Ok = i == chunks.Count - 1, // the last chunk marks the end of the snapshot
                Payload = JsonSerializer.SerializeToUtf8Bytes(
                    chunks[i].Select(e => new Wire { Topic = e.Topic, Payload = Convert.ToBase64String(e.Payload), Stamp = e.Stamp }).ToList(),
                    Json),
            };
            chunk.Sign(_secret);
            try
            {
                if (!await _transport.SendAsync(peer, chunk).ConfigureAwait(false))
                {
                    // A failed chunk abandons the rest and returns 0, so the caller cannot tell a
                    // partial snapshot from none.
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "KEEP snapshot chunk to {Peer} could not be sent", peer);
                return 0;
            }
        }
        LotMetrics.Increment(ref LotMetrics.KeepSnapshotsSent);
        // Returns the number of entries sent, which is 0 for an empty snapshot that still sent one
        // empty final chunk.
        return all.Count;
    }

    public async Task HandleAsync(ReplicationEnvelope env)
    {
        if (env.Type == ReplicationMessageType.CacheSnapshotRequest)
        {
            // A request is answered with a full push to its origin; nothing is returned to the
            // requester here.
            await PushAsync(env.OriginNode).ConfigureAwait(false);
            return;
        }
        if (env.Type != ReplicationMessageType.CacheSnapshotChunk)
        {
            return;
        }

        List<Wire>? entries;
        try
        {
            // A null payload deserialises from an empty buffer, which throws JsonException and
            // drops the chunk.
            entries = JsonSerializer.Deserialize<List<Wire>>(env.Payload ?? Array.Empty<byte>(), Json);
        }
        catch (JsonException)
        {
            Log.Warning("A KEEP snapshot chunk from {Origin} was unreadable and was dropped.", env.OriginNode);
            return;
        }

        var applied = 0;
        foreach (var entry in entries ?? new List<Wire>())
        {
            // Entries without a topic or payload are skipped silently.
            if (string.IsNullOrEmpty(entry.Topic) || entry.Payload == null)
            {
                continue;
            }
            try
            {
                // The apply callback decides last-writer-wins and returns whether the value was
                // taken.
                if (_apply(entry.Topic, Convert.FromBase64String(entry.Payload), entry.Stamp))
                {
                    applied++;
                }
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException)
            {
                Log.Warning(ex, "A KEEP value for '{Topic}' in a snapshot from {Origin} could not be applied.", entry.Topic, env.OriginNode);
            }
        }
        if (env.Ok == true)
        {
            _answered[env.OriginNode] = true;
        }
        if (applied > 0)
        {
            Interlocked.Add(ref LotMetrics.KeepSnapshotEntriesApplied, applied);
        }
    }

    private List<List<(string Topic, byte[] Payload, long Stamp)>> Split(IReadOnlyList<(string Topic, byte[] Payload, long Stamp)> all)
    {
        var chunks = new List<List<(string Topic, byte[] Payload, long Stamp)>>();
        var current = new List<(string Topic, byte[] Payload, long Stamp)>();
        long currentBytes = 0;
        foreach (var entry in all)
        {
            // A chunk is closed before an entry would exceed either limit, but never left empty,
            // so one payload larger than the byte limit travels alone.
            if (current.Count > 0 && (current.Count >= _chunkEntries || currentBytes + entry.Payload.Length > _chunkBytes))
            {
                chunks.Add(current);
                current = new List<(string Topic, byte[] Payload, long Stamp)>();
                currentBytes = 0;
            }
            current.Add(entry);
            currentBytes += entry.Payload.Length;
        }
        // Always adds the final list, so an empty source still yields one empty chunk.
        chunks.Add(current);
        return chunks;
    }
}
