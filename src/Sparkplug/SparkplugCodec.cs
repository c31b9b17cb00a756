/*
 * Decodes a Sparkplug protobuf payload into a SparkplugPayload whose metric values are plain CLR
 * objects. TryDecode parses the bytes and walks each metric. When a metric has no datatype, it can
 * take one from an optional lookup. DecodeValue then extracts the value and recurses into
 * DecodeDataSet and DecodeTemplate, while array types go to SparkplugArrayCodec. TryDecode returns
 * false only when protobuf parsing throws; a type it cannot handle gives a null value rather than
 * a failure.
 */
using System;
using System.Collections.Generic;
using Org.Eclipse.Tahu.Protobuf;

namespace TalroTix.Sparkplug
{
    public static class SparkplugCodec
    {
        /// <summary>
        /// Overload with no datatype lookup, so a metric that arrives without a datatype keeps type
        /// 0 and gets a null value.
        /// </summary>
        public static bool TryDecode(byte[] data, out SparkplugPayload payload, out string error)
            => TryDecode(data, birthDataTypes: null, out payload, out error);

        public static bool TryDecode(byte[] data, SparkplugDataTypeLookup? birthDataTypes,
            out SparkplugPayload payload, out string? error)
        {
            // The out parameter is given an empty payload before parsing, so callers receive a
            // non-null object even when false is returned.
            payload = new SparkplugPayload();
            error = null;
            Payload pb;
            // Any exception from the parser becomes an error string prefixed "invalid_protobuf: "
            // and a false result, with nothing else decoded.
            try { pb = Payload.Parser.ParseFrom(data); }
            catch (Exception ex) { error = "invalid_protobuf: " + ex.Message; return false; }

            var metrics = new List<SparkplugMetric>(pb.Metrics.Count);
            foreach (var m in pb.Metrics)
            {
                var name = m.HasName ? m.Name : null;
                ulong? alias = m.HasAlias ? m.Alias : (ulong?)null;
                // An absent datatype becomes 0, which DecodeValue's switch sends to its
                // null-returning default.
                var dtype = (uint)(m.HasDatatype ? m.Datatype : 0);
                // The lookup is consulted only when the datatype is 0, keyed by name and alias.
                // For example, a metric carrying only alias 5 takes whatever type the lookup
                // returns for alias 5, and stays 0 if the lookup returns false.
                if (dtype == 0 && birthDataTypes != null && birthDataTypes(name, alias, out var known)) dtype = known;
                // The stored DataType is the resolved one, so consumers see the looked-up type
                // rather than 0.
                metrics.Add(new SparkplugMetric
                {
                    Name = name,
                    Alias = alias,
                    DataType = dtype,
                    Timestamp = m.HasTimestamp ? m.Timestamp : (ulong?)null,
                    IsNull = m.HasIsNull && m.IsNull,
                    Value = DecodeValue(m, dtype),
                });
            }
            // Payload-level timestamp and seq stay null when absent instead of defaulting to 0.
            payload = new SparkplugPayload
            {
                Timestamp = pb.HasTimestamp ? pb.Timestamp : (ulong?)null,
                Seq = pb.HasSeq ? pb.Seq : (ulong?)null,
                Metrics = metrics,
            };
            return true;
        }

        /// <summary>
        /// A set null flag takes precedence over any value field. Otherwise integers come back as
        /// long or ulong, and the other scalars as float, double, bool, string or byte[].
        /// </summary>
        private static object? DecodeValue(Payload.Types.Metric m, uint dataType)
        {
            if (m.HasIsNull && m.IsNull) return null;
            switch ((DataType)dataType)
            {
                // Narrow signed values sit in the 32-bit unsigned IntValue. Truncating to the
                // unsigned width and then reinterpreting as signed restores the sign: 0xFF or
                // 0xFFFFFFFF gives (byte)0xFF, then (sbyte)-1, then -1L.
                case DataType.Int8: return (long)(sbyte)(byte)m.IntValue;
                case DataType.Int16: return (long)(short)(ushort)m.IntValue;
                // All 32 bits are reinterpreted, so 0xFFFFFFFF decodes as -1.
                case DataType.Int32: return (long)(int)m.IntValue;
                // The unsigned 64-bit LongValue is reinterpreted as signed, so values above
                // long.MaxValue become negative.
                case DataType.Int64: return (long)m.LongValue;
                // Unsigned types widen to ulong without any sign change.
                case DataType.Uint8: return (ulong)(byte)m.IntValue;
                case DataType.Uint16: return (ulong)(ushort)m.IntValue;
                case DataType.Uint32: return (ulong)m.IntValue;
                case DataType.Uint64: return m.LongValue;
                case DataType.Float: return m.FloatValue;
                case DataType.Double: return m.DoubleValue;
                case DataType.Boolean: return m.BooleanValue;
                case DataType.String:
                case DataType.Text:
                case DataType.Uuid: return m.StringValue;
                // DateTime is returned as the raw LongValue cast to long, not converted to a
                // DateTime.
                case DataType.DateTime: return (long)m.LongValue;
                case DataType.Bytes:
                case DataType.File: return m.BytesValue.ToByteArray();
                case DataType.Int8Array:
                case DataType.Int16Array:
                case DataType.Int32Array:
                case DataType.Int64Array:
                case DataType.Uint8Array:
                case DataType.Uint16Array:
                case DataType.Uint32Array:
                case DataType.Uint64Array:
                case DataType.FloatArray:
                case DataType.DoubleArray:
                case DataType.BooleanArray:
                case DataType.StringArray:
                case DataType.DateTimeArray:
                    // Every array type is packed inside BytesValue, and unpacking it by element
                    // type is delegated.
                    return SparkplugArrayCodec.Unpack((DataType)dataType, m.BytesValue.ToByteArray());
                case DataType.DataSet:
                    return DecodeDataSet(m.DatasetValue);
                case DataType.Template:
                    return DecodeTemplate(m.TemplateValue);
                // Type 0 and any type not listed above decode to null.
                default: return null;
            }
        }

        private static SparkplugTemplate? DecodeTemplate(Payload.Types.Template? tpl)
        {
            // An unset template field reads as null here, giving a null value instead of an empty
            // template.
            if (tpl == null) return null;

            var parameters = new List<SparkplugTemplateParameter>(tpl.Parameters.Count);
            foreach (var p in tpl.Parameters)
            {
                parameters.Add(new SparkplugTemplateParameter
                {
                    Name = p.HasName ? p.Name : null,
                    Type = (uint)(p.HasType ? p.Type : 0),
                    Value = DecodeParameterValue(p),
                });
            }

            var metrics = new List<SparkplugMetric>(tpl.Metrics.Count);
            // Member metrics use only their own datatype, with no lookup fallback, so untyped
            // members decode to null.
            foreach (var m in tpl.Metrics)
            {
                metrics.Add(new SparkplugMetric
                {
                    Name = m.HasName ? m.Name : null,
                    Alias = m.HasAlias ? m.Alias : (ulong?)null,
                    DataType = (uint)(m.HasDatatype ? m.Datatype : 0),
                    Timestamp = m.HasTimestamp ? m.Timestamp : (ulong?)null,
                    IsNull = m.HasIsNull && m.IsNull,
                    Value = DecodeValue(m, (uint)(m.HasDatatype ? m.Datatype : 0)),
                });
            }

            return new SparkplugTemplate
            {
                Version = tpl.HasVersion ? tpl.Version : null,
                TemplateRef = tpl.HasTemplateRef ? tpl.TemplateRef : null,
                IsDefinition = tpl.HasIsDefinition && tpl.IsDefinition,
                Parameters = parameters,
                Metrics = metrics,
            };
        }

        /// <summary>
        /// Only scalar parameter types are decoded and everything else gives null; unlike
        /// DecodeValue, there is no null-flag check here.
        /// </summary>
        private static object? DecodeParameterValue(Payload.Types.Template.Types.Parameter p)
        {
            switch ((DataType)p.Type)
            {
                case DataType.Int8: return (long)(sbyte)(byte)p.IntValue;
                case DataType.Int16: return (long)(short)(ushort)p.IntValue;
                case DataType.Int32: return (long)(int)p.IntValue;
                case DataType.Int64: return (long)p.LongValue;
                case DataType.Uint8: return (ulong)(byte)p.IntValue;
                case DataType.Uint16: return (ulong)(ushort)p.IntValue;
                case DataType.Uint32: return (ulong)p.IntValue;
                case DataType.Uint64: return p.LongValue;
                case DataType.Float: return p.FloatValue;
                case DataType.Double: return p.DoubleValue;
                case DataType.Boolean: return p.BooleanValue;
                case DataType.String:
                case DataType.Text:
                case DataType.Uuid: return p.StringValue;
                case DataType.DateTime: return (long)p.LongValue;
                default: return null;
            }
        }

        private static SparkplugDataSet? DecodeDataSet(Payload.Types.DataSet? ds)
        {
            if (ds == null) return null;
            // Columns and types are copied into new lists rather than exposing the protobuf
            // collections.
            var columns = new List<string>(ds.Columns);
            var types = new List<uint>(ds.Types_);
            var rows = new List<IReadOnlyList<object?>>(ds.Rows.Count);
            foreach (var row in ds.Rows)
            {
                var values = new List<object?>(row.Elements.Count);
                for (int i = 0; i < row.Elements.Count; i++)
                {
                    // Each cell's type comes from the types entry at the same index, and cells
                    // beyond that list get type 0 and decode to null. For example, types [Int32]
                    // with a two-element row gives [value, null].
                    var type = (DataType)(i < types.Count ? types[i] : 0);
                    values.Add(DecodeDataSetValue(type, row.Elements[i]));
                }
                rows.Add(values);
            }
            return new SparkplugDataSet { Columns = columns, Types = types, Rows = rows };
        }

        private static object? DecodeDataSetValue(DataType type, Payload.Types.DataSet.Types.DataSetValue v)
        {
            // The scalar mapping matches DecodeValue, but array, dataset and template cells all
            // become null.
            switch (type)
            {
                case DataType.Int8: return (long)(sbyte)(byte)v.IntValue;
                case DataType.Int16: return (long)(short)(ushort)v.IntValue;
                case DataType.Int32: return (long)(int)v.IntValue;
                case DataType.Int64: return (long)v.LongValue;
                case DataType.Uint8: return (ulong)(byte)v.IntValue;
                case DataType.Uint16: return (ulong)(ushort)v.IntValue;
                case DataType.Uint32: return (ulong)v.IntValue;
                case DataType.Uint64: return v.LongValue;
                case DataType.Float: return v.FloatValue;
                case DataType.Double: return v.DoubleValue;
                case DataType.Boolean: return v.BooleanValue;
                case DataType.String:
                case DataType.Text:
                case DataType.Uuid: return v.StringValue;
                case DataType.DateTime: return (long)v.LongValue;
                default: return null;
            }
        }
    }
}
