/*
 * Holds one topic pairing; MqttBridgeClient subscribes to SourceTopic on its source side and to
 * DestinationTopic on its destination side.
 */
using TalroTix.Routes.Base;

namespace TalroTix.Routes;

public class TopicMapping
{
    public string Name { get; set; }
    public string SourceTopic { get; set; }
    public string DestinationTopic { get; set; }
    public string DestinationEndpoint { get; set; }
    public DirectionType Direction { get; set; } = DirectionType.Both;
    public Dictionary<string, string> Settings { get; set; } = new();
}
