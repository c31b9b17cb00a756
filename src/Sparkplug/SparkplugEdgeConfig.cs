/*
 * Holds the settings of one Sparkplug edge node: its identity, MQTT settings, node-level metrics
 * and per-device metric lists. AllMetrics combines both levels into a single sequence.
 */
using System.Collections.Generic;
using System.Linq;
using TalroTix.Routes.Structural;

namespace TalroTix.Sparkplug
{
    /// <summary>Lightweight metric definition.</summary>
    public sealed class SparkplugMetricDef
    {
        /// <summary>
        /// SparkplugCommandRouter.Resolve looks metrics up by this name and skips empty ones.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string DataTypeString { get; set; } = string.Empty;
        /// <summary>Resolved Tahu protobuf DataType for <see cref="DataTypeString"/>.</summary>
        public Org.Eclipse.Tahu.Protobuf.DataType DataType { get; set; }
        public string SourceTopic { get; set; } = string.Empty;
        /// <summary>
        /// A command is only forwarded when Writable is true and this topic is non-empty.
        /// </summary>
        public string WriteTopic { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        public bool Writable { get; set; }
        public string? Device { get; set; }
    }

    /// <summary>
    /// Sparkplug EoN node config.
    /// <see cref="NodeMetrics"/> are the group/edgenode-level metrics;
    /// <see cref="Devices"/> keyed by device name are the device-level metrics.
    /// </summary>
    public sealed class SparkplugEdgeConfig
    {
        public string RouteName { get; set; } = string.Empty;
        public string GroupId { get; set; } = string.Empty;
        public string EdgeNodeId { get; set; } = string.Empty;
        public string? PrimaryHostId { get; set; }
        public string Direction { get; set; } = "DECODE";
        public MqttConfig Mqtt { get; set; } = new MqttConfig();
        public List<SparkplugMetricDef> NodeMetrics { get; set; } = new List<SparkplugMetricDef>();
        public Dictionary<string, List<SparkplugMetricDef>> Devices { get; set; } = new Dictionary<string, List<SparkplugMetricDef>>();

        /// <summary>
        /// Yields node metrics first and then each device's list in dictionary order. It is
        /// evaluated lazily, so it reflects the lists at enumeration time, and repeated names are
        /// not removed.
        /// </summary>
        public IEnumerable<SparkplugMetricDef> AllMetrics() => NodeMetrics.Concat(Devices.Values.SelectMany(v => v));
    }
}
