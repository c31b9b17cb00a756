using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.MQTT;
using MQTTnet.Server;
using Serilog;

namespace TalroTix.Clustering.Replication;

/// <summary>
/// This node's own local-subscriber delivery queues — the messages pending to reach its own
/// connected local clients — as opposed to DeliveryPressure, which only ever holds a peer's
/// UNotifyQueued header (the remote signal).
///
/// Reuses MQTTnet's existing queue instrumentation (`PendingApplicationMessagesCount`)
/// instead of adding a parallel counter. MQTTnet's own caveat applies: the count is less
/// reliable once a client aborts ungracefully.
///
/// Counting every offline session's durable backlog would make an otherwise empty node look
/// delivery-blocked and charge a subscription the full backpressure timeout, so pressure is
/// measured over connected clients only.
/// </summary>
public static class LocalDeliveryPressure
{
    private static readonly TimeSpan SampleTtl = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);
    private static readonly SemaphoreSlim SampleGate = new(1, 1);
    private static long _sampledAtTimestamp;
    private static long _maxConnectedPending;

    /// <summary>Test seam: replaces the live MQTTnet query. Null in production.</summary>
    internal static Func<Task<long>>? SampleOverride { get; set; }

    /// <summary>
    /// Half the per-client pending limit, 20000 when no config is loaded, giving 10000; at least 1.
    /// </summary>
    public static int Threshold =>
        Math.Max(1, (Config.MQTTConfig?.MaxPendingMessagesPerClient ?? 20000) / 2);

    /// <summary>
    /// Whether this node's own slowest connected local client has a delivery backlog past
    /// <see cref="Threshold"/>. Short cache, so the authorization can probe again a moment later
    /// instead of reading one point in time once.
    /// </summary>
    public static async ValueTask<bool> IsHighAsync()
    {
        var max = await GetMaxConnectedPendingAsync().ConfigureAwait(false);
        return max > Threshold;
    }

    /// <summary>
    /// Waits, bounded by <paramref name="maxWait"/>, for no connected local client to have a
    /// backlog past <see cref="Threshold"/>. Returns false only when the bound elapses first.
    /// </summary>
    public static async Task<bool> WaitUntilLowAsync(TimeSpan maxWait, CancellationToken ct)
    {
        var started = Stopwatch.GetTimestamp();
        while (await IsHighAsync().ConfigureAwait(false))
        {
            // The elapsed check runs only after a high reading, so a low first sample returns true
            // immediately even with a zero bound.
            if (Stopwatch.GetElapsedTime(started) >= maxWait)
            {
                return false;
            }
            // Cancellation surfaces as an exception from the delay rather than a false return.
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
        return true;
    }

    internal static void ResetForTests()
    {
        Interlocked.Exchange(ref _sampledAtTimestamp, 0);
        Interlocked.Exchange(ref _maxConnectedPending, 0);
    }

    private static async ValueTask<long> GetMaxConnectedPendingAsync()
    {
        // Fast path without the gate; a sample younger than 500 ms is reused.
        if (IsFresh())
        {
            return Interlocked.Read(ref _maxConnectedPending);
        }

        await SampleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A writer that arrived while this caller queued on the gate may already have
            // sampled a fresh value; use it rather than sampling twice.
            if (IsFresh())
            {
                return Interlocked.Read(ref _maxConnectedPending);
            }

            long sampled;
            try
            {
                sampled = await (SampleOverride?.Invoke() ?? SampleServerAsync()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "LocalDeliveryPressure: sampling client queues failed");
                // A failed sample reads as no backlog and is cached like a real one for the TTL.
                sampled = 0;
            }

            Interlocked.Exchange(ref _maxConnectedPending, sampled);
            Interlocked.Exchange(ref _sampledAtTimestamp, Stopwatch.GetTimestamp());
            return sampled;
        }
        finally
        {
            SampleGate.Release();
        }
    }

    private static bool IsFresh()
    {
        var sampled = Interlocked.Read(ref _sampledAtTimestamp);
        // Zero marks never sampled, which is what ResetForTests restores.
        return sampled != 0 && Stopwatch.GetElapsedTime(sampled) < SampleTtl;
    }

    private static async Task<long> SampleServerAsync()
    {
        var server = MQTTServiceStartup.GetMqttService()?.mqttServer;
        if (server is null || !server.IsStarted)
        {
            return 0;
        }
        // The session list also holds departed sessions. Only connected clients are this node's
        // own delivery pressure; a disconnected session's backlog must not hold a remote
        // subscription for the whole backpressure timeout.
        var clients = await server.GetClientsAsync().ConfigureAwait(false);
        if (clients is null || clients.Count == 0)
        {
            return 0;
        }
        // Ordinal comparison matches client and session ids exactly.
        var connected = new HashSet<string>(StringComparer.Ordinal);
        foreach (var client in clients)
        {
            connected.Add(client.Id);
        }
        long max = 0;
        var sessions = await server.GetSessionsAsync().ConfigureAwait(false);
        foreach (var session in sessions)
        {
            if (!connected.Contains(session.Id))
            {
                continue;
            }
            // Only the single largest connected backlog counts, not the sum across clients.
            if (session.PendingApplicationMessagesCount > max)
            {
                max = session.PendingApplicationMessagesCount;
            }
        }
        return max;
    }
}
