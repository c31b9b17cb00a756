using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.LOT
{
    /// <summary>
    /// Four flags that refine a route type's placement class; the default value (all false) is what
    /// callers get when they pass no traits.
    /// </summary>
    public readonly struct RouteTraits : IEquatable<RouteTraits>
    {
        public bool RemoteEndpoint { get; init; }
        public bool ClientStreaming { get; init; }
        public bool LocalHardware { get; init; }
        public bool Encodes { get; init; }

        /// <summary>
        /// Parameter names match the property names so named arguments read the same as
        /// initializers.
        /// </summary>
        public RouteTraits(bool RemoteEndpoint = default, bool ClientStreaming = default, bool LocalHardware = default, bool Encodes = default) { this.RemoteEndpoint = RemoteEndpoint; this.ClientStreaming = ClientStreaming; this.LocalHardware = LocalHardware; this.Encodes = Encodes; }

        /// <summary>
        /// Prints as "RouteTraits { RemoteEndpoint = False, ClientStreaming = False, LocalHardware
        /// = False, Encodes = False }" for the default value.
        /// </summary>
        public override string ToString() { var builder = new System.Text.StringBuilder(); builder.Append("RouteTraits"); builder.Append(" { "); if (PrintMembers(builder)) builder.Append(' '); builder.Append('}'); return builder.ToString(); }
        private bool PrintMembers(System.Text.StringBuilder builder) { builder.Append("RemoteEndpoint = "); builder.Append(RemoteEndpoint); builder.Append(", "); builder.Append("ClientStreaming = "); builder.Append(ClientStreaming); builder.Append(", "); builder.Append("LocalHardware = "); builder.Append(LocalHardware); builder.Append(", "); builder.Append("Encodes = "); builder.Append(Encodes); return true; }
        public static bool operator !=(RouteTraits left, RouteTraits right) { return !(left == right); }
        public static bool operator ==(RouteTraits left, RouteTraits right) { return left.Equals(right); }
        /// <summary>
        /// Hash combines all four flags in order, so two traits that differ in any flag usually
        /// hash apart; equal traits always hash equal.
        /// </summary>
        public override int GetHashCode() => (((EqualityComparer<bool>.Default.GetHashCode(this.RemoteEndpoint) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.ClientStreaming)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.LocalHardware)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.Encodes));
        public override bool Equals(object? obj) { return obj is RouteTraits traits && Equals(traits); }
        /// <summary>
        /// Equality is member-wise over all four flags; adding a flag means adding it here, to
        /// GetHashCode, PrintMembers and Deconstruct.
        /// </summary>
        public bool Equals(RouteTraits other) { return EqualityComparer<bool>.Default.Equals(this.RemoteEndpoint, other.RemoteEndpoint) && EqualityComparer<bool>.Default.Equals(this.ClientStreaming, other.ClientStreaming) && EqualityComparer<bool>.Default.Equals(this.LocalHardware, other.LocalHardware) && EqualityComparer<bool>.Default.Equals(this.Encodes, other.Encodes); }
        public void Deconstruct(out bool RemoteEndpoint, out bool ClientStreaming, out bool LocalHardware, out bool Encodes) { RemoteEndpoint = this.RemoteEndpoint; ClientStreaming = this.ClientStreaming; LocalHardware = this.LocalHardware; Encodes = this.Encodes; }
    }

    /// <summary>
    /// Classifies a route type (1.9 B1) and maps it to the <see cref="LotPlacement"/> a
    /// <c>WHEN ROUTE EVENT</c> construct runs under (1.9 B2).
    /// </summary>
    public static class LotPlacementClassifier
    {
        /// <summary>Route types that are client endpoints with a remote or local session.</summary>
        private static readonly HashSet<string> SingleOwnerRouteTypes
            = new(StringComparer.OrdinalIgnoreCase)
            {
                "MODBUS_TCP", "MODBUS_SERIAL", "SIEMENS_S7", "OPCUA", "ETHERNETIP",
                "ADS", "ALLEN_BRADLEY", "FINS", "BACNET", "SPARKPLUG_HOST", "VIDEO_INPUT", "AUDIO_INPUT",
                "FILE_STORAGE",
            };

        /// <summary>Server-surface route types; the server is every node's or, on local
        /// hardware, the owner's.</summary>
        private static readonly HashSet<string> ServerRouteTypes
            = new(StringComparer.OrdinalIgnoreCase)
            {
                "MODBUS_SERVER", "OPCUA_SERVER", "VIDEO_OUTPUT",
            };

        /// <summary>
        /// The placement class of <paramref name="routeType"/>. <paramref name="traits"/>
        /// resolves the per-type rules: a bridge without a remote endpoint and a
        /// non-encoding Sparkplug route are <see cref="RouteClass.LocalTransform"/>, and a
        /// remote bridge is a session (a single owner).
        /// </summary>
        public static RouteClass Classify(
            string? routeType,
            RouteTraits traits = default)
        {
            // A null, empty or blank route type falls back to a per-node client rather than
            // throwing.
            if (string.IsNullOrWhiteSpace(routeType))
                return RouteClass.PerNodeClient;
            // Trimmed so " OPCUA " matches the set; the sets themselves ignore case.
            var rt = routeType.Trim();

            // Set lookups come before the per-type rules, so a name in a set never reaches the
            // trait checks below.
            if (SingleOwnerRouteTypes.Contains(rt))
                return RouteClass.SingleOwner;

            // Here only LocalHardware is consulted; the other flags do not affect a server route.
            if (ServerRouteTypes.Contains(rt))
                // On local hardware the server has one owner; otherwise every node serves it.
                return traits.LocalHardware
                    ? RouteClass.SingleOwner : RouteClass.Server;

            // Only RemoteEndpoint is consulted for a bridge.
            if (rt.Equals("MQTT_BRIDGE", StringComparison.OrdinalIgnoreCase))
                // A bridge with no remote endpoint is a local transform; a remote
                // bridge (Endpoint set) is one session: one owner.
                return traits.RemoteEndpoint ? RouteClass.SingleOwner : RouteClass.LocalTransform;
            // A client-streaming gRPC route is one session and so gets one owner; unary calls run
            // per node.
            if (rt.Equals("GRPC", StringComparison.OrdinalIgnoreCase))
                return traits.ClientStreaming
                    ? RouteClass.SingleOwner : RouteClass.PerNodeClient;
            // Both spellings of the Sparkplug type share one rule; SPARKPLUG_HOST is already
            // caught by the single-owner set.
            if (rt.Equals("SPARKPLUG", StringComparison.OrdinalIgnoreCase)
                || rt.Equals("SPARKPLUG_B", StringComparison.OrdinalIgnoreCase))
                // Encoding routes have one owner; the rest are local transforms.
                return traits.Encodes
                    ? RouteClass.SingleOwner : RouteClass.LocalTransform;

            // Maps to Ingress placement in ForRouteEvent, since only SingleOwner and Server have
            // their own placements.
            if (rt.Equals("KAFKA", StringComparison.OrdinalIgnoreCase))
            {
                // One consumer per broker, but NOT a singleton: the consumer
                // group spans them all (rebalance hands the partitions over).
                return RouteClass.GroupConsumer;
            }
            // Also maps to Ingress placement through ForRouteEvent's default arm.
            if (rt.Equals("MQTT_CLUSTER", StringComparison.OrdinalIgnoreCase))
                return RouteClass.Infrastructure;      // not a LoT surface

            // Any unknown route type is treated as a per-node client.
            return RouteClass.PerNodeClient;
        }

        /// <summary>
        /// The placement a configured <c>WHEN ROUTE EVENT</c> on a route of
        /// <paramref name="routeType"/> runs under.
        /// </summary>
        public static LotPlacement ForRouteEvent(
            string? routeType,
            RouteTraits traits = default)
            => Classify(routeType, traits) switch
            {
                RouteClass.SingleOwner => LotPlacement.Owner,
                RouteClass.Server => LotPlacement.EveryNode,
                _ => LotPlacement.Ingress,
            };

        /// <summary>
        /// Whether this node runs an action a signal triggered. A route event is
        /// <c>fromPeer</c> when it arrived from another node's publish; a table trigger
        /// or sheet job is never from a peer.
        /// </summary>
        public static bool ShouldRun(
            LotPlacement placement,
            bool fromPeer,
            bool ownsEntity)
            => placement switch
            {
                LotPlacement.Ingress => !fromPeer,
                LotPlacement.Owner => ownsEntity,
                LotPlacement.EveryNode => true,
                _ => !fromPeer,
            };
    }
}
