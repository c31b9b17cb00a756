using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Org.Eclipse.Tahu.Protobuf;

namespace TalroTix.Sparkplug
{
    /// <summary>
    /// Sparkplug B topic + payload -> Calrorel publishes.
    /// <para>
    /// The type lookup goes through <see cref="SparkplugStateStore"/> so DATA
    /// metrics can fall back to the types declared in the BIRTH.
    /// </para>
    /// </summary>
    public sealed class SparkplugInboundDecoder
    {
        private readonly SparkplugStateStore _state;

        public SparkplugInboundDecoder(SparkplugStateStore state)
        {
            _state = state;
        }

        /// <summary>Convenience for callers that do not track the per-route state.</summary>
        public IReadOnlyList<SparkplugPublish> Process(string topic, byte[] payload)
            => Process(topic, payload, out _);

        /// <summary>
        /// <paramref name="aliasMapUnavailable"/> is set when the state store reports
        /// that a DATA message could not be resolved against a known BIRTH. The
        /// caller decides what to do with it.
        /// </summary>
        public IReadOnlyList<SparkplugPublish> Process(string topic, byte[] payload, out bool aliasMapUnavailable)
        {
            aliasMapUnavailable = false;
            var publishes = new List<SparkplugPublish>();
            // A topic that is not Sparkplug yields no publishes, not an error.
            if (!SparkplugTopic.TryParse(topic, out var t)) return publishes;

            var id = new SparkplugIdentity(t.GroupId, t.EdgeNodeId, t.DeviceId);
            var kind = Classify(t.MessageType);

            // Death is handled before the decoding below. An NDEATH whose bdSeq is not that of the
            // node's last NBIRTH is the will of an earlier session and changes nothing.
            if (kind == MessageKind.Death)
            {
                if (SparkplugCodec.TryDecode(payload, out var death, out _) && _state.IsStaleDeath(id, death)) return publishes;
                _state.SetOffline(id);
                // No timestamp is taken from the death body, so the offline status carries none.
                publishes.Add(StatusPublish(t, online: false, timestamp: null));
                return publishes;
            }

            // STATE, NCMD, DCMD and other types produce nothing.
            if (kind != MessageKind.Birth && kind != MessageKind.Data) return publishes;

            // Only DATA uses the BIRTH's types; a BIRTH decodes with no prior schema.
            SparkplugDataTypeLookup? resolve = kind == MessageKind.Data
                ? (string name, ulong? alias, out uint dt) => _state.TryGetBirthDataType(id, name, alias, out dt)
                : null;

            // On failure nothing is recorded and no status is published, so the known birth and
            // online state stay as they were.
            if (!SparkplugCodec.TryDecode(payload, resolve, out var birth, out var error))
            {
                publishes.Add(ErrorPublish(t, "decode_failed", error));
                return publishes;
            }

            if (kind == MessageKind.Birth)
            {
                // Recorded before the metrics are published so a DATA on another thread can
                // resolve against this birth.
                _state.RecordBirth(id, birth!);
                // Status publishes are retained so late subscribers see the current online state.
                publishes.Add(StatusPublish(t, online: true, timestamp: birth!.Timestamp));
                foreach (var m in birth!.Metrics) AddMetric(publishes, t, m);
            }
            else
            {
                // Metrics that cannot be resolved are left out of result.Metrics; the flag below
                // is the only trace of them.
                var result = _state.ResolveData(id, birth!);
                foreach (var m in result.Metrics) AddMetric(publishes, t, m);

                // The values that did resolve still flow; the gap is reported as an error.
                if (result.AliasMapUnavailable)
                {
                    aliasMapUnavailable = true;
                    publishes.Add(ErrorPublish(t, "alias_map_unavailable", null));
                }
            }

            return publishes;
        }

        private static void AddMetric(List<SparkplugPublish> publishes, SparkplugTopic t, SparkplugMetric m)
        {
            // A metric with no name cannot be published under a metric topic.
            if (string.IsNullOrEmpty(m.Name))
            {
                // Unnamed metrics are dropped without an error publish.
                return;
            }

            var json = new JObject
            {
                ["name"] = m.Name,
                ["value"] = SparkplugValueJson.ToToken(m.Value),
                ["type"] = ((DataType)m.DataType).ToString(),
                ["quality"] = m.IsNull ? "BAD" : "GOOD",
            };
            if (m.Timestamp.HasValue) json["timestamp"] = m.Timestamp.Value;

            // Values are not retained, unlike status.
            publishes.Add(new SparkplugPublish(
                Topic: t.DecodedMetricTopic(m.Name),
                Json: json.ToString(Newtonsoft.Json.Formatting.None),
                Retain: false));
        }

        private static SparkplugPublish StatusPublish(SparkplugTopic t, bool online, ulong? timestamp)
        {
            var json = new JObject { ["online"] = online };
            if (timestamp.HasValue) json["timestamp"] = timestamp.Value;
            return new SparkplugPublish(t.DecodedStatusTopic(), json.ToString(Newtonsoft.Json.Formatting.None), Retain: true);
        }

        private static SparkplugPublish ErrorPublish(SparkplugTopic t, string code, string? detail)
        {
            var json = new JObject { ["error"] = code };
            if (detail != null) json["detail"] = detail;

            var statusTopic = t.DecodedStatusTopic();
            // Assumes the status topic ends in "$status", e.g. "a/b/$status" becomes "a/b/$error";
            // other endings would cut the wrong characters.
            var errorTopic = statusTopic.Substring(0, statusTopic.Length - "$status".Length) + "$error";
            return new SparkplugPublish(errorTopic, json.ToString(Newtonsoft.Json.Formatting.None), Retain: false);
        }

        private static MessageKind Classify(string messageType) => messageType switch
        {
            "NBIRTH" or "DBIRTH" => MessageKind.Birth,
            "NDATA" or "DDATA" => MessageKind.Data,
            "NDEATH" or "DDEATH" => MessageKind.Death,
            _ => MessageKind.Other,
        };

        private enum MessageKind { Birth, Data, Death, Other }
    }
}
