/*
 * Builds the serialized Sparkplug B payloads a talker publishes: node birth, device birth, value
 * data and node death. Every builder draws its sequence number from the shared
 * SparkplugOutboundState, and the births assign aliases through the same state, so a metric key
 * keeps one alias across births and later data. Each payload is assembled as a list of metrics by
 * SparkplugEncoder.BuildMetric and serialized by SparkplugEncoder.Encode.
 */
using System;
using System.Collections.Generic;
using Org.Eclipse.Tahu.Protobuf;

namespace TalroTix.Sparkplug
{
    /// <summary>
    /// The Sparkplug *talker* payload builders: BIRTH, DEATH and the value
    /// pass-through DATA.
    /// </summary>
    public static class SparkplugEdgePayloads
    {
        public const string BdSeqMetricName = "bdSeq";
        public const string RebirthMetricName = "Node Control/Rebirth";

        public static byte[] NodeBirth(SparkplugEdgeConfig cfg, SparkplugOutboundState state, ulong ts)
        {
            // Resetting first means the NextSeq call at the end hands this NBIRTH seq 0. Later
            // payloads then count up from 1.
            state.ResetSeq();

            // Both fixed metrics go out by name with no alias. Rebirth is always announced as
            // false.
            var metrics = new List<Payload.Types.Metric>
            {
                SparkplugEncoder.BuildMetric(DataType.Int64, (long)state.CurrentBdSeq, null, BdSeqMetricName, ts),
                SparkplugEncoder.BuildMetric(DataType.Boolean, false, null, RebirthMetricName, ts)
            };

            // Node metrics carry a typed placeholder rather than a real value. Their aliases are
            // assigned on first use here and reused afterwards.
            foreach (var m in cfg.NodeMetrics)
                metrics.Add(SparkplugEncoder.BuildMetric(m.DataType, DefaultValue(m.DataType), state.AliasFor(m.Key), m.Name, ts));

            return SparkplugEncoder.Encode(state.NextSeq(), ts, metrics);
        }

        public static byte[] DeviceBirth(SparkplugEdgeConfig cfg, string device, SparkplugOutboundState state, ulong ts)
        {
            var metrics = new List<Payload.Types.Metric>();

            // An unknown device still yields a DBIRTH with an empty metric list. That DBIRTH also
            // consumes a seq.
            if (cfg.Devices.TryGetValue(device, out var defs))
                foreach (var m in defs)
                    metrics.Add(SparkplugEncoder.BuildMetric(m.DataType, DefaultValue(m.DataType), state.AliasFor(m.Key), m.Name, ts));

            return SparkplugEncoder.Encode(state.NextSeq(), ts, metrics);
        }

        public static byte[] Data(SparkplugMetricDef def, object value, SparkplugOutboundState state, ulong ts)
        {
            // The metric is sent by alias only, with a null name. If def.Key was never seen by a
            // birth, AliasFor hands out a fresh alias that no birth announced.
            var m = SparkplugEncoder.BuildMetric(def.DataType, value, state.AliasFor(def.Key), null, ts);
            return SparkplugEncoder.Encode(state.NextSeq(), ts, new[] { m });
        }

        public static byte[] NodeDeath(SparkplugOutboundState state, ulong ts)
        {
            // Carries the current bdSeq without advancing it. NextBdSeq is not called here, and
            // this payload also consumes a seq.
            var metrics = new[]
            {
                SparkplugEncoder.BuildMetric(DataType.Int64, (long)state.CurrentBdSeq, null, BdSeqMetricName, ts)
            };
            return SparkplugEncoder.Encode(state.NextSeq(), ts, metrics);
        }

        /// <summary>
        /// A non-null placeholder of the declared type, used as the value of a
        /// birth metric.
        /// </summary>
        private static object DefaultValue(DataType type) => type switch
        {
            DataType.Float => 0f,
            DataType.Double => 0d,
            DataType.Boolean => false,
            DataType.String or DataType.Text or DataType.Uuid => string.Empty,
            DataType.Bytes => Array.Empty<byte>(),
            DataType.Uint8 or DataType.Uint16 or DataType.Uint32 or DataType.Uint64 or DataType.DateTime => (ulong)0,
            DataType.Int8Array or DataType.Int16Array or DataType.Int32Array or DataType.Int64Array => Array.Empty<long>(),
            DataType.Uint8Array or DataType.Uint16Array or DataType.Uint32Array or DataType.Uint64Array or DataType.DateTimeArray => Array.Empty<ulong>(),
            DataType.FloatArray => Array.Empty<float>(),
            DataType.DoubleArray => Array.Empty<double>(),
            DataType.BooleanArray => Array.Empty<bool>(),
            DataType.StringArray => Array.Empty<string>(),
            _ => (long)0
        };
    }
}
