using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Clustering.Replication;
using Serilog;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// The wire-level request/response mechanism behind <see cref="ILotWriteSender"/>.
///
/// Built on the existing <see cref="IReplicationTransport"/> rather than a second listener: the
/// LoT channel already has an authenticated pipe between every pair of members, so a write is
/// just two more message types on it. This is also what keeps a node behind a one-way firewall
/// reachable — the reply travels back over the connection the request arrived on.
///
/// Speaks through the same static <see cref="Serilog.Log"/> its caller uses: the broker logs to
/// the global logger, so a second logger instance would split one trace in two.
/// </summary>
public sealed class LotWriteForwarder : ILotWriteSender
{
    /// <summary>
    /// Above this many cached requests, completed ones are dropped regardless of age, so the
    /// cache of served requests cannot grow without bound.
    /// </summary>
    private const int MaxServed = 1000;

    private readonly string _selfNode;
    private readonly string _secret;
    private readonly IReplicationTransport _transport;
    private readonly TimeSpan _attemptTimeout;

    // Outstanding requests on this node, by envelope id. The reply is matched by the same id it
    // was sent under, never by a separate correlation field.
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<LotWriteReply>> _pending = new();
    // Requests this node has run as leader, by envelope id. A retry finds its earlier result
    // instead of becoming a second write; expired entries are dropped on the next request.
    private readonly ConcurrentDictionary<Guid, (Task<LotWriteReply> Run, DateTime At)> _served = new();

    private static readonly TimeSpan ServedTtl = TimeSpan.FromMinutes(5);
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public LotWriteForwarder(string selfNode, string sharedSecret, IReplicationTransport transport, TimeSpan attemptTimeout)
    {
        _selfNode = selfNode;
        _secret = sharedSecret;
        _transport = transport;
        _attemptTimeout = attemptTimeout;
    }

    /// <summary>Executes incoming requests; null on a node that cannot.</summary>
    public ILotWriteExecutor? Executor { get; set; }

    public async Task<LotWriteReply> ForwardAsync(string leaderNode, LotWriteRequestDto request, CancellationToken ct, Guid? id = null)
    {
        var env = new ReplicationEnvelope
        {
            Type = ReplicationMessageType.LotWriteRequest,
            OriginNode = _selfNode,
            TargetNode = leaderNode,
            Payload = JsonSerializer.SerializeToUtf8Bytes(request, Json),
        };
        // The caller owns the id so the same value can be named in a fallback log even when this
        // forwarder's pending entry is no longer reachable.
        if (id is { } given)
        {
            // With no id given the envelope keeps its own generated id; either way it is fixed
            // before signing so the signature covers it.
            env.MessageId = given;
        }
        env.Sign(_secret);

        // Continuations run asynchronously so setting the reply from the transport's receive
        // thread does not run this caller's code on it.
        var tcs = new TaskCompletionSource<LotWriteReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the first send, so a reply arriving faster than the await is still
        // matched.
        _pending[env.MessageId] = tcs;
        try
        {
            // The same envelope id is sent on every attempt, so a reply lost to a drop is still
            // answerable and the leader can recognise the retry.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                bool sent;
                try
                {
                    sent = await _transport.SendAsync(leaderNode, env).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A send failure means this attempt never left. On the first attempt it is reported
                    // as not handled; after an earlier send the request may be applied, so it is uncertain.
                    if (attempt > 0)
                    {
                        break;
                    }
                    return LotWriteReply.NotHandled($"could not send to {leaderNode}: {ex.Message}", retryable: true);
                }
                if (!sent)
                {
                    if (attempt > 0)
                    {
                        break;
                    }
                    return LotWriteReply.NotHandled($"{leaderNode} is not reachable", retryable: true);
                }

                Task done = await Task.WhenAny(tcs.Task, Task.Delay(_attemptTimeout, ct)).ConfigureAwait(false);
                if (done == tcs.Task)
                {
                    return await tcs.Task.ConfigureAwait(false);
                }
                // A delay that ended by cancellation completes the WhenAny; this turns it into the
                // cancelled reply instead of another attempt.
                ct.ThrowIfCancellationRequested();
            }
            // No answer is not "not applied". It is the one reply that must surface as
            // UNCONFIRMED — the caller's identifier makes a later check possible.
            return LotWriteReply.NoAnswer($"{leaderNode} did not answer");
        }
        catch (OperationCanceledException)
        {
            return LotWriteReply.NotHandled("cancelled");
        }
        finally
        {
            // Removed on every exit so a reply arriving after the timeout finds no entry and is
            // dropped.
            _pending.TryRemove(env.MessageId, out _);
        }
    }

    public Task HandleAsync(ReplicationEnvelope env)
    {
        switch (env.Type)
        {
            case ReplicationMessageType.LotWriteRequest:
                return HandleRequestAsync(env);
            case ReplicationMessageType.LotWriteResponse:
                // TryRemove makes a duplicate reply a no-op; only the first reply completes the
                // caller.
                if (_pending.TryRemove(env.MessageId, out var tcs))
                {
                    tcs.TrySetResult(Decode(env.Payload));
                }
                return Task.CompletedTask;
            default:
                return Task.CompletedTask;
        }
    }

    private async Task HandleRequestAsync(ReplicationEnvelope env)
    {
        Prune();
        string origin = env.OriginNode;
        // A retry observes the run already started for the same envelope id.
        Task<LotWriteReply> run = _served.GetOrAdd(env.MessageId, _ => (RunAsync(env), DateTime.UtcNow)).Run;

        LotWriteReply reply;
        try
        {
            reply = await run.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A faulted run is cached too, so every retry of this id gets the same failure text.
            reply = LotWriteReply.NotHandled(ex.Message);
        }

        var response = new ReplicationEnvelope
        {
            Type = ReplicationMessageType.LotWriteResponse,
            OriginNode = _selfNode,
            TargetNode = origin,
            MessageId = env.MessageId,
            // The reply id is the request id, so correlation is inherited rather than carried.
            Ok = reply.Handled,
            Payload = JsonSerializer.SerializeToUtf8Bytes(reply, Json),
        };
        response.Sign(_secret);
        try
        {
            await _transport.SendAsync(origin, response).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The origin times out and tries again; the cached result is what makes that retry safe.
            Log.Debug(ex, "LoT write reply to {Origin} could not be sent", origin);
        }
    }

    private async Task<LotWriteReply> RunAsync(ReplicationEnvelope env)
    {
        var executor = Executor;
        if (executor is null)
        {
            return LotWriteReply.NotHandled("this node cannot run forwarded LoT commands");
        }

        LotWriteRequestDto? request;
        try
        {
            // A null payload is parsed as empty bytes, which throws JsonException and lands in the
            // malformed reply.
            request = JsonSerializer.Deserialize<LotWriteRequestDto>(env.Payload ?? Array.Empty<byte>(), Json);
        }
        catch (JsonException)
        {
            request = null;
        }
        if (request is null || string.IsNullOrEmpty(request.Command))
        {
            return LotWriteReply.NotHandled("malformed request");
        }
        // The transport envelope is the canonical identifier of the request: on a cluster hop
        // the payload copy is never trusted over it.
        request.RequestId = env.MessageId;

        try
        {
            // No cancellation: the run is shared by every retry of the id, so no single caller may
            // abort it.
            return await executor.ExecuteAsync(env.OriginNode, request, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Forwarded LoT command '{Command}' from {Origin} failed", request.Command, env.OriginNode);
            return LotWriteReply.NotHandled(ex.Message);
        }
    }

    private static LotWriteReply Decode(byte[]? payload)
    {
        try
        {
            // A literal JSON null deserialises to null and becomes "empty reply" rather than a
            // null result.
            return JsonSerializer.Deserialize<LotWriteReply>(payload ?? Array.Empty<byte>(), Json)
                   ?? LotWriteReply.NotHandled("empty reply");
        }
        catch (JsonException)
        {
            return LotWriteReply.NotHandled("unreadable reply");
        }
    }

    private void Prune()
    {
        var cutoff = DateTime.UtcNow - ServedTtl;
        // The list is copied first so entries can be removed while walking; over the cap only
        // completed runs are dropped, keeping in-flight ones for their retries.
        foreach (var kv in _served.Where(kv => kv.Value.At < cutoff || (_served.Count > MaxServed && kv.Value.Run.IsCompleted)).ToList())
        {
            _served.TryRemove(kv.Key, out _);
        }
    }
}
