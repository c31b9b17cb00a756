using System;
using System.Collections.Generic;

namespace TalroTix.LOT;

/// <summary>
/// The deterministic placement rule for LOT routes. A LOT's placement is decided by its owning
/// route's type: a single-owner ROUTE — Modbus, Siemens, OPC UA, EtherNet/IP, ADS, Allen-Bradley,
/// BACnet, a Sparkplug B publisher, a camera, an audio sensor or a REST bridge — belongs to the one
/// node hosting it; a server-listener ROUTE (MODBUS_SERVER, OPCUA_SERVER, a serving video output)
/// opens a listening socket on any node it hosts a LOT onto, so it must run on every node; Kafka
/// routes consume as a group, MQTT clusters are infrastructure, and anything else runs client-side
/// on the node hosting each LOT.
/// </summary>
public static class LotPlacementClassifier
{
    /// <summary>Route types that drive a port, a serial line or attached hardware.</summary>
    private static readonly HashSet<string> SingleOwnerRouteTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "MODBUS_TCP",
        "MODBUS_SERIAL",
        "SIEMENS_S7",
        "OPCUA",
        "ETHERNETIP",
        "ADS",
        "ALLEN_BRADLEY",
        "FINS",
        "BACNET",
        "SPARKPLUG_HOST",
        "VIDEO_INPUT",
        "AUDIO_INPUT",
        "FILE_STORAGE",
        "MQTT_TO_REST"
    };

    /// <summary>Routes whose node IS the server: a listening serving form opens its own socket on
    /// whichever node hosts a LOT onto the route.</summary>
    private static readonly HashSet<string> ServerRouteTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "MODBUS_SERVER",
        "OPCUA_SERVER",
        "VIDEO_OUTPUT"
    };

    /// <summary>
    /// Resolves a route type to its placement class. Blank or null types are treated as the
    /// ordinary per-node client route — losing a LOT input to placement is a far worse failure
    /// than a (rare) duplicate client elsewhere, so the fallback never narrows placement.
    /// </summary>
    public static RouteClass Classify(string routeType, RouteTraits traits = default)
    {
        // A blank or null type falls back to the widest client placement, so no LOT input is ever
        // dropped.
        if (string.IsNullOrWhiteSpace(routeType))
            return RouteClass.PerNodeClient;

        // Trimming lets padded type strings match; the sets and the comparisons below already
        // ignore case.
        var type = routeType.Trim();

        // Types in the single-owner set return here, so their traits are never consulted.
        if (SingleOwnerRouteTypes.Contains(type))
            return RouteClass.SingleOwner;

        // A server type becomes single-owner only when LocalHardware is set; otherwise it runs on
        // every node.
        if (ServerRouteTypes.Contains(type))
            // A serving form that also drives a fixed hardware endpoint stays single-owner.
            return traits.LocalHardware ? RouteClass.SingleOwner : RouteClass.Server;

        // An MQTT bridge that connects out is pinned to one owner so only one node opens the
        // socket.
        if (type.Equals("MQTT_BRIDGE", StringComparison.OrdinalIgnoreCase))
            return traits.RemoteEndpoint ? RouteClass.SingleOwner : RouteClass.LocalTransform;

        // A GRPC route is single-owner only when it streams a client session; otherwise it is a
        // per-node client.
        if (type.Equals("GRPC", StringComparison.OrdinalIgnoreCase))
            return traits.ClientStreaming ? RouteClass.SingleOwner : RouteClass.PerNodeClient;

        // Both Sparkplug spellings are accepted, and they are single-owner only when Encodes is
        // set.
        if (type.Equals("SPARKPLUG", StringComparison.OrdinalIgnoreCase) ||
            type.Equals("SPARKPLUG_B", StringComparison.OrdinalIgnoreCase))
            return traits.Encodes ? RouteClass.SingleOwner : RouteClass.LocalTransform;

        // Kafka routes consume as a group; MQTT clusters are infrastructure.
        if (type.Equals("KAFKA", StringComparison.OrdinalIgnoreCase))
            return RouteClass.GroupConsumer;

        // MQTT_CLUSTER routes are infrastructure and are not placed per LOT.
        if (type.Equals("MQTT_CLUSTER", StringComparison.OrdinalIgnoreCase))
            return RouteClass.Infrastructure;

        // Any unrecognised type is treated as an ordinary per-node client.
        return RouteClass.PerNodeClient;
    }

    /// <summary>
    /// Maps a route event's route type to where the LOT handling it runs: single-owner routes on
    /// the owning node, server routes on every node, everything else on the ingress node.
    /// </summary>
    public static LotPlacement ForRouteEvent(string routeType, RouteTraits traits = default)
    {
        // GroupConsumer, Infrastructure, LocalTransform and PerNodeClient all fall to Ingress
        // here.
        return Classify(routeType, traits) switch
        {
            RouteClass.SingleOwner => LotPlacement.Owner,
            RouteClass.Server => LotPlacement.EveryNode,
            _ => LotPlacement.Ingress
        };
    }

    /// <summary>
    /// Decides whether this node runs a LOT with the given placement for a message that arrived
    /// either locally or from a peer.
    /// </summary>
    public static bool ShouldRun(LotPlacement placement, bool fromPeer, bool ownsEntity)
    {
        // Ingress runs only where the message first arrived, Owner ignores fromPeer, and an
        // unknown placement behaves like Ingress.
        return placement switch
        {
            LotPlacement.Ingress => !fromPeer,
            LotPlacement.Owner => ownsEntity,
            LotPlacement.EveryNode => true,
            _ => !fromPeer
        };
    }
}
