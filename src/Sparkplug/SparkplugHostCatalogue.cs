using System.Collections.Concurrent;

namespace TalroTix.Sparkplug
{
    /// <summary>
    /// What a node has declared about itself, learned from its birth certificates:
    /// the data type of each named metric and the devices it announced.
    /// </summary>
    public sealed class SparkplugHostCatalogue
    {
        /// <summary>
        /// Replaced wholesale per identity on each birth, so metrics dropped from a newer birth
        /// stop resolving.
        /// </summary>
        private readonly ConcurrentDictionary<SparkplugIdentity, ConcurrentDictionary<string, uint>> _types = new();

        /// <summary>Node -> devices it announced.</summary>
        private readonly ConcurrentDictionary<(string Group, string Node), ConcurrentDictionary<string, byte>> _devices = new();

        public void RecordBirth(SparkplugIdentity id, SparkplugPayload birth)
        {
            var map = new ConcurrentDictionary<string, uint>();
            foreach (var m in birth.Metrics)
                if (!string.IsNullOrEmpty(m.Name)) map[m.Name] = m.DataType;
            _types[id] = map;

            // Only device births populate the device set; a node birth leaves it untouched.
            if (id.DeviceId != null)
            {
                var devices = _devices.GetOrAdd((id.GroupId, id.EdgeNodeId), _ => new ConcurrentDictionary<string, byte>());
                // The byte value is unused; the dictionary acts as a concurrent set.
                devices[id.DeviceId] = 0;
            }
        }

        public bool TryGetDataType(string group, string node, string? device, string metric, out uint dataType)
        {
            dataType = 0;
            // A null device looks up the node's own birth types.
            return _types.TryGetValue(new SparkplugIdentity(group, node, device), out var map)
                && map.TryGetValue(metric, out dataType);
        }

        public bool IsKnownDevice(string group, string node, string device)
            => _devices.TryGetValue((group, node), out var set) && set.ContainsKey(device);
    }
}
