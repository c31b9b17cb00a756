namespace TalroTix.LOT;

/// <summary>
/// Explicit input to client-session script capture: the client's identity, connection and
/// subscription details.
/// </summary>
public sealed class ClientSessionContext
{
    /// <summary>
    /// Strings default to empty rather than null, so a field left unset reads as "".
    /// </summary>
    public string ClientId { get; init; } = string.Empty;
    public string User { get; init; } = string.Empty;
    public string Endpoint { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool CleanSession { get; init; }
    public string DisconnectReason { get; init; } = string.Empty;
    public string SubscribeTopic { get; init; } = string.Empty;
    /// <summary>
    /// -1 means no subscription QoS, since valid MQTT QoS levels are 0 to 2.
    /// </summary>
    public int SubscribeQos { get; init; } = -1;
}
