/*
 * Resolves values out of JSON text by dotted path, and backs the LOT language's JSON, array and
 * iteration builtins. Path reads go through GetJsonKeyValue. It turns any supported JSON source
 * into text and reuses one parsed JsonDocument per payload. It memoises each payload-and-path
 * result in TopicPayloadCache and counts hits and misses. CleanupCache empties the caches, logs
 * the interval's hit rate and zeroes the counters. The structured helpers work on System.Text.Json
 * node trees: reads walk a path and convert the target, while JsonSetMember and JsonDeleteMember
 * mutate the tree and return the root the caller must store back. Array helpers first normalise
 * any list, JsonArray or bracketed JSON text into a List<object> of plain values through
 * TryAsLotArray, and build fresh JsonArray results.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using static TalroTix.Station.Logger;

namespace TalroTix.LOT
{
    public partial class LOTGlobals
    {
        private static void LogError(string message)
        {
            // Every message is logged under the GetJsonKeyValue event name, including those from
            // JsonGetMember, JsonHasKey and the other callers, so the message text's prefix is
            // what tells the origin apart.
            TalroTix.Station.Logger.LogEventAsync(Level.Error, Outcome.Fail, "GetJsonKeyValue", message);
        }

        /// <summary>
        /// Its object parameter fits the TimerCallback shape and is not read. Clearing all three
        /// caches and then resetting the counters makes the logged hit rate cover only the span
        /// since the previous cleanup.
        /// </summary>
        private static void CleanupCache(object state)
        {
            try
            {
                // Clear the cache to prevent memory leaks
                TopicResolutionCache.Clear();
                JsonDocumentCache.Clear();
                TopicPayloadCache.Clear();

                // Interlocked.Read gives an untorn 64-bit read even on 32-bit platforms. Example:
                // 30 hits and 10 misses give 40 lookups and a rate of 75.0% under the P1 format;
                // with no lookups the rate prints as n/a instead of dividing by zero.
                long hitsSnap = System.Threading.Interlocked.Read(ref cacheHits);
                long missesSnap = System.Threading.Interlocked.Read(ref cacheMisses);
                long totalSnap = hitsSnap + missesSnap;
                string hitRateSnap = totalSnap > 0
                    ? $"{(double)hitsSnap / totalSnap:P1}"
                    : "n/a";

                TalroTix.Station.Logger.LogEventAsync(Level.Information, Outcome.Success, "Cache Cleanup", $"Periodic cache cleanup completed. Interval hits: {hitsSnap}, misses: {missesSnap}, hit rate: {hitRateSnap}");
                ResetPerformanceCounters();
            }
            catch (Exception ex)
            {
                // A failure in clearing, logging the summary or resetting the counters is logged
                // here rather than rethrown, so a periodic caller keeps running.
                TalroTix.Station.Logger.LogEventAsync(Level.Error, Outcome.Fail, "Cache Cleanup", $"Error during cache cleanup: {ex.Message}");
            }
        }

        public static long GetTotalScriptExecutions()
        {
            // Interlocked.Read keeps the 64-bit counter from being read half-updated while other
            // threads increment it.
            return System.Threading.Interlocked.Read(ref totalScriptExecutions);
        }

        public static long GetCacheHits()
        {
            return System.Threading.Interlocked.Read(ref cacheHits);
        }

        public static long GetCacheMisses()
        {
            return System.Threading.Interlocked.Read(ref cacheMisses);
        }

        public static double GetCacheHitRate()
        {
            // Unlike the cleanup log, which prints n/a, no lookups yields 0.0 here; 3 hits and 1
            // miss yield 0.75.
            long hits = System.Threading.Interlocked.Read(ref cacheHits);
            long misses = System.Threading.Interlocked.Read(ref cacheMisses);
            long total = hits + misses;
            return total > 0 ? (double)hits / total : 0.0;
        }

        public static void ResetPerformanceCounters()
        {
            // CleanupCache calls this after every cleanup, so between cleanups the getters report
            // counts since the last one rather than since start-up.
            System.Threading.Interlocked.Exchange(ref totalScriptExecutions, 0);
            System.Threading.Interlocked.Exchange(ref cacheHits, 0);
            System.Threading.Interlocked.Exchange(ref cacheMisses, 0);
        }

        /// <summary>
        /// Adds a result only while the cache holds fewer than MaxTopicPayloadCacheEntries. Once it
        /// is full, new results are simply not cached until CleanupCache clears it. TryAdd leaves
        /// an existing entry for the same key unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void TryCacheJsonResult(string key, string value)
        {
            if (TopicPayloadCache.Count < MaxTopicPayloadCacheEntries)
            {
                TopicPayloadCache.TryAdd(key, value);
            }
        }

        public string GetJsonKeyValue(object json, string jsonPath)
        {
            try
            {
                // A null source converts to null, which is passed on as an empty string so the
                // string overload answers "null". Errors from the conversion itself, such as a
                // serializer failure, are logged here and also give "null".
                var jsonString = JsonSourceToString(json);
                return GetJsonKeyValue(jsonString ?? string.Empty, jsonPath);
            }
            catch (Exception ex)
            {
                LogError($"GetJsonKeyValue: Unexpected error: {ex.Message}");
                return "null";
            }
        }

        /// <summary>
        /// Convert a LOT value to the JSON text used for topic/API length checks and parsing.
        /// Handles JsonElement, JObject (Newtonsoft), JsonDocument, JsonValue, etc. — not "(object[])value".
        /// </summary>
        internal static string JsonSourceToString(object json)
        {
            // Checks run from most to least specific, and the first match wins; null input and an
            // undefined JsonElement give null rather than text.
            if (json == null)
            {
                return null;
            }

            if (json is string s)
            {
                return s;
            }

            if (json is JsonElement element)
            {
                // A string element yields its unquoted content, so a JsonElement holding "abc"
                // becomes abc. Numbers, booleans, objects and arrays yield their raw JSON text.
                return element.ValueKind switch
                {
                    JsonValueKind.Undefined => null,
                    JsonValueKind.String => element.GetString(),
                    _ => element.GetRawText(),
                };
            }

            if (json is JsonDocument jsonDocument)
            {
                return jsonDocument.RootElement.GetRawText();
            }

            // JsonNode covers JsonObject, JsonArray and JsonValue. ToJsonString writes compact
            // JSON, so a string value keeps its quotes here, unlike the JsonElement branch.
            if (json is System.Text.Json.Nodes.JsonNode jsonNode)
            {
                return jsonNode.ToJsonString();
            }

            // Newtonsoft — must not be written as text (dumps CLR type name). Runtimes pass JObject etc.
            if (json is Newtonsoft.Json.Linq.JValue jValue && jValue.Type == Newtonsoft.Json.Linq.JTokenType.String)
            {
                // This test must precede the general JToken branch, which would write the string
                // quoted; here a string JValue yields its bare text.
                return (string)jValue.Value;
            }

            if (json is Newtonsoft.Json.Linq.JToken jToken)
            {
                // Formatting.None writes the token as compact single-line JSON.
                return jToken.ToString(Newtonsoft.Json.Formatting.None);
            }

            if (json is byte[] bytes)
            {
                // Raw bytes are read as UTF-8 text. Nothing is parsed here, so invalid JSON
                // surfaces later as a parse error.
                return System.Text.Encoding.UTF8.GetString(bytes);
            }

            try
            {
                // Any other object is serialised with System.Text.Json first. Only
                // NotSupportedException switches to Newtonsoft; other exceptions go to the caller.
                return System.Text.Json.JsonSerializer.Serialize(json);
            }
            catch (NotSupportedException)
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(json);
            }
        }

        public string GetJsonKeyValue(string jsonString, string jsonPath)
        {
            try
            {
                // Empty input or an empty path is answered with the literal text null. The same
                // value is used below for missing keys, JSON null, wrong container kinds and parse
                // errors, so callers cannot tell these cases apart.
                if (string.IsNullOrEmpty(jsonString) || string.IsNullOrEmpty(jsonPath))
                {
                    return "null";
                }

                // Check cache first
                var key = $"{jsonString.GetHashCode():X8}{jsonString.Length:X8}|{jsonPath}";
                // The key joins the payload's hash and length, each as eight hex digits, with the
                // path. A 42-character payload read at a.b gives the hash digits, then 0000002A,
                // then |a.b. The payload text itself is not part of the key. Every lookup
                // increments exactly one of the hit and miss counters.
                if (TopicPayloadCache.TryGetValue(key, out var cachedResult))
                {
                    System.Threading.Interlocked.Increment(ref cacheHits);
                    return cachedResult;
                }
                else
                {
                    System.Threading.Interlocked.Increment(ref cacheMisses);
                }

                // Get or create cached JsonDocument for this execution
                if (!_executionJsonDocCache.TryGetValue(jsonString, out var doc))
                {
                    // _executionJsonDocCache is keyed by the full payload text, so repeated reads
                    // of one payload with different paths parse it once. A malformed payload
                    // throws JsonException here, which the catch below turns into null.
                    doc = System.Text.Json.JsonDocument.Parse(jsonString);
                    _executionJsonDocCache[jsonString] = doc;
                }
                // A JsonElement is a view into its JsonDocument, so the cached document must stay
                // alive while current is in use.
                var current = doc.RootElement;

                // Fast path for simple property access (no dots)
                if (!jsonPath.Contains('.'))
                {
                    // A path with no dots is a single segment, resolved by
                    // ResolveSingleJsonSegment, which accepts a bare index, name[index] or a
                    // property name.
                    var result = ResolveSingleJsonSegment(current, jsonPath);
                    TryCacheJsonResult(key, result);
                    return result;
                }

                // Split path and navigate
                var parts = jsonPath.Split('.');
                // Each dot-separated part moves current one level down. Example: items[1].name on
                // {"items":[{"name":"a"},{"name":"b"}]} selects the items array, takes slot 1 and
                // then its name property, giving b.
                foreach (var part in parts)
                {
                    // A JSON null reached before the path ends stops the walk; a null at the very
                    // end is turned by JsonElementToString into the same text.
                    if (current.ValueKind == System.Text.Json.JsonValueKind.Null)
                    {
                        TryCacheJsonResult(key, "null");
                        return "null";
                    }

                    // Handle array access - check if this is an array index
                    if (part.Contains("[") || int.TryParse(part, out _))
                    {
                        // This is an array access: arrayName[0] or just 0
                        if (int.TryParse(part, out int index))
                        {
                            // Direct array access: [0]
                            if (current.ValueKind != System.Text.Json.JsonValueKind.Array)
                            {
                                // A purely numeric part, such as the 0 in data.0.id, indexes the
                                // current element only when that element is an array. A numeric
                                // part applied to an object is never tried as a property name.
                                TryCacheJsonResult(key, "null");
                                return "null";
                            }
                            // An index at or past the end, such as 3 on a three-element array,
                            // yields null.
                            if (index >= current.GetArrayLength())
                            {
                                TryCacheJsonResult(key, "null");
                                return "null";
                            }
                            current = current[index];
                            continue;
                        }

                        // Array property access: arrayName[0]
                        var arrayPart = part.Split('[', ']');
                        // Splitting name[2] on both brackets gives name, 2 and an empty trailing
                        // part, so element 1 holds the index text. If that text is not a number,
                        // as in name[x], the part falls through and is looked up as a literal
                        // property name.
                        if (arrayPart.Length >= 2 && int.TryParse(arrayPart[1], out index))
                        {
                            var arrayName = arrayPart[0];
                            // The named property must exist and be an array; an object or scalar
                            // under that name yields null, as does an index beyond its length.
                            if (!current.TryGetProperty(arrayName, out var arrayElement) ||
                                arrayElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                            {
                                TryCacheJsonResult(key, "null");
                                return "null";
                            }
                            if (index >= arrayElement.GetArrayLength())
                            {
                                TryCacheJsonResult(key, "null");
                                return "null";
                            }
                            current = arrayElement[index];
                            continue;
                        }
                    }

                    // Regular property access: propertyName
                    if (current.ValueKind != System.Text.Json.JsonValueKind.Object)
                    {
                        // Plain names apply only to objects; a name applied to an array or scalar
                        // yields null, as does a name the object lacks. Matching uses
                        // TryGetProperty, which is case-sensitive.
                        TryCacheJsonResult(key, "null");
                        return "null";
                    }
                    if (!current.TryGetProperty(part, out var element))
                    {
                        TryCacheJsonResult(key, "null");
                        return "null";
                    }
                    current = element;
                }

                // Fast string extraction
                var finalResult = JsonElementToString(current);
                // Strings come back unquoted and containers as raw JSON text. The result, like
                // each null outcome above, is cached under the payload-and-path key.
                TryCacheJsonResult(key, finalResult);
                return finalResult;
            }
            catch (System.Text.Json.JsonException jsonEx)
            {
                // Malformed JSON is logged and answered with null rather than thrown to the
                // script.
                LogError($"GetJsonKeyValue: JSON parsing error: {jsonEx.Message}");
                return "null";
            }
            catch (Exception ex)
            {
                LogError($"GetJsonKeyValue: Unexpected error: {ex.Message}");
                return "null";
            }
        }

        private static string ResolveSingleJsonSegment(JsonElement current, string segment)
        {
            // Applies the same rules as one step of the dotted walk in GetJsonKeyValue, but
            // converts the element to text itself instead of advancing current.
            if (current.ValueKind == JsonValueKind.Null)
            {
                return "null";
            }

            // Bare index: root["0"], import.parse("[1,2]")["0"], …
            if (int.TryParse(segment, out int bareIndex))
            {
                // A numeric segment is treated only as an array index, never as a property name.
                // Segment 1 on [10,20] yields 20, and on {"1":5} it yields null.
                if (current.ValueKind != JsonValueKind.Array || bareIndex >= current.GetArrayLength())
                {
                    return "null";
                }
                return JsonElementToString(current[bareIndex]);
            }

            if (segment.Contains("["))
            {
                // For a segment like list[0] the split yields list and 0; index text that is not a
                // number falls through to a literal property lookup.
                var arrayPart = segment.Split('[', ']');
                if (arrayPart.Length >= 2 && int.TryParse(arrayPart[1], out int index))
                {
                    if (!current.TryGetProperty(arrayPart[0], out var arrayElement) ||
                        arrayElement.ValueKind != JsonValueKind.Array ||
                        index >= arrayElement.GetArrayLength())
                    {
                        return "null";
                    }
                    return JsonElementToString(arrayElement[index]);
                }
            }

            if (current.ValueKind != JsonValueKind.Object)
            {
                return "null";
            }

            if (!current.TryGetProperty(segment, out var element))
            {
                return "null";
            }

            return JsonElementToString(element);
        }

        private static string JsonElementToString(JsonElement element)
        {
            // Strings lose their quotes, booleans and null become fixed words, and numbers keep
            // their raw text, so 1.50 stays 1.50 rather than being reformatted. Objects and arrays
            // come back as their JSON text.
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? "null",
                JsonValueKind.Number => element.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => "null",
                _ => element.GetRawText()
            };
        }

        // -----------------------------------------------------------------------
        // LOT structured JSON helpers (.lot JsonObject / JsonArray types)
        // -----------------------------------------------------------------------

        /// <summary>
        /// Read by path and return the target converted to its LOT read value.
        /// </summary>
        public string JsonGetMember(object json, params object[] path)
        {
            // Returns null when the source cannot be turned into a node, and on any exception,
            // which is logged. Otherwise whatever the walk reaches, container or scalar, goes
            // through JsonNodeToLotReadValue, whose string is the result.
            try
            {
                if (!TryGetJsonNode(json, out var root) || root == null)
                {
                    return null;
                }

                var current = WalkJsonPathSteps(root, path, out var terminalMissingKeyName);
                return JsonNodeToLotReadValue(current);
            }
            catch (Exception ex)
            {
                LogError($"JsonGetMember: {ex.Message}");
                return null;
            }
        }

        public object JsonGetMemberValue(object json, params object[] path)
        {
            try
            {
                if (!TryGetJsonNode(json, out var root) || root == null)
                {
                    return null;
                }

                var current = WalkJsonPathSteps(root, path, out var terminalMissingKeyName);

                // Containers are returned as nodes, the form JsonSetMember, JsonKeys and
                // LotIterate accept directly; scalars go through JsonNodeToLotReadValue.
                if (current is System.Text.Json.Nodes.JsonArray || current is System.Text.Json.Nodes.JsonObject)
                {
                    return current;
                }

                return JsonNodeToLotReadValue(current);
            }
            catch (Exception ex)
            {
                LogError($"JsonGetMemberValue: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Normalise native JSON key output into a nullable runtime value (null = JSON null / missing).
        /// </summary>
        public string JsonKeyAsLotValue(string s)
        {
            // The literal text null from GetJsonKeyValue marks missing keys and JSON null, so it
            // maps to a real null. A JSON string whose content is the word null maps the same way,
            // because its unquoted text is identical.
            if (s == null || s == "null")
            {
                return null;
            }

            return s;
        }

        /// <summary>
        /// Programmer-friendly string for <c>IF x IS "…"</c> and concatenation.
        /// </summary>
        public string JsonKeyAsLotString(string s)
        {
            // Uses the same mapping as JsonKeyAsLotValue, but to an empty string, so comparisons
            // and concatenation never see a null.
            if (s == null || s == "null")
            {
                return string.Empty;
            }

            return s;
        }

        public bool JsonHasKey(object json, object[] objectPath, string key)
        {
            try
            {
                // Returns false when the source is not JSON, when the walk along objectPath
                // reports a missing key, or when it reaches nothing or a non-object. It also
                // returns false when anything throws. Only the final object's own keys are tested,
                // not nested ones.
                if (!TryGetJsonNode(json, out var root) || root == null)
                {
                    return false;
                }

                var path = objectPath ?? System.Array.Empty<object>();
                var node = WalkJsonPathSteps(root, path, out var terminalMissingKeyName);
                if (terminalMissingKeyName != null || node == null)
                {
                    return false;
                }

                if (node is not System.Text.Json.Nodes.JsonObject obj)
                {
                    return false;
                }

                // ContainsKey is true for a key whose value is JSON null, so having a key and
                // reading a null are different questions.
                return obj.ContainsKey(key);
            }
            catch (Exception ex)
            {
                LogError($"JsonHasKey: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Set-by-path on a LOT JSON value (<c>jsonSetMember(path..., value)</c>).
        /// Mutates <paramref name="json"/> in place when it is already a <see cref="System.Text.Json.Nodes.JsonNode"/> and
        /// returns that same instance. Parses on first use when given a string / JsonElement / etc., and
        /// returns the parsed node — so callers must always assign the result back to the receiving
        /// variable (same contract as ARRAY / OBJECT append builtins). Intermediate path container
        /// is verified as the correct kind (object vs array).
        /// </summary>
        public object JsonSetMember(object json, object[] path, object value)
        {
            // Failure to obtain a writable node throws with TryParseJsonForWrite's reason, or with
            // a generic message when it gives none.
            if (!TryParseJsonForWrite(json, out var root, out var why))
            {
                throw new InvalidOperationException(why ?? "JsonSetMember: source is not valid JSON.");
            }

            var steps = path ?? System.Array.Empty<object>();
            // An empty or null path throws, so the root itself is never replaced through this
            // method.
            if (steps.Length == 0)
            {
                throw new InvalidOperationException("JsonSetMember: empty path.");
            }

            System.Text.Json.Nodes.JsonNode parent = root;
            // Every step except the last names an intermediate container. The kind of the
            // following step decides what to create when one is missing: an array before an index,
            // an object before a key.
            for (int i = 0; i < steps.Length - 1; i++)
            {
                var step = steps[i];
                bool nextIsIndex = IsJsonPathIndexStep(steps[i + 1]);

                if (TryGetJsonPathIndex(step, out int arrIdx))
                {
                    if (parent is not System.Text.Json.Nodes.JsonArray pa)
                    {
                        throw new InvalidOperationException("JsonSetMember: intermediate exists but is not a JSON array.");
                    }

                    // An index equal to Count extends the array by one new container; anything
                    // beyond that, or negative, throws. Example: the path items, 2, name on
                    // {"items":[{},{}]} appends an empty object at slot 2 and then sets its name.
                    if (arrIdx < 0 || arrIdx > pa.Count)
                    {
                        throw new InvalidOperationException($"JsonSetMember: array index {arrIdx} out of range.");
                    }

                    if (arrIdx == pa.Count)
                    {
                        var extended = nextIsIndex
                            ? (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonArray()
                            : new System.Text.Json.Nodes.JsonObject();
                        pa.Add(extended);
                    }

                    // A JSON null slot is replaced by a fresh container of the kind the next step
                    // needs. An existing non-null slot is kept and is checked as parent on the
                    // next pass or at the final step.
                    if (pa[arrIdx] == null)
                    {
                        pa[arrIdx] = nextIsIndex
                            ? (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonArray()
                            : new System.Text.Json.Nodes.JsonObject();
                    }

                    parent = pa[arrIdx];
                }
                else if (TryGetJsonPathKey(step, out var key))
                {
                    if (parent is not System.Text.Json.Nodes.JsonObject po)
                    {
                        throw new InvalidOperationException("JsonSetMember: intermediate exists but is not a JSON object.");
                    }

                    // A missing key gets a new container. An existing key is kept only if it
                    // already has the kind the next step needs; a null value or wrong kind throws
                    // instead of being overwritten, so existing data is never replaced mid-path.
                    if (!po.TryGetPropertyValue(key, out var child))
                    {
                        child = nextIsIndex
                            ? (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonArray()
                            : new System.Text.Json.Nodes.JsonObject();
                        po[key] = child;
                    }
                    else
                    {
                        // JsonObject can hold a JSON null either as a null reference or as a
                        // JsonValue of kind Null, so both forms are rejected.
                        if (child == null
                            || (child is System.Text.Json.Nodes.JsonValue jlit && jlit.GetValueKind() == System.Text.Json.JsonValueKind.Null))
                        {
                            throw new InvalidOperationException("JsonSetMember: intermediate is JSON null.");
                        }

                        if (nextIsIndex)
                        {
                            if (child is not System.Text.Json.Nodes.JsonArray)
                            {
                                throw new InvalidOperationException("JsonSetMember: intermediate exists but is not a JSON array.");
                            }
                        }
                        else if (child is not System.Text.Json.Nodes.JsonObject)
                        {
                            throw new InvalidOperationException("JsonSetMember: intermediate exists but is not a JSON object.");
                        }
                    }

                    parent = child;
                }
                else
                {
                    // Whether a step is an index or a key is decided by TryGetJsonPathIndex and
                    // TryGetJsonPathKey; a step that is neither aborts the write.
                    throw new InvalidOperationException("JsonSetMember: invalid path step.");
                }
            }

            var finalStep = steps[^1];
            // Unlike intermediate steps, a final index must already exist: it overwrites slot
            // finalIdx and cannot append, so index 2 on a two-element array throws.
            if (TryGetJsonPathIndex(finalStep, out int finalIdx))
            {
                if (parent is not System.Text.Json.Nodes.JsonArray fa)
                {
                    throw new InvalidOperationException("JsonSetMember: parent of index is not a JSON array.");
                }

                if (finalIdx < 0 || finalIdx >= fa.Count)
                {
                    throw new InvalidOperationException($"JsonSetMember: array index {finalIdx} out of range.");
                }

                fa[finalIdx] = ToJsonNode(value);
                return root;
            }

            if (!TryGetJsonPathKey(finalStep, out var finalKey))
            {
                throw new InvalidOperationException("JsonSetMember: invalid final path step.");
            }

            if (parent is not System.Text.Json.Nodes.JsonObject fo)
            {
                throw new InvalidOperationException("JsonSetMember: parent of key is not a JSON object.");
            }

            // A final key is added or overwritten, after the value goes through ToJsonNode.
            fo[finalKey] = ToJsonNode(value);
            return root;
        }

        /// <summary>
        /// Delete-by-path on a LOT JSON value (<c>jsonDeleteMember(path...)</c>).
        /// Mutates an in-place <see cref="System.Text.Json.Nodes.JsonNode"/> or returns the parsed node for
        /// string/JsonElement/etc. input. Removes the final object key or array slot when the
        /// container kinds match the path. Callers must assign the result back.
        /// </summary>
        public object JsonDeleteMember(object json, params object[] path)
        {
            // Steps through the path like JsonSetMember but creates nothing. A missing or null key
            // along the way returns the root untouched, while a wrong container kind or an
            // out-of-range index throws.
            if (!TryParseJsonForWrite(json, out var root, out var why))
            {
                throw new InvalidOperationException(why ?? "JsonDeleteMember: source is not valid JSON.");
            }

            var steps = path ?? System.Array.Empty<object>();
            if (steps.Length == 0)
            {
                throw new InvalidOperationException("JsonDeleteMember: empty path.");
            }

            System.Text.Json.Nodes.JsonNode parent = root;
            for (int i = 0; i < steps.Length - 1; i++)
            {
                var step = steps[i];
                if (TryGetJsonPathIndex(step, out int arrIdx))
                {
                    if (parent is not System.Text.Json.Nodes.JsonArray pa)
                    {
                        throw new InvalidOperationException("JsonDeleteMember: intermediate exists but is not a JSON array.");
                    }

                    if (arrIdx < 0 || arrIdx >= pa.Count)
                    {
                        throw new InvalidOperationException($"JsonDeleteMember: array index {arrIdx} out of range.");
                    }

                    // An element that exists but is JSON null becomes the parent and is rejected
                    // by the kind check at the next step.
                    parent = pa[arrIdx];
                }
                else if (TryGetJsonPathKey(step, out var key))
                {
                    if (parent is not System.Text.Json.Nodes.JsonObject po)
                    {
                        throw new InvalidOperationException("JsonDeleteMember: intermediate exists but is not a JSON object.");
                    }

                    if (!po.TryGetPropertyValue(key, out var child) || child == null)
                    {
                        // A missing key anywhere along the path means there is nothing to delete,
                        // so the unchanged root is returned without error.
                        return root;
                    }

                    parent = child;
                }
                else
                {
                    throw new InvalidOperationException("JsonDeleteMember: invalid path step.");
                }
            }

            var finalStep = steps[^1];
            if (TryGetJsonPathIndex(finalStep, out int finalIdx))
            {
                if (parent is not System.Text.Json.Nodes.JsonArray fa)
                {
                    throw new InvalidOperationException("JsonDeleteMember: parent of index is not a JSON array.");
                }

                if (finalIdx < 0 || finalIdx >= fa.Count)
                {
                    throw new InvalidOperationException($"JsonDeleteMember: array index {finalIdx} out of range.");
                }

                // RemoveAt shifts later elements down, so deleting index 0 of [a,b,c] leaves
                // [b,c].
                fa.RemoveAt(finalIdx);
                return root;
            }

            if (!TryGetJsonPathKey(finalStep, out var finalKey))
            {
                throw new InvalidOperationException("JsonDeleteMember: invalid final path step.");
            }

            if (parent is not System.Text.Json.Nodes.JsonObject fo)
            {
                throw new InvalidOperationException("JsonDeleteMember: parent of key is not a JSON object.");
            }

            // Remove on an absent key changes nothing and raises no error.
            fo.Remove(finalKey);
            return root;
        }

        public object BuildJsonArray(params object[] items)
        {
            // A null items array, or a call with no arguments, gives an empty array; LotSliceValue
            // relies on the latter for empty slices. Each item passes through ToJsonNode in order.
            var arr = new System.Text.Json.Nodes.JsonArray();
            if (items != null)
            {
                foreach (var item in items)
                {
                    arr.Add(ToJsonNode(item));
                }
            }

            return arr;
        }

        /// <summary>
        /// <c>json.keys(…)</c> on a document: non-null object target after the standard LOT walk.
        /// </summary>
        public string[] JsonKeys(object json, params object[] path)
        {
            // Unlike JsonGetMember, failures throw rather than return null: an unparsable source,
            // a step that reaches nothing, or a final target that is not an object. An empty path
            // lists the root's own keys.
            if (!TryGetJsonNode(json, out var root) || root == null)
            {
                throw new InvalidOperationException("JsonKeys: source is not valid JSON.");
            }

            System.Text.Json.Nodes.JsonNode current = root;
            foreach (var step in path ?? System.Array.Empty<object>())
            {
                current = StepJsonPathStep(current, step);
                if (current == null)
                {
                    throw new InvalidOperationException("JsonKeys: path does not resolve to an object.");
                }
            }

            if (current is not System.Text.Json.Nodes.JsonObject obj)
            {
                throw new InvalidOperationException("JsonKeys: target is not a JSON object.");
            }

            // Keys are copied in the object's enumeration order, which for JsonObject is the order
            // the properties were added or parsed.
            var keys = new string[obj.Count];
            int idx = 0;
            foreach (var prop in obj)
            {
                keys[idx++] = prop.Key;
            }

            return keys;
        }

        /// <summary>
        /// <c>json.keys(…).length</c> — avoids allocating a throwaway LOT object in the caller.
        /// </summary>
        public int JsonKeysLength(object json, params object[] path)
        {
            // Throws in exactly the cases where JsonKeys throws.
            return JsonKeys(json, path).Length;
        }

        /// <summary>
        /// <c>FOR v IN collection</c> — validates the source and returns a runtime enumerable (never iterates on NULL).
        /// </summary>
        public System.Collections.Generic.IEnumerable<object> LotIterate(object value)
        {
            // Checks run in a fixed order: array-like values, then strings, then JsonObject, then
            // any non-generic IDictionary. Anything else throws.
            if (value == null)
            {
                throw new InvalidOperationException("FOR … IN: source is NULL (not iterable).");
            }

            if (TryAsLotArray(value, out var arrList))
            {
                return arrList;
            }

            if (value is string str)
            {
                // Each UTF-16 char becomes its own string, so "ab" yields "a" and then "b".
                var chars = new object[str.Length];
                for (var i = 0; i < str.Length; i++)
                {
                    chars[i] = str[i].ToString();
                }
                return chars;
            }

            if (value is System.Text.Json.Nodes.JsonObject jo)
            {
                // An object iterates over its keys only, in property order.
                var keys = new System.Collections.Generic.List<object>(jo.Count);
                foreach (var kv in jo)
                {
                    keys.Add(kv.Key);
                }
                return keys;
            }

            if (value is System.Collections.IDictionary dict)
            {
                var keys = new System.Collections.Generic.List<object>();
                foreach (var k in dict.Keys)
                {
                    // Keys are turned into strings; a null key, where a dictionary allows one,
                    // stays null.
                    keys.Add(k?.ToString());
                }
                return keys;
            }

            throw new InvalidOperationException("FOR … IN: source is not an ARRAY, STRING, or OBJECT.");
        }

        // -----------------------------------------------------------------------
        // LOT structured ARRAY / runtime OBJECT helpers
        // -----------------------------------------------------------------------

        private bool TryAsLotArray(object value, out System.Collections.Generic.List<object> list)
        {
            // list is always assigned, even when false is returned, so callers may read it
            // unconditionally; on false it is empty.
            list = new System.Collections.Generic.List<object>();
            if (value == null)
            {
                return false;
            }

            if (value is System.Text.Json.Nodes.JsonArray ja)
            {
                foreach (var n in ja)
                {
                    // JsonArray elements are unwrapped to plain CLR values by FromJsonNodeValue,
                    // while IList and array elements are copied as they are.
                    list.Add(FromJsonNodeValue(n));
                }

                return true;
            }

            // Must not treat string as collection (char enumeration)
            if (value is string)
            {
                return false;
            }

            if (value is System.Collections.IList il)
            {
                foreach (var x in il)
                {
                    list.Add(x);
                }

                return true;
            }

            if (value is System.Array arr)
            {
                foreach (var x in arr)
                {
                    list.Add(x);
                }

                return true;
            }

            return false;
        }

        private static object FromJsonNodeValue(System.Text.Json.Nodes.JsonNode n)
        {
            if (n == null)
            {
                return null;
            }

            if (n is System.Text.Json.Nodes.JsonValue jv)
            {
                // JSON numbers become long when integral and in range, otherwise double: 7 gives
                // 7L and 2.5 gives 2.5. If neither conversion works, the number's text is
                // returned.
                switch (jv.GetValueKind())
                {
                    case System.Text.Json.JsonValueKind.String:
                        return jv.GetValue<string>();
                    case System.Text.Json.JsonValueKind.Number:
                        if (jv.TryGetValue<long>(out var l))
                        {
                            return l;
                        }

                        if (jv.TryGetValue<double>(out var d))
                        {
                            return d;
                        }

                        return jv.ToString();
                    case System.Text.Json.JsonValueKind.True:
                        return true;
                    case System.Text.Json.JsonValueKind.False:
                        return false;
                    case System.Text.Json.JsonValueKind.Null:
                        return null;
                }
            }

            // Objects, arrays and any value kind not listed above are returned as the node itself.
            return n;
        }

        private object LotArrayToRuntime(System.Collections.Generic.List<object> list)
        {
            // Always builds a new JsonArray, converting each element through ToJsonNode, so the
            // result shares no list with the input.
            var ja = new System.Text.Json.Nodes.JsonArray();
            foreach (var x in list)
            {
                ja.Add(ToJsonNode(x));
            }

            return ja;
        }

        private static bool LotValuesEqual(object a, object b)
        {
            // Null equals only null.
            if (a == null && b == null)
            {
                return true;
            }

            if (a == null || b == null)
            {
                return false;
            }

            if (a is bool x && b is bool y)
            {
                return x == y;
            }

            // Any two CLR numeric types compare by double value, so int 1, long 1 and double 1.0
            // are equal.
            if (IsLotNumeric(a) && IsLotNumeric(b))
            {
                return Convert.ToDouble(a) == Convert.ToDouble(b);
            }

            // Everything else compares by invariant-culture text, ordinally. String "1" equals int
            // 1 this way, and true equals the string "True".
            return string.Equals(
                Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture),
                Convert.ToString(b, System.Globalization.CultureInfo.InvariantCulture),
                StringComparison.Ordinal);
        }

        private static bool IsLotNumeric(object o)
        {
            // Only built-in numeric types count; numeric strings and JSON number nodes do not.
            return o is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;
        }

        public int LotLength(object value)
        {
            // Arrays count elements and objects count keys. Any other value falls back to the
            // length of its ConvertToString text, so a string counts characters.
            if (TryAsLotArray(value, out var arrList))
            {
                return arrList.Count;
            }

            if (value is System.Text.Json.Nodes.JsonObject jo)
            {
                return jo.Count;
            }

            return ConvertToString(value).Length;
        }

        public bool LotContains(object haystack, object needle)
        {
            // For arrays this tests element membership with LotValuesEqual, so [1,2] contains 2.0.
            // For anything else it is an ordinal substring test on the string forms.
            if (TryAsLotArray(haystack, out var arrList))
            {
                foreach (var item in arrList)
                {
                    if (LotValuesEqual(item, needle))
                    {
                        return true;
                    }
                }

                return false;
            }

            var t = ConvertToString(haystack);
            var n = ConvertToString(needle);
            return t.Contains(n, StringComparison.Ordinal);
        }

        public object LotSliceValue(object value, int start, int end)
        {
            if (TryAsLotArray(value, out var arrList))
            {
                // Bounds are clamped to 0..count and end is exclusive. Example: with five
                // elements, start -2 and end 10 clamp to 0 and 5 and copy all five, while start 3
                // and end 1 give an empty array.
                int count = arrList.Count;
                if (start < 0)
                {
                    start = 0;
                }

                if (end < 0)
                {
                    end = 0;
                }

                if (start > count)
                {
                    start = count;
                }

                if (end > count)
                {
                    end = count;
                }

                if (start >= end)
                {
                    return BuildJsonArray();
                }

                // GetRange copies the elements and LotArrayToRuntime wraps them in a new
                // JsonArray, so the slice never aliases the source list.
                return LotArrayToRuntime(arrList.GetRange(start, end - start));
            }

            // Values that are not arrays are sliced as text by LotSlice.
            return LotSlice(ConvertToString(value), start, end);
        }

        private System.Collections.Generic.List<object> RequireLotArray(object value, string method)
        {
            // method names the calling builtin in both error messages.
            if (value == null)
            {
                throw new InvalidOperationException(method + " on null is a runtime error.");
            }

            if (TryAsLotArray(value, out var list))
            {
                return list;
            }

            // A string is accepted when its text is a JSON array, such as "[1,2]"; any other
            // string throws.
            if (value is string s && TryParseJsonArrayText(s, out list))
            {
                return list;
            }

            throw new InvalidOperationException(method + " requires an array receiver.");
        }

        private static bool TryParseJsonArrayText(string text, out System.Collections.Generic.List<object> list)
        {
            list = new System.Collections.Generic.List<object>();
            var span = System.MemoryExtensions.Trim(System.MemoryExtensions.AsSpan(text));
            // Text that does not start with [ and end with ] after trimming is rejected without
            // calling the parser, so plain words like abc never raise a JsonException.
            if (span.Length < 2 || span[0] != '[' || span[^1] != ']')
            {
                return false;
            }

            try
            {
                // Brackets alone do not make a valid array: malformed content such as [1,,2]
                // returns false through the catch. Only JsonException is caught.
                if (System.Text.Json.Nodes.JsonNode.Parse(span.ToString()) is not System.Text.Json.Nodes.JsonArray ja)
                {
                    return false;
                }

                foreach (var n in ja)
                {
                    list.Add(FromJsonNodeValue(n));
                }

                return true;
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }

        public object LotToArray(object value, string nullContext = null)
        {
            if (value == null)
            {
                // nullContext, when given, replaces the default message entirely.
                throw new InvalidOperationException(
                    string.IsNullOrEmpty(nullContext)
                        ? "NULL cannot be converted AS ARRAY"
                        : nullContext);
            }

            if (value is System.Text.Json.Nodes.JsonArray)
            {
                // An existing JsonArray is returned as the same instance; every other accepted
                // input yields a new JsonArray.
                return value;
            }

            if (TryAsLotArray(value, out var list))
            {
                return LotArrayToRuntime(list);
            }

            if (value is string s && TryParseJsonArrayText(s, out var parsed))
            {
                return LotArrayToRuntime(parsed);
            }

            // The error shows strings verbatim and other values in invariant-culture form.
            var shown = value is string str
                ? str
                : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot convert '{shown}' to ARRAY");
        }

        /// <summary>
        /// Validate every element against a resolved scalar kind name; returns the (same) array instance.
        /// </summary>
        public object LotEnforceArrayOf(object value, string elementType, string variable)
        {
            // LotToArray always produces a JsonArray, so the TryAsLotArray call succeeds and
            // unwraps each element to a plain value before LotElementIs tests it. The first
            // failing element throws with its index, and no element is changed.
            var arr = LotToArray(value);
            TryAsLotArray(arr, out var list);
            for (int i = 0; i < list.Count; i++)
            {
                if (!LotElementIs(list[i], elementType))
                {
                    throw ArrayOfMismatch(variable, elementType, list[i], i);
                }
            }

            return arr;
        }

        /// <summary>
        /// ARRAY OF T assignment/append path — same reference when valid.
        /// </summary>
        public object LotArrayAppendTyped(object arr, object value, string elementType, string variable)
        {
            // The check runs before LotArrayAppend, so a rejected value is never added. The
            // reported index is the slot it would have filled: with three elements already
            // present, the error names element [3].
            if (!LotElementIs(value, elementType))
            {
                int idx = TryAsLotArray(arr, out var list) ? list.Count : 0;
                throw ArrayOfMismatch(variable, elementType, value, idx);
            }

            return LotArrayAppend(arr, value);
        }

        private static InvalidOperationException ArrayOfMismatch(
            string variable,
            string elementType,
            object element,
            int index)
        {
            // The exception is built but not thrown here; callers throw it. The message names the
            // declared type and variable, the position, the element's type from LotTypeName and
            // its value from FormatElementForError.
            return new InvalidOperationException(
                $"ARRAY OF {elementType} '{variable}': element [{index}] is {LotTypeName(element)} {FormatElementForError(element)}, not {elementType}");
        }

        private static string FormatElementForError(object element)
        {
            // Formats the value so its kind shows in the message: NULL, double-quoted strings,
            // upper-case TRUE or FALSE, and invariant-culture text for everything else.
            if (element == null)
            {
                return "NULL";
            }

            if (element is string s)
            {
                return $"\"{s}\"";
            }

            if (element is bool b)
            {
                return b ? "TRUE" : "FALSE";
            }

            return Convert.ToString(element, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }
    }
}
