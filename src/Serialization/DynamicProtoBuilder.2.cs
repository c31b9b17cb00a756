/*
 * Generates proto3 schema text and encodes and decodes dictionaries in protobuf wire format by
 * hand, with no generated message classes. The static BuildProtoSchema works from a ModelProvider
 * and the field layout from ProtoSchemaCache. The instance path first registers fields with
 * AddField; GenerateSchema, Serialize and Deserialize then all read that same field table.
 * Serialize writes a tag and a payload per value through WriteField, and Deserialize reads each
 * tag, finds the field by number, checks the wire type against ProtobufService.GetWireType and
 * decodes through ReadField. Nested model fields go through ProtobufService, and other complex
 * values travel as JSON bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using TalroTix.LOT;

namespace TalroTix.Serialization
{
    /// <summary>
    /// Dynamically builds and loads Protocol Buffer message types at runtime
    /// Allows creating proto messages from model definitions without pre-compiled .proto files
    /// </summary>
    public class DynamicProtoBuilder
    {
        /// <summary>
        /// Keyed by field name, so calling AddField again with the same name replaces the earlier
        /// entry. Deserialize looks entries up by field number with a linear scan over the values.
        /// </summary>
        private readonly Dictionary<string, FieldDescriptor> _fields = new Dictionary<string, FieldDescriptor>();
        private readonly string _messageName;
        /// <summary>
        /// Filled by the first GenerateSchema call and returned as-is afterwards, so fields added
        /// after that call never reach the returned text.
        /// </summary>
        private string _protoSchema;

        public DynamicProtoBuilder(string messageName)
        {
            // A null name throws at once, so every schema built from this instance has a message
            // name.
            _messageName = messageName ?? throw new ArgumentNullException(nameof(messageName));
        }

        public void AddField(string name, ExpressionVarHolder.KeywordType type, int fieldNumber, bool isRepeated = false, string nestedModelName = null, ProtoScalar protoScalar = ProtoScalar.Unspecified)
        {
            // The proto type is the nested model name when one is given, otherwise it comes from
            // the keyword type and scalar override. The scalar is also stored because WriteField
            // and ReadField resolve it again to pick the encoding.
            _fields[name] = new FieldDescriptor
            {
                Name = name,
                Type = type,
                FieldNumber = fieldNumber,
                IsRepeated = isRepeated,
                ProtoType = !string.IsNullOrEmpty(nestedModelName) ? nestedModelName : MapToProtoType(type, protoScalar),
                NestedModelName = nestedModelName,
                ProtoScalar = protoScalar
            };
        }

        /// <summary>
        /// Static and independent of any registered fields. Field order and numbers come entirely
        /// from ProtoSchemaCache.ResolveProtobufFieldLayout, so numbers here match what
        /// ProtobufService lays out for the same model.
        /// </summary>
        public static string BuildProtoSchema(ModelProvider model)
        {
            var schema = new StringBuilder();
            schema.AppendLine("syntax = \"proto3\";");
            schema.AppendLine();
            schema.AppendLine("package calrorel.models;");
            schema.AppendLine();
            schema.AppendLine("import \"google/protobuf/timestamp.proto\";");
            schema.AppendLine("import \"google/protobuf/any.proto\";");
            schema.AppendLine();
            schema.AppendLine($"message {model.Name} {{");

            foreach (var layout in ProtoSchemaCache.ResolveProtobufFieldLayout(model))
            {
                var modelField = layout.Field;
                int number = layout.FieldNumber;
                // Starts from the keyword and scalar mapping. A MODEL field with a declared model
                // name then replaces it with that message name, while MODEL without a name stays
                // "bytes".
                string protoType = MapToProtoType(modelField.SpecificType.Type, modelField.ProtoScalar);
                if (!string.IsNullOrEmpty(modelField.DeclaredModelName) && modelField.SpecificType.Type == ExpressionVarHolder.KeywordType.MODEL)
                {
                    protoType = modelField.DeclaredModelName;
                }

                var repeated = modelField.IsCollection ? "repeated " : "";
                var description = !string.IsNullOrEmpty(modelField.Description) ? $" // {modelField.Description}" : "";

                // A null field name prints as "field", and names are snake-cased, e.g. "OrderId"
                // becomes "order_id". The description is appended as a trailing proto comment.
                schema.AppendLine($"  {repeated}{protoType} {ToSnakeCase(modelField.Name ?? "field")} = {number};{description}");
            }

            schema.AppendLine("}");
            return schema.ToString();
        }

        /// <summary>
        /// Returns the cached text when present, so the result reflects the field table as it was
        /// on the first call.
        /// </summary>
        public string GenerateSchema()
        {
            if (_protoSchema != null)
                return _protoSchema;

            var schema = new StringBuilder();
            schema.AppendLine("syntax = \"proto3\";");
            schema.AppendLine();
            schema.AppendLine("package calrorel.models;");
            schema.AppendLine();
            schema.AppendLine("import \"google/protobuf/timestamp.proto\";");
            schema.AppendLine("import \"google/protobuf/any.proto\";");
            schema.AppendLine();
            schema.AppendLine($"message {_messageName} {{");

            // Sorted by field number so the message body lists fields in wire order regardless of
            // the order AddField was called.
            foreach (var field in _fields.Values.OrderBy(f => f.FieldNumber))
            {
                var repeated = field.IsRepeated ? "repeated " : "";
                schema.AppendLine($"  {repeated}{field.ProtoType} {ToSnakeCase(field.Name)} = {field.FieldNumber};");
            }

            schema.AppendLine("}");
            _protoSchema = schema.ToString();
            return _protoSchema;
        }

        /// <summary>
        /// Fields that are absent from data or hold null are not written, which matches proto3
        /// omission of unset values. Keys in data with no registered field are ignored, and a null
        /// data dictionary throws.
        /// </summary>
        public byte[] Serialize(Dictionary<string, object> data)
        {
            using (var stream = new MemoryStream())
            {
                // Writing in ascending field number gives the canonical field order, though
                // Deserialize accepts any order.
                foreach (var field in _fields.Values.OrderBy(f => f.FieldNumber))
                {
                    if (data.TryGetValue(field.Name, out var value) && value != null)
                    {
                        // Each item of a repeated field becomes its own tag and value, with no
                        // packing. A repeated field whose value is not an IEnumerable<object>, nor
                        // a non-string collection for a numeric or bool field, is written once as
                        // a single value.
                        if (field.IsRepeated && value is System.Collections.IEnumerable collection && !(value is string)
                            && (value is IEnumerable<object>
                                || field.Type == ExpressionVarHolder.KeywordType.INT
                                || field.Type == ExpressionVarHolder.KeywordType.BOOL
                                || field.Type == ExpressionVarHolder.KeywordType.DOUBLE
                                || field.Type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS
                                || field.Type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS))
                        {
                            // Each item gets its own tag through WriteField. For example, a
                            // repeated INT field 4 holding [1, 2] writes 0x20 0x01 0x20 0x02.
                            foreach (var item in collection)
                            {
                                WriteField(stream, field, item);
                            }
                        }
                        else
                        {
                            WriteField(stream, field, value);
                        }
                    }
                }

                // An empty table or data with no matching values yields an empty array, which
                // Deserialize reads back as an empty dictionary.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Parsing stops without error at the first malformed or truncated value and returns
        /// whatever was decoded before it. A non-repeated field seen twice keeps the last value.
        /// </summary>
        public Dictionary<string, object> Deserialize(byte[] data)
        {
            var result = new Dictionary<string, object>();
            var repeatedFields = new Dictionary<string, List<object>>();

            using (var stream = new MemoryStream(data))
            {
                while (stream.Position < stream.Length)
                {
                    try
                    {
                        // The tag packs field number and wire type: 0x12 (18) gives field 2 (18 >>
                        // 3) and wire type 2 (18 & 7).
                        var tag = ReadVarint(stream);
                        var fieldNumber = (int)(tag >> 3);
                        var wireType = (ProtobufWireType)(tag & 7);

                        // If two registered fields share a number, the first one enumerated wins.
                        var fieldDesc = _fields.Values.FirstOrDefault(f => f.FieldNumber == fieldNumber);
                        if (fieldDesc == null)
                        {
                            // Unknown field, skip it (or stop if we don't know its length)
                            if (!TrySkipField(stream, wireType))
                                break; // Can't safely skip - stop parsing
                            continue;
                        }

                        // SECURITY: Verify wire type matches expected type for this field
                        var expectedWireType = ProtobufService.GetWireType(fieldDesc.Type, fieldDesc.ProtoScalar);
                        if (wireType != expectedWireType)
                        {
                            // Wire type mismatch - try to skip based on actual wire type
                            if (!TrySkipField(stream, wireType))
                                break;
                            continue;
                        }

                        // ReadField must consume exactly the payload bytes so the next loop pass
                        // starts on a tag.
                        var value = ReadField(stream, fieldDesc, wireType);

                        if (fieldDesc.IsRepeated)
                        {
                            // Repeated values are collected in their own map and copied into the
                            // result after the loop, so a repeated field is always returned as a
                            // List<object>, even with one item.
                            if (!repeatedFields.ContainsKey(fieldDesc.Name))
                                repeatedFields[fieldDesc.Name] = new List<object>();
                            repeatedFields[fieldDesc.Name].Add(value);
                        }
                        else
                        {
                            result[fieldDesc.Name] = value;
                        }
                    }
                    catch (EndOfStreamException)
                    {
                        // Expected at end of stream
                        break;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // Buffer read issue - stop parsing
                        break;
                    }
                    catch (InvalidDataException)
                    {
                        // Invalid data - stop parsing
                        break;
                    }
                }

                // Add repeated fields
                foreach (var kvp in repeatedFields)
                {
                    // Registered names are unique, so these keys cannot clash with the
                    // single-value entries already in result.
                    result[kvp.Key] = kvp.Value;
                }

                return result;
            }
        }

        /// <summary>
        /// Writes one tag and payload. The wire type comes from the same GetWireType call that
        /// Deserialize checks against. For field 3 with wire type 2 the tag is (3 &lt;&lt; 3) | 2 =
        /// 26, a single byte 0x1A.
        /// </summary>
        private void WriteField(MemoryStream stream, FieldDescriptor field, object value)
        {
            var wireType = ProtobufService.GetWireType(field.Type, field.ProtoScalar);
            var tag = (uint)((field.FieldNumber << 3) | (int)wireType);
            WriteVarint(stream, tag);

            switch (field.Type)
            {
                case ExpressionVarHolder.KeywordType.STRING:
                case ExpressionVarHolder.KeywordType.TIME_STRING:
                    // A null value becomes an empty string, written as a zero length prefix with
                    // no bytes.
                    var strBytes = Encoding.UTF8.GetBytes(value?.ToString() ?? "");
                    WriteVarint(stream, (uint)strBytes.Length);
                    stream.Write(strBytes, 0, strBytes.Length);
                    break;

                case ExpressionVarHolder.KeywordType.DOUBLE:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    double dVal = Convert.ToDouble(value);
                    var scalar = ProtobufService.ResolveProtoScalar(field.Type, field.ProtoScalar);
                    if (scalar == ProtoScalar.Float)
                    {
                        var dFloatBytes = BitConverter.GetBytes((float)dVal);
                        stream.Write(dFloatBytes, 0, 4);
                    }
                    else
                    {
                        var dBytes = BitConverter.GetBytes(dVal);
                        stream.Write(dBytes, 0, 8);
                    }
                    break;

                case ExpressionVarHolder.KeywordType.INT:
                    long intValue = Convert.ToInt64(value);
                    var intScalar = ProtobufService.ResolveProtoScalar(field.Type, field.ProtoScalar);
                    switch (intScalar)
                    {
                        case ProtoScalar.Fixed32:
                        case ProtoScalar.SFixed32:
                            // Keeps only the low 32 bits, so -1 is written as FF FF FF FF and a
                            // value above uint.MaxValue loses its high bits.
                            stream.Write(BitConverter.GetBytes((uint)intValue), 0, 4);
                            break;
                        case ProtoScalar.Fixed64:
                        case ProtoScalar.SFixed64:
                            stream.Write(BitConverter.GetBytes((ulong)intValue), 0, 8);
                            break;
                        default:
                            // Negative numbers are cast to ulong, so -1 becomes a 10-byte varint,
                            // the standard int64 encoding that ReadField's cast back to long
                            // restores.
                            WriteVarint(stream, (ulong)intValue);
                            break;
                    }
                    break;

                case ExpressionVarHolder.KeywordType.BOOL:
                    bool boolVal = Convert.ToBoolean(value);
                    // Encoded as a one-byte varint, 0 or 1.
                    WriteVarint(stream, boolVal ? 1u : 0u);
                    break;

                case ExpressionVarHolder.KeywordType.MODEL:
                    // Nested model
                    if (!string.IsNullOrEmpty(field.NestedModelName))
                    {
                        // The nested model is looked up by name on every write. A non-dictionary
                        // value is first round-tripped through JSON to turn its properties into a
                        // dictionary, and the nested bytes are length-prefixed.
                        var nestedModel = Models.ModelHandler.FindModel(m => m.Name == field.NestedModelName);
                        if (nestedModel != null)
                        {
                            var nestedData = value as Dictionary<string, object>
                                ?? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(Newtonsoft.Json.JsonConvert.SerializeObject(value));
                            var nestedBytes = ProtobufService.SerializeToProtobuf(nestedModel, nestedData);
                            WriteVarint(stream, (uint)nestedBytes.Length);
                            stream.Write(nestedBytes, 0, nestedBytes.Length);
                            break;
                        }
                    }
                    // A model field that has no model name, or whose model is not found, is
                    // written as JSON bytes instead.
                    goto case ExpressionVarHolder.KeywordType.ARRAY;

                case ExpressionVarHolder.KeywordType.ARRAY:
                case ExpressionVarHolder.KeywordType.OBJECT:
                case ExpressionVarHolder.KeywordType.MODELARRAY:
                    // Serialize as JSON bytes (fallback)
                    var jsonBytes = value as byte[] ?? Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(value));
                    WriteVarint(stream, (uint)jsonBytes.Length);
                    stream.Write(jsonBytes, 0, jsonBytes.Length);
                    break;

                default:
                    // Other types fall back to their ToString text, written like a string field.
                    var defaultBytes = Encoding.UTF8.GetBytes(value?.ToString() ?? "");
                    WriteVarint(stream, (uint)defaultBytes.Length);
                    stream.Write(defaultBytes, 0, defaultBytes.Length);
                    break;
            }
        }

        /// <summary>
        /// Chooses the decoding by the field's keyword type, mirroring WriteField case by case. The
        /// wire type has already been checked by Deserialize.
        /// </summary>
        private object ReadField(MemoryStream stream, FieldDescriptor field, ProtobufWireType wireType)
        {
            switch (field.Type)
            {
                case ExpressionVarHolder.KeywordType.STRING:
                case ExpressionVarHolder.KeywordType.TIME_STRING:
                    var strBytes = ReadLengthDelimited(stream);
                    return Encoding.UTF8.GetString(strBytes);

                case ExpressionVarHolder.KeywordType.DOUBLE:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    if (ProtobufService.ResolveProtoScalar(field.Type, field.ProtoScalar) == ProtoScalar.Float)
                    {
                        byte[] floatBytes = new byte[4];
                        int rf = stream.Read(floatBytes, 0, 4);
                        if (rf < 4) throw new EndOfStreamException();
                        // Float payloads are widened back to double, so callers always get a
                        // double for these types.
                        return (double)BitConverter.ToSingle(floatBytes, 0);
                    }
                    var dBytes = new byte[8];
                    if (stream.Read(dBytes, 0, 8) < 8) throw new EndOfStreamException();
                    return BitConverter.ToDouble(dBytes, 0);

                case ExpressionVarHolder.KeywordType.INT:
                    switch (ProtobufService.ResolveProtoScalar(field.Type, field.ProtoScalar))
                    {
                        case ProtoScalar.Fixed32:
                            // Fixed32 is zero-extended, while SFixed32 is sign-extended through
                            // int: bytes FF FF FF FF read as 4294967295 and -1 respectively.
                            return (long)ReadFixed32(stream);
                        case ProtoScalar.SFixed32:
                            return (long)(int)ReadFixed32(stream);
                        case ProtoScalar.Fixed64:
                        case ProtoScalar.SFixed64:
                            // Both 64-bit forms are reinterpreted as long, so a fixed64 above
                            // long.MaxValue comes back negative.
                            return (long)ReadFixed64(stream);
                        default:
                            return (long)ReadVarint(stream);
                    }

                case ExpressionVarHolder.KeywordType.BOOL:
                    // Any nonzero varint reads as true.
                    return ReadVarint(stream) != 0;

                case ExpressionVarHolder.KeywordType.MODEL:
                    if (!string.IsNullOrEmpty(field.NestedModelName))
                    {
                        var nestedModel = Models.ModelHandler.FindModel(m => m.Name == field.NestedModelName);
                        if (nestedModel != null)
                        {
                            var nestedData = ReadLengthDelimited(stream);
                            // Decoding is delegated to ProtobufService with the nested model, so
                            // the returned object's shape is whatever that call produces.
                            return ProtobufService.DeserializeFromProtobuf(nestedModel, nestedData);
                        }
                    }
                    goto case ExpressionVarHolder.KeywordType.ARRAY;

                case ExpressionVarHolder.KeywordType.ARRAY:
                case ExpressionVarHolder.KeywordType.OBJECT:
                case ExpressionVarHolder.KeywordType.MODELARRAY:
                    var jsonBytes = ReadLengthDelimited(stream);
                    var jsonString = Encoding.UTF8.GetString(jsonBytes);
                    try
                    {
                        // JSON text "null" parses to null and falls back to the raw string. Text
                        // that fails to parse is returned as Base64 of the original bytes.
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<object?>(jsonString) ?? jsonString;
                    }
                    catch
                    {
                        return Convert.ToBase64String(jsonBytes);
                    }

                default:
                    var defaultBytes = ReadLengthDelimited(stream);
                    // Mirrors WriteField's default case, so unlisted types round-trip as strings.
                    return Encoding.UTF8.GetString(defaultBytes);
            }
        }

        /// <summary>
        /// A short read throws EndOfStreamException, which Deserialize catches to stop parsing.
        /// </summary>
        private static uint ReadFixed32(MemoryStream stream)
        {
            var bytes = new byte[4];
            if (stream.Read(bytes, 0, 4) < 4) throw new EndOfStreamException();
            return BitConverter.ToUInt32(bytes, 0);
        }

        /// <summary>
        /// Same short-read rule as ReadFixed32, over 8 bytes.
        /// </summary>
        private static ulong ReadFixed64(MemoryStream stream)
        {
            var bytes = new byte[8];
            if (stream.Read(bytes, 0, 8) < 8) throw new EndOfStreamException();
            return BitConverter.ToUInt64(bytes, 0);
        }

        private static byte[] ReadLengthDelimited(MemoryStream stream)
        {
            var length = ReadVarint(stream);
            // SECURITY: Validate length bounds to prevent integer overflow attacks
            var remaining = (ulong)(stream.Length - stream.Position);
            if (length > remaining)
            {
                throw new EndOfStreamException();
            }
            var len = (int)length;
            var bytes = new byte[len];
            if (len > 0 && stream.Read(bytes, 0, len) < len)
            {
                throw new EndOfStreamException();
            }
            return bytes;
        }

        /// <summary>
        /// Try to skip an unknown field based on its wire type
        /// Returns false if the field cannot be safely skipped (e.g., unknown length)
        /// </summary>
        private static bool TrySkipField(MemoryStream stream, ProtobufWireType wireType)
        {
            // Each handled case either moves the position past the value and returns true, or
            // returns false. On false Deserialize stops, so the partly advanced position is not
            // used again.
            long remaining = stream.Length - stream.Position;

            switch (wireType)
            {
                case ProtobufWireType.Varint:
                    try
                    {
                        ReadVarint(stream);
                        return true;
                    }
                    catch (EndOfStreamException)
                    {
                        return false;
                    }

                case ProtobufWireType.Fixed64:
                    // Skip 8 bytes
                    if (remaining < 8) return false;
                    stream.Position += 8;
                    return true;

                case ProtobufWireType.LengthDelimited:
                    try
                    {
                        // A varint too large for int casts to a negative or oversized length and
                        // is rejected by the check below.
                        int length = (int)ReadVarint(stream);
                        remaining = stream.Length - stream.Position;
                        if (length < 0 || remaining < length) return false;
                        stream.Position += length;
                        return true;
                    }
                    catch (EndOfStreamException)
                    {
                        return false;
                    }

                case ProtobufWireType.Fixed32:
                    // Skip 4 bytes
                    if (remaining < 4) return false;
                    stream.Position += 4;
                    return true;

                // Covers any other value from tag & 7, for which the value length cannot be known.
                default:
                    // Unknown wire type - cannot safely skip
                    return false;
            }
        }

        /// <summary>
        /// Emits seven bits per byte, low group first, setting the high bit on every byte except
        /// the last. Example: 300 writes 0xAC 0x02. uint arguments widen to ulong.
        /// </summary>
        private static void WriteVarint(MemoryStream stream, ulong value)
        {
            while (value > 0x7F)
            {
                stream.WriteByte((byte)((value & 0x7F) | 0x80));
                value >>= 7;
            }
            stream.WriteByte((byte)value);
        }

        /// <summary>
        /// Inverse of WriteVarint: 0xAC 0x02 gives 0x2C | (2 &lt;&lt; 7) = 300. Running out of
        /// bytes mid-varint throws EndOfStreamException.
        /// </summary>
        private static ulong ReadVarint(MemoryStream stream)
        {
            ulong result = 0;
            int shift = 0;
            int b;

            do
            {
                b = stream.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException("Unexpected end of stream while reading varint");
                }

                result |= ((ulong)(b & 0x7F)) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);

            return result;
        }

        /// <summary>
        /// Maps the keyword type to proto text. Object, array, model and any unlisted type become
        /// "bytes", matching the JSON or nested payloads WriteField produces.
        /// </summary>
        public static string MapToProtoType(ExpressionVarHolder.KeywordType type)
        {
            return type switch
            {
                ExpressionVarHolder.KeywordType.STRING      => "string",
                ExpressionVarHolder.KeywordType.DOUBLE      => "double",
                ExpressionVarHolder.KeywordType.INT         => "int64",
                ExpressionVarHolder.KeywordType.BOOL        => "bool",
                ExpressionVarHolder.KeywordType.TIME_STRING => "string",
                ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS      => "double",
                ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS  => "double",
                ExpressionVarHolder.KeywordType.OBJECT      => "bytes",
                ExpressionVarHolder.KeywordType.ARRAY       => "bytes",
                ExpressionVarHolder.KeywordType.MODEL       => "bytes",
                ExpressionVarHolder.KeywordType.MODELARRAY  => "bytes",
                _ => "bytes"
            };
        }

        /// <summary>Map LOT type plus optional ProtoScalar override to .proto text.</summary>
        public static string MapToProtoType(ExpressionVarHolder.KeywordType type, ProtoScalar scalar)
        {
            // Only the five float and fixed scalars override the text. Any other resolved scalar
            // falls back to the plain keyword mapping.
            var resolved = ProtobufService.ResolveProtoScalar(type, scalar);
            return resolved switch
            {
                ProtoScalar.Float    => "float",
                ProtoScalar.Fixed32  => "fixed32",
                ProtoScalar.SFixed32 => "sfixed32",
                ProtoScalar.Fixed64  => "fixed64",
                ProtoScalar.SFixed64 => "sfixed64",
                _                    => MapToProtoType(type)
            };
        }

        /// <summary>
        /// Puts an underscore before every uppercase letter after the first and lowercases all
        /// letters. "HTTPCode" becomes "h_t_t_p_code", and an existing underscore is kept, so
        /// "Order_Id" becomes "order__id".
        /// </summary>
        private static string ToSnakeCase(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var result = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsUpper(c) && i > 0)
                {
                    result.Append('_');
                }
                result.Append(char.ToLowerInvariant(c));
            }
            return result.ToString();
        }

        /// <summary>
        /// Per-field record held in _fields, built only by AddField and read by the schema, write
        /// and read paths.
        /// </summary>
        private class FieldDescriptor
        {
            public string Name { get; set; } = "";
            public ExpressionVarHolder.KeywordType Type { get; set; }
            public int FieldNumber { get; set; }
            public bool IsRepeated { get; set; }
            /// <summary>
            /// The "bytes" default is always overwritten by AddField with the mapped or nested
            /// type.
            /// </summary>
            public string ProtoType { get; set; } = "bytes";
            public string? NestedModelName { get; set; }
            /// <summary>
            /// Kept alongside Type because the encoding for DOUBLE and INT fields depends on the
            /// scalar resolved from both.
            /// </summary>
            public ProtoScalar ProtoScalar { get; set; }
        }
    }
}
