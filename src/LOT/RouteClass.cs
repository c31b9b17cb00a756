namespace TalroTix.LOT;

/// <summary>
/// Behavioral class of an automation graph node (route or action). UPPER SNAKE of the
/// enum name is the stable LOT/manifest/ctl identifier (semantic tokens, never named info
/// fields).
/// </summary>
public enum RouteClass
{
    /// <summary>
    /// Class decides placement: per node, one owner cluster-wide, partitioned, single listener,
    /// local lane, or anywhere.
    /// </summary>
    PerNodeClient,   // MQTT, REST: per-node connection, circuit breaker, local buffering
    SingleOwner,     // KAFKA, OPENSEARCH: one cluster-wide instance
    GroupConsumer,   // future sharded sources: partition ownership
    Server,          // MQTT_SERVER/OPCUA_SERVER/MODBUS_SERVER/GRPC_SERVER/MCP_SERVER: owner-hosted carriers, one active listener cluster-wide
    /// <summary>
    /// LocalTransform is for action nodes, not routes with a connection.
    /// </summary>
    LocalTransform,  // DEFINE ACTIONS running on an allowed execution lane
    Infrastructure   // Event/log/SMTP/notebook: emitters may live anywhere
}
