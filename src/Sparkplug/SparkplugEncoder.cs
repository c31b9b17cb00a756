/*
 * Turns typed values into Sparkplug B protobuf metrics and wraps them in a serialized Payload.
 * BuildMetric sets name, alias and timestamp only when given, then either marks the metric null or
 * hands the value to SetValue. SetValue picks the protobuf value field by DataType and converts
 * the boxed value with Convert, so an incompatible value throws.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Org.Eclipse.Tahu.Protobuf;

namespace TalroTix.Sparkplug
{
    /// <summary>
    /// Builds and encodes Sparkplug B payloads.
    /// </summary>
    public static class SparkplugEncoder
    {
        /// <summary>
        /// Builds one Metric. <paramref name="value"/> is null -> IsNull.
        /// </summary>
        public static Payload.Types.Metric BuildMetric(
            DataType type, object? value, ulong? alias, string? name, ulong timestampMs)
        {
            // Datatype is stored as the numeric value of the DataType enum.
            var m = new Payload.Types.Metric { Datatype = (uint)type };
            if (name != null) m.Name = name;
            if (alias.HasValue) m.Alias = alias.Value;
            // A timestamp of 0 is treated as absent, so the field stays unset.
            if (timestampMs != 0) m.Timestamp = timestampMs;

            // A null value sets IsNull and no value field, whatever the declared type.
            if (value == null)
            {
                m.IsNull = true;
                return m;
            }

            SetValue(m, type, value);
            return m;
        }

        private static void SetValue(Payload.Types.Metric m, DataType type, object value)
        {
            switch (type)
            {
                case DataType.Int8: case DataType.Int16: case DataType.Int32:
                    // Signed values are reinterpreted bit for bit into the unsigned field. For
                    // example, -1 becomes 4294967295.
                    m.IntValue = unchecked((uint)Convert.ToInt32(value)); break;

                case DataType.Int64:
                    // The same bit-for-bit reinterpretation is used for 64-bit values: -1 becomes
                    // 18446744073709551615.
                    m.LongValue = unchecked((ulong)Convert.ToInt64(value)); break;

                case DataType.Uint8: case DataType.Uint16: case DataType.Uint32:
                    // Convert.ToUInt32 throws OverflowException for negative or oversized input
                    // rather than wrapping.
                    m.IntValue = Convert.ToUInt32(value); break;

                case DataType.Uint64: case DataType.DateTime:
                    m.LongValue = Convert.ToUInt64(value); break;

                case DataType.Float:
                    m.FloatValue = Convert.ToSingle(value); break;

                case DataType.Double:
                    m.DoubleValue = Convert.ToDouble(value); break;

                case DataType.Boolean:
                    m.BooleanValue = Convert.ToBoolean(value); break;

                case DataType.String: case DataType.Text: case DataType.Uuid:
                    m.StringValue = value.ToString() ?? string.Empty; break;

                case DataType.Bytes:
                    // The value must already be a byte[]; anything else fails the cast.
                    m.BytesValue = ByteString.CopyFrom((byte[])value); break;

                case DataType.Int8Array: case DataType.Int16Array: case DataType.Int32Array: case DataType.Int64Array:
                case DataType.Uint8Array: case DataType.Uint16Array: case DataType.Uint32Array: case DataType.Uint64Array:
                case DataType.FloatArray: case DataType.DoubleArray: case DataType.BooleanArray: case DataType.StringArray: case DataType.DateTimeArray:
                    // Every array type is packed into a single byte string instead of a repeated
                    // field.
                    m.BytesValue = ByteString.CopyFrom(SparkplugArrayCodec.Pack(type, value)); break;

                case DataType.DataSet: case DataType.Template:
                    // These types are rejected by the encoder even though they are valid DataType
                    // values.
                    throw new NotSupportedException($"Sparkplug {type} is decode-only; emitting it on the encode side is not supported.");

                default:
                    throw new NotSupportedException($"Encoding datatype {type} is not supported.");
            }
        }

        /// <summary>
        /// Wraps metrics in a Sparkplug B Payload ready to publish.
        /// <para>
        /// <paramref name="timestampMs"/> is the sender's UTC epoch-ms for the
        /// payload; <c>0</c> leaves the payload timestamp unset.
        /// </para>
        /// </summary>
        public static byte[] Encode(ulong seq, ulong timestampMs, IEnumerable<Payload.Types.Metric> metrics)
        {
            // seq is always set, including 0. The timestamp is set only when nonzero.
            var p = new Payload { Seq = seq };
            if (timestampMs != 0) p.Timestamp = timestampMs;
            p.Metrics.AddRange(metrics);
            return p.ToByteArray();
        }
    }
}
