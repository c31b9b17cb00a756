/*
 * Checks the Sparkplug B codec without a broker. Payloads built with SparkplugEncoder, and
 * protobuf bytes written by hand, are decoded with SparkplugCodec.TryDecode and compared field by
 * field. The edge-node test shares one SparkplugOutboundState across the birth, data and death
 * payloads. Because of that, the seq and bdSeq each payload carries depend on the order in which
 * they are built. The last test feeds payloads to a SparkplugInboundDecoder backed by a
 * SparkplugStateStore and checks that a death from an earlier session is dropped.
 */
using Google.Protobuf;
using Org.Eclipse.Tahu.Protobuf;
using TalroTix.Sparkplug;
using Xunit;

namespace TalroTix.Tests.Things;

/// <summary>Sparkplug B encoding rules the SPARKPLUG routes rest on (no broker needed).</summary>
public class SparkplugCodecTests
{
    [Fact]
    public void EncodeDecode_RoundTripsTypedValues_AndSequence()
    {
        // The payload has seq 7 and metrics of scalar, null and array types; only the first metric
        // has an alias (3) and a nonzero timestamp.
        var bytes = SparkplugEncoder.Encode(7, 1700000000000, new[]
        {
            SparkplugEncoder.BuildMetric(DataType.Int32, -5, 3, "temp", 1700000000000),
            SparkplugEncoder.BuildMetric(DataType.Int64, long.MinValue, null, "big", 0),
            SparkplugEncoder.BuildMetric(DataType.Double, 21.5, null, "level", 0),
            SparkplugEncoder.BuildMetric(DataType.String, "on", null, "mode", 0),
            SparkplugEncoder.BuildMetric(DataType.Boolean, null, null, "gone", 0),
            SparkplugEncoder.BuildMetric(DataType.Int32Array, new long[] { -1, 2 }, null, "arr", 0),
        });
        Assert.True(SparkplugCodec.TryDecode(bytes, out var p, out var error), error);
        Assert.Equal(7UL, p.Seq);
        Assert.Equal(1700000000000UL, p.Timestamp);
        // The Int32 value -5 comes back as a boxed long, so the object comparison with -5L holds.
        Assert.Equal(-5L, p.Metrics[0].Value);
        Assert.Equal(3UL, p.Metrics[0].Alias);
        Assert.Equal(long.MinValue, p.Metrics[1].Value);
        Assert.Equal(21.5, p.Metrics[2].Value);
        Assert.Equal("on", p.Metrics[3].Value);
        // A metric built with a null value decodes with IsNull set instead of a value.
        Assert.True(p.Metrics[4].IsNull);
        Assert.Null(p.Metrics[1].Timestamp);   // zero timestamp stays unset
        // Array metrics decode to a sequence of long, with the sign of -1 kept.
        Assert.Equal(new long[] { -1, 2 }, Assert.IsAssignableFrom<IEnumerable<long>>(p.Metrics[5].Value));
        // These three bytes are not a valid protobuf message, so TryDecode returns false with an
        // error starting with invalid_protobuf rather than throwing.
        Assert.False(SparkplugCodec.TryDecode(new byte[] { 0xFF, 0xFF, 0xFF }, out _, out error));
        Assert.StartsWith("invalid_protobuf", error);
    }

    [Fact]
    public void Decode_ReadsTheSpecificationsWireLayout()
    {
        // Payload{timestamp=1, metrics=2, seq=3}; Metric{name=1, alias=2, datatype=4, int_value=10}, written by hand.
        var metric = new MemoryStream();
        // The metric is written field by field with CodedOutputStream, so the test pins the wire
        // field numbers rather than whatever the encoder happens to emit.
        var mo = new CodedOutputStream(metric);
        mo.WriteTag(1, WireFormat.WireType.LengthDelimited); mo.WriteString("rpm");
        mo.WriteTag(2, WireFormat.WireType.Varint); mo.WriteUInt64(9);
        mo.WriteTag(4, WireFormat.WireType.Varint); mo.WriteUInt32(7);    // UInt32
        mo.WriteTag(10, WireFormat.WireType.Varint); mo.WriteUInt32(1500);
        mo.Flush();
        var payload = new MemoryStream();
        var po = new CodedOutputStream(payload);
        po.WriteTag(1, WireFormat.WireType.Varint); po.WriteUInt64(42);
        // The metric is nested as length-delimited field 2, the way a repeated message field is
        // framed.
        po.WriteTag(2, WireFormat.WireType.LengthDelimited); po.WriteBytes(ByteString.CopyFrom(metric.ToArray()));
        po.WriteTag(3, WireFormat.WireType.Varint); po.WriteUInt64(200);
        po.Flush();

        Assert.True(SparkplugCodec.TryDecode(payload.ToArray(), out var p, out var error), error);
        // Timestamp and Seq are nullable on the decoded payload, so both are unwrapped here (42
        // and 200).
        Assert.Equal((42UL, 200UL), (p.Timestamp!.Value, p.Seq!.Value));
        var m = Assert.Single(p.Metrics);
        // A UInt32 int_value of 1500 decodes as a boxed ulong, so the cast to object makes the
        // tuple compare against 1500UL.
        Assert.Equal(("rpm", 9UL, 7U, (object)1500UL), (m.Name, m.Alias!.Value, m.DataType, m.Value));
    }

    [Fact]
    public void EdgeNode_BirthCarriesSeqZeroAndBdSeq_DataUsesAliasResolvedFromBirth()
    {
        var cfg = new SparkplugEdgeConfig { GroupId = "G", EdgeNodeId = "N" };
        cfg.NodeMetrics.Add(new SparkplugMetricDef { Name = "speed", Key = "speed", DataType = DataType.Double });
        var state = new SparkplugOutboundState();
        // After 300 calls the counter is no longer at its start value, so a birth seq of 0 can
        // only come from NodeBirth resetting it.
        for (var i = 0; i < 300; i++) state.NextSeq();          // seq wraps at 255, birth restarts it

        Assert.True(SparkplugCodec.TryDecode(SparkplugEdgePayloads.NodeBirth(cfg, state, 1), out var birth, out _));
        Assert.Equal(0UL, birth.Seq);
        // bdSeq is the first birth metric, ahead of the configured node metrics.
        Assert.Equal(SparkplugEdgePayloads.BdSeqMetricName, birth.Metrics[0].Name);
        var speed = birth.Metrics.Single(m => m.Name == "speed");

        var data = SparkplugEdgePayloads.Data(cfg.NodeMetrics[0], 3.25, state, 2);
        // A data metric carries only its alias, so its datatype must come from the birth: the
        // lookup finds the birth metric with the same alias, reports its DataType, and returns
        // false when none matches.
        SparkplugDataTypeLookup fromBirth = (string name, ulong? alias, out uint type) =>
        {
            var hit = birth.Metrics.FirstOrDefault(b => b.Alias == alias);
            type = hit?.DataType ?? 0;
            return hit != null;
        };
        Assert.True(SparkplugCodec.TryDecode(data, fromBirth, out var d, out _));
        // The data payload is built after the birth on the same state, so its seq is 1.
        Assert.Equal(1UL, d.Seq);
        var dm = Assert.Single(d.Metrics);
        // Name is null because data metrics are sent by alias only.
        Assert.Null(dm.Name);
        Assert.Equal(speed.Alias, dm.Alias);
        Assert.Equal(3.25, dm.Value);

        Assert.True(SparkplugCodec.TryDecode(SparkplugEdgePayloads.NodeDeath(state, 3), out var death, out _));
        Assert.Equal(birth.Metrics[0].Value, death.Metrics[0].Value);   // NDEATH's bdSeq matches the NBIRTH's
    }

    [Fact]
    public void Decoder_IgnoresTheNodeDeathOfAnEarlierSession()
    {
        var state = new SparkplugOutboundState();
        var store = new SparkplugStateStore();
        var decoder = new SparkplugInboundDecoder(store);
        // This will is built before NextBdSeq, so it carries the earlier bdSeq.
        var earlierWill = SparkplugEdgePayloads.NodeDeath(state, 1);
        state.NextBdSeq();   // the node reconnects and rebirths
        decoder.Process("spBv1.0/G/NBIRTH/N", SparkplugEdgePayloads.NodeBirth(new SparkplugEdgeConfig { GroupId = "G", EdgeNodeId = "N" }, state, 2));

        // The stale death yields no messages and the node stays online, because its bdSeq differs
        // from the current birth's. A death built on the current state yields one message whose
        // JSON reports online false.
        Assert.Empty(decoder.Process("spBv1.0/G/NDEATH/N", earlierWill));
        Assert.True(store.IsOnline(new SparkplugIdentity("G", "N", null)));
        Assert.Contains("\"online\":false", Assert.Single(decoder.Process("spBv1.0/G/NDEATH/N", SparkplugEdgePayloads.NodeDeath(state, 3))).Json);
    }
}
