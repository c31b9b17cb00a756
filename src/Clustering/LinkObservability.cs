using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Clustering;

// Operator-facing snapshot of the DCS mesh: which mediation routes the node opens and which peer links it has open,
// with the originating Northbound config name attributed.

/// <summary>The mediation routes this node opens: the Northbound <c>cluster.dcs.transfers</c> it runs locally (listener up, or
/// failing while it retries). The row is attributed by the Northbound that declared the route.</summary>
public sealed class NodeListenerReport
{
    /// <summary>The Northbound config name that declared the route.</summary>
    public string Route { get; set; } = string.Empty;
    /// <summary>Transport type: WebSocket, Sparkplug or MQTT.</summary>
    public string Type { get; set; } = string.Empty;
    /// <summary>Ip:port (WebSocket/Sparkplug) or the peer broker address (MQTT).</summary>
    public string Endpoint { get; set; } = string.Empty;
    /// <summary>Listening (it accepts mediation) or Failing (it retries).</summary>
    public string State { get; set; } = string.Empty;
    /// <summary>Reason it is failing; empty while Listening.</summary>
    public string? Detail { get; set; }
    /// <summary>ISO-8601; when the current state began.</summary>
    public string? Since { get; set; }
    /// <summary>Start attempts made (>0 ⇒ it is retrying).</summary>
    public int FailedAttempts { get; set; }
}

/// <summary>A DCS peer link as this node experiences it (LinkOpen receive side): link identity, phase and lifetime counters
/// (the proof that values are flowing). Rows are originator-labelled (<see cref="Route"/>/<see cref="From"/>/<see cref="To"/>).</summary>
public sealed class NodeLinkReport
{
    /// <summary>The Northbound config name that originated this route (same value the listener row carries).</summary>
    public string Route { get; set; } = string.Empty;
    /// <summary>Producing (source) side peer name: the DCS route <c>from</c>.</summary>
    public string From { get; set; } = string.Empty;
    /// <summary>Consuming (mediation) side peer name.</summary>
    public string To { get; set; } = string.Empty;
    /// <summary>Connecting (dialled, silent/aborted), Active (exchanging values), Degraded (consecutive errors) or
    /// Failing (Northbound worker stopped after repeated failures until reset).</summary>
    public string Connection { get; set; } = string.Empty;
    /// <summary>= Connection (one model).</summary>
    public string Health { get; set; } = string.Empty;
    /// <summary>The LinkOpen payload broker.address.</summary>
    public string BrokerAddress { get; set; } = string.Empty;
    /// <summary>broker.port.</summary>
    public int BrokerPort { get; set; }
    /// <summary>The LinkOpen client id (credential join key).</summary>
    public string ClientId { get; set; } = string.Empty;
    /// <summary>The LinkOpen username (credential join key).</summary>
    public string Username { get; set; } = string.Empty;
    /// <summary>Requested validity from the peer payload (seconds).</summary>
    public int MessageValiditySec { get; set; }
    /// <summary>The link requests encryption (the transport decides).</summary>
    public bool UseTls { get; set; }
    /// <summary>First time values were seen flowing.</summary>
    public string? ConnectedSince { get; set; }
    /// <summary>Lifetime mediation attempts.</summary>
    public long MessagesTotal { get; set; }
    /// <summary>Mediation attempts that succeeded end-to-end.</summary>
    public long MessagesSucceeded { get; set; }
    /// <summary>Attempts that began but died — peer down/connect/auth/timeout.</summary>
    public long MessagesFailed { get; set; }
    /// <summary>Total errors (failed attempts + stale messages).</summary>
    public long ErrorsTotal { get; set; }
    /// <summary>Errors since the last successful mediation.</summary>
    public int ErrorsConsecutive { get; set; }
    /// <summary>ISO-8601 of the last error.</summary>
    public string? LastErrorAt { get; set; }
    /// <summary>TLS mismatch / peer missing route or credential / not the live broker — counters alone look misleadingly healthy.</summary>
    public string? Warning { get; set; }
    /// <summary>Short-window rates over the collected samples. null ⇒
    /// fewer than two samples in the window (or the peer restarted) — keep polling, never a guessed zero.</summary>
    public LinkRates? Rates { get; set; }
}

/// <summary>The clients connected to this node.</summary>
public sealed class NodeClientsReport
{
    /// <summary>All connected clients.</summary>
    public int Total { get; set; }
    /// <summary>Connected clients that belong to the cluster.</summary>
    public int Cluster { get; set; }
    /// <summary>
    /// Unordered as built here; the report makes no sorting promise.
    /// </summary>
    public List<NodeClientReport> Clients { get; set; } = new();
}

/// <summary>One connected client with its session counters.</summary>
public sealed class NodeClientReport
{
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = "client";
    public string Endpoint { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
    public string? Username { get; set; }
    public string? ConnectedSince { get; set; }
    public string? LastActivity { get; set; }
    public string? LastPacket { get; set; }
    public long MessagesIn { get; set; }
    public long MessagesOut { get; set; }
    public long BytesIn { get; set; }
    public long BytesOut { get; set; }
    public long Pending { get; set; }
    public long SessionExpirySeconds { get; set; }
}

/// <summary>Windowed mediation rates derived from the cumulative link counters (delta / elapsed across the
/// retained samples).</summary>
public sealed class LinkRates
{
    /// <summary>The span the rates were computed over (seconds).</summary>
    public int WindowSeconds { get; set; }
    /// <summary>Mediation attempts per second.</summary>
    public double MessagesPerSec { get; set; }
    /// <summary>Failed mediation attempts per second.</summary>
    public double FailedPerSec { get; set; }
    /// <summary>Errors per second (attempt failures + stale messages).</summary>
    public double ErrorsPerSec { get; set; }
}

/// <summary>Per-link rolling window over link-state samples — the two-point derivation as pure logic:
/// <see cref="Sample"/> applies the reset rule (counter regression ⇒ the process restarted,
/// the stale history restarts with it) and prunes to the window.</summary>
public sealed class LinkRateTracker
{
    /// <summary>
    /// Rates read as the delta from the oldest retained sample to now, so the window bounds how far
    /// back that baseline may sit.
    /// </summary>
    private readonly TimeSpan _window;
    /// <summary>
    /// Keyed by route with ordinal comparison, so routes differing only in case keep separate
    /// histories.
    /// </summary>
    private readonly Dictionary<string, Queue<(DateTime At, long Messages, long Failed, long Errors)>> _samples
        = new(StringComparer.Ordinal);

    public LinkRateTracker(TimeSpan window) => _window = window;

    /// <summary>Record a sample for this <paramref name="route"/> and return the rates over the retained
    /// window — oldest retained ⇒ newest — or null when fewer than two samples survive it (first poll,
    /// just restarted, peer offline). A counter smaller than the previous sample's means the producing
    /// process restarted ⇒ history restarted with it, so the pair straddling the restart never yields a
    /// negative rate.</summary>
    public LinkRates? Sample(string route, DateTime now, long messages, long failed, long errors)
    {
        // A route seen for the first time gets an empty queue here and so returns null on this
        // call.
        if (!_samples.TryGetValue(route, out var queue))
            _samples[route] = queue = new();
        if (queue.Count > 0)
        {
            // Last() walks the queue; queues stay short because pruning keeps them near the
            // window.
            var last = queue.Last();
            // Any one counter going backwards clears the history, even if the other two still
            // rose.
            if (messages < last.Messages || failed < last.Failed || errors < last.Errors)
                queue.Clear(); // restart: the pair straddling it would go negative
        }

        queue.Enqueue((now, messages, failed, errors));
        // Drops the oldest only while the second-oldest is itself at least a window old, so the
        // baseline stays the newest sample that still spans the full window. Example: window 60s,
        // samples at 0, 30, 90: the second-oldest (30) is 60s old at 90, so 0 is dropped and the
        // baseline becomes 30. At least two samples always survive.
        while (queue.Count > 2 && now - queue.ElementAt(1).At >= _window)
            queue.Dequeue(); // the oldest of the retained pair is the baseline

        // One sample (first poll or just after a restart clear) gives no delta; null means keep
        // polling, not zero.
        if (queue.Count < 2)
            return null;
        var oldest = queue.Peek();
        var seconds = (now - oldest.At).TotalSeconds;
        // A repeated or backward clock gives zero or negative elapsed time; returning null avoids
        // dividing by it.
        if (seconds <= 0)
            return null;
        return new LinkRates
        {
            WindowSeconds = (int)Math.Round(Math.Min(seconds, _window.TotalSeconds)),
            MessagesPerSec = Math.Round((messages - oldest.Messages) / seconds, 3),
            FailedPerSec = Math.Round((failed - oldest.Failed) / seconds, 3),
            ErrorsPerSec = Math.Round((errors - oldest.Errors) / seconds, 3),
        };
    }

    /// <summary>
    /// Drops history for every route not in keep; call it with the live routes so removed links do
    /// not keep their samples.
    /// </summary>
    public void Forget(IEnumerable<string> keep)
    {
        var set = keep.ToHashSet(StringComparer.Ordinal);
        // Keys are copied with ToList before removing, since the dictionary cannot change while it
        // is enumerated.
        foreach (var key in _samples.Keys.Where(r => !set.Contains(r)).ToList())
            _samples.Remove(key);
    }
}
