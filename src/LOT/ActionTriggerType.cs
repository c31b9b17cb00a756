namespace TalroTix.LOT;

/// <summary>
/// OnTopic fires on an MQTT topic; the others fire on broker lifecycle and client events.
/// </summary>
public enum ActionTriggerType
{
        /// <summary>MQTT-topic route trigger</summary>
        OnTopic,
        OnStart,
        OnConnect,
        OnDisconnect,
        OnSubscribe,
        /// <summary>No trigger given yet</summary>
        None,
}
