namespace TalroTix.LOT;

/// <summary>
/// Traits a route advertises through its <c>RouteMetadata</c> that refine the route-type based
/// placement resolution.
/// </summary>
/// <param name="RemoteEndpoint">
/// The route reaches out to a server itself — an <c>mqtt-bridge</c> connecting out —
/// so only the node hosting that route opens the socket.
/// </param>
/// <param name="ClientStreaming">
/// The route streams a client-side session to a remote server, so it is placed on a single owner
/// rather than per-node.
/// </param>
/// <param name="LocalHardware">
/// The route drives hardware attached to one specific node (a PLC, camera, audio device). The data
/// only makes sense on that node, so the route is pinned hosting-local.
/// </param>
/// <param name="Encodes">
/// The route encodes values into a transport-specific format from a host-local value source that
/// would not travel with the lot (e.g. a Sparkplug B publisher reading a host mailbox).
/// </param>
public readonly record struct RouteTraits(
    bool RemoteEndpoint = false,
    bool ClientStreaming = false,
    bool LocalHardware = false,
    bool Encodes = false);
