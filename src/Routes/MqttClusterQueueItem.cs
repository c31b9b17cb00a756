/*
 * Immutable record that pairs an MQTTnet message with the name of its route.
 */
using MQTTnet;

namespace TalroTix.Routes
{
    public record MqttClusterQueueItem(string RouteName, MqttApplicationMessage Message);
}
