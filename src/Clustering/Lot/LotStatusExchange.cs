namespace TalroTix.Clustering.Lot;

using System.Text.Json;
using TalroTix.Clustering.Replication;

/// <summary>
/// Hellos between peers: carries <see cref="LotNodeStatus"/>, never the tree (the metadata log does that), in the same signed envelope
/// and through the same <see cref="IReplicationTransport"/> as every other peer message.
/// </summary>
public sealed class LotStatusExchange
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly string _selfNode;
    private readonly string _secret;
    private readonly IReplicationTransport _transport;
    private readonly Func<IEnumerable<string>> _peers;
    private readonly Func<DateTime> _now;

    public LotStatusExchange(
        string selfNode,
        string sharedSecret,
        IReplicationTransport transport,
        Func<IEnumerable<string>> peers,
        LotPeerStatusBoard board,
        Func<DateTime>? now = null)
    {
        _selfNode = selfNode;
        _secret = sharedSecret;
        _transport = transport;
        _peers = peers;
        Board = board;
        _now = now ?? (() => DateTime.UtcNow);
    }

    public LotPeerStatusBoard Board { get; }

    /// <summary>Broadcasts this node's status: a send to a peer may fail, and is tried again on the next broadcast.</summary>
    public async Task BroadcastAsync(LotNodeStatus own)
    {
        // Serialized once and shared by every peer's envelope.
        var payload = JsonSerializer.SerializeToUtf8Bytes(own, Json);
        var sends = _peers()
            .Where(p => !string.Equals(p, _selfNode, StringComparison.Ordinal))
            .Select(async peer =>
            {
                var env = new ReplicationEnvelope
                {
                    Type = ReplicationMessageType.LotStatus,
                    OriginNode = _selfNode,
                    TargetNode = peer,
                    Payload = payload,
                };
                // Each envelope is signed after its target is set, so a signature covers one peer.
                env.Sign(_secret);
                try
                {
                    await _transport.SendAsync(peer, env).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Send failures are logged and swallowed so one unreachable peer does not fail
                    // the whole broadcast.
                    Serilog.Log.Debug(ex, "LoT status to {Peer} could not be sent", peer);
                }
            });
        await Task.WhenAll(sends).ConfigureAwait(false);
    }

    public Task HandleAsync(ReplicationEnvelope env)
    {
        // Other message types are ignored, so this handler can sit beside others on the same
        // transport.
        if (env.Type != ReplicationMessageType.LotStatus)
        {
            return Task.CompletedTask;
        }

        try
        {
            // A null payload is read as empty input, which throws JsonException and is dropped
            // below.
            var status = JsonSerializer.Deserialize<LotNodeStatus>(env.Payload ?? [], Json);
            if (status is not null)
            {
                // The status is filed under the envelope's origin node and timestamped on arrival
                // with the local clock.
                Board.Update(env.OriginNode, status, _now());
            }
        }
        catch (JsonException)
        {
            // A garbled status is dropped.
        }

        return Task.CompletedTask;
    }
}

/// <summary>
/// Sends this node's status to every peer: after each interval, and when <see cref="Trigger"/> is called because the local tree
/// changed.
/// </summary>
public sealed class LotStatusPublisher : IDisposable
{
    private readonly Func<LotNodeStatus> _own;
    private readonly Func<LotNodeStatus, Task> _send;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Starts at zero: the loop waits for the interval until a trigger releases it.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private Task? _task;

    public LotStatusPublisher(Func<LotNodeStatus> own, Func<LotNodeStatus, Task> send, TimeSpan interval)
    {
        _own = own;
        _send = send;
        _interval = interval;
    }

    public void Start()
    {
        _task ??= Task.Run(LoopAsync);
    }

    /// <summary>Asks the publisher to send soon; triggers that arrive close together are coalesced into one send.</summary>
    public void Trigger()
    {
        try
        {
            // Each trigger adds a count; the loop drains them all after one send, so many triggers
            // give one extra send.
            _signal.Release();
        }
        catch (ObjectDisposedException)
        {
            // A trigger that lost the race with Dispose is nothing.
        }
    }

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // Sends first, so a started publisher broadcasts immediately and then after every
                // wait.
                await _send(_own()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "LoT status broadcast failed; will send the next one");
            }

            try
            {
                // Returns on a trigger or when the interval runs out; the result is not needed
                // since both lead to a send.
                await _signal.WaitAsync(_interval, _cts.Token).ConfigureAwait(false);

                // A burst of changes is one send: wait out the quiet, then drain whatever was signalled meanwhile.
                await Task.Delay(100, _cts.Token).ConfigureAwait(false);
                // Drains triggers released during the wait and the pause so they do not cause
                // further sends.
                while (_signal.Wait(0))
                {
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try
        {
            // Waits up to five seconds, allowing an in-flight broadcast to finish before disposing
            // the token source.
            _task?.Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // Stopping.
        }

        _cts.Dispose();
    }
}
