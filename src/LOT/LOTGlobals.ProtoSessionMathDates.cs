using TalroTix.Helpers;
using TalroTix.Models;
using TalroTix.Services;
using MQTTnet;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace TalroTix.LOT
{
    /// <summary>
    /// LOT Global Variables and Properties
    /// Contains all global variables that are available in LOT scripts
    /// </summary>
    public partial class LOTGlobals
    {
        /// <summary>Walk a dotted leaf path through a PROTO payload — "field", a map key
        /// called out as dotted text ("vars.output_queue"), a repeated index
        /// ("vars[0]"), and a nested message ("primary.timestamp.field") — and
        /// return the value as text. The model comes from MODEL "&lt;name&gt;" or, absent
        /// that, the model resolved for the triggered topic. Anything that can't be
        /// read, and any failure (which is logged), reads as null.</summary>
        public string GetProtoFieldValue(byte[] payloadBytes, string fieldPath, string modelName)
        {
            try
            {
                if (payloadBytes == null || payloadBytes.Length == 0) return null;
                if (string.IsNullOrEmpty(fieldPath)) return null;
                ModelProvider model = null;
                if (!string.IsNullOrEmpty(modelName))
                    model = TalroTix.Models.ModelHandler.FindModel(m => m?.Name == modelName);
                // When no model is named, or the named one is not registered, the model resolved
                // for the triggered topic is used; an empty topic stands in for a null one.
                model ??= TalroTix.Serialization.ProtobufService.GetModelForTopic(TriggeredTopic ?? "");
                if (model == null) return null;
                var decoded = TalroTix.Serialization.ProtobufService.DeserializeFromProtobuf(model, payloadBytes);
                return FormatProtoValue(WalkProto(model, decoded, fieldPath));
            }
            catch (Exception ex) { LogError("GetProtoFieldValue: " + ex.Message); return null; }
        }

        /// <summary>GET PROTO '&lt;field path&gt;' AS BYTES from the just-triggered
        /// topic: read that field's raw wire bytes — no decode, no text round
        /// trip. The field must be declared bytes, a string (UTF-8), or a
        /// message; anything else is an error.</summary>
        public byte[] GetProtoFieldBytes(byte[] payloadBytes, string fieldPath, string modelName)
        {
            if (payloadBytes == null || payloadBytes.Length == 0 || string.IsNullOrEmpty(fieldPath))
                throw MissingProtoBytes(fieldPath);
            ModelProvider model = null;
            if (!string.IsNullOrEmpty(modelName))
                model = TalroTix.Models.ModelHandler.FindModel(m => m?.Name == modelName);
            model ??= TalroTix.Serialization.ProtobufService.GetModelForTopic(TriggeredTopic ?? "");
            if (model == null) throw MissingProtoBytes(fieldPath);
            return ReadProtoFieldBytes(model, payloadBytes, fieldPath);
        }

        /// <summary>GET PROTO '&lt;path&gt;' AS BYTES FROM '&lt;topic&gt;': the topic's
        /// retained string payload carries the base64 of the PROTO bytes.
        /// Empty or "null" reads as nothing and throws "NULL cannot be converted AS BYTES";
        /// text that is not base64 is decoded as the topic's payload bytes.</summary>
        public byte[] GetProtoFieldBytesFromBase64(string base64Payload, string fieldPath, string modelName)
        {
            // The literal text "null" counts as no payload, the same as empty.
            if (string.IsNullOrEmpty(base64Payload) || base64Payload == "null")
                throw MissingProtoBytes(fieldPath);
            try
            {
                // Whitespace around the text is trimmed before decoding; text that is not base64
                // drops to the FormatException branch.
                var payloadBytes = Convert.FromBase64String(base64Payload.Trim());
                return GetProtoFieldBytes(payloadBytes, fieldPath, modelName);
            }
            catch (FormatException)
            {
                // Not base64: decode the text exactly as GET PROTO AS BYTES on the
                // triggered topic does.
                return GetProtoFieldBytes(ScriptManager.GetTopicPayloadBytes(base64Payload), fieldPath, modelName);
            }
        }

        /// <summary>Walk a dotted field path to the named field's raw wire bytes.
        /// The leaf must be length-delimited on the wire (bytes, string, or a
        /// message); intermediate segments recurse into nested message models.</summary>
        private static byte[] ReadProtoFieldBytes(ModelProvider model, byte[] payload, string fieldPath)
        {
            // Only the first segment is parsed here; the remainder is handed to the nested model
            // on recursion, so "a.b.c" reads a, then b.c inside a's bytes.
            var dot = fieldPath.IndexOf('.');
            var segment = dot > 0 ? fieldPath.Substring(0, dot) : fieldPath;
            var rest = dot > 0 ? fieldPath.Substring(dot + 1) : null;
            // A segment such as "[0]" parses with an empty name and is rejected here rather than
            // looked up.
            if (!TryParseProtoSegment(segment, out var fieldName, out var index) || fieldName.Length == 0)
                throw MissingProtoBytes(fieldPath);
            if (!model.Fields.TryGetValue(fieldName, out var field)) throw MissingProtoBytes(fieldPath);
            // Collections skip the wire-type check because a repeated field is read element by
            // element through the index, so its declared scalar type says nothing about the
            // element's wire form.
            if (!field.IsCollection &&
                TalroTix.Serialization.ProtobufService.GetWireType(field.SpecificType.Type, field.ProtoScalar)
                    != TalroTix.Serialization.ProtobufWireType.LengthDelimited)
                throw new InvalidOperationException(
                    $"GET PROTO {fieldPath}: '{fieldName}' is not a bytes, string, or message field, so it cannot be read AS BYTES");
            if (!TalroTix.Serialization.ProtobufService.TryReadLengthDelimitedField(model, payload, fieldName, out var raw, index))
                throw MissingProtoBytes(fieldPath);
            // With no remaining path, the raw length-delimited contents are returned: UTF-8 text
            // for a string, the nested message's encoding for a message.
            if (rest == null) return raw;
            // Nested message: decode against the field's declared model, else the
            // PascalCase of its name.
            var nestedName = !string.IsNullOrEmpty(field.DeclaredModelName)
                ? field.DeclaredModelName
                : SnakeCaseToPascalCase(fieldName);
            var nested = TalroTix.Models.ModelHandler.FindModel(m => m?.Name == nestedName);
            if (nested == null) throw MissingProtoBytes(fieldPath);
            return ReadProtoFieldBytes(nested, raw, rest);
        }

        /// <summary>
        /// With no path, the message is exactly "NULL cannot be converted AS BYTES"; with a path,
        /// the path is appended.
        /// </summary>
        private static InvalidOperationException MissingProtoBytes(string fieldPath)
            => new(string.IsNullOrEmpty(fieldPath)
                ? "NULL cannot be converted AS BYTES"
                : $"NULL cannot be converted AS BYTES (GET PROTO {fieldPath})");

        /// <summary>Walk a dotted leaf path ("label", "kv.note", "vars[0]",
        /// "primary.timestamp.field") through a decoded PROTO value. Segments may
        /// carry a [n] repeated index; a byte[] or base64 string falls back to
        /// decoding as the resolved nested model so the walk can descend. A level
        /// with no data, a missing field or an out-of-range index reads as nothing.</summary>
        private static object WalkProto(ModelProvider model, object current, string fieldPath)
        {
            var m = model;
            foreach (var raw in fieldPath.Split('.'))
            {
                // An empty segment from "a..b" or a trailing dot, or a malformed index, ends the
                // walk with nothing.
                if (raw.Length == 0 || !TryParseProtoSegment(raw, out var p, out var idx)) return null;
                // A sub-message can arrive as raw bytes or base64 text instead of a dictionary; it
                // is decoded against the model tracked for this level before descending.
                if (!(current is Dictionary<string, object> dict))
                {
                    var bytes = AsProtoBytes(current);
                    if (bytes == null || bytes.Length == 0 || m == null) return null;
                    dict = TalroTix.Serialization.ProtobufService.DeserializeFromProtobuf(m, bytes);
                }
                if (!dict.TryGetValue(p, out var next) || next == null) return null;
                if (idx.HasValue)
                {
                    // Repeated field indexed in place: no element reads as nothing.
                    if (!(next is System.Collections.IList list) || (uint)idx.Value >= (uint)list.Count) return null;
                    next = list[idx.Value];
                    if (next == null) return null;
                }
                current = next;
                // The model is advanced by field name after each step, so the next level can
                // decode bytes with the child's model; an unknown child yields null and stops any
                // further decode.
                m = ChildProtoModel(m, p);
            }
            return current;
        }

        /// <summary>A resolved leaf for a PROTO string operand: scalars as their
        /// text, maps/repeats as JSON, bytes as base64.</summary>
        private static string FormatProtoValue(object value)
        {
            if (value == null) return null;
            if (value is byte[] raw) return Convert.ToBase64String(raw);
            // Maps and repeated values serialise as JSON text so a script gets one string for the
            // whole structure.
            if (value is Dictionary<string, object> || value is System.Collections.IList)
                return Newtonsoft.Json.JsonConvert.SerializeObject(value);
            return value.ToString();
        }

        /// <summary>Parse one dotted-path segment: "field" or "field[n]" (a repeated
        /// field indexed in place). Returns false for a malformed index so the caller
        /// reads it as nothing — never a throw.</summary>
        private static bool TryParseProtoSegment(string segment, out string name, out int? index)
        {
            var open = segment.IndexOf('[');
            if (open < 0)
            {
                name = segment;
                index = null;
                return true;
            }
            name = segment.Substring(0, open);
            var close = segment.IndexOf(']', open + 1);
            // "vars[x]" or "vars[0" fails here; text after the closing bracket is ignored, so
            // "vars[1]z" reads index 1.
            if (close < 0 || !int.TryParse(segment.AsSpan(open + 1, close - open - 1), out var n))
            {
                index = null;
                return false;
            }
            index = n;
            // A bracket with no name before it, such as "[2]", fails even though the index parses.
            return name.Length > 0;
        }

        /// <summary>Bytes from a value the walk holds: raw bytes pass through; a
        /// base64 string is the wire text a bytes/message sub-field reads as, so
        /// it decodes (non-base64 text isn't protobuf — returns null).</summary>
        private static byte[] AsProtoBytes(object value)
        {
            if (value is byte[] raw) return raw;
            if (value is string text && text.Length > 0)
            {
                // Base64 decoding failure means the text is not a wire value, so the walk stops
                // rather than throwing.
                try { return Convert.FromBase64String(text); }
                catch (FormatException) { return null; }
            }
            return null;
        }

        /// <summary>The model a named field's message sub-value decodes against:
        /// the field's recorded declared model, else the PascalCase of its name,
        /// when such a model exists.</summary>
        private static ModelProvider ChildProtoModel(ModelProvider model, string fieldName)
        {
            if (model == null || !model.Fields.TryGetValue(fieldName, out var f)) return null;
            var name = !string.IsNullOrEmpty(f.DeclaredModelName)
                ? f.DeclaredModelName
                : SnakeCaseToPascalCase(fieldName);
            return TalroTix.Models.ModelHandler.FindModel(m => m?.Name == name);
        }

        private static string SnakeCaseToPascalCase(string snake)
            => string.Concat(snake.Split('_', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => char.ToUpperInvariant(s[0]) + s.Substring(1)));


        /// <summary>
        /// Returns a dictionary mapping each field name in the given model to its
        /// declared LOT type. Empty dictionary when the model isn't registered.
        /// </summary>
        public Dictionary<string, ExpressionVarHolder.KeywordType> GetModelFieldTypes(string modelName)
        {
            // Unlike the lookups above, this lambda does not guard against a null entry.
            ModelProvider model = TalroTix.Models.ModelHandler.FindModel(m => m.Name == modelName);
            if (model == null)
                return new Dictionary<string, ExpressionVarHolder.KeywordType>();
            return model.Fields.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.SpecificType.Type);
        }

        /// <summary>Same field-extraction path as GET PROTO … AS STRING, but for a
        /// payload already in hand — decodes base64 text (the wire form a wildcard
        /// topic variable arrives in) and extracts in one call.
        /// Anything that can't be read, and any failure (which is logged), reads as null.</summary>
        public string GetProtoFieldFromBase64(string base64Payload, string fieldPath, string modelName)
        {
            try
            {
                // The literal text "null" counts as no payload and reads as null without logging.
                if (string.IsNullOrEmpty(base64Payload) || base64Payload == "null") return null;
                var payloadBytes = Convert.FromBase64String(base64Payload.Trim());
                return GetProtoFieldValue(payloadBytes, fieldPath, modelName);
            }
            catch (FormatException)
            {
                // Not base64: decode the text exactly as GET PROTO AS STRING does.
                return GetProtoFieldValue(ScriptManager.GetTopicPayloadBytes(base64Payload), fieldPath, modelName);
            }
            catch (Exception ex)
            {
                LogError("GetProtoFieldFromBase64: " + ex.Message);
                return null;
            }
        }

        /// <summary>Decode a base64 payload to raw bytes and publish it.</summary>
        public void PublishBytesFromBase64Async(string topic, string base64Payload, string clientId = "", bool retain = false, int qos = 0)
        {
            try
            {
                // An empty topic or payload is ignored; invalid base64 is logged instead of
                // thrown.
                if (string.IsNullOrEmpty(topic) || string.IsNullOrEmpty(base64Payload)) return;
                var payloadBytes = Convert.FromBase64String(base64Payload.Trim());
                PublishBytesAsync(topic, payloadBytes, clientId, retain, qos);
            }
            catch (Exception ex)
            {
                LogError("PublishBytesFromBase64Async: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets the topic at a specific position in the topic path.
        /// Example: For topic "factory/floor1/machine" with position 2, returns "floor1"
        /// </summary>
        /// <param name="topic">The MQTT topic</param>
        /// <param name="position">The position in the topic path (1-based index)</param>
        /// <returns>The topic at the specified position, or empty string if position is invalid</returns>
        public string GetTopicPosition(string topic, int position)
        {
            if (string.IsNullOrEmpty(topic))
            {
                LogError("GetTopicPosition: Topic is null or empty");
                return string.Empty;
            }

            if (position <= 0)
            {
                LogError($"GetTopicPosition: Invalid position {position}. Position must be greater than 0.");
                return string.Empty;
            }

            try
            {
                // OPTIMIZATION: Use manual string parsing with no array allocations
                // Example: "factory/floor1/machine" -> parts ["factory", "floor1", "machine"]
                
                var currentPosition = 1;
                var start = 0;
                var topicSpan = topic.AsSpan();
                
                for (int i = 0; i < topicSpan.Length; i++)
                {
                    if (topicSpan[i] == '/')
                    {
                        // Positions are 1-based and counted by slashes, so in "a//b" position 2 is
                        // the empty segment between the two slashes.
                        if (currentPosition == position)
                        {
                            return topicSpan.Slice(start, i - start).ToString();
                        }
                        currentPosition++;
                        start = i + 1;
                    }
                }
                
                // Check last segment
                if (currentPosition == position && start < topicSpan.Length)
                {
                    return topicSpan.Slice(start).ToString();
                }

                // currentPosition here equals the number of slash-separated parts seen, which is
                // the count reported in the message.
                LogError($"GetTopicPosition: Position {position} is out of range. Topic has {currentPosition} parts.");
                return string.Empty;
            }
            catch (Exception ex)
            {
                LogError($"GetTopicPosition error: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets a collection of JSON objects from topics with numeric suffixes.
        /// </summary>
        public string GetCollectionFromTopic(string baseTopic)
        {
            if (string.IsNullOrEmpty(baseTopic))
            {
                LogError("GetCollectionFromTopic: Base topic is null or empty");
                return "[]";
            }

            try
            {
                // Streaming approach - no List<string> materialization
                using var outputStream = new MemoryStream();
                using var writer = new System.Text.Json.Utf8JsonWriter(outputStream);
                
                writer.WriteStartArray();
                
                var index = 0;
                while (true)
                {
                    // Items are read from baseTopic/0 upward and the scan stops at the first
                    // missing or empty payload, so a gap at /2 hides /3 and beyond.
                    var fullTopic = $"{baseTopic}/{index}";
                    var payload = GetTopicPayload(fullTopic, true);
                    
                    if (string.IsNullOrEmpty(payload))
                        break;

                    // A payload that parses as JSON is embedded as a value; otherwise it goes in
                    // as a JSON string, so "ok" and {"a":1} produce ["ok",{"a":1}].
                    try
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(payload);
                        doc.RootElement.WriteTo(writer);
                    }
                    catch
                    {
                        writer.WriteStringValue(payload);
                    }
                    
                    index++;
                }
                
                writer.WriteEndArray();
                // The writer buffers internally, so it must be flushed before the stream's bytes
                // are read.
                writer.Flush();
                
                return System.Text.Encoding.UTF8.GetString(outputStream.ToArray());
            }
            catch (Exception ex)
            {
                LogError($"GetCollectionFromTopic error: {ex.Message}");
                return "[]";
            }
        }

        /// <summary>
        /// Subscribes/returns the current snapshot of topics
        /// </summary>
        public async Task<string> SubscribeAsync(string topic)
        {
            var snapshot = ScriptManager.GetTopicSnapshot();
            return snapshot.TryGetValue(topic, out var payload) ? payload : null;
        }
        
        /// <summary>
        /// Checks if the current user has a specific property (checks if property exists in MQTTUser)
        /// </summary>
        /// <param name="propertyName">The property name to check (e.g., "Username", "Password", "IsAdmin")</param>
        /// <param name="expectedValue">Optional expected value to compare (can be any type). If null, just checks if property exists and has a truthy value.</param>
        /// <returns>True if the user has the property and value matches, false otherwise</returns>
        public bool CheckUserProperty(string propertyName, object expectedValue = null)
        {
            if (string.IsNullOrWhiteSpace(propertyName)) return false;
            // Without a resolved user name no property or group check can pass.
            if (string.IsNullOrWhiteSpace(User)) return false;
            
            var principal = ResolvePrincipal();
            if (principal == null) return false;
            
            // Get the cached property info (reflection is now cached!)
            var userType = principal.GetType();
            var prop = GetCachedPropertyInfo(userType, propertyName);
            if (prop == null) return false;
            
            // Get the property value
            var propertyValue = prop.GetValue(principal);
            
            // If no expected value provided, just check if property exists and has a truthy value
            if (expectedValue == null)
            {
                // With no expected value, a bool property reports its own value and any other
                // property passes when non-null, so a false IsAdmin fails and an empty string
                // passes.
                return propertyValue is bool boolValue ? boolValue : propertyValue != null;
            }
            
            // Both are null - match
            if (propertyValue == null && expectedValue == null) return true;
            // One is null, other isn't - mismatch
            if (propertyValue == null || expectedValue == null) return false;
            
            // Same reference (e.g., Admin role instance singleton)
            if (propertyValue == expectedValue) return true;
            
            // Same reflected type — do a typed comparison when both sides are
            // primitives.
            if (propertyValue.GetType() == expectedValue.GetType())
            {
                if (propertyValue is bool pv1 && expectedValue is bool ev1) return pv1 == ev1;
                if (propertyValue is int pv2 && expectedValue is int ev2) return pv2 == ev2;
                // String properties compare case-sensitively, unlike IsUserInGroup.
                if (propertyValue is string pv3 && expectedValue is string ev3) return string.Equals(pv3, ev3, StringComparison.Ordinal);
                if (propertyValue is double pv4 && expectedValue is double ev4) return pv4 == ev4;
            }
            
            // Fall back to Equals for complex objects.
            return propertyValue.Equals(expectedValue);
        }
        
        /// <summary>
        /// Checks if the current user belongs to a specific group.
        /// The comparison is ordinal and case-insensitive.
        /// </summary>
        public bool IsUserInGroup(string groupName)
        {
            if (string.IsNullOrWhiteSpace(groupName)) return false;
            if (string.IsNullOrWhiteSpace(User)) return false;

            var principal = ResolvePrincipal();
            if (principal?.Groups == null) return false;

            return principal.Groups.Contains(groupName, StringComparer.OrdinalIgnoreCase);
        }
        
        /// <summary>
        /// Gets cached property info to avoid repeated reflection
        /// Performance: Caches PropertyInfo on first access, reuses for all subsequent calls
        /// </summary>
        private PropertyInfo GetCachedPropertyInfo(Type userType, string propertyName)
        {
            // The key joins the type's full name with the property name so different principal
            // types don't share entries; misses are never cached, so an absent property is
            // reflected again on every call.
            var cacheKey = $"{userType.FullName}.{propertyName}";
            
            if (_propertyInfoCache.TryGetValue(cacheKey, out var cached))
                return cached;
            
            // GetProperty matches the name case-sensitively and sees public instance or static
            // properties only.
            var propInfo = userType.GetProperty(propertyName);
            if (propInfo != null)
                _propertyInfoCache[cacheKey] = propInfo;
            
            return propInfo;
        }
        
        /// <summary>
        /// Gets the current user name
        /// </summary>
        public string GetUser()
        {
            return User;
        }

        /// <summary>
        /// Gets the client ID of the connected client
        /// </summary>
        public string GetClientId()
        {
            return ClientId ?? "";
        }

        /// <summary>
        /// Gets the endpoint/IP address of the connected client
        /// </summary>
        public string GetEndpoint()
        {
            return Endpoint ?? "";
        }

        /// <summary>
        /// Gets whether the connection was established with a clean session
        /// </summary>
        public string GetCleanSession()
        {
            return CleanSession ? "true" : "false";
        }

        /// <summary>
        /// Gets the disconnect reason
        /// </summary>
        public string GetDisconnectReason()
        {
            return DisconnectReason ?? "";
        }

        /// <summary>
        /// Gets the topic being subscribed to
        /// </summary>
        public string GetSubscribeTopic()
        {
            return SubscribeTopic ?? "";
        }

        /// <summary>
        /// Gets the quality of service level for subscription (0, 1, or 2)
        /// </summary>
        public int GetSubscribeQos()
        {
            return SubscribeQos;
        }

        /// <summary>
        /// Checks if the triggered topic matches the provided pattern (Wildcard++/# aware).
        /// </summary>
        /// <param name="topicRule">The topic pattern to match against</param>
        /// <returns>True if the triggered topic matches the pattern, false otherwise</returns>
        public bool CheckTopicRule(string topicRule)
        {
            return Helpers.Helpers.IsAllowedTopic(topicRule, Topic);
        }

        public object GetModelFieldValue(object data, string path)
        {
            if (data == null || string.IsNullOrEmpty(path))
                return null;

            // Walk the dotted path in place over the raw segments. Each step descends
            // into a nested dictionary/object/element by name, so arbitrary depth needs
            // no upfront assumption of how deep the payload is. Missing or null at any
            // segment yields nothing, never a throw.
            object current = data;
            var start = 0;
            // "a." ends with an empty segment, which reads as a key named "" rather than stopping
            // early.
            while (current != null && start <= path.Length)
            {
                var dot = path.IndexOf('.', start);
                var segment = dot < 0 ? path.Substring(start) : path.Substring(start, dot - start);

                current = ReadModelFieldSegment(current, segment);

                if (dot < 0)
                    break;
                start = dot + 1;
            }

            // Normalise JSON scalars back into plain .NET values so callers see the same
            // types regardless of which JSON library produced the payload.
            return current is Newtonsoft.Json.Linq.JValue jv ? jv.Value
                : current is System.Text.Json.JsonElement je ? je.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.String => je.GetString(),
                    System.Text.Json.JsonValueKind.Number => je.TryGetInt64(out var l) ? (object)l : je.GetDouble(),
                    System.Text.Json.JsonValueKind.True => true,
                    System.Text.Json.JsonValueKind.False => false,
                    System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null => null,
                    _ => je.GetRawText(),
                }
                : current;
        }

        /// <summary>Reads one named level of a model path, whatever the backing JSON
        /// library. Returns null when the container isn't a record or the level is
        /// absent or JSON-null, so a reader can never throw mid-walk.</summary>
        private static object ReadModelFieldSegment(object container, string segment)
        {
            if (container is System.Collections.Generic.IDictionary<string, object> dict)
                return dict.TryGetValue(segment, out var v) ? v : null;
            // A JSON null token reads as absent, so the walk stops with null.
            if (container is Newtonsoft.Json.Linq.JObject jo)
                return jo.TryGetValue(segment, out var t) && t.Type != Newtonsoft.Json.Linq.JTokenType.Null ? (object)t : null;
            if (container is System.Text.Json.JsonElement je
                && je.ValueKind == System.Text.Json.JsonValueKind.Object)
                return je.TryGetProperty(segment, out var el) ? (object)el : null;
            return null;
        }

        // ==================== NUMERIC CONVERSION ====================

        /// <summary>
        /// Converts a value to double
        /// </summary>
        public double ConvertToDouble(object value, string nullContext = null)
        {
            if (value == null)
                throw new InvalidOperationException(
                    string.IsNullOrEmpty(nullContext) ? "NULL cannot be converted AS DOUBLE" : nullContext);

            if (value is double d) return d;
            if (value is float f) return f;
            if (value is int i) return i;
            if (value is long l) return l;
            if (value is decimal dec) return (double)dec;
            if (value is short s) return s;
            if (value is byte b) return b;

            if (value is string str)
            {
                // Empty or unparseable text converts to 0.
                if (str.Length == 0) return 0.0;
                // Invariant culture means "1,5" fails to parse and gives 0, while "1.5" gives 1.5.
                return double.TryParse(str, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var result) ? result : 0.0;
            }

            // Other types go through their invariant text form, so a bool converts to 0 because
            // "True" is not a number.
            return double.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var result2) ? result2 : 0.0;
        }

        /// <summary>
        /// Rounds a double to the specified number of digits (or whole number if digits is 0)
        /// </summary>
        public double LotRound(double value, double digitsArg)
        {
            int digits = LotRoundDigits(digitsArg);
            if (digits == 0)
                return Math.Round(value, MidpointRounding.AwayFromZero);

            // Negative digit counts round to tens, hundreds and so on.
            double scale = Math.Pow(10, Math.Abs(digits));
            // Negative digits divide before rounding: 1234.5 with digits -2 gives 12.345, rounds
            // to 12, then multiplies back to 1200.
            double scaled = digits > 0 ? value * scale : value / scale;
            // When scaling overflows, e.g. 1e300 with 10 digits, the value comes back unrounded
            // rather than as infinity or NaN.
            if (!double.IsFinite(scaled)) return value;

            double rounded = Math.Round(scaled, MidpointRounding.AwayFromZero);
            return digits > 0 ? rounded / scale : rounded * scale;
        }

        /// <summary>
        /// A digit count of 2.9 truncates to 2, and values past ±308 clamp, since 10^309 overflows
        /// a double.
        /// </summary>
        private static int LotRoundDigits(double digitsArg)
            // NaN cannot convert deterministically to int; clamp infinite digit
            // counts so Math.Pow cannot overflow.
            => double.IsNaN(digitsArg) ? 0 : (int)Math.Clamp(digitsArg, -308, 308);

        /// <summary>
        /// Rounds an int to the specified number of digits.
        /// Negative digit counts round-trip through LotRound (returning double) and cast back to int.
        /// </summary>
        public int LotRoundInt(int value, double digitsArg)
            => LotRoundDigits(digitsArg) < 0 ? checked((int)LotRound(value, digitsArg)) : value;

        /// <summary>Rounds a long to the same digit contract as LotRound.</summary>
        public long LotRoundLong(long value, double digitsArg)
            => LotRoundDigits(digitsArg) < 0 ? checked((long)LotRound(value, digitsArg)) : value;

        /// <summary>
        /// Clamps an int value between min and max
        /// </summary>
        public int LotClampInt(int value, int min, int max)
        {
            // Math.Clamp throws its own exception when min exceeds max; checking first gives the
            // script author a CLAMP-worded message instead.
            if (min > max)
                throw new ArgumentException(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"CLAMP min ({min}) must be ≤ max ({max})."));
            return Math.Clamp(value, min, max);
        }

        /// <summary>
        /// Clamps a long value between min and max
        /// </summary>
        public long LotClampLong(long value, long min, long max)
        {
            if (min > max)
                throw new ArgumentException(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"CLAMP min ({min}) must be ≤ max ({max})."));
            return Math.Clamp(value, min, max);
        }

        /// <summary>
        /// Clamps a double value between min and max
        /// </summary>
        public double LotClamp(double value, double min, double max)
        {
            if (min > max)
                throw new ArgumentException(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"CLAMP min ({min}) must be ≤ max ({max})."));
            return Math.Clamp(value, min, max);
        }

        /// <summary>
        /// Calculates the square root of a double
        /// </summary>
        public double LotSqrt(double value)
        {
            return Math.Sqrt(value);
        }

        /// <summary>
        /// Calculates the natural logarithm (log base e) of a double
        /// </summary>
        public double LotLog(double value)
        {
            return Math.Log(value);
        }

        /// <summary>
        /// Calculates the logarithm base 10 of a double
        /// </summary>
        public double LotLog10(double value)
        {
            return Math.Log10(value);
        }

        // ==================== TIMESTAMP / DATETIME ====================

        /// <summary>
        /// Formats a DateTime in canonical UTC: yyyy-MM-dd'T'HH:mm:ss.fffZ.
        /// Non-UTC kinds are coerced to UTC before formatting; the trailing Z is the literal
        /// UTC designator.
        /// </summary>
        private static string FormatCanonicalUtc(DateTime dt)
        {
            var utc = dt.Kind switch
            {
                DateTimeKind.Utc => dt,
                DateTimeKind.Local => dt.ToUniversalTime(),
                _ => DateTime.SpecifyKind(dt, DateTimeKind.Utc),
            };
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// TIMESTAMP.NOW_UNIX → current time as Unix milliseconds (long).
        /// </summary>
        public long LotTimestampNowUnix()
            => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// TIMESTAMP.FROM(value) → canonical UTC formatted string.
        /// Throws if value is null or a whitespace string.
        /// </summary>
        public string LotTimestampFrom(object value)
        {
            if (value == null)
                throw new InvalidOperationException("TIMESTAMP.FROM cannot convert NULL to TIMESTAMP");
            // Whitespace-only text is rejected here before conversion, so it never reaches
            // ConvertToDateTime.
            if (value is string s && string.IsNullOrWhiteSpace(s))
                throw new InvalidOperationException("TIMESTAMP.FROM cannot convert empty or whitespace input to TIMESTAMP");
            var dt = ConvertToDateTime(value);
            return FormatCanonicalUtc(dt);
        }

        /// <summary>
        /// Gets a property value from a DateTime value
        /// </summary>
        public object LotDatetimeProperty(object value, string property)
        {
            var dt = ConvertToDateTime(value);

            // Property names match case-insensitively, so "year" and "Year" both work; a null
            // property throws NullReferenceException before the switch.
            return property.ToUpperInvariant() switch
            {
                "YEAR" => dt.Year,
                "MONTH" => dt.Month,
                "DAY" => dt.Day,
                "HOUR" => dt.Hour,
                "MINUTE" => dt.Minute,
                "SECOND" => dt.Second,
                "DAY_OF_WEEK" => (int)dt.DayOfWeek == 0 ? 7 : (int)dt.DayOfWeek, // 1=Monday, 7=Sunday
                "DAY_OF_YEAR" => dt.DayOfYear,
                _ => throw new InvalidOperationException($"Unsupported datetime property: {property}")
            };
        }

        /// <summary>
        /// DATETIME.FORMAT(d, '...') → format a LOT DateTime value to a UTC string using a LOT-pattern
        /// date template (yyyy, yy, MM, M, dd, d, HH, H, mm, m, ss, s, fff, 'literal', ''). UTC-anchored:
        /// non-UTC DateTime kinds are converted to UTC before formatting.
        /// </summary>
        public string LotDatetimeFormat(object value, object patternObj)
        {
            var dt = ConvertToDateTime(value);
            // Kind handling matches FormatCanonicalUtc so the formatted fields agree with the
            // canonical string.
            var utc = dt.Kind == DateTimeKind.Utc ? dt
                : dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime()
                : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            // A null pattern formats to an empty string.
            var pattern = ConvertToString(patternObj) ?? "";
            return FormatLotTimestamp(utc, pattern);
        }

        internal static string FormatLotTimestamp(DateTime utc, string pattern)
        {
            var sb = new System.Text.StringBuilder(pattern.Length + 8);
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            int i = 0;
            while (i < pattern.Length)
            {
                char c = pattern[i];
                if (c == '\'')
                {
                    // Two quotes in a row emit one literal quote; this is tested before the
                    // quoted-literal scan, so '' is never read as an empty literal.
                    if (i + 1 < pattern.Length && pattern[i + 1] == '\'')
                    {
                        sb.Append('\'');
                        i += 2;
                        continue;
                    }
                    int end = pattern.IndexOf('\'', i + 1);
                    if (end < 0)
                    {
                        // An unclosed quote copies the rest of the pattern as literal text and
                        // ends formatting, so "HH 'h" yields e.g. "09 h".
                        sb.Append(pattern, i + 1, pattern.Length - i - 1);
                        break;
                    }
                    sb.Append(pattern, i + 1, end - i - 1);
                    i = end + 1;
                    continue;
                }
                var rest = pattern.AsSpan(i);
                // Longer tokens are tested before shorter ones so "yyyy" never formats as two "yy"
                // runs and "MM" never as two "M" runs; for 2024-03-05, "yyyy-M-dd" gives
                // "2024-3-05".
                if (rest.StartsWith("yyyy"))
                {
                    sb.Append(utc.Year.ToString("D4", inv));
                    i += 4;
                }
                else if (rest.StartsWith("yy"))
                {
                    // Two-digit year keeps only the last two digits, so 2005 prints "05".
                    sb.Append((utc.Year % 100).ToString("D2", inv));
                    i += 2;
                }
                else if (rest.StartsWith("MM"))
                {
                    sb.Append(utc.Month.ToString("D2", inv));
                    i += 2;
                }
                else if (c == 'M')
                {
                    sb.Append(utc.Month.ToString(inv));
                    i += 1;
                }
                else if (rest.StartsWith("dd"))
                {
                    sb.Append(utc.Day.ToString("D2", inv));
                    i += 2;
                }
                else if (c == 'd')
                {
                    sb.Append(utc.Day.ToString(inv));
                    i += 1;
                }
                else if (rest.StartsWith("HH"))
                {
                    sb.Append(utc.Hour.ToString("D2", inv));
                    i += 2;
                }
                else if (c == 'H')
                {
                    sb.Append(utc.Hour.ToString(inv));
                    i += 1;
                }
                else if (rest.StartsWith("mm"))
                {
                    sb.Append(utc.Minute.ToString("D2", inv));
                    i += 2;
                }
                else if (c == 'm')
                {
                    sb.Append(utc.Minute.ToString(inv));
                    i += 1;
                }
                else if (rest.StartsWith("ss"))
                {
                    sb.Append(utc.Second.ToString("D2", inv));
                    i += 2;
                }
                else if (c == 's')
                {
                    sb.Append(utc.Second.ToString(inv));
                    i += 1;
                }
                else if (rest.StartsWith("fff"))
                {
                    sb.Append(utc.Millisecond.ToString("D3", inv));
                    i += 3;
                }
                else
                {
                    sb.Append(c);
                    i += 1;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Formats a DateTime to canonical UTC string: yyyy-MM-dd'T'HH:mm:ss.fffZ.
        /// </summary>
        public string LotDatetimeToString(object value)
        {
            var dt = ConvertToDateTime(value);
            return FormatCanonicalUtc(dt);
        }

        /// <summary>
        /// Converts a DateTime to Unix epoch milliseconds (long), treating non-UTC kinds as in
        /// FormatCanonicalUtc.
        /// </summary>
        public long LotDatetimeToInt(object value)
        {
            var dt = ConvertToDateTime(value);
            // Unspecified kind is taken as UTC, the same as FormatCanonicalUtc, so the string and
            // the millisecond forms of one value always agree.
            var utc = dt.Kind switch
            {
                DateTimeKind.Utc => dt,
                DateTimeKind.Local => dt.ToUniversalTime(),
                _ => DateTime.SpecifyKind(dt, DateTimeKind.Utc),
            };
            // 1970-01-01T00:00:01.500Z gives 1500.
            return new DateTimeOffset(utc).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Adds time to a DateTime. The unit param is a string key naming the time unit.
        /// </summary>
        public string LotDatetimeAdd(object value, object quantity, string unit)
        {
            var dt = ConvertToDateTime(value);
            // The quantity is a double, so fractional amounts pass through; text that doesn't
            // parse counts as 0 and leaves the time unchanged, while null throws.
            double qty = ConvertToDouble(quantity);

            return FormatCanonicalUtc(ApplyDatetimeDelta(dt, qty, unit, false));
        }

        /// <summary>
        /// Subtracts time from a DateTime. See LotDatetimeAdd for unit-param shape.
        /// </summary>
        public string LotDatetimeSubtract(object value, object quantity, string unit)
        {
            var dt = ConvertToDateTime(value);
            double qty = ConvertToDouble(quantity);

            return FormatCanonicalUtc(ApplyDatetimeDelta(dt, qty, unit, true));
        }
    }
}
