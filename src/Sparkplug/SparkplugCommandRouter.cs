using System;
using System.Collections.Generic;
using System.Text.Json;
using TalroTix.Routes.Structural;
using Org.Eclipse.Tahu.Protobuf;

namespace TalroTix.Sparkplug
{
    /// <summary>One calrorel topic the node should write for a received command.</summary>
    public readonly struct SparkplugWriteAction
    {
        public SparkplugWriteAction(string topic, string value)
        {
            Topic = topic;
            Value = value;
        }

        public string Topic { get; }
        public string Value { get; }
    }

    /// <summary>
    /// Result of resolving an inbound NCMD against configured metrics.
    /// <see cref="Rebirth"/> means the edge must republish its birth; otherwise <see cref="Writes"/>
    /// are forwarded one by one on their resolved topics.
    /// </summary>
    public readonly struct SparkplugCommandResult
    {
        public SparkplugCommandResult(bool rebirth, List<SparkplugWriteAction> writes)
        {
            Rebirth = rebirth;
            Writes = writes;
        }

        public bool Rebirth { get; }
        public List<SparkplugWriteAction> Writes { get; }
    }

    /// <summary>
    /// Maps an inbound Sparkplug NCMD onto calrorel writes and the rebirth command.
    /// </summary>
    public static class SparkplugCommandRouter
    {
        /// <summary>
        /// Decode an NCMD payload and resolve each known, writable metric to the writeTopic
        /// configured for it. <c>Node Control/Rebirth = true</c> requests a birth
        /// republish and never becomes a write. Metrics that are not configured, not writable
        /// or carry no value are ignored. Undecodable payloads resolve to no actions.
        /// </summary>
        public static SparkplugCommandResult Resolve(byte[] commandBytes, IEnumerable<SparkplugMetricDef> metrics)
        {
            // Any Rebirth metric set to true turns this on, even if others in the same payload are
            // false.
            var rebirth = false;
            var writes = new List<SparkplugWriteAction>();
            // If two metrics share a Name, the later one in the sequence wins. Unnamed definitions
            // are never reachable from a command.
            var byName = new Dictionary<string, SparkplugMetricDef>();
            foreach (var m in metrics)
            {
                if (!string.IsNullOrEmpty(m.Name)) byName[m.Name] = m;
            }

            // The codec asks this callback for each metric's datatype by name. The alias is
            // ignored, so metrics sent only by alias cannot be resolved here.
            var lookup = new SparkplugDataTypeLookup((string name, ulong? _alias, out uint dt) =>
            {
                // The rebirth control is answered before configuration, so it decodes even when no
                // metric of that name is configured.
                if (name == "Node Control/Rebirth")
                {
                    dt = (uint)global::Org.Eclipse.Tahu.Protobuf.DataType.Boolean;
                    return true;
                }
                dt = name != null && byName.TryGetValue(name, out var found) ? (uint)found.DataType : 0u;
                // Unconfigured names yield 0 here; returning false tells the codec the type could
                // not be resolved.
                return dt != (uint)global::Org.Eclipse.Tahu.Protobuf.DataType.Unknown;
            });

            // A failed decode drops the whole command: no rebirth and no writes, even for metrics
            // that would have resolved.
            if (!SparkplugCodec.TryDecode(commandBytes, lookup, out var payload, out _))
                return new SparkplugCommandResult(false, writes);

            foreach (var metric in payload.Metrics)
            {
                // Rebirth is handled only as a flag. A false or non-bool value requests nothing
                // and is never forwarded as a write.
                if (metric.Name == "Node Control/Rebirth")
                {
                    if (metric.Value is bool b && b) rebirth = true;
                    continue;
                }
                if (metric.Name == null) continue;
                if (!byName.TryGetValue(metric.Name, out var def)) continue;
                if (!def.Writable || string.IsNullOrEmpty(def.WriteTopic)) continue;
                if (metric.Value == null) continue;
                // Writes keep the order of the metrics in the payload. Duplicates of one metric
                // each produce their own write.
                writes.Add(new SparkplugWriteAction(def.WriteTopic, FormatValue(metric.Value)));
            }

            return new SparkplugCommandResult(rebirth, writes);
        }

        /// <summary>Sparkplug value to the wire format of a calrorel topic: text or flat JSON.</summary>
        private static string FormatValue(object value) => value switch
        {
            float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
            double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            byte[] bytes => Convert.ToBase64String(bytes),
            Array arr => JsonSerializer.Serialize(arr),
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
        };
    }
}
