using System;
using System.Collections.Generic;
using System.Threading;
using TalroTix.Routes.Base;
using TalroTix.Sparkplug;
using TalroTix.Station;
using Org.Eclipse.Tahu.Protobuf;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.Structural.Sparkplug
{
    /// <summary>
    /// Sparkplug 3.0 subscriber route. Stateful: decodes each inbound <c>NBIRTH</c>/<c>DBIRTH</c>
    /// into a scope-local catalogue, resolves alias-only <c>NDATA</c>/<c>DDATA</c> through it, and
    /// fans the metrics out as individually addressable JSON dataspace values.
    /// </summary>
    public sealed class SparkplugRoute : IMonitoredRoute
    {
        /// <summary>Sparkplug topic tree — the connector vocabulary's only extent.</summary>
        public const string InboundTopicFilter = "spBv1.0/#";

        // Scope-local decoding state: per-device alias catalogues are owned here; nothing is
        // global and nothing is persisted.
        private readonly SparkplugInboundDecoder _decoder = new SparkplugInboundDecoder(new SparkplugStateStore());
        /// <summary>
        /// Hold-off of 30000 ms per edge node: at most one rebirth request per node every 30 s.
        /// </summary>
        private readonly SparkplugRebirthThrottle _rebirthThrottle = new SparkplugRebirthThrottle(30000);

        private readonly string _clientId;
        private int _cmdSeq;

        public string Name { get; }
        public RouteStatus Status { get; } = new RouteStatus(20);

        public SparkplugRoute(string name)
        {
            Name = name;
            // Client ID used as the origin of everything this route publishes locally.
            _clientId = "route_" + name;
        }

        /// <summary>
        /// Handles one inbound Sparkplug message from the route's own subscriber connection,
        /// rewriting it towards the local network via the station relay functions.
        /// </summary>
        public void HandleInbound(string topic, byte[] payload)
        {
            try
            {
                IReadOnlyList<SparkplugPublish> outputs = _decoder.Process(topic, payload, out bool aliasUnavailable);
                // Nothing to relay also leaves the status untouched, so an earlier issue is not
                // cleared.
                if (outputs.Count == 0)
                    return;
                bool issueRaised = false;
                foreach (SparkplugPublish p in outputs)
                {
                    StationRuntime.SendPublishOfTopic(p.Topic, p.Json, _clientId, 0, p.Retain);
                    // Decode problems surface as an error record on the same topic, so count them
                    // as operational issues.
                    if (p.Topic.EndsWith("$error", StringComparison.Ordinal))
                        issueRaised = true;
                }
                // Alias trouble takes precedence over decode errors for the status message.
                if (aliasUnavailable)
                {
                    // Unresolvable alias: request a rebirth from the node (unconditional scoped
                    // Rebirth), hold-off per node. The gateway must never publish an alias it
                    // cannot map.
                    Status.RecordOperationalIssue("Sparkplug alias map unavailable for '" + topic + "' - requesting rebirth");
                    MaybeRequestRebirth(topic);
                }
                else if (issueRaised)
                {
                    Status.RecordOperationalIssue("Sparkplug decode/alias issue on inbound message");
                }
                else
                {
                    // Only a fully clean message clears an earlier operational issue.
                    Status.ClearOperationalIssue();
                    Status.RecordSuccess();
                }
            }
            catch (Exception e)
            {
                Status.RecordError(e);
                _ = LogEventAsync(Level.Error, Outcome.Fail, "Sparkplug", "Decode", "Failed to process '" + topic + "': " + e.Message);
            }
        }

        /// <summary>
        /// Sends an unconditional scoped Rebirth request to the node owning
        /// <paramref name="sourceTopic"/>, hold-off throttled per node. No-op when the node
        /// identity cannot be derived or the hold-off window is active.
        /// </summary>
        private void MaybeRequestRebirth(string sourceTopic)
        {
            if (!SparkplugTopic.TryParse(sourceTopic, out SparkplugTopic t))
                return;
            // Throttled per edge node, not per device, so issues from several devices of one node
            // share one hold-off.
            SparkplugIdentity identity = new SparkplugIdentity(t.GroupId, t.EdgeNodeId, null);
            long now = NowMs();
            if (!_rebirthThrottle.Allow(identity, now))
                return;
            // DataType is an explicit attribute, never inferred; the value is a boolean.
            SparkplugCommandTarget rebirthTarget = new SparkplugCommandTarget(
                t.GroupId, t.EdgeNodeId, null, "Node Control/Rebirth",
                (uint)DataType.Boolean);
            (string topic, byte[] wire) = SparkplugCommandEncoder.Build(rebirthTarget, (object)true, NextCmdSeq(), (ulong)now);
            // Unlike the host node, the rebirth goes out through the station relay rather than a
            // dedicated broker client.
            StationRuntime.SendPublishOfTopic(topic, wire, _clientId, 0, false);
        }

        /// <summary>
        /// Wraps to 0..255, matching the one-byte Sparkplug sequence range.
        /// </summary>
        private ulong NextCmdSeq() => (byte)(Interlocked.Increment(ref _cmdSeq) % 256);

        private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
