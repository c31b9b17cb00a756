namespace TalroTix.Routes;

/// <summary>
/// Handles one route topic update taken from the <see cref="RouteTopicChannel"/>, with the QoS and
/// retain flag of the publish it came from.
/// </summary>
public delegate void RouteTopicProcessor(string topic, byte[] payload, bool internalTrigger, string clientId, int qos, bool retain);
