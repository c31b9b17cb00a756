/*
 * Supplies the LOT script runtime with array builtins, JSON building, reading and writing helpers,
 * lenient parsing, payload sniffing, IS type checks and trigger payload lookup. Each array builtin
 * first resolves its argument through RequireLotArray. The mutating builtins then pass the edited
 * list to LotArrayToRuntime to produce the value handed back to the script. JSON access takes a
 * source through TryGetJsonNode for reads or TryParseJsonForWrite for writes, walks a path of
 * string keys and integer indices, and converts nodes to and from LOT values. Type checks branch
 * first on the value's runtime shape, such as byte[], JsonElement, JsonNode, string or a boxed CLR
 * primitive, and then on the upper-cased LOT type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using MQTTnet.Server;
using System.Collections;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Drawing.Imaging;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using ZXing;

namespace TalroTix.LOT
{
    /// <summary>
    /// Per-script-instance globals object exposing the trigger context
    /// (<c>TriggeredTopic</c>, <c>TriggeredPayloadBytes</c>) and LOT runtime helpers.
    ///
    /// Naming is Pascal-cased so C# scripts that consume this surface compile with
    /// normal .NET idiom: <c>globals.TriggeredTopic</c>, <c>globals.IsProtobuf(...)</c>,
    /// <c>globals.SafeParseInt(...)</c>.
    /// </summary>
    public partial class LOTGlobals
    {
        /// <summary>LOT runtime element kind tag for TYPE(x)/ISA.</summary>
        private static string LotTypeName(object element)
        {
            // Every integral CLR type reports INT and every floating or decimal type reports
            // DOUBLE. JsonObject and any other non-null value that is not a string, bool, number
            // or JsonArray report OBJECT, so a JsonValue node also reads as OBJECT here.
            return element switch
            {
                null => "NULL",
                string => "STRING",
                bool => "BOOL",
                byte or sbyte or short or ushort or int or uint or long or ulong => "INT",
                float or double or decimal => "DOUBLE",
                System.Text.Json.Nodes.JsonArray => "ARRAY",
                System.Text.Json.Nodes.JsonObject => "OBJECT",
                _ => "OBJECT"
            };
        }

        /// <summary>True when element matches a LOT declaration type name (ISA).</summary>
        private static bool LotElementIs(object element, string elementType)
        {
            // Unlike LotTypeName, INT also accepts finite floating or decimal values with no
            // fractional part, so 3.0 passes and 3.5 does not. TIMESTAMP only requires a string,
            // and any unrecognised type name matches everything.
            return elementType switch
            {
                "INT" => element is byte or sbyte or short or ushort or int or uint or long or ulong
                         || (element is double d && double.IsFinite(d) && Math.Floor(d) == d)
                         || (element is float f && float.IsFinite(f) && MathF.Floor(f) == f)
                         || (element is decimal m && decimal.Truncate(m) == m),
                "DOUBLE" => element != null && IsLotNumeric(element),
                "STRING" or "TIMESTAMP" => element is string,
                "BOOL" => element is bool,
                "OBJECT" => element is System.Text.Json.Nodes.JsonObject || element is System.Collections.IDictionary,
                "ARRAY" => element is System.Text.Json.Nodes.JsonArray,
                _ => true
            };
        }

        /// <summary>Zero-based array read (<c>arr[i]</c>) — unified with nested dotted paths rooted at an ARRAY.</summary>
        public object LotArrayIndex(object? arr, int index)
        {
            // The index is strictly zero-based, with no counting from the end, so -1 raises the
            // out-of-range error instead of reading the last element.
            var a = RequireLotArray(arr, "array index");
            if (index < 0 || index >= a.Count)
                throw new InvalidOperationException($"Array index {index} out of range.");
            return a[index];
        }

        /// <summary>FIRST() builtin — first element or runtime error on empty.</summary>
        public object LotArrayFirst(object? arr)
        {
            // An empty array throws rather than returning null, so a script can never confuse an
            // empty array with a null first element.
            var a = RequireLotArray(arr, "FIRST");
            if (a.Count == 0)
                throw new InvalidOperationException("FIRST on empty array is a runtime error.");
            return a[0];
        }

        /// <summary>LAST() builtin — last element or runtime error on empty.</summary>
        public object LotArrayLast(object? arr)
        {
            var a = RequireLotArray(arr, "LAST");
            if (a.Count == 0)
                throw new InvalidOperationException("LAST on empty array is a runtime error.");
            // Count - 1 is safe here because the empty case has already thrown above.
            return a[a.Count - 1];
        }

        /// <summary>SUM() builtin — numeric-only aggregation.</summary>
        public double LotArraySum(object? arr)
        {
            var a = RequireLotArray(arr, "SUM");
            // An empty array returns 0. Otherwise each element is widened to double, so [1, 2.5]
            // gives 3.5.
            double sum = 0;
            foreach (var x in a)
            {
                // A single null or non-numeric element aborts the whole sum; no partial total is
                // ever returned.
                if (x == null || !IsLotNumeric(x))
                    throw new InvalidOperationException("SUM requires numeric array elements.");
                sum += Convert.ToDouble(x);
            }
            return sum;
        }

        /// <summary>AVERAGE() builtin — arithmetic mean of numeric elements.</summary>
        public double LotArrayAverage(object? arr)
        {
            var a = RequireLotArray(arr, "AVERAGE");
            // The empty check must come first, because the sum of an empty array is 0 and dividing
            // by a count of zero would give NaN instead of an error.
            if (a.Count == 0)
                throw new InvalidOperationException("AVERAGE on empty array is a runtime error.");
            // LotArraySum re-resolves arr itself and validates every element, so [2, 4] gives 6 /
            // 2 = 3.
            return LotArraySum(arr) / a.Count;
        }

        /// <summary>MAX() builtin — numeric max or string max (lexical).</summary>
        public object LotArrayMax(object? arr)
        {
            var a = RequireLotArray(arr, "MAX");
            if (a.Count == 0)
                throw new InvalidOperationException("MAX on empty array is a runtime error.");
            // The scan starts from the first element and replaces it only on a strictly greater
            // value, so among equal values the earliest one is kept and returned unchanged, not
            // converted.
            object best = a[0];
            for (int i = 1; i < a.Count; i++)
            {
                var x = a[i];
                // The comparison mode is chosen pair by pair. Two numbers compare as doubles; if
                // either side is not numeric, both sides are compared as invariant-culture
                // strings. For example, ["b","a","c"] yields "c".
                if (IsLotNumeric(best) && IsLotNumeric(x))
                {
                    if (Convert.ToDouble(x) > Convert.ToDouble(best)) best = x;
                }
                else
                {
                    var bs = Convert.ToString(best, CultureInfo.InvariantCulture) ?? "";
                    var xs = Convert.ToString(x, CultureInfo.InvariantCulture) ?? "";
                    // Ordinal comparison works on raw UTF-16 code units, so "Z" sorts below "a"
                    // and the result does not depend on the current culture.
                    if (string.CompareOrdinal(xs, bs) > 0) best = x;
                }
            }
            return best;
        }

        /// <summary>MIN() builtin — numeric min or string min (lexical).</summary>
        public object LotArrayMin(object? arr)
        {
            var a = RequireLotArray(arr, "MIN");
            if (a.Count == 0)
                throw new InvalidOperationException("MIN on empty array is a runtime error.");
            // This mirrors LotArrayMax with the comparisons reversed: only a strictly smaller
            // value replaces the current best, so the first of several equal minima wins.
            object best = a[0];
            for (int i = 1; i < a.Count; i++)
            {
                var x = a[i];
                if (IsLotNumeric(best) && IsLotNumeric(x))
                {
                    if (Convert.ToDouble(x) < Convert.ToDouble(best)) best = x;
                }
                else
                {
                    var bs = Convert.ToString(best, CultureInfo.InvariantCulture) ?? "";
                    var xs = Convert.ToString(x, CultureInfo.InvariantCulture) ?? "";
                    // As in MAX, a mixed pair falls back to ordinal string order. Null elements
                    // become empty strings through the null-coalescing fallback.
                    if (string.CompareOrdinal(xs, bs) < 0) best = x;
                }
            }
            return best;
        }

        /// <summary>APPEND(arr, value) builtin — returns new JsonArray (does not mutate original per LOT copy-value semantics).</summary>
        public object LotArrayAppend(object? arr, object? value)
        {
            var a = RequireLotArray(arr, "APPEND");
            // The value is stored as given without going through ToJsonNode, and a null value is
            // appended as a null element.
            a.Add(value);
            return LotArrayToRuntime(a);
        }

        /// <summary>REMOVE_AT(arr, index) builtin — returns new JsonArray without the element.</summary>
        public object LotArrayRemoveAt(object? arr, int index)
        {
            var a = RequireLotArray(arr, "REMOVE_AT");
            // The index is checked against the current count before removal, using the same
            // zero-based rule as LotArrayIndex.
            if (index < 0 || index >= a.Count)
                throw new InvalidOperationException($"REMOVE_AT index {index} out of range.");
            a.RemoveAt(index);
            return LotArrayToRuntime(a);
        }

        /// <summary>SORT(arr, asc) builtin — homogeneous numeric or string arrays only.</summary>
        public object LotArraySort(object? arr, bool ascending)
        {
            var a = RequireLotArray(arr, "SORT");
            // An empty array goes straight to the runtime conversion, which skips the uniformity
            // check, so SORT of [] never throws.
            if (a.Count == 0)
                return LotArrayToRuntime(a);
            // Elements are classified before any comparison runs, so the comparers below only ever
            // see all-numeric or all-string input. A null element makes both flags false and
            // raises the error.
            bool allNum = a.All(x => x != null && IsLotNumeric(x));
            bool allStr = a.All(x => x is string);
            if (!allNum && !allStr)
                throw new InvalidOperationException("SORT requires uniformly ordered elements (all numeric or all string).");
            if (allNum)
            {
                // Numeric elements are ordered by their double value but are not converted; [2,
                // 1.5] becomes [1.5, 2] with the original boxed objects kept.
                a.Sort((x, y) => Convert.ToDouble(x).CompareTo(Convert.ToDouble(y)));
            }
            else
            {
                a.Sort((x, y) =>
                    string.CompareOrdinal(
                        Convert.ToString(x, CultureInfo.InvariantCulture),
                        Convert.ToString(y, CultureInfo.InvariantCulture)));
            }
            // Descending order is the ascending result reversed, so [3, 1, 2] with ascending false
            // becomes [3, 2, 1].
            if (!ascending) a.Reverse();
            return LotArrayToRuntime(a);
        }

        /// <summary>
        /// Build a JsonObject from name/value pairs (LOT OBJECT literal at runtime).
        /// Values are converted to typed JSON tokens via <see cref="ToJsonNode"/>.
        /// </summary>
        public object BuildJsonObject(params (string Name, object Value)[] fields)
        {
            var o = new JsonObject();
            // Each value goes through ToJsonNode so that existing nodes are cloned rather than
            // re-parented. A repeated name overwrites the earlier entry, so the last pair with a
            // given name wins.
            foreach (var (name, value) in fields)
                o[name] = ToJsonNode(value);
            return o;
        }

        /// <summary>Parse JSON source into a mutable root node. Returns false when <paramref name="json"/> is null or unparseable.</summary>
        private bool TryGetJsonNode(object? json, out JsonNode? root)
        {
            root = null;
            if (json == null) return false;
            // An existing JsonNode is returned as the same instance without cloning, so a caller
            // that changes the result also changes the caller's tree.
            if (json is JsonNode node)
            {
                root = node;
                return true;
            }
            if (json is JsonElement je)
            {
                // A JsonElement is re-parsed from its raw text because a JsonElement is read-only
                // and cannot be used as a mutable node.
                root = JsonNode.Parse(je.GetRawText());
                return root != null;
            }
            var text = JsonSourceToString(json);
            // Blank text and the literal null both count as no document, so they return false
            // instead of producing a null root.
            if (string.IsNullOrWhiteSpace(text) || text == "null")
                return false;
            try
            {
                root = JsonNode.Parse(text);
                return root != null;
            }
            catch (JsonException)
            {
                // Malformed text is reported only through the false return; the parser's exception
                // message is discarded.
                return false;
            }
        }

        /// <summary>
        /// JsonSet<i>Type</i> must not fabricate an object from non-JSON text — otherwise any bogus
        /// read/write mis-check along a dotted path becomes visible garbage on the wire.
        /// </summary>
        private bool TryParseJsonForWrite(object? json, out JsonNode? root, out string? error)
        {
            root = null;
            error = null;
            // The object is deep-cloned so that later edits along the path cannot alter the
            // caller's node.
            if (json is JsonObject jo)
            {
                root = jo.DeepClone() as JsonNode;
                return true;
            }
            if (json is JsonNode node)
            {
                if (node is JsonObject on)
                {
                    root = on.DeepClone() as JsonNode;
                    return true;
                }
                // Arrays and scalar nodes are rejected as write roots, and the error text tells
                // the caller that the value is left unchanged.
                error = "JsonSetMember: root value is not a JSON object; value left unchanged.";
                return false;
            }
            // A null source or blank text starts from a fresh empty object, so writing to an unset
            // variable creates a document.
            if (json == null)
            {
                root = new JsonObject();
                return true;
            }
            var text = JsonSourceToString(json);
            if (string.IsNullOrWhiteSpace(text))
            {
                root = new JsonObject();
                return true;
            }
            try
            {
                var parsed = JsonNode.Parse(text);
                if (parsed is JsonObject onp)
                {
                    // A freshly parsed object belongs to no other tree, so it is used directly
                    // without the clone needed in the node branches above.
                    root = onp;
                    return true;
                }
                error = "JsonSetMember: parsed JSON root is not an object; value left unchanged.";
                return false;
            }
            catch (JsonException ex)
            {
                // The parser's message is embedded in the error so the script author can see why
                // the text was refused.
                error = "JsonSetMember: source is not valid JSON (" + ex.Message + "); value left unchanged.";
                return false;
            }
        }

        /// <summary>Walk dotted/indexed path steps from the document root; null if unresolvable.</summary>
        private static JsonNode? WalkJsonPathSteps(JsonNode? root, object[] path, out string? error)
        {
            // error is always left null here; failure is reported only by a null return.
            error = null;
            var cursor = root;
            // A null path is treated as empty, and an empty path returns the root itself.
            var parts = path ?? Array.Empty<object>();
            if (parts.Length == 0)
                return cursor;
            foreach (var part in parts)
            {
                // The walk stops at the first step that cannot be resolved. A property whose JSON
                // value is null also yields a null node, so it looks the same as a missing key.
                cursor = StepJsonPathStep(cursor, part);
                if (cursor == null)
                    return null;
            }
            return cursor;
        }

        /// <summary>
        /// Resolves a single path step. For example, the path ["items", 0, "id"] on
        /// {"items":[{"id":7}]} moves through the array, then its first element, to the node 7.
        /// </summary>
        private static JsonNode? StepJsonPathStep(JsonNode? cursor, object? part)
        {
            if (cursor == null)
                return null;
            // An integer step only resolves against an array and a string step only against an
            // object. A type mismatch or an out-of-range index yields null instead of throwing.
            if (TryGetJsonPathIndex(part, out var idx))
            {
                if (cursor is not JsonArray arr)
                    return null;
                if (idx < 0 || idx >= arr.Count)
                    return null;
                return arr[idx];
            }
            if (!TryGetJsonPathKey(part, out var key))
                return null;
            if (cursor is not JsonObject o)
                return null;
            if (!o.TryGetPropertyValue(key, out var next))
                return null;
            return next;
        }

        /// <summary>True when this step addresses a JSON array element (integer index).</summary>
        private static bool IsJsonPathIndexStep(object? part) => TryGetJsonPathIndex(part, out _);

        /// <summary>
        /// Accepts int, and long only when it fits in an int. A long such as 5000000000 is
        /// therefore neither an index nor a key, and the step fails.
        /// </summary>
        private static bool TryGetJsonPathIndex(object? part, out int index)
        {
            switch (part)
            {
                case int i:
                    index = i;
                    return true;
                case long l when l >= int.MinValue && l <= int.MaxValue:
                    index = (int)l;
                    return true;
                default:
                    index = 0;
                    return false;
            }
        }

        /// <summary>
        /// Only actual strings are keys; a numeric string such as "0" stays an object key and is
        /// never turned into an array index.
        /// </summary>
        private static bool TryGetJsonPathKey(object? part, out string key)
        {
            if (part is string s)
            {
                key = s;
                return true;
            }
            key = string.Empty;
            return false;
        }

        /// <summary>
        /// Objects and arrays come back as compact JSON text and strings come back unquoted.
        /// Numbers keep their JSON spelling and booleans come back as lowercase literals, while a
        /// JSON null becomes a C# null.
        /// </summary>
        private static string? JsonNodeToLotReadValue(JsonNode? node)
        {
            if (node == null)
                return null;
            if (node is not JsonValue jv)
                return node.ToJsonString();
            var kind = jv.GetValueKind();
            return kind switch
            {
                System.Text.Json.JsonValueKind.Null => null,
                System.Text.Json.JsonValueKind.String => jv.GetValue<string>(),
                System.Text.Json.JsonValueKind.Number => jv.ToJsonString(),
                System.Text.Json.JsonValueKind.True => "true",
                System.Text.Json.JsonValueKind.False => "false",
                _ => jv.ToJsonString(),
            };
        }

        /// <summary>Box LOT value for JsonSetMember — preserve JSON primitives; serialize LOT objects/arrays to JSON text.</summary>
        private static JsonNode? ToJsonNode(object? value)
        {
            if (value == null)
                return null;
            // A node can belong to only one parent in System.Text.Json, so existing nodes are
            // deep-cloned before they are attached elsewhere.
            if (value is JsonNode node)
                return (JsonNode?)node.DeepClone();
            if (value is JsonElement je)
                return JsonNode.Parse(je.GetRawText());
            // Integral values are widened to Int64 and floating or decimal values to double. A
            // ulong above long.MaxValue makes Convert.ToInt64 throw an OverflowException, and
            // decimals may lose precision.
            return value switch
            {
                string s => JsonValue.Create(s),
                bool b => JsonValue.Create(b),
                byte or sbyte or short or ushort or int or uint or long or ulong => JsonValue.Create(Convert.ToInt64(value)),
                float or double or decimal => JsonValue.Create(Convert.ToDouble(value)),
                _ => ToJsonNodeFallback(value),
            };
        }

        /// <summary>
        /// Other types are serialized with Newtonsoft.Json and re-parsed. If either step throws for
        /// any reason, the value's ToString text is stored as a JSON string instead.
        /// </summary>
        private static JsonNode? ToJsonNodeFallback(object value)
        {
            try
            {
                var jsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(value);
                return JsonNode.Parse(jsonStr);
            }
            catch
            {
                return JsonValue.Create(value.ToString());
            }
        }

        /// <summary>
        /// Parsing uses the invariant culture, so "1,5" and "1.5" both fail for int and return
        /// defaultVal, and a null input also returns defaultVal.
        /// </summary>
        public int SafeParseInt(string? s, int defaultVal = 0)
            => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultVal;

        /// <summary>
        /// The Float style accepts forms like "1.5", "-2" and "1e3" with a dot as the decimal
        /// separator, independent of the host locale.
        /// </summary>
        public double SafeParseDouble(string? s, double defaultVal = 0)
            => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : defaultVal;

        /// <summary>
        /// bool.TryParse accepts only "true" or "false" in any letter case, so "1" falls back to
        /// defaultVal. This differs from IsLotTypeFromString, which accepts "1" and "0" as BOOL.
        /// </summary>
        public bool SafeParseBool(string? s, bool defaultVal = false)
            => bool.TryParse(s, out var v) ? v : defaultVal;

        /// <summary>
        /// Only the first non-whitespace character is inspected. Characters that can start a JSON
        /// value (an object, array or string opener, a minus sign, a digit or t/f/n) mean JSON, and
        /// anything else means protobuf; a null, empty or whitespace payload is reported as not
        /// protobuf.
        /// </summary>
        public bool IsProtobuf(string payload)
        {
            // Treat anything that is not obvious JSON as protobuf-like.
            if (string.IsNullOrWhiteSpace(payload)) return false;
            char first = payload.TrimStart()[0];
            return first != '{' && first != '[' && first != '"'
                   && first != '-' && first != 't' && first != 'f' && first != 'n'
                   && !(first >= '0' && first <= '9');
        }

        /// <summary>
        /// Because it is the plain negation, an empty or whitespace payload counts as JSON.
        /// </summary>
        public bool IsJson(string payload) => !IsProtobuf(payload);

        /// <summary>
        /// LOT runtime type check for IF X IS Type THEN ... END IF.
        /// Maps LOT type names (INT, DOUBLE, STRING, BOOL, OBJECT, ARRAY, TIMESTAMP, BYTES) to value-kind predicates.
        /// INT excludes non-integral JSON numbers so predicates match <see cref="IsLotTypeFromString"/> and avoid
        /// silent truncation. STRING-only TIMESTAMPs are recognized when they parse as ISO-8601 or numeric-epoch literals.
        /// </summary>
        public bool IsLotType(object? value, string? typeName)
        {
            // The type name is trimmed and upper-cased, so " int " and "Int" both check INT. A
            // null value matches no type at all.
            if (value == null || string.IsNullOrEmpty(typeName)) return false;
            string target = typeName.Trim().ToUpperInvariant();

            // Byte arrays are caught before the list checks below, so they never count as ARRAY.
            if (value is byte[]) return target == "BYTES";

            if (value is JsonElement je)
            {
                // JsonElement numbers are INT only if they fit in Int32, so 5000000000 is DOUBLE
                // but not INT and "3.0" is not INT. TIMESTAMP accepts a string that passes
                // LooksLikeTimestamp or an Int64 inside the epoch window.
                return target switch
                {
                    "OBJECT" => je.ValueKind == System.Text.Json.JsonValueKind.Object,
                    "ARRAY" => je.ValueKind == System.Text.Json.JsonValueKind.Array,
                    "STRING" => je.ValueKind == System.Text.Json.JsonValueKind.String,
                    "BOOL" => je.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False,
                    "INT" => je.ValueKind == System.Text.Json.JsonValueKind.Number && je.TryGetInt32(out _),
                    "DOUBLE" => je.ValueKind == System.Text.Json.JsonValueKind.Number,
                    "TIMESTAMP" => je.ValueKind == System.Text.Json.JsonValueKind.String
                        ? LooksLikeTimestamp(je.GetString())
                        : (je.ValueKind == System.Text.Json.JsonValueKind.Number && je.TryGetInt64(out var lNum) && IsPlausibleUnixEpochNumber(lNum)),
                    _ => false,
                };
            }
            if (value is JsonObject) return target == "OBJECT";
            if (value is JsonArray)  return target == "ARRAY";
            // String values are judged by their content, so "42" IS INT and "[1]" IS ARRAY are
            // both true.
            if (value is string gs)  return IsLotTypeFromString(gs, target);

            // For boxed CLR values DOUBLE requires a floating or decimal type, so a boxed int is
            // INT but not DOUBLE. This is stricter than LotElementIs. Newtonsoft JObject and
            // JArray are matched by type name.
            return target switch
            {
                "DOUBLE" => value is double || value is float || value is decimal,
                "STRING" => false,
                "OBJECT" => value is IDictionary || value.GetType().FullName == "Newtonsoft.Json.Linq.JObject",
                "ARRAY" => (value is IList && value is not string && value is not byte[]) ||
                           value.GetType().FullName == "Newtonsoft.Json.Linq.JArray",
                "BYTES" => false,
                "INT" => value is int || value is long || value is short || value is byte || value is sbyte || value is uint || value is ulong || value is ushort,
                "BOOL" => value is bool,
                "TIMESTAMP" => value is DateTime || value is DateTimeOffset || IsPlausibleUnixEpochValue(value),
                _ => false,
            };
        }

        /// <summary>Predicate for IS-checks against a string value.</summary>
        private static bool IsLotTypeFromString(string s, string target)
        {
            // Every string is STRING, while the other targets depend on the trimmed text: "4.2"
            // passes DOUBLE but not INT, and "1"/"0" pass BOOL.
            if (s == null) return false;
            return target switch
            {
                "STRING" => true,
                "DOUBLE" => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _),
                "INT"    => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
                "BOOL"   => bool.TryParse(s.Trim(), out _) || s.Trim() == "1" || s.Trim() == "0",
                "OBJECT" => JsonStringRootKindIs(s, System.Text.Json.JsonValueKind.Object),
                "ARRAY"  => JsonStringRootKindIs(s, System.Text.Json.JsonValueKind.Array),
                "BYTES"  => false,
                "TIMESTAMP" => LooksLikeTimestamp(s),
                _ => false,
            };
        }

        /// <summary>Parses s as JSON and returns whether the root element is the expected kind.
        /// Used by the string-form IS check so a string containing invalid JSON does not satisfy IS Object/Array.</summary>
        private static bool JsonStringRootKindIs(string s, System.Text.Json.JsonValueKind expected)
        {
            // The parsed document is disposed by the using declaration, and any syntax error
            // simply means the kind does not match.
            if (string.IsNullOrWhiteSpace(s)) return false;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(s);
                return doc.RootElement.ValueKind == expected;
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }

        /// <summary>Conservative heuristic for an ISO-8601 or epoch-millisecond timestamp string.</summary>
        private static bool LooksLikeTimestamp(string? s)
        {
            // Surrounding whitespace is ignored before checking which form the text takes.
            if (string.IsNullOrWhiteSpace(s)) return false;
            var trimmed = s.Trim();

            // An all-integer string is judged only against the epoch window and never as a date,
            // so a small number like "2024" is not a timestamp.
            if (long.TryParse(trimmed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var asLong))
                return IsPlausibleUnixEpochNumber(asLong);

            // Non-integral numeric text such as "12.5" is rejected here so it never reaches the
            // date parsers.
            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return false;

            return TryParseIso8601Timestamp(trimmed, out _);
        }

        /// <summary>Shared ISO-8601 text parser for TIMESTAMP checks (invariant culture, UTC semantics).</summary>
        private static bool TryParseIso8601Timestamp(string text, out DateTime utc)
        {
            utc = default;
            // These patterns carry no offset; AssumeUniversal together with AdjustToUniversal
            // treats the text as UTC. A trailing Z or a numeric offset fails every pattern here
            // and is left to the second list.
            string[] dtFormats =
            {
                "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF",
                "yyyy-MM-dd'T'HH:mm:ss",
                "yyyy-MM-dd",
                "yyyy-MM-dd HH:mm:ss",
            };
            if (DateTime.TryParseExact(text,
                    dtFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out utc))
                return true;

            // The K specifier accepts Z or a numeric offset, and the parsed instant is normalised
            // to UTC through UtcDateTime.
            string[] dtoFormats =
            {
                "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
                "yyyy-MM-dd'T'HH:mm:ssK",
            };
            if (DateTimeOffset.TryParseExact(text,
                    dtoFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.RoundtripKind,
                    out var dto))
            {
                utc = dto.UtcDateTime;
                return true;
            }

            return false;
        }

        /// <summary>Plausible Unix epoch milliseconds window (2000-01-01..2100-01-01).</summary>
        private static bool IsPlausibleUnixEpochNumber(double value)
            => value >= EpochMillisecondsMin && value <= EpochMillisecondsMax;

        /// <summary>Same plausibility window applied to a raw boxed numeric trigger value.</summary>
        private static bool IsPlausibleUnixEpochValue(object value) => value switch
        {
            int i => IsPlausibleUnixEpochNumber(i),
            long l => IsPlausibleUnixEpochNumber(l),
            short s => IsPlausibleUnixEpochNumber(s),
            byte b => IsPlausibleUnixEpochNumber(b),
            sbyte sb => IsPlausibleUnixEpochNumber(sb),
            uint ui => IsPlausibleUnixEpochNumber(ui),
            ulong ul => ul <= (ulong)long.MaxValue && IsPlausibleUnixEpochNumber((long)ul),
            ushort us => IsPlausibleUnixEpochNumber(us),
            double d => IsPlausibleUnixEpochNumber(d),
            float f => IsPlausibleUnixEpochNumber(f),
            decimal dec => IsPlausibleUnixEpochNumber((double)dec),
            _ => false,
        };

        /// <summary>
        /// Returns the raw trigger payload as bytes.
        /// When <c>TriggeredPayloadBytes</c> is set and the requested topic matches
        /// <c>TriggeredTopic</c>, that payload is returned directly; otherwise the
        /// lookup falls through to <c>ScriptManager.GetTopicPayloadBytes</c>.
        /// </summary>
        public byte[] GetTopicPayloadBytes(string topic)
        {
            // Prefer the script-scoped trigger payload when the topic matches the current trigger.
            var raw = (TriggeredPayloadBytes != null && topic == TriggeredTopic)
                ? TriggeredPayloadBytes
                : ScriptManager.GetTopicPayloadBytes(topic);
            // The script's own trigger bytes are used only when they are non-null and the topic
            // matches TriggeredTopic exactly under ordinal, case-sensitive equality. Every other
            // request goes to ScriptManager.
            return raw;
        }
    }
}
