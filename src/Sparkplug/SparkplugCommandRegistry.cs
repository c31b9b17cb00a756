/*
 * Resolves a local command topic to a Sparkplug command target. Declared topics are matched first,
 * exactly. Any other topic is parsed as an address, and its leading rest segment becomes the
 * device when the catalogue knows it. The remaining segments, joined with '/', form the metric
 * name. The catalogue must supply that metric's datatype, except for the rebirth metric.
 */
using System.Collections.Generic;
using Org.Eclipse.Tahu.Protobuf;

namespace TalroTix.Sparkplug
{
    public readonly record struct SparkplugCommandTarget(string Group, string Node, string? Device, string Metric, uint DataType);

    public sealed record SparkplugDeclaredCommand(string CommandTopic, string Group, string Node, string? Device, string Metric, uint DataType);

    public sealed class SparkplugCommandRegistry
    {
        public const string RebirthMetric = "Node Control/Rebirth";

        private readonly SparkplugHostCatalogue _catalogue;
        private readonly Dictionary<string, SparkplugDeclaredCommand> _declared = new();

        public SparkplugCommandRegistry(SparkplugHostCatalogue catalogue, IEnumerable<SparkplugDeclaredCommand> declared)
        {
            _catalogue = catalogue;
            // If two declarations share a command topic, the later one overwrites the earlier.
            foreach (var c in declared) _declared[c.CommandTopic] = c;
        }

        public bool TryResolve(string localTopic, out SparkplugCommandTarget target)
        {
            target = default;

            if (_declared.TryGetValue(localTopic, out var pinned))
            {
                target = new SparkplugCommandTarget(pinned.Group, pinned.Node, pinned.Device, pinned.Metric, pinned.DataType);
                return true;
            }

            if (!SparkplugCommandAddress.TryParse(localTopic, out var addr)) return false;

            string? device = null;
            var rest = addr.Rest;
            // At least two segments are required so that a metric remains after the device. With
            // rest [D1, Temp] and D1 known, the target is device D1, metric "Temp"; if D1 is
            // unknown, it is metric "D1/Temp" on the node.
            if (rest.Count >= 2 && _catalogue.IsKnownDevice(addr.Group, addr.Node, rest[0]))
            {
                device = rest[0];
                rest = Slice(rest, 1);
            }

            var metric = string.Join('/', rest);
            // Rebirth always resolves as Boolean without a catalogue lookup, so it works even when
            // the catalogue has no entry for it.
            if (metric == RebirthMetric)
            {
                target = new SparkplugCommandTarget(addr.Group, addr.Node, device, metric, (uint)DataType.Boolean);
                return true;
            }

            // A metric the catalogue cannot type makes resolution fail rather than guessing a
            // datatype.
            if (!_catalogue.TryGetDataType(addr.Group, addr.Node, device, metric, out var dt))
                return false;

            target = new SparkplugCommandTarget(addr.Group, addr.Node, device, metric, dt);
            return true;
        }

        private static List<string> Slice(IReadOnlyList<string> src, int from)
        {
            var l = new List<string>(src.Count - from);
            for (int i = from; i < src.Count; i++) l.Add(src[i]);
            return l;
        }
    }
}
