using System.Collections.Generic;
using TalroTix.Routes.Structural;
using Org.Eclipse.Tahu.Protobuf;

namespace TalroTix.Sparkplug
{
    /// <summary>
    /// The address a talker derives from each record, and the standard Sparkplug
    /// metric it emits under.
    /// </summary>
    public sealed class SparkplugMetricDef
    {
        /// <summary>
        /// Aliases are assigned per Key, so two defs sharing a Key share one alias; Name is what
        /// births announce.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public DataType DataType { get; set; }
    }

    /// <summary>
    /// One talker route: GroupId and EdgeNodeId identify the edge node, and every device in Devices
    /// is announced under it.
    /// </summary>
    public sealed class SparkplugEdgeConfig
    {
        public string RouteName { get; set; } = string.Empty;
        public string GroupId { get; set; } = string.Empty;
        public string EdgeNodeId { get; set; } = string.Empty;
        public MqttConfig Mqtt { get; set; } = new MqttConfig();

        /// <summary>Metrics announced in the node's own birth certificate.</summary>
        public List<SparkplugMetricDef> NodeMetrics { get; set; } = new();

        /// <summary>
        /// Points / variables offered as Sparkplug device metrics, keyed by device.
        /// </summary>
        public Dictionary<string, List<SparkplugMetricDef>> Devices { get; set; } = new();
    }
}
