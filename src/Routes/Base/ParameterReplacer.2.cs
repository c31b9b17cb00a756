/*
 * Builds the parameter dictionary for an incoming message and expands brace placeholders in query
 * or template text from it. CreateStandardParameters seeds payload, topic and timestamp keys, adds
 * caller overrides and raw payload bytes, then merges non-colliding top-level fields of a JSON
 * object payload as strings. ReplaceParameters runs its passes in a fixed order: secrets and
 * environment values, JSON path extraction, CSV columns, custom timestamp formats, plain {key} and
 * {key|url} tokens, and finally 1-based topic segments. Lookup failures log through Logger and
 * mostly leave an empty string where the token was. A separate converter turns a relaxed key/value
 * notation into JSON, and small tables describe the supported names.
 */
using TalroTix.Station;
using Newtonsoft.Json;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Collections.Frozen;
using System.Linq;

namespace TalroTix.Routes.Base
{
    /// <summary>
    /// All members are static and work only on their arguments, the read-only protected key set,
    /// and values fetched from EnvManager, ScriptManager and the clock.
    /// </summary>
    public static class ParameterReplacer
    {
        /// <summary>
        /// Suffix placed just before the closing brace to ask for percent-encoding via
        /// Uri.EscapeDataString, e.g. {topic|url} or {value.json.name|url}; tokens with this suffix
        /// never get SQL quote doubling.
        /// </summary>
        public const string UrlModifier = "|url";
        /// <summary>
        /// Payload fields merged from JSON objects must not overwrite parameters
        /// derived from the message topic or transport wrapper.
        /// </summary>
        private static readonly HashSet<string> ProtectedJsonFieldKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "payload",
            "payload.json",
            "payload_bytes",
            "value.json",
            "topic",
            "source_topic",
            "client_id",
            "timestamp",
            "timestamp.utc",
            "timestamp.unix",
            "timestamp.unix_ms",
            "timestamp.iso"
        };

        /// <summary>
        /// Returns a new dictionary on each call. The payload string is stored under four keys and
        /// the topic under two, so templates may use either name. Entries in additionalParams are
        /// copied afterwards and overwrite any standard key of the same name; a null dictionary is
        /// ignored. Because JSON fields are merged last and only for absent keys, caller values
        /// always win over payload fields.
        /// </summary>
        public static Dictionary<string, object> CreateStandardParameters(string payload, string topic, Dictionary<string, object> additionalParams = null)
        {
            // The clock is read once so all five timestamp keys describe the same instant.
            var now = DateTime.UtcNow;
            // timestamp and timestamp.iso share one format; timestamp.utc drops the T, the
            // milliseconds and the Z; the Unix values are whole seconds and milliseconds since the
            // epoch, stored as strings like the other keys.
            var parameters = new Dictionary<string, object>
            {
                ["payload"] = payload,
                ["payload.json"] = payload,
                ["value"] = payload,
                ["value.json"] = payload,
                ["topic"] = topic,
                ["source_topic"] = topic,
                ["timestamp"] = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["timestamp.utc"] = now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["timestamp.unix"] = new DateTimeOffset(now).ToUnixTimeSeconds().ToString(),
                ["timestamp.unix_ms"] = new DateTimeOffset(now).ToUnixTimeMilliseconds().ToString(),
                ["timestamp.iso"] = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            if (additionalParams != null)
            {
                foreach (var param in additionalParams)
                {
                    parameters[param.Key] = param.Value;
                }
            }

            // A payload_bytes entry supplied through additionalParams is kept as is, and no lookup
            // is made.
            if (!parameters.ContainsKey("payload_bytes"))
            {
                // Prefer the raw payload bytes stored for the topic; fall back to
                // the UTF-8 encoding of the decoded payload string.
                var rawPayload = string.IsNullOrEmpty(topic)
                    ? Array.Empty<byte>()
                    : TalroTix.LOT.ScriptManager.GetTopicPayloadBytes(topic);
                // Example: a topic whose stored bytes are non-empty keeps those bytes; an empty or
                // null topic, or an empty stored array, falls back to the UTF-8 bytes of payload,
                // and a null payload then gives an empty array.
                parameters["payload_bytes"] = rawPayload.Length > 0
                    ? rawPayload
                    : Encoding.UTF8.GetBytes(payload ?? "");
            }

            // Runs last so that the standard keys, caller overrides and payload_bytes are already
            // present and take precedence over same-named JSON fields.
            MergeJsonPayloadFields(parameters, payload);

            return parameters;
        }

        /// <summary>
        /// Adds each top-level field of a JSON object payload as a string parameter, e.g.
        /// {"part_id": 7, "ok": true} adds part_id = "7" and ok = "true", so plain {part_id} tokens
        /// work without a JSON path.
        /// </summary>
        private static void MergeJsonPayloadFields(Dictionary<string, object> parameters, string payload)
        {
            // Only text whose first non-blank character is an opening brace reaches the parser, so
            // plain-text payloads skip parsing entirely.
            if (string.IsNullOrWhiteSpace(payload) || !payload.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                // Parsing uses the Json.NET defaults, so ISO-looking strings arrive as Date tokens
                // and are reformatted by TokenToParameterValue.
                if (JToken.Parse(payload) is not JObject jsonObject)
                {
                    return;
                }

                // The protected-key check ignores case, so "Topic" or "PAYLOAD" is skipped, while
                // the existing-key check uses the dictionary's default case-sensitive comparer; a
                // field named "Value" is therefore added beside "value".
                foreach (var property in jsonObject.Properties())
                {
                    // Payload JSON must not be able to override topic-derived or
                    // standard parameters. Otherwise a telemetry packet with a "topic"
                    // field would silently rewrite the MQTT routing context. Only add
                    // non-colliding fields so existing keys keep their meaning.
                    if (ProtectedJsonFieldKeys.Contains(property.Name)
                        || parameters.ContainsKey(property.Name))
                    {
                        continue;
                    }

                    // Nested objects and arrays are stored as compact JSON text; every other token
                    // is flattened by TokenToParameterValue.
                    parameters[property.Name] = TokenToParameterValue(property.Value);
                }

                // The key "value" is always present from the standard keys, so the loop never sets
                // it; this step replaces it, including a caller-supplied value, when the payload's
                // own value field is a scalar. Example: payload {"value": 21.5} turns {value} into
                // "21.5", whereas {"value": [1,2]} leaves {value} as the whole payload text.
                if (jsonObject.TryGetValue("value", out var valueToken)
                    && valueToken.Type != JTokenType.Object
                    && valueToken.Type != JTokenType.Array)
                {
                    parameters["value"] = TokenToParameterValue(valueToken);
                }
            }
            catch (JsonReaderException)
            {
                // Invalid JSON is expected for plain-text payloads.
            }
        }

        /// <summary>
        /// Converts a JSON token to the string form used for parameters, with invariant culture for
        /// numbers: 3 becomes "3", 2.5 becomes "2.5", true becomes "true" and null becomes "". A
        /// Date token with unspecified kind is taken as UTC and others are converted to UTC, then
        /// printed as yyyy-MM-ddTHH:mm:ss.fffZ. Objects and arrays print as single-line JSON.
        /// </summary>
        private static string TokenToParameterValue(JToken token)
        {
            return token.Type switch
            {
                JTokenType.String => token.Value<string>() ?? "",
                JTokenType.Integer => token.Value<long>().ToString(CultureInfo.InvariantCulture),
                JTokenType.Float => token.Value<double>().ToString(CultureInfo.InvariantCulture),
                JTokenType.Boolean => token.ToString().ToLowerInvariant(),
                JTokenType.Null => "",
                JTokenType.Date => (token.ToObject<DateTime>() is var date && date.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(date, DateTimeKind.Utc)
                        : date.ToUniversalTime()).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                JTokenType.Object or JTokenType.Array => token.ToString(Formatting.None),
                _ => token.ToString()
            };
        }

        /// <summary>
        /// Expands placeholders in query and returns the new text; null or empty input comes back
        /// unchanged. Each pass works on the text left by the previous ones, which is why the
        /// special patterns run before plain {key} replacement and topic segments run last.
        /// escapeSqlQuotes doubles single quotes in substituted values, so O'Neil becomes O''Neil;
        /// urlEncodeStructuredValues percent-encodes objects and arrays pulled out by JSON paths.
        /// </summary>
        public static string ReplaceParameters(string query, Dictionary<string, object> parameters, bool escapeSqlQuotes = true, bool urlEncodeStructuredValues = false)
        {
            if (string.IsNullOrEmpty(query))
                return query;

            string replacedQuery = query;

            // Handle secret parameters: {secret.keyname}
            var secretRegex = new Regex(@"{secret\.([A-Za-z0-9_\-]+)}");
            // Secrets and environment values are resolved even when no parameters are given, and
            // they are inserted without quote doubling or URL encoding. Names are limited to
            // letters, digits, underscore and hyphen.
            replacedQuery = secretRegex.Replace(replacedQuery, match =>
            {
                string key = match.Groups[1].Value;
                string secretValue = EnvManager.GetSecret(key);
                // A null lookup result removes the token instead of leaving it in the text.
                return secretValue ?? "";
            });

            // Handle environment parameters: {env.keyname}
            var envRegex = new Regex(@"{env\.([A-Za-z0-9_\-]+)}");
            // This pass runs on the output of the secret pass, so an {env.name} token that appears
            // inside a secret value is expanded too.
            replacedQuery = envRegex.Replace(replacedQuery, match =>
            {
                string key = match.Groups[1].Value;
                string envValue = EnvManager.GetEnv(key);
                return envValue ?? "";
            });

            // With no message parameters only secrets and environment values are filled; every
            // other token, including custom {timestamp.HH} formats, stays as written.
            if (parameters == null || parameters.Count == 0)
                return replacedQuery;

            // Handle JSON path extraction for JSON parameters BEFORE general parameter replacement
            // This prevents general replacement from interfering with JSON path parsing
            replacedQuery = HandleJsonPathExtraction(replacedQuery, parameters, escapeSqlQuotes, urlEncodeStructuredValues);

            // Handle CSV parsing for all parameters BEFORE general parameter replacement
            // This prevents general replacement from interfering with CSV path parsing
            replacedQuery = HandleCsvParsing(replacedQuery, parameters, escapeSqlQuotes);

            // Handle custom timestamp formats before general replacement since they're dynamic
            replacedQuery = HandleCustomTimestampFormats(replacedQuery);

            // Now perform general parameter replacement
            foreach (var param in parameters.OrderByDescending(p => p.Key.Length))
            {
                // Keys are applied longest first, and each Replace works on the result of the
                // previous one. A null value becomes an empty string; byte arrays and other
                // objects insert their ToString output. The |url form is replaced before the plain
                // form and is percent-encoded without quote doubling.
                string paramValue = param.Value?.ToString() ?? "";

                // Replace URL-encoded versions with modifier: {paramName|url}
                replacedQuery = replacedQuery.Replace("{" + param.Key + UrlModifier + "}", Uri.EscapeDataString(paramValue));
                // Replace regular versions: {paramName}
                replacedQuery = replacedQuery.Replace("{" + param.Key + "}", escapeSqlQuotes ? paramValue.Replace("'", "''") : paramValue);
            }

            // Handle topic position parsing for source_topic parameter
            var topicParameters = parameters;
            // Topic segments are inserted after this loop, so when quote escaping is on they are
            // cut from a copy whose source_topic already has doubled quotes; the caller's
            // dictionary is left unchanged.
            if (escapeSqlQuotes && parameters.TryGetValue("source_topic", out var sourceTopic) && sourceTopic != null)
            {
                topicParameters = new Dictionary<string, object>(parameters)
                {
                    ["source_topic"] = sourceTopic.ToString().Replace("'", "''")
                };
            }
            // Example: source_topic plant/machines/m1 turns {topic.2} into machines.
            replacedQuery = HandleTopicPositionParsing(replacedQuery, topicParameters);

            return replacedQuery;
        }

        /// <summary>
        /// Replaces {name.json.path} tokens by reading the parameter name + ".json" (so
        /// {value.json.a.b} reads value.json), parsing it and walking path. The name part is one
        /// word without dots, and a bare {value.json} has no path and is left to the general pass.
        /// Every failure, whether a missing or null parameter, unparsable JSON or a missing path
        /// step, logs and yields an empty string.
        /// </summary>
        private static string HandleJsonPathExtraction(string query, Dictionary<string, object> parameters, bool escapeSqlQuotes = true, bool urlEncodeStructuredValues = false)
        {
            // Regex to match JSON path patterns: {parameter.json.path.to.property} or {parameter.json.path|url}
            var regex = new Regex(@"{(\w+)\.json\.([^}]+)}");
            return regex.Replace(query, match =>
            {
                string paramName = match.Groups[1].Value;
                string path = match.Groups[2].Value;

                // Check for URL modifier: {parameter.json.path|url}
                bool urlEncode = path.EndsWith(UrlModifier, StringComparison.Ordinal);
                // The |url suffix is captured inside the path group, so it is cut off here before
                // the path is split on dots; a.b|url becomes a.b.
                if (urlEncode)
                {
                    path = path[..^UrlModifier.Length];
                }

                // Look up the parameter with the .json suffix (e.g. "value.json", "payload.json")
                if (!parameters.TryGetValue(paramName + ".json", out var jsonValue) || jsonValue == null)
                {
                    // LogEventAsync is waited on synchronously here and elsewhere, so the
                    // replacement blocks until each log call finishes.
                    Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(HandleJsonPathExtraction), $"JSON parameter '{paramName}.json' not found or null").Wait();
                    // A missing base parameter removes the token, so a dictionary without the
                    // .json keys yields empty strings for every JSON path.
                    return "";
                }

                try
                {
                    // Parse the JSON string
                    using var reader = new JsonTextReader(new StringReader(jsonValue.ToString()))
                    {
                        // Date-like strings stay as their original text, so an extracted timestamp
                        // keeps the exact characters from the payload.
                        DateParseHandling = DateParseHandling.None
                    };
                    var jTokenValue = JToken.ReadFrom(reader);

                    // Navigate the path
                    string output = ExtractJsonValue(jTokenValue, path, out bool isStructuredValue);

                    // Precedence: an explicit |url wins, then structured encoding when requested;
                    // in both cases single quotes are not doubled.
                    if (urlEncode)
                    {
                        return Uri.EscapeDataString(output ?? "");
                    }

                    // Structured means an object or array only, so with urlEncodeStructuredValues
                    // a path ending on {"a":1} yields %7B%22a%22%3A1%7D.
                    if (isStructuredValue && urlEncodeStructuredValues)
                    {
                        return Uri.EscapeDataString(output ?? "");
                    }

                    // Plain result: scalars as invariant text and containers as compact JSON, with
                    // single quotes doubled when escapeSqlQuotes is set.
                    return escapeSqlQuotes ? (output?.Replace("'", "''") ?? "") : (output ?? "");
                }
                catch (JsonReaderException ex)
                {
                    // Parse errors are logged separately from path or formatting errors so the
                    // message names the failing stage; both remove the token.
                    Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(HandleJsonPathExtraction), $"Failed to parse JSON for '{paramName}.json': {ex.Message}").Wait();
                    return "";
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(HandleJsonPathExtraction), $"Failed to extract JSON path '{path}' from '{paramName}.json': {ex.Message}").Wait();
                    return "";
                }
            });
        }

        /// <summary>
        /// Convenience overload that discards the structured flag.
        /// </summary>
        private static string ExtractJsonValue(JToken token, string path)
        {
            return ExtractJsonValue(token, path, out _);
        }

        /// <summary>
        /// Walks path one dot-separated segment at a time: a segment that parses as an int indexes
        /// an array, any other segment looks up an object property by exact, case-sensitive name.
        /// Example: items.0.name on {"items":[{"name":"A"}]} gives "A". A numeric segment on an
        /// object fails even if the object has a property of that name, as do negative or
        /// out-of-range indexes; each failure logs and returns "" with isStructured false.
        /// </summary>
        private static string ExtractJsonValue(JToken token, string path, out bool isStructured)
        {
            isStructured = false;
            // An empty path formats the whole token.
            if (string.IsNullOrEmpty(path))
                return TokenToExtractedString(token, out isStructured);

            string[] pathParts = path.Split('.');
            JToken current = token;

            foreach (string part in pathParts)
            {
                if (current == null)
                    return "";

                // Handle array indexing (e.g., "0", "1", etc.)
                if (int.TryParse(part, out int index))
                {
                    if (current is JArray array && index >= 0 && index < array.Count)
                    {
                        current = array[index];
                    }
                    else
                    {
                        Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(ExtractJsonValue), $"Array index {index} is out of range or token is not an array").Wait();
                        return "";
                    }
                }
                else
                {
                    // Handle object property access
                    if (current is JObject obj && obj.TryGetValue(part, out JToken value))
                    {
                        current = value;
                    }
                    else
                    {
                        Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(ExtractJsonValue), $"Property '{part}' not found in JSON object").Wait();
                        return "";
                    }
                }
            }

            // A path that ends on a JSON null yields an empty string, while going past it fails
            // the object or array test above.
            return TokenToExtractedString(current, out isStructured);
        }

        /// <summary>
        /// isStructured is set before the null check, so a null token reports false and returns "".
        /// Containers print as compact JSON; values use invariant culture, so 1.5 stays "1.5" on
        /// any machine locale and a JSON string comes out without its quotes.
        /// </summary>
        private static string TokenToExtractedString(JToken token, out bool isStructured)
        {
            isStructured = token is JContainer;

            if (token == null)
                return "";

            if (token is JContainer container)
                return container.ToString(Formatting.None);

            if (token is JValue value)
                return value.ToString(CultureInfo.InvariantCulture);

            return token.ToString();
        }

        /// <summary>
        /// Replaces {name.csv.N} with field N, counting from 0, of the parameter name + ".json",
        /// which holds the raw payload text. Example: payload 12, "a,b", x with {value.csv.1} gives
        /// a,b. A missing parameter, an index too large for int or an out-of-range column logs and
        /// produces an empty string; quotes in the result are doubled when escapeSqlQuotes is set.
        /// </summary>
        private static string HandleCsvParsing(string query, Dictionary<string, object> parameters, bool escapeSqlQuotes = true)
        {
            // Regex to match CSV parsing patterns: {parameter.csv.index}
            var regex = new Regex(@"{(\w+)\.csv\.(\d+)}");
            return regex.Replace(query, match =>
            {
                string paramName = match.Groups[1].Value;
                string indexStr = match.Groups[2].Value;

                // Look up the parameter with the .json suffix (e.g. "value.json", "payload.json")
                if (!parameters.TryGetValue(paramName + ".json", out var csvValue) || csvValue == null)
                {
                    Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(HandleCsvParsing), $"Base parameter '{paramName}.json' not found or null").Wait();
                    return "";
                }

                // The pattern only admits digits, so parsing fails only when the number overflows
                // int, as in {value.csv.99999999999}.
                if (!int.TryParse(indexStr, out int index))
                {
                    Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(HandleCsvParsing), $"Invalid CSV index: {indexStr}").Wait();
                    return "";
                }

                try
                {
                    // The stored object is read through ToString, so a non-string value is split
                    // by its text form.
                    string extractedValue = ExtractCsvValue(csvValue.ToString(), index);
                    return escapeSqlQuotes ? (extractedValue?.Replace("'", "''") ?? "") : (extractedValue ?? "");
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(HandleCsvParsing), $"Failed to extract CSV value at index {index}: {ex.Message}").Wait();
                    return "";
                }
            });
        }

        /// <summary>
        /// Empty input yields "" without logging; otherwise any index outside 0 to count-1 logs a
        /// warning. A line with no commas has one field, so only index 0 succeeds.
        /// </summary>
        private static string ExtractCsvValue(string csvString, int index)
        {
            if (string.IsNullOrEmpty(csvString))
                return "";

            // Simple CSV parsing that handles quoted values and escaped commas
            var values = ParseCsvLine(csvString);

            if (index >= 0 && index < values.Count)
            {
                return values[index];
            }

            Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(ExtractCsvValue), $"CSV index {index} is out of range for CSV with {values.Count} values").Wait();
            return "";
        }

        /// <summary>
        /// Single pass over the characters: a backslash makes the next character literal, a double
        /// quote toggles quoted mode, and a comma outside quotes ends the field; each field is
        /// trimmed, even spaces that were inside quotes. Example: a, "b,c", d\,e gives the fields
        /// "a", "b,c" and "d,e". A trailing comma adds an empty last field, an unclosed quote runs
        /// to the end, and a lone trailing backslash is dropped.
        /// </summary>
        private static List<string> ParseCsvLine(string csvLine)
        {
            var values = new List<string>();
            var currentValue = new StringBuilder();
            bool inQuotes = false;
            bool escapeNext = false;

            for (int i = 0; i < csvLine.Length; i++)
            {
                char c = csvLine[i];

                if (escapeNext)
                {
                    currentValue.Append(c);
                    escapeNext = false;
                    continue;
                }

                if (c == '\\')
                {
                    escapeNext = true;
                    continue;
                }

                if (c == '"')
                {
                    // Quote characters are never copied, so a doubled quote inside a quoted field
                    // toggles twice and adds nothing; a literal quote needs a backslash before it.
                    inQuotes = !inQuotes;
                    continue;
                }

                if (c == ',' && !inQuotes)
                {
                    values.Add(currentValue.ToString().Trim());
                    currentValue.Clear();
                    continue;
                }

                currentValue.Append(c);
            }

            // Add the last value
            values.Add(currentValue.ToString().Trim());

            return values;
        }

        /// <summary>
        /// Maps the tokens {payload.json} and {payload} to the value.json parameter and {topic} to
        /// source_topic, inserting the text without quote doubling or encoding; a key present with
        /// a null value turns its tokens into empty strings.
        /// </summary>
        private static string HandleSynonyms(string query, Dictionary<string, object> parameters)
        {
            string result = query;

            // Handle synonyms for common parameters
            if (parameters.TryGetValue("value.json", out var jsonValue))
            {
                result = result.Replace("{payload.json}", jsonValue?.ToString() ?? "");
                result = result.Replace("{payload}", jsonValue?.ToString() ?? "");
            }

            if (parameters.TryGetValue("source_topic", out var topicValue))
            {
                result = result.Replace("{topic}", topicValue?.ToString() ?? "");
            }

            return result;
        }

        /// <summary>
        /// Splits source_topic on slashes and replaces {topic.N}, counting from 1. Example:
        /// plant/machines/m1 gives plant for {topic.1} and m1 for {topic.3}, while {topic.0} or
        /// {topic.4} logs and becomes empty. Without a source_topic the text is returned unchanged
        /// and every {topic.N} stays. Empty segments count, so a leading slash makes {topic.1}
        /// empty.
        /// </summary>
        private static string HandleTopicPositionParsing(string query, Dictionary<string, object> parameters)
        {
            // Check if we have source_topic parameter available
            if (!parameters.TryGetValue("source_topic", out var sourceTopicValue) || sourceTopicValue == null)
            {
                return query;
            }

            string topic = sourceTopicValue.ToString();
            string[] topicParts = topic.Split('/');

            // Handle {topic.N} where N is 1-based index
            var topicRegex = new Regex(@"{topic\.(\d+)}");
            // Each half of a {topic.2}_{topic.3} pair is a {topic.N} token on its own, so on
            // plant/machines/m1 it becomes machines_m1.
            string result = topicRegex.Replace(query, match =>
            {
                if (int.TryParse(match.Groups[1].Value, out int position))
                {
                    int index = position - 1; // Convert to 0-based index

                    if (index >= 0 && index < topicParts.Length)
                    {
                        return topicParts[index];
                    }
                    else
                    {
                        Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(HandleTopicPositionParsing), $"Topic position {position} is out of range for topic '{topic}' with {topicParts.Length} parts").Wait();
                        return "";
                    }
                }

                // Digits beyond int range fail TryParse and keep the token unchanged.
                return match.Value; // Return original if parsing fails
            });

            // Handle {topic.N}_{topic.M} for combining topic parts (e.g., machines_machine1)
            var combinedRegex = new Regex(@"{topic\.(\d+)}_{topic\.(\d+)}");
            result = combinedRegex.Replace(result, match =>
            {
                if (int.TryParse(match.Groups[1].Value, out int pos1) &&
                    int.TryParse(match.Groups[2].Value, out int pos2))
                {
                    // Positions are converted to array indexes as in the single-token pass; both
                    // must be in range or the whole pair becomes empty.
                    int index1 = pos1 - 1;
                    int index2 = pos2 - 1;

                    if (index1 >= 0 && index1 < topicParts.Length &&
                        index2 >= 0 && index2 < topicParts.Length)
                    {
                        return topicParts[index1] + "_" + topicParts[index2];
                    }
                    else
                    {
                        Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(HandleTopicPositionParsing), $"Combined topic positions {pos1}_{pos2} are out of range for topic '{topic}' with {topicParts.Length} parts").Wait();
                        return "";
                    }
                }

                return match.Value; // Return original if parsing fails
            });

            return result;
        }

        /// <summary>
        /// Turns a relaxed object notation into JSON text in one character scan: a CLEAN: prefix in
        /// any case is removed, bare keys are wrapped in quotes, semicolons become commas, and bare
        /// values after a colon are quoted unless they read as numbers. Example: CLEAN:{id: 42;
        /// name: abc} becomes {"id": 42, "name": "abc"}. Whitespace and already quoted text are
        /// copied unchanged.
        /// </summary>
        public static string ConvertCleanJsonToProperJson(string cleanJson)
        {
            try
            {
                // Simple approach: manually construct JSON by adding quotes around unquoted keys
                // while preserving values as-is

                // Remove CLEAN prefix if present
                if (cleanJson.StartsWith("CLEAN:", StringComparison.OrdinalIgnoreCase))
                {
                    // Six is the length of CLEAN:; the remainder is trimmed, so spaces after the
                    // prefix are dropped.
                    cleanJson = cleanJson.Substring(6).Trim();
                }

                // Build the result character by character
                var result = new StringBuilder();
                int i = 0;
                // While inString is set every character is copied as is until the next double
                // quote.
                bool inString = false;
                // inKey is set by an opening bracket, comma or semicolon and cleared by a colon or
                // closing bracket; only while it is set is a bare word quoted as a key, so bare
                // words in an array such as [abc, def] are quoted too.
                bool inKey = false;

                while (i < cleanJson.Length)
                {
                    char c = cleanJson[i];

                    if (c == '"')
                    {
                        result.Append(c);
                        inString = !inString;
                        i++;
                    }
                    else if (inString)
                    {
                        result.Append(c);
                        i++;
                    }
                    else if (c == '{' || c == '[')
                    {
                        result.Append(c);
                        inKey = true;
                        i++;
                    }
                    else if (c == '}' || c == ']')
                    {
                        result.Append(c);
                        inKey = false;
                        i++;
                    }
                    else if (c == ':')
                    {
                        // After the colon the whitespace is copied, then the next character
                        // decides: a quote, bracket or true/false/null literal is left to the main
                        // loop, which copies literal letters unchanged because inKey is now false;
                        // anything else is collected as a bare value.
                        result.Append(c);
                        inKey = false;
                        i++;

                        // Now collect the value
                        while (i < cleanJson.Length && char.IsWhiteSpace(cleanJson[i]))
                        {
                            result.Append(cleanJson[i]);
                            i++;
                        }

                        if (i < cleanJson.Length)
                        {
                            char nextChar = cleanJson[i];

                            if (nextChar == '"')
                            {
                                // Already quoted value, let the main loop handle it
                                continue;
                            }
                            else if (nextChar == '{')
                            {
                                // Nested object, let the main loop handle it
                                continue;
                            }
                            else if (nextChar == '[')
                            {
                                // Array, let the main loop handle it
                                continue;
                            }
                            else if (i + 4 <= cleanJson.Length && cleanJson.Substring(i, 4) == "true" ||
                                     i + 5 <= cleanJson.Length && cleanJson.Substring(i, 5) == "false" ||
                                     i + 4 <= cleanJson.Length && cleanJson.Substring(i, 4) == "null")
                            {
                                // Boolean/null literals, let the main loop handle them
                                continue;
                            }
                            else
                            {
                                // Unquoted value, collect until , ; } or ]
                                var valueBuilder = new StringBuilder();
                                // braceDepth lets a bare value contain nested brackets; only a
                                // closing bracket at depth 0 ends it, and that bracket is left for
                                // the main loop to copy.
                                int braceDepth = 0; // Track nested braces/brackets within the value
                                bool inValueString = false; // Track if we're inside a string value (already quoted)

                                while (i < cleanJson.Length)
                                {
                                    char vc = cleanJson[i];

                                    // Check if we're at the start of a string value (it should be quoted already, but preserve it)
                                    if (vc == '"' && !inValueString)
                                    {
                                        // This is the start of a string value - preserve it as-is
                                        inValueString = true;
                                        // A quote inside a bare value opens a span copied through
                                        // to the next quote, so commas, semicolons and brackets in
                                        // it do not end the value.
                                        valueBuilder.Append(vc);
                                        i++;
                                        continue;
                                    }

                                    // If we're inside a string, append everything until closing quote
                                    if (inValueString)
                                    {
                                        valueBuilder.Append(vc);
                                        if (vc == '"')
                                        {
                                            inValueString = false;
                                        }
                                        i++;
                                        continue;
                                    }

                                    // Track nested structures to avoid stopping at commas inside nested objects/arrays
                                    if (vc == '{' || vc == '[')
                                    {
                                        braceDepth++;
                                    }
                                    else if (vc == '}' || vc == ']')
                                    {
                                        if (braceDepth == 0)
                                        {
                                            // This is the end of the value or enclosing structure
                                            break;
                                        }
                                        braceDepth--;
                                    }

                                    // Only stop at commas/semicolons if we're at depth 0 (not inside nested structures)
                                    if (braceDepth == 0)
                                    {
                                        // A comma ends the value
                                        if (vc == ',')
                                        {
                                            // The comma or semicolon is not consumed here; the
                                            // main loop then copies the comma or rewrites the
                                            // semicolon.
                                            break;
                                        }
                                        // A semicolon also ends the value; the main loop converts it to a comma
                                        else if (vc == ';')
                                        {
                                            break;
                                        }
                                    }

                                    valueBuilder.Append(vc);
                                    i++;
                                }

                                string unquotedValue = valueBuilder.ToString().Trim();

                                // Check if it's a number (integer or float)
                                bool isNumber = (long.TryParse(unquotedValue, out _) || double.TryParse(unquotedValue, out _)) &&
                                               !(unquotedValue.Length > 1 && unquotedValue.StartsWith('0') && unquotedValue[1] != '.');

                                // A trimmed value counts as a number when it parses as long or
                                // double and has no leading zero before another digit: 42 and 0.5
                                // stay bare, 007 becomes "007", and text such as abc or 12ab is
                                // quoted.
                                if (isNumber)
                                {
                                    // Numeric value, don't quote
                                    result.Append(unquotedValue);
                                }
                                else
                                {
                                    // String value, quote it
                                    result.Append('"');
                                    // An empty bare value is quoted as well, so {a: } becomes
                                    // {"a": ""}.
                                    result.Append(unquotedValue);
                                    result.Append('"');
                                }
                            }
                        }
                    }
                    else if (c == ',')
                    {
                        // A separator turns key quoting back on for the next bare word.
                        result.Append(c);
                        inKey = true;
                        i++;
                    }
                    else if (c == ';')
                    {
                        // Convert semicolon to comma for JSON serialization
                        result.Append(',');
                        inKey = true;
                        i++;
                    }
                    else
                    {
                        // Check if this is an unquoted key
                        if (inKey && (char.IsLetter(c) || c == '_' || c == '@'))
                        {
                            // Start of an unquoted key
                            result.Append('"');
                            // A key starts with a letter, underscore or @ and runs over letters,
                            // digits, underscores and @; a hyphen or dot ends the quoted part.
                            while (i < cleanJson.Length && (char.IsLetterOrDigit(cleanJson[i]) || cleanJson[i] == '_' || cleanJson[i] == '@'))
                            {
                                result.Append(cleanJson[i]);
                                i++;
                            }
                            result.Append('"');
                        }
                        else
                        {
                            // Anything else, such as whitespace, a digit where a key would start,
                            // or the letters of a true/false/null literal, is copied unchanged.
                            result.Append(c);
                            i++;
                        }
                    }
                }

                string resultStr = result.ToString();

                // Validate the JSON to catch errors early
                try
                {
                    // The parse is only a check: the converted text is returned whether or not it
                    // is valid JSON, and a warning with both input and output is logged when it is
                    // not.
                    var testResult = JsonConvert.DeserializeObject<JToken>(resultStr);
                    return resultStr;
                }
                catch (JsonReaderException jsonEx)
                {
                    Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(ConvertCleanJsonToProperJson), $"JSON validation failed: {jsonEx.Message}. Input: {cleanJson}. Result: {resultStr}").Wait();
                    return resultStr; // Return the result even if validation fails
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including a null input failing at the prefix test, logs an
                // error and returns the input, already without its CLEAN: prefix if that step had
                // run.
                Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(ConvertCleanJsonToProperJson), $"Error converting CLEAN JSON: {ex.Message}").Wait();
                return cleanJson; // Return original on error
            }
        }

        /// <summary>
        /// Replaces {timestamp.fmt} with the current UTC time formatted by the .NET custom format
        /// string fmt in invariant culture, e.g. {timestamp.HH} gives the hour as two digits. The
        /// names utc, unix, unix_ms and iso, with or without |url, are returned untouched for the
        /// general pass. A format that .NET rejects logs a warning and keeps the token. Each token
        /// reads the clock again, so it may differ slightly from the standard timestamp keys.
        /// </summary>
        private static string HandleCustomTimestampFormats(string query)
        {
            // Regex to match timestamp patterns: {timestamp.format}
            var regex = new Regex(@"{timestamp\.([^}]+)}");
            return regex.Replace(query, match =>
            {
                string format = match.Groups[1].Value;
                string baseFormat = format.EndsWith(UrlModifier, StringComparison.Ordinal) ? format[..^UrlModifier.Length] : format;

                // Handle standard timestamp formats
                if (baseFormat == "utc" || baseFormat == "unix" || baseFormat == "unix_ms" || baseFormat == "iso")
                {
                    // These are already handled by the standard parameter replacement
                    return match.Value;
                }

                // Handle custom C# DateTime format strings
                try
                {
                    var now = DateTime.UtcNow;
                    return now.ToString(format, CultureInfo.InvariantCulture);
                }
                catch (FormatException ex)
                {
                    Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, nameof(ParameterReplacer), nameof(HandleCustomTimestampFormats), $"Invalid timestamp format '{format}': {ex.Message}").Wait();
                    return match.Value; // Return original if format is invalid
                }
            });
        }

        // Helper method to get available parameters and their synonyms
        public static Dictionary<string, string[]> GetSupportedParameters()
        {
            // Each key maps to the names IsSupportedParameter accepts as its synonyms; a new
            // dictionary is built on every call, so callers may modify it freely.
            return new Dictionary<string, string[]>
            {
                ["value.json"] = new[] { "payload.json", "payload" },
                ["source_topic"] = new[] { "topic" },
                ["timestamp"] = new[] { "timestamp" }
            };
        }

        public static Dictionary<string, string> GetParameterDocumentation()
        {
            // Descriptive text only; none of the replacement passes here reads this table.
            return new Dictionary<string, string>
            {
                ["value.json"] = "JSON payload from MQTT message (synonyms: {payload.json}, {payload})",
                ["value.json.key"] = "Extract specific key from JSON payload (e.g., {value.json.part_id})",
                ["value.json.key.nested"] = "Extract nested object values (e.g., {value.json.user.address.city})",
                ["value.json.array.0.key"] = "Extract from array elements (e.g., {value.json.items.0.name})",
                ["value.csv.0"] = "Extract CSV value at specific position (e.g., {value.csv.0} for first column)",
                ["payload.json.key"] = "Extract specific key from payload JSON (synonym for value.json.key)",
                ["payload.csv.0"] = "Extract CSV value from payload (synonym for value.csv.0)",
                ["source_topic"] = "Source MQTT topic (synonyms: {topic})",
                ["timestamp"] = "Current timestamp in ISO 8601 format (synonyms: {timestamp.iso})",
                ["timestamp.utc"] = "Current timestamp in UTC format (yyyy-MM-dd HH:mm:ss)",
                ["timestamp.unix"] = "Current timestamp as Unix seconds",
                ["timestamp.unix_ms"] = "Current timestamp as Unix milliseconds",
                ["topic.N"] = "Nth part of the source topic (1-based index, e.g., {topic.1} for first part)",
                ["topic.N_topic.M"] = "Combined topic parts (e.g., {topic.2}_{topic.3} for 'machines_machine1')"
            };
        }

        // Validation method to check if parameter names are valid
        public static bool IsSupportedParameter(string parameterName)
        {
            // Checks run in order and the first match returns true: exact keys and synonyms, then
            // any name containing .json. or .csv., then any name starting with topic. or
            // containing both topic. and _topic.. Names outside these, such as timestamp.utc or
            // payload_bytes, return false, and every comparison is case-sensitive.
            var supported = GetSupportedParameters();

            // Check direct parameters
            if (supported.ContainsKey(parameterName))
                return true;

            // Check synonyms
            if (supported.Values.Any(synonyms => synonyms.Contains(parameterName)))
                return true;

            // Check JSON path parameters (contains .json.)
            if (parameterName.Contains(".json."))
                return true;

            // Check CSV parameters (contains .csv.)
            if (parameterName.Contains(".csv."))
                return true;

            // Check topic position parameters (starts with topic.)
            if (parameterName.StartsWith("topic."))
                return true;

            // Check combined topic position parameters (topic.N_topic.M)
            if (parameterName.Contains("topic.") && parameterName.Contains("_topic."))
                return true;

            return false;
        }

        public static async Task LogParameterReplacement(string originalQuery, string replacedQuery, Dictionary<string, object> parameters)
        {
        }
    }

}
