/*
 * Turns a resolved command target and value into a topic and a one-metric Sparkplug payload. The
 * metric is addressed by name, not alias, and shares the payload timestamp. It goes to the device
 * command topic when Device is set, otherwise to the node command topic.
 */
using Org.Eclipse.Tahu.Protobuf;

namespace TalroTix.Sparkplug
{
    public static class SparkplugCommandEncoder
    {
        public static (string Topic, byte[] Payload) Build(SparkplugCommandTarget target, object? value, ulong seq, ulong timestampMs)
        {
            var metric = SparkplugEncoder.BuildMetric((DataType)target.DataType, value, alias: null, name: target.Metric, timestampMs);
            var bytes = SparkplugEncoder.Encode(seq, timestampMs, new[] { metric });
            var topic = target.Device != null
                ? SparkplugTopics.DeviceCommand(target.Group, target.Node, target.Device)
                : SparkplugTopics.NodeCommand(target.Group, target.Node);
            return (topic, bytes);
        }
    }
}
