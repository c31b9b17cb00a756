/*
 * Builds proto3 schema text and hand-encodes and decodes the protobuf wire format for a message
 * whose fields are registered at runtime. Fields are kept as descriptors keyed by name. Serialize,
 * Deserialize and TryReadLengthDelimitedField all walk the wire as tag varints followed by
 * payloads, sharing the varint, fixed-width and length-delimited helpers at the bottom. Scalars
 * are written as their wire types. Nested models go through ProtobufService when the model can be
 * found, and other composite values travel as UTF-8 JSON inside length-delimited fields.
 * GenerateSchema caches its text on first use, so every AddField call must come before it.
 */
using TalroTix.LOT;
using TalroTix.Models;
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TalroTix.Serialization
{
    /// <summary>
    /// Holds one message definition. The same descriptors drive both schema text and binary
    /// encoding, so a field's type, number and scalar choice must agree between writer and reader.
    /// </summary>
    public class DynamicProtoBuilder
    {
        private readonly string _messageName;
        /// <summary>
        /// Keyed by field name, so adding a name again replaces its descriptor. Encoding and schema
        /// output order fields by FieldNumber, not by insertion order.
        /// </summary>
        private readonly Dictionary<string, FieldDescriptor> _fields = new Dictionary<string, FieldDescriptor>();
        /// <summary>
        /// Null until GenerateSchema first runs. After that the cached text is returned unchanged.
        /// </summary>
        private string _protoSchema;

        /// <summary>
        /// Represents metadata about a protobuf message field, including its name, type, and field number.
        /// </summary>
        private class FieldDescriptor
        {
            public string Name { get; set; } = "";
            public ExpressionVarHolder.KeywordType Type { get; set; }
            public int FieldNumber { get; set; }
            public bool IsRepeated { get; set; }
            /// <summary>
            /// Type name written into the schema line: the nested model name when one is given,
            /// otherwise the result of MapToProtoType. Binary encoding never reads it.
            /// </summary>
            public string ProtoType { get; set; } = "bytes";
            

            public string NestedModelName { get; set; } // Para campos MODEL/MODELARRAY
            /// <summary>
            /// Passed with Type to ProtobufService to pick the wire type and the width of doubles
            /// and integers, such as a 4-byte float instead of an 8-byte double.
            /// </summary>
            public ProtoScalar ProtoScalar { get; set; } = ProtoScalar.Unspecified;
        }

        public DynamicProtoBuilder(string messageName)
        {
            // A null name throws at once, because the name is written verbatim into the message
            // line of the schema.
            _messageName = messageName ?? throw new ArgumentNullException(nameof(messageName));
        }

        public void AddField(string name, ExpressionVarHolder.KeywordType type, int fieldNumber,
                             bool isRepeated = false, string nestedModelName = null,
                             ProtoScalar protoScalar = ProtoScalar.Unspecified)
        {
            // Overwrites any earlier descriptor with the same name. A nested model name takes
            // priority over the scalar mapping for the schema type.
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
        /// Gera o schema .proto de um modelo aplicando os tipos escalares declarados em
        /// ModelField.ProtoScalar (via MapToProtoType).
        /// </summary>
        public static string BuildProtoSchema(ModelProvider model)
        {
            StringBuilder sb = new StringBuilder();

            // The header and both imports are emitted for every model, whatever its fields.
            sb.AppendLine("syntax = \"proto3\";");
            sb.AppendLine();
            sb.AppendLine("package calrorel.models;");
            sb.AppendLine();
            sb.AppendLine("import \"google/protobuf/timestamp.proto\";");
            sb.AppendLine("import \"google/protobuf/any.proto\";");
            sb.AppendLine();
            sb.AppendLine($"message {model.Name} {{");

            // Field order and numbers come from ProtoSchemaCache's layout, not from the model's
            // own field list, so the numbers match whatever that layout assigns.
            foreach ((ModelProvider.ModelField field, int fieldNumber) in ProtoSchemaCache.ResolveProtobufFieldLayout(model))
            {
                ExpressionVarHolder specificType = field.SpecificType;

                string protoType = MapToProtoType(specificType.Type, field.ProtoScalar);
                // A MODELARRAY field names its element message only when a declared model name
                // exists. Without one it keeps the mapped type, normally bytes.
                bool isArrayOfModel = (specificType.Type == ExpressionVarHolder.KeywordType.MODELARRAY) && !string.IsNullOrEmpty(field.DeclaredModelName);
                if (!string.IsNullOrEmpty(field.DeclaredModelName) &&
                    ((specificType.Type == ExpressionVarHolder.KeywordType.MODEL) || isArrayOfModel))
                {
                    protoType = field.DeclaredModelName;
                }

                // MODELARRAY is always repeated, even when IsCollection is false. For example, a
                // MODELARRAY field "Items" declared as model "Item" at number 3 becomes "repeated
                // Item items = 3;".
                string repeated = (field.IsCollection || specificType.Type == ExpressionVarHolder.KeywordType.MODELARRAY) ? "repeated " : "";
                // A non-empty description is carried into the schema as a trailing proto line
                // comment.
                string comment = !string.IsNullOrEmpty(field.Description) ? $" // {field.Description}" : "";

                // A null field name falls back to "field" so the schema line is still well formed.
                string fieldName = field.Name ?? "field";
                sb.AppendLine($"  {repeated}{protoType} {ToSnakeCase(fieldName)} = {fieldNumber};{comment}");
            }

            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Gera schema .proto a partir dos fields registrados via AddField().
        /// </summary>
        public string GenerateSchema()
        {
            // Returns the first generated text. Fields added later do not appear in it.
            if (_protoSchema != null)
                return _protoSchema;

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("syntax = \"proto3\";");
            sb.AppendLine();
            sb.AppendLine("package calrorel.models;");
            sb.AppendLine();
            sb.AppendLine("import \"google/protobuf/timestamp.proto\";");
            sb.AppendLine("import \"google/protobuf/any.proto\";");
            sb.AppendLine();
            sb.AppendLine($"message {_messageName} {{");

            // Unlike BuildProtoSchema, no description comments are emitted, and repetition comes
            // only from IsRepeated.
            foreach (var field in _fields.Values.OrderBy(f => f.FieldNumber))
            {
                string repeated = field.IsRepeated ? "repeated " : "";
                sb.AppendLine($"  {repeated}{field.ProtoType} {ToSnakeCase(field.Name)} = {field.FieldNumber};");
            }

            sb.AppendLine("}");

            _protoSchema = sb.ToString();
            return _protoSchema;
        }

        /// <summary>
        /// Keys in data with no registered field are ignored. Registered fields whose value is
        /// missing or null write nothing, matching proto3's omission of absent fields. A null
        /// dictionary throws on the first lookup.
        /// </summary>
        public byte[] Serialize(Dictionary<string, object> data)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Ascending field-number order keeps the output in canonical field order.
                foreach (var field in _fields.Values.OrderBy(f => f.FieldNumber))
                {
                    if (data.TryGetValue(field.Name, out object value) && value != null)
                    {
                        // Repeated items are written as one tagged record each, never packed. A
                        // repeated field whose value is not a JSON array string, JArray or
                        // IEnumerable (other than byte[] or a dictionary) is written once as a
                        // single value.
                        if (field.IsRepeated && TryRepeatedItems(value, out IEnumerable<object> items))
                        {
                            // Each item is normalized first, so a JObject element reaches
                            // WriteField as a dictionary and can be encoded as a nested model.
                            foreach (object item in items)
                                WriteField(stream, field, NormalizeProtoItem(item));
                            continue;
                        }

                        WriteField(stream, field, value);
                    }
                }

                // If no field had a value, the result is an empty array.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reconstrói itens de um campo repeated (string JSON de array, JArray ou IEnumerable).
        /// </summary>
        private static bool TryRepeatedItems(object value, out IEnumerable<object> items)
        {
            // Case order matters. A string is an IEnumerable of chars, so only strings that look
            // like a JSON array are split. Every other string falls through to the single-value
            // path.
            switch (value)
            {
                case string text when text.TrimStart().StartsWith('['):
                    // JSON text such as "[1,2]" is parsed into a list of boxed values, one item
                    // per element.
                    items = JsonConvert.DeserializeObject<List<object>>(text) ?? new List<object>();
                    return true;
                case JArray array:
                    items = array.Cast<object>();
                    return true;
                // Reference-type sequences such as List<string> match here through covariance.
                // Value-type sequences such as List<int> do not, and are boxed item by item in the
                // next case.
                case IEnumerable<object> enumerable:
                    items = enumerable;
                    return true;
                // byte[] is excluded so it stays one bytes value. Dictionaries are excluded so a
                // map is written as one nested message, not as key-value pairs.
                case IEnumerable values when value is not string && value is not byte[] && value is not IDictionary:
                    items = values.Cast<object>();
                    return true;
                default:
                    items = Array.Empty<object>();
                    return false;
            }
        }

        /// <summary>
        /// A JObject becomes a dictionary for nested-model encoding, and a JValue is unwrapped to
        /// its raw value. A JSON null becomes an empty string rather than null.
        /// </summary>
        private static object NormalizeProtoItem(object item)
        {
            return item switch
            {
                JObject obj => obj.ToObject<Dictionary<string, object>>() ?? new Dictionary<string, object>(),
                JValue value => value.Value ?? "",
                _ => item
            };
        }

        /// <summary>
        /// Decodes what it can and returns a partial result when data is truncated or malformed.
        /// Empty input gives an empty dictionary. Fields absent from the bytes are absent from the
        /// result.
        /// </summary>
        public Dictionary<string, object> Deserialize(byte[] data)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            Dictionary<string, List<object>> repeatedFields = new Dictionary<string, List<object>>();

            // For a non-repeated field the last occurrence wins. Repeated fields accumulate in
            // order in a separate list.
            void Collect(FieldDescriptor descriptor, object value)
            {
                if (!descriptor.IsRepeated)
                {
                    result[descriptor.Name] = value;
                    return;
                }

                if (!repeatedFields.TryGetValue(descriptor.Name, out List<object> items))
                {
                    items = new List<object>();
                    repeatedFields[descriptor.Name] = items;
                }

                items.Add(value);
            }

            using (MemoryStream stream = new MemoryStream(data))
            {
                // Each pass consumes exactly one tag and its payload, or stops the loop.
                while (stream.Position < stream.Length)
                {
                    try
                    {
                        // The field number is the tag shifted right by 3, and the wire type is its
                        // low 3 bits. For example, tag byte 0x1A (26) gives field 3 with wire type
                        // 2, length-delimited.
                        ulong header = ReadVarint(stream);
                        int fieldNumber = (int)(header >> 3);
                        ProtobufWireType wireType = (ProtobufWireType)(int)(header & 0x07);

                        // Linear search over descriptors by number. Field numbers not registered
                        // here are skipped, not reported.
                        FieldDescriptor field = _fields.Values.FirstOrDefault(f => f.FieldNumber == fieldNumber);
                        if (field == null)
                        {
                            // A false return means the payload could not be skipped, so the stream
                            // position is unreliable and parsing stops.
                            if (!TrySkipField(stream, wireType))
                                break;
                            continue;
                        }

                        ProtobufWireType expectedWireType = ProtobufService.GetWireType(field.Type, field.ProtoScalar);
                        if (wireType != expectedWireType)
                        {
                            // A repeated numeric field can arrive packed: one length-delimited
                            // block holding the items back to back with no per-item tags.
                            // Serialize never produces this form, but Deserialize accepts it.
                            bool packedScalar = field.IsRepeated
                                && wireType == ProtobufWireType.LengthDelimited
                                && (expectedWireType is ProtobufWireType.Varint or ProtobufWireType.Fixed32 or ProtobufWireType.Fixed64);

                            if (packedScalar)
                            {
                                byte[] packed = ReadLengthDelimited(stream);
                                using (MemoryStream packedStream = new MemoryStream(packed))
                                {
                                    // Each item is decoded with the expected wire type until the
                                    // block is used up.
                                    while (packedStream.Position < packedStream.Length)
                                        Collect(field, ReadField(packedStream, field, expectedWireType));
                                }
                                continue;
                            }

                            // Any other wire-type mismatch skips the payload rather than
                            // misreading it as the declared type.
                            if (!TrySkipField(stream, wireType))
                                break;
                            continue;
                        }

                        Collect(field, ReadField(stream, field, wireType));
                    }
                    catch (EndOfStreamException)
                    {
                        // Running out of bytes mid-field ends parsing and keeps the fields already
                        // collected.
                        break;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // Also treated as malformed input: parsing stops and the partial result is
                        // kept.
                        break;
                    }
                    catch (InvalidDataException)
                    {
                        // Same as the other stop cases: the loop ends and earlier fields are kept.
                        break;
                    }
                }
            }

            // Repeated fields are added after the loop, each as a List<object>, even when only one
            // item was seen.
            foreach (var entry in repeatedFields)
                result[entry.Key] = entry.Value;

            return result;
        }

        /// <summary>
        /// Returns the raw bytes of one length-delimited occurrence of a named field without
        /// decoding them, for example a nested message payload. The occurrence index is zero-based.
        /// Returns false for null or empty input, an unknown field name, or too few occurrences.
        /// </summary>
        public bool TryReadLengthDelimitedField(byte[] data, string fieldName, out byte[] payload, int? occurrence = null)
        {
            payload = Array.Empty<byte>();
            if (data == null || data.Length == 0 || string.IsNullOrEmpty(fieldName))
                return false;

            if (!_fields.TryGetValue(fieldName, out FieldDescriptor field))
                return false;

            bool found = false;
            int count = 0;

            using (MemoryStream stream = new MemoryStream(data))
            {
                while (stream.Position < stream.Length)
                {
                    try
                    {
                        ulong header = ReadVarint(stream);
                        int fieldNumber = (int)(header >> 3);
                        ProtobufWireType wireType = (ProtobufWireType)(int)(header & 0x07);

                        // Only wire type 2 counts as a match. The same field number with another
                        // wire type is skipped.
                        if (fieldNumber == field.FieldNumber && wireType == ProtobufWireType.LengthDelimited)
                        {
                            byte[] candidate = ReadLengthDelimited(stream);

                            if (occurrence.HasValue)
                            {
                                // With occurrence 1, the first match only advances count to 1 and
                                // the second match is returned.
                                if (count == occurrence.Value)
                                {
                                    payload = candidate;
                                    return true;
                                }

                                count++;
                                continue;
                            }

                            // Sem occurrence explícito, fica com a última ocorrência do campo.
                            payload = candidate;
                            found = true;
                            continue;
                        }

                        // A payload that cannot be skipped stops the scan, and whatever was found
                        // so far is returned.
                        if (!TrySkipField(stream, wireType))
                            break;
                    }
                    catch (EndOfStreamException)
                    {
                        break;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        break;
                    }
                    catch (InvalidDataException)
                    {
                        break;
                    }
                }

                // When an occurrence index was given, found never becomes true, so reaching the
                // end means the index was out of range and the result is false.
                return found;
            }
        }

        private void WriteField(MemoryStream stream, FieldDescriptor field, object value)
        {
            ProtobufWireType wireType = ProtobufService.GetWireType(field.Type, field.ProtoScalar);
            // For example, field 3 with wire type 2 gives (3 << 3) | 2 = 26. Numbers up to 15 fit
            // the tag in a single varint byte.
            uint tag = (uint)((field.FieldNumber << 3) | (int)wireType);
            WriteVarint(stream, tag);

            switch (field.Type)
            {
                case ExpressionVarHolder.KeywordType.STRING:
                case ExpressionVarHolder.KeywordType.TIME_STRING:
                    {
                        // Text is written as a varint byte length followed by UTF-8 bytes. A null
                        // value becomes an empty string.
                        byte[] bytes = Encoding.UTF8.GetBytes(value?.ToString() ?? "");
                        WriteVarint(stream, (uint)bytes.Length);
                        stream.Write(bytes, 0, bytes.Length);
                        break;
                    }

                case ExpressionVarHolder.KeywordType.DOUBLE:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    {
                        double doubleVal = Convert.ToDouble(value);
                        if (ProtobufService.ResolveProtoScalar(field.Type, field.ProtoScalar) == ProtoScalar.Float)
                        {
                            byte[] floatBytes = BitConverter.GetBytes((float)doubleVal);
                            stream.Write(floatBytes, 0, 4);
                        }
                        else
                        {
                            byte[] bytes = BitConverter.GetBytes(doubleVal);
                            stream.Write(bytes, 0, 8);
                        }
                        break;
                    }

                case ExpressionVarHolder.KeywordType.INT:
                    {
                        // The 32-bit fixed forms keep only the low 32 bits of the value. The
                        // varint form writes the two's-complement bit pattern, so -1 takes ten
                        // bytes, as int64 does.
                        long intVal = Convert.ToInt64(value);
                        switch (ProtobufService.ResolveProtoScalar(field.Type, field.ProtoScalar))
                        {
                            case ProtoScalar.Fixed32:
                            case ProtoScalar.SFixed32:
                                stream.Write(BitConverter.GetBytes((uint)intVal), 0, 4);
                                break;
                            case ProtoScalar.Fixed64:
                            case ProtoScalar.SFixed64:
                                stream.Write(BitConverter.GetBytes((ulong)intVal), 0, 8);
                                break;
                            default:
                                WriteVarint(stream, (ulong)intVal);
                                break;
                        }
                        break;
                    }

                case ExpressionVarHolder.KeywordType.BOOL:
                    {
                        bool boolVal = Convert.ToBoolean(value);
                        // Booleans are always a one-byte varint, 1 or 0.
                        WriteVarint(stream, boolVal ? 1u : 0u);
                        break;
                    }

                case ExpressionVarHolder.KeywordType.MODEL:
                    {
                        // A JObject is converted first so that a JSON object can still be encoded
                        // as a nested message.
                        if (value is JObject jo)
                            value = jo.ToObject<Dictionary<string, object>>() ?? new Dictionary<string, object>();

                        Dictionary<string, object> dict = value as Dictionary<string, object>;

                        if (!string.IsNullOrEmpty(field.NestedModelName) && dict != null)
                        {
                            // The nested model is looked up by name on every write. If it is not
                            // found, or the value is not a dictionary, the value falls through to
                            // the JSON path below.
                            ModelProvider nestedModel = ModelHandler.FindModel(m => m.Name == field.NestedModelName);
                            if (nestedModel != null)
                            {
                                // Serializa nested message como bytes
                                byte[] nestedBytes = ProtobufService.SerializeToProtobuf(nestedModel, dict);
                                // The nested message is framed by its byte length, like any other
                                // length-delimited field.
                                WriteVarint(stream, (uint)nestedBytes.Length);
                                stream.Write(nestedBytes, 0, nestedBytes.Length);
                                break;
                            }
                        }
                        goto case ExpressionVarHolder.KeywordType.ARRAY;
                    }

                case ExpressionVarHolder.KeywordType.ARRAY:
                case ExpressionVarHolder.KeywordType.OBJECT:
                case ExpressionVarHolder.KeywordType.MODELARRAY:
                    {
                        // Byte arrays are written unchanged. Reading them back in ReadField does
                        // not return them as bytes.
                        if (value is byte[] rawBytes)
                        {
                            WriteVarint(stream, (uint)rawBytes.Length);
                            stream.Write(rawBytes, 0, rawBytes.Length);
                            break;
                        }

                        // Serializa como JSON → bytes
                        string json = JsonConvert.SerializeObject(value);
                        byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
                        WriteVarint(stream, (uint)jsonBytes.Length);
                        stream.Write(jsonBytes, 0, jsonBytes.Length);
                        break;
                    }

                default:
                    {
                        // Types with no special case are written as their string form.
                        byte[] bytes = Encoding.UTF8.GetBytes(value?.ToString() ?? "");
                        WriteVarint(stream, (uint)bytes.Length);
                        stream.Write(bytes, 0, bytes.Length);
                        break;
                    }
            }
        }

        private object ReadField(MemoryStream stream, FieldDescriptor field, ProtobufWireType wireType)
        {
            switch (field.Type)
            {
                case ExpressionVarHolder.KeywordType.STRING:
                case ExpressionVarHolder.KeywordType.TIME_STRING:
                    {
                        // Reads length-prefixed UTF-8, the inverse of the string branch in
                        // WriteField.
                        byte[] bytes = ReadLengthDelimited(stream);
                        return Encoding.UTF8.GetString(bytes);
                    }

                case ExpressionVarHolder.KeywordType.DOUBLE:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    {
                        // The Float branch must match the one in WriteField, or the reader would
                        // consume the wrong number of bytes and misalign every field that follows.
                        if (ProtobufService.ResolveProtoScalar(field.Type, field.ProtoScalar) == ProtoScalar.Float)
                        {
                            byte[] floatBuffer = new byte[4];
                            int floatRead = stream.Read(floatBuffer, 0, 4);
                            if (floatRead < 4)
                                throw new EndOfStreamException();
                            // The 4-byte float is widened to double so that callers always get a
                            // double.
                            return (double)BitConverter.ToSingle(floatBuffer, 0);
                        }

                        byte[] buffer = new byte[8];
                        if (stream.Read(buffer, 0, 8) < 8)
                            throw new EndOfStreamException();
                        return BitConverter.ToDouble(buffer, 0);
                    }

                case ExpressionVarHolder.KeywordType.INT:
                    {
                        // SFixed32 is sign-extended and Fixed32 is not. For example, bytes FF FF
                        // FF FF give -1 for SFixed32 and 4294967295 for Fixed32. Both 64-bit forms
                        // and the varint form reinterpret all 64 bits as signed, so a ten-byte
                        // varint for -1 comes back as -1.
                        return ProtobufService.ResolveProtoScalar(field.Type, field.ProtoScalar) switch
                        {
                            ProtoScalar.Fixed32 => (long)ReadFixed32(stream),
                            ProtoScalar.SFixed32 => (long)unchecked((int)ReadFixed32(stream)),
                            ProtoScalar.Fixed64 or ProtoScalar.SFixed64 => (long)ReadFixed64(stream),
                            _ => (long)ReadVarint(stream),
                        };
                    }

                case ExpressionVarHolder.KeywordType.BOOL:
                    {
                        ulong val = ReadVarint(stream);
                        // Any non-zero varint reads as true.
                        return val != 0;
                    }

                case ExpressionVarHolder.KeywordType.MODEL:
                    {
                        // Mirrors the writer. The named model is decoded through ProtobufService,
                        // or the payload is treated as JSON when the model cannot be found.
                        if (!string.IsNullOrEmpty(field.NestedModelName))
                        {
                            ModelProvider nestedModel = ModelHandler.FindModel(m => m.Name == field.NestedModelName);
                            if (nestedModel != null)
                            {
                                byte[] nestedBytes = ReadLengthDelimited(stream);
                                return ProtobufService.DeserializeFromProtobuf(nestedModel, nestedBytes);
                            }
                        }
                        goto case ExpressionVarHolder.KeywordType.ARRAY;
                    }

                case ExpressionVarHolder.KeywordType.ARRAY:
                case ExpressionVarHolder.KeywordType.OBJECT:
                case ExpressionVarHolder.KeywordType.MODELARRAY:
                    {
                        byte[] bytes = ReadLengthDelimited(stream);
                        string json = Encoding.UTF8.GetString(bytes);
                        try
                        {
                            // Produces Newtonsoft JSON objects, arrays or primitive values. The
                            // JSON literal null yields the raw text instead of null.
                            return JsonConvert.DeserializeObject<object>(json) ?? json;
                        }
                        catch
                        {
                            // Payloads that are not valid JSON, such as raw byte[] values written
                            // by WriteField, come back as a Base64 string.
                            return Convert.ToBase64String(bytes);
                        }
                    }

                default:
                    {
                        // Types with no special case are read back as UTF-8 text, the inverse of
                        // the writer's default branch.
                        byte[] bytes = ReadLengthDelimited(stream);
                        return Encoding.UTF8.GetString(bytes);
                    }
            }
        }

        private static uint ReadFixed32(MemoryStream stream)
        {
            byte[] buffer = new byte[4];
            if (stream.Read(buffer, 0, 4) < 4)
                throw new EndOfStreamException();
            // Fewer than 4 remaining bytes throws, which ends parsing in the callers' loops. Byte
            // order is the host's, as in WriteField.
            return BitConverter.ToUInt32(buffer, 0);
        }

        private static ulong ReadFixed64(MemoryStream stream)
        {
            byte[] buffer = new byte[8];
            if (stream.Read(buffer, 0, 8) < 8)
                throw new EndOfStreamException();
            // Fewer than 8 remaining bytes throws, which ends parsing in the callers' loops.
            return BitConverter.ToUInt64(buffer, 0);
        }

        private static byte[] ReadLengthDelimited(MemoryStream stream)
        {
            ulong lengthRaw = ReadVarint(stream);
            ulong remaining = (ulong)(stream.Length - stream.Position);
            // The length is checked against the remaining bytes before allocating, so a corrupt or
            // huge length throws instead of allocating a large buffer. Because remaining fits in
            // the stream, the int cast below is in range.
            if (lengthRaw > remaining)
                throw new EndOfStreamException();

            int length = (int)lengthRaw;
            byte[] bytes = new byte[length];
            // A zero length yields an empty array without touching the stream.
            if (length > 0 && stream.Read(bytes, 0, length) < length)
                throw new EndOfStreamException();
            return bytes;
        }

        /// <summary>
        /// Moves past one payload of the given wire type. A false return tells callers the data
        /// cannot be followed any further.
        /// </summary>
        private static bool TrySkipField(MemoryStream stream, ProtobufWireType wireType)
        {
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
                    if (remaining < 8)
                        return false;
                    stream.Position += 8;
                    return true;

                case ProtobufWireType.LengthDelimited:
                    try
                    {
                        // Very large lengths wrap to negative in the int cast, and are rejected
                        // together with lengths beyond the end of the stream.
                        int length = (int)ReadVarint(stream);
                        remaining = stream.Length - stream.Position;
                        if (length < 0 || remaining < length)
                            return false;
                        stream.Position += length;
                        return true;
                    }
                    catch (EndOfStreamException)
                    {
                        return false;
                    }

                case ProtobufWireType.Fixed32:
                    if (remaining < 4)
                        return false;
                    stream.Position += 4;
                    return true;

                // Group wire types (3 and 4) and the undefined values 6 and 7 cannot be skipped,
                // so parsing stops.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Writes 7 bits per byte, low group first, with the high bit set on every byte except the
        /// last. For example, 300 becomes 0xAC 0x02, and 0 is the single byte 0x00.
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
        /// The inverse of WriteVarint. Bytes 0xAC 0x02 give 44 + (2 &lt;&lt; 7) = 300. A stream
        /// that ends while the continuation bit is still set throws EndOfStreamException.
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
                    throw new EndOfStreamException("Unexpected end of stream while reading varint");
                result |= (ulong)(b & 0x7F) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
            return result;
        }

        /// <summary>
        /// Base mapping from KeywordType to proto type names. The three time types map to their
        /// plain string or double forms, and all composite or unknown types become bytes.
        /// </summary>
        public static string MapToProtoType(ExpressionVarHolder.KeywordType type)
        {
            switch (type)
            {
                case ExpressionVarHolder.KeywordType.STRING:
                    return "string";
                case ExpressionVarHolder.KeywordType.DOUBLE:
                    return "double";
                case ExpressionVarHolder.KeywordType.INT:
                    return "int64";
                case ExpressionVarHolder.KeywordType.BOOL:
                    return "bool";
                case ExpressionVarHolder.KeywordType.TIME_STRING:
                    return "string";
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    return "double";
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                    return "double";
                case ExpressionVarHolder.KeywordType.OBJECT:
                    return "bytes";
                case ExpressionVarHolder.KeywordType.ARRAY:
                    return "bytes";
                case ExpressionVarHolder.KeywordType.MODEL:
                    return "bytes";
                case ExpressionVarHolder.KeywordType.MODELARRAY:
                    return "bytes";
                default:
                    return "bytes";
            }
        }

        /// <summary>
        /// Mapeia (LEFT, RIGHT) → tipo concreto do .proto respeitando o ProtoScalar declarado pelo
        /// usuário para double/int/string/bytes. Quando o scalar está Unspecified, cai no default
        /// do LEFT (semântica histórica preservada).
        /// </summary>
        public static string MapToProtoType(ExpressionVarHolder.KeywordType type, ProtoScalar scalar)
        {
            // Only the float and fixed-width results override the base mapping. Any other resolved
            // scalar falls back to the single-argument overload, so an INT left Unspecified maps
            // to int64.
            ProtoScalar resolved = ProtobufService.ResolveProtoScalar(type, scalar);
            switch (resolved)
            {
                case ProtoScalar.Float:
                    return "float";
                case ProtoScalar.Fixed32:
                    return "fixed32";
                case ProtoScalar.SFixed32:
                    return "sfixed32";
                case ProtoScalar.Fixed64:
                    return "fixed64";
                case ProtoScalar.SFixed64:
                    return "sfixed64";
                default:
                    return MapToProtoType(type);
            }
        }


        /// <summary>
        /// Converts a PascalCase or camelCase string to snake_case format.
        /// </summary>
        /// <param name="name">The input string to be converted</param>
        /// <returns>The converted string in snake_case format</returns>
        private static string ToSnakeCase(string name)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(name))
                return name;

            StringBuilder result = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                // Every uppercase letter after the first gets its own underscore, so "OrderId"
                // becomes "order_id" while "HTTPCode" becomes "h_t_t_p_code".
                if (char.IsUpper(c) && i > 0)
                    result.Append('_');
                result.Append(char.ToLowerInvariant(c));
            }
            return result.ToString();
        }
    }
}
