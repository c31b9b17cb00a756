using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Station;
using TalroTix.LOT;

namespace TalroTix.Routes.Base
{
    /// <summary>
    /// Provides standardized parameter replacement functionality for SQL queries and HTTP requests.
    /// Supports both JSON and CSV payload data with customizable synonyms.
    /// </summary>
    public static class ParameterReplacer
    {
        /// <summary>
        /// Modifier suffix that requests URL encoding of a placeholder value, e.g. <c>{param|url}</c>.
        /// </summary>
        public const string UrlModifier = "|url";

        /// <summary>
        /// Creates a standardized parameter dictionary for SQL queries, HTTP requests, and other backend operations.
        /// </summary>
        /// <param name="payload">MQTT message payload content</param>
        /// <param name="topic">MQTT topic that triggered the message</param>
        /// <param name="additionalParams">Optional additional parameters to include</param>
        /// <returns>Dictionary containing all standard parameters</returns>
        public static Dictionary<string, object> CreateStandardParameters(string payload, string topic, Dictionary<string, object> additionalParams = null)
        {
            var now = DateTime.UtcNow;
            var parameters = new Dictionary<string, object>
            {
                // Standard payload parameters
                ["payload"] = payload,
                ["payload.json"] = payload, // Synonym for payload.json
                ["value"] = payload,
                ["value.json"] = payload, // Synonym for payload.json
                ["topic"] = topic,
                ["source_topic"] = topic, // Semantic synonym for topic clarity

                // Timestamp parameters
                ["timestamp"] = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["timestamp.utc"] = now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["timestamp.unix"] = ((DateTimeOffset)now).ToUnixTimeSeconds().ToString(),
                ["timestamp.unix_ms"] = ((DateTimeOffset)now).ToUnixTimeMilliseconds().ToString(),
                ["timestamp.iso"] = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            };

            // Add any additional parameters
            if (additionalParams != null)
            {
                foreach (var param in additionalParams)
                {
                    parameters[param.Key] = param.Value;
                }
            }

            // Add payload bytes if available
            if (!parameters.ContainsKey("payload_bytes"))
            {
                var payloadBytes = string.IsNullOrEmpty(topic) ? Array.Empty<byte>() : ScriptManager.GetTopicPayloadBytes(topic);
                parameters["payload_bytes"] = payloadBytes.Length > 0 ? payloadBytes : System.Text.Encoding.UTF8.GetBytes(payload ?? "");
            }

            MergeJsonPayloadFields(parameters, payload);

            return parameters;
        }

        /// <summary>
        /// JSON object keys must not overwrite standard placeholders such as <c>{topic}</c>, <c>{timestamp}</c>, or <c>{payload}</c>.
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
            "timestamp.iso",
        };

        /// <summary>
        /// Exposes each top-level member of a JSON object payload as a named parameter (e.g. <c>{machine_id}</c> when the payload includes <c>{"machine_id": "cnc_001"}</c>).
        /// </summary>
        private static void MergeJsonPayloadFields(Dictionary<string, object> parameters, string payload)
        {
            if (string.IsNullOrWhiteSpace(payload)
                || !payload.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                var payloadObject = JToken.Parse(payload) as JObject;
                if (payloadObject is null)
                {
                    return;
                }

                foreach (var property in payloadObject.Properties())
                {
                    if (ProtectedJsonFieldKeys.Contains(property.Name))
                    {
                        continue;
                    }

                    if (parameters.ContainsKey(property.Name))
                    {
                        continue;
                    }

                    parameters[property.Name] = TokenToParameterValue(property.Value);
                }

                // Convenience alias: a scalar "value" member replaces {value}.
                // Object and array values leave {value} as the raw payload.
                if (payloadObject.TryGetValue("value", out var valueToken))
                {
                    switch (valueToken.Type)
                    {
                        case JTokenType.Object:
                        case JTokenType.Array:
                            break;
                        default:
                            parameters["value"] = TokenToParameterValue(valueToken);
                            break;
                    }
                }
            }
            catch (JsonReaderException)
            {
                // Not valid JSON — nothing to merge
            }
        }

        private static string TokenToParameterValue(JToken token)
        {
            return token.Type switch
            {
                JTokenType.String => token.Value<string>() ?? "",
                JTokenType.Integer => token.Value<long>().ToString(CultureInfo.InvariantCulture),
                JTokenType.Float => token.Value<double>().ToString(CultureInfo.InvariantCulture),
                JTokenType.Boolean => token.ToString().ToLowerInvariant(), // JSON true/false (not capital-T for InfluxDB bool fields)
                JTokenType.Null => "",
                JTokenType.Date => (token.ToObject<DateTime>() is var date && date.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(date, DateTimeKind.Utc)
                        : date.ToUniversalTime())
                    .ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture), // ISO / Unix-parsed dates (e.g. Timestamp field)
                _ => token.Type == JTokenType.Object || token.Type == JTokenType.Array
                    ? token.ToString(Newtonsoft.Json.Formatting.None)
                    : token.ToString()
            };
        }

        /// <summary>
        /// Replaces parameters in a query string with actual values.
        /// Supports various parameter syntaxes including JSON and CSV parsing.
        /// </summary>
        /// <param name="query">The query string containing parameters to replace</param>
        /// <param name="parameters">Dictionary of parameter names and values</param>
        /// <param name="escapeSqlQuotes">When true (default), single quotes in replaced values are doubled for SQL literals; set false for InfluxDB 3 and other non-SQL targets.</param>
        /// <param name="urlEncodeStructuredValues">When true, JSON object/array path extractions are URL-encoded before substitution.</param>
        /// <returns>Query string with parameters substituted</returns>
        public static string ReplaceParameters(string query, Dictionary<string, object> parameters, bool escapeSqlQuotes = true, bool urlEncodeStructuredValues = false)
        {
            if (string.IsNullOrEmpty(query))
                return query;

            var result = query;

            // {env.NAME} / {secret.NAME} — non-nested placeholders (cfg:// URIs, etc.).
            result = ConfigPlaceholder.Replace(result, match =>
            {
                var kind = match.Groups["kind"].Value; // "env" or "secret"
                var name = match.Groups["name"].Value;
                string value = kind == "secret"
                    ? EnvManager.GetSecret(name) ?? ""
                    : EnvManager.GetEnv(name) ?? "";
                // Don't URL-encode here.
                return value;
            });

            if (parameters == null || parameters.Count == 0)
                return result;

            // Handle JSON parameter extraction: {value.json.part_id} or {payload.json.part_id}
            result = HandleJsonPathExtraction(
                result,
                parameters,
                escapeSqlQuotes,
                urlEncodeStructuredValues);
            
            // Handle CSV parameter extraction: {value.csv.0} or {payload.csv.0}
            result = HandleCsvParsing(result, parameters, escapeSqlQuotes);

            // Handle custom timestamp formats: {timestamp.yyyy} or {timestamp.yyyy-MM-dd}
            result = HandleCustomTimestampFormats(result);

            // Handle basic parameter substitution with synonyms
            // Sort by key length DESC so longer keys are replaced before shorter ones.
            foreach (var param in parameters.OrderByDescending(p => p.Key.Length))
            {
                var value = param.Value?.ToString() ?? "";

                // Replace the URL-encoded form {param_name|url} first, then the plain {param_name}.
                result = result.Replace($"{{{param.Key}|url}}", Uri.EscapeDataString(value));
                result = result.Replace($"{{{param.Key}}}", escapeSqlQuotes ? value.Replace("'", "''") : value);
            }
            
            // Handle topic position parsing: {topic.1}, {topic.2}, {topic.1_topic.2}
            result = HandleTopicPositionParsing(result, parameters, escapeSqlQuotes);

            return result;
        }

        #region Placeholder helpers

        /// <summary>
        /// Matches <c>{secret.NAME}</c> and <c>{env.NAME}</c> placeholders. Kind
        /// is captured in the first group, name in the second. Compiled once.
        /// </summary>
        private static readonly Regex ConfigPlaceholder = new(
            @"\{(?<kind>secret|env)\.(?<name>[A-Za-z0-9_\-]+)\}",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        #endregion

        #region Parameter parsing helpers

        /// <summary>
        /// Handles JSON path extraction with dot notation: {param_name.json.path.to.value}
        /// </summary>
        private static string HandleJsonPathExtraction(
            string query,
            Dictionary<string, object> parameters,
            bool escapeSqlQuotes = true,
            bool urlEncodeStructuredValues = false)
        {
            var jsonPathRegex = new Regex(@"\{(\w+)\.json\.([^}]+)\}");
            
            return jsonPathRegex.Replace(query, match =>
            {
                var baseParam = match.Groups[1].Value;
                var jsonPath = match.Groups[2].Value;
                // Check for URL encoding modifier: {param.json.path|url}
                var needsUrlEncoding = jsonPath.EndsWith(UrlModifier, StringComparison.Ordinal);
                if (needsUrlEncoding)
                {
                    jsonPath = jsonPath[..^UrlModifier.Length];
                }

                // Get the base parameter value
                if (!parameters.TryGetValue($"{baseParam}.json", out var jsonValue) || jsonValue == null)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, 
                        nameof(ParameterReplacer), nameof(HandleJsonPathExtraction),
                        $"JSON parameter '{baseParam}.json' not found or null").Wait();
                    return "";
                }
                
                try
                {
                    // Preserve date strings like "2026-04-25T14:50:45.493" as written, including fractional seconds.
                    using var reader = new JsonTextReader(new System.IO.StringReader(jsonValue.ToString()))
                    {
                        DateParseHandling = DateParseHandling.None
                    };
                    var json = JToken.ReadFrom(reader);
                    var extractedValue = ExtractJsonValue(json, jsonPath, out bool isStructured);
                    if (needsUrlEncoding)
                    {
                        return Uri.EscapeDataString(extractedValue ?? "");
                    }
                    if (isStructured && urlEncodeStructuredValues)
                    {
                        return Uri.EscapeDataString(extractedValue ?? "");
                    }

                    var forInjection = escapeSqlQuotes ? extractedValue?.Replace("'", "''") : extractedValue;
                    return forInjection ?? "";
                }
                catch (JsonReaderException jsonEx)
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                        nameof(ParameterReplacer), nameof(HandleJsonPathExtraction),
                        $"Failed to parse JSON for '{baseParam}.json': {jsonEx.Message}").Wait();
                    return "";
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                        nameof(ParameterReplacer), nameof(HandleJsonPathExtraction),
                        $"Failed to extract JSON path '{jsonPath}' from '{baseParam}.json': {ex.Message}").Wait();
                    return "";
                }
            });
        }

        /// <summary>
        /// Extracts a value from a JSON object using dot notation path.
        /// </summary>
        private static string ExtractJsonValue(JToken token, string path) =>
            ExtractJsonValue(token, path, out _);

        private static string ExtractJsonValue(JToken token, string path, out bool isStructured)
        {
            isStructured = false;
            if (string.IsNullOrEmpty(path))
            {
                return TokenToExtractedString(token, out isStructured);
            }
            
            var pathParts = path.Split('.');
            var current = token;
            
            foreach (var part in pathParts)
            {
                if (current == null) return "";
                
                // Try to parse as array index first
                if (int.TryParse(part, out int arrayIndex))
                {
                    if (current is JArray array && arrayIndex >= 0 && arrayIndex < array.Count)
                    {
                        current = array[arrayIndex];
                    }
                    else
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, 
                            nameof(ParameterReplacer), nameof(ExtractJsonValue),
                            $"Array index {arrayIndex} is out of range or token is not an array").Wait();
                        return "";
                    }
                }
                else
                {
                    // Property access
                    if (current is JObject obj && obj.TryGetValue(part, out var property))
                    {
                        current = property;
                    }
                    else
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, 
                            nameof(ParameterReplacer), nameof(ExtractJsonValue),
                            $"Property '{part}' not found in JSON object").Wait();
                        return "";
                    }
                }
            }

            return TokenToExtractedString(current, out isStructured);
        }

        private static string TokenToExtractedString(JToken token, out bool isStructured)
        {
            isStructured = token is JContainer;
            return token switch
            {
                null => "",
                JContainer => token.ToString(Newtonsoft.Json.Formatting.None),
                JValue jv => jv.ToString(CultureInfo.InvariantCulture),
                _ => token.ToString()
            };
        }

        /// <summary>
        /// Handles CSV parsing with index notation: {value.csv.0} or {payload.csv.0}
        /// </summary>
        private static string HandleCsvParsing(string query, Dictionary<string, object> parameters, bool escapeSqlQuotes = true)
        {
            var csvRegex = new Regex(@"\{(\w+)\.csv\.(\d+)\}");
            
            return csvRegex.Replace(query, match =>
            {
                var baseParam = match.Groups[1].Value;
                var indexStr = match.Groups[2].Value;
                
                // Get the CSV string (stored under the .json key)
                if (!parameters.TryGetValue($"{baseParam}.json", out var jsonValue) || jsonValue == null)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, 
                        nameof(ParameterReplacer), nameof(HandleCsvParsing),
                        $"Base parameter '{baseParam}.json' not found or null").Wait();
                    return "";
                }
                
                if (!int.TryParse(indexStr, out int csvIndex))
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                        nameof(ParameterReplacer), nameof(HandleCsvParsing),
                        $"Invalid CSV index: {indexStr}").Wait();
                    return "";
                }
                
                try
                {
                    var csvString = jsonValue.ToString();
                    var extractedValue = ExtractCsvValue(csvString, csvIndex);
                    var forInjection = escapeSqlQuotes ? extractedValue?.Replace("'", "''") : extractedValue;
                    return forInjection ?? "";
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                        nameof(ParameterReplacer), nameof(HandleCsvParsing),
                        $"Failed to extract CSV value at index {csvIndex}: {ex.Message}").Wait();
                    return "";
                }
            });
        }

        /// <summary>
        /// Extracts a value from a CSV string by index.
        /// </summary>
        private static string ExtractCsvValue(string csvString, int index)
        {
            if (string.IsNullOrEmpty(csvString))
                return "";
                
            var csvValues = ParseCsvLine(csvString);
            
            if (index >= 0 && index < csvValues.Count)
            {
                return csvValues[index];
            }
            
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, 
                nameof(ParameterReplacer), nameof(ExtractCsvValue),
                $"CSV index {index} is out of range for CSV with {csvValues.Count} values").Wait();
            return "";
        }

        /// <summary>
        /// Splits a CSV line into trimmed values, honouring double quotes and backslash escapes.
        /// </summary>
        private static List<string> ParseCsvLine(string csvLine)
        {
            var values = new List<string>();
            var current = new System.Text.StringBuilder();
            bool inQuotes = false;
            bool escaped = false;

            for (int i = 0; i < csvLine.Length; i++)
            {
                char c = csvLine[i];
                if (escaped)
                {
                    current.Append(c);
                    escaped = false;
                }
                else if (c == '\\')
                {
                    escaped = true;
                }
                else if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (c == ',' && !inQuotes)
                {
                    values.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            values.Add(current.ToString().Trim());
            return values;
        }

        /// <summary>
        /// Handles synonym replacement for common parameter aliases
        /// </summary>
        private static string HandleSynonyms(string query, Dictionary<string, object> parameters)
        {
            var result = query;
            
            // Value synonyms
            if (parameters.TryGetValue("value.json", out var valueJson))
            {
                result = result.Replace("{payload.json}", valueJson?.ToString() ?? "");
                result = result.Replace("{payload}", valueJson?.ToString() ?? "");
            }
            
            // Topic synonyms
            if (parameters.TryGetValue("source_topic", out var sourceTopic))
            {
                result = result.Replace("{topic}", sourceTopic?.ToString() ?? "");
            }
            
            return result;
        }

        /// <summary>
        /// Handles topic position parsing for MQTT topics like machines/machine1/data
        /// Supports {topic.1}, {topic.2}, {topic.3} and {topic.2}_{topic.3} for combined values
        /// </summary>
        private static string HandleTopicPositionParsing(string query, Dictionary<string, object> parameters) =>
            HandleTopicPositionParsing(query, parameters, false);

        private static string HandleTopicPositionParsing(string query, Dictionary<string, object> parameters, bool escapeSqlQuotes)
        {
            string Quote(string s) => escapeSqlQuotes ? s.Replace("'", "''") : s;

            // Get the source topic from parameters
            if (!parameters.TryGetValue("source_topic", out var sourceTopicObj) || sourceTopicObj == null)
            {
                return query;
            }
            
            var topic = sourceTopicObj.ToString();
            var topicParts = topic.Split('/');
            
            // Handle single topic position: {topic.1}, {topic.2}, {topic.3}
            var topicPositionRegex = new Regex(@"\{topic\.(\d+)\}");
            var result = topicPositionRegex.Replace(query, match =>
            {
                if (int.TryParse(match.Groups[1].Value, out int position))
                {
                    var index = position - 1; // Convert to 0-based index
                    if (index >= 0 && index < topicParts.Length)
                    {
                        return Quote(topicParts[index]);
                    }
                    else
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, 
                            nameof(ParameterReplacer), nameof(HandleTopicPositionParsing),
                            $"Topic position {position} is out of range for topic '{topic}' with {topicParts.Length} parts").Wait();
                        return "";
                    }
                }
                return match.Value; // Return original if parsing fails
            });
            
            // Handle combined topic positions: {topic.2}_{topic.3}
            var combinedTopicRegex = new Regex(@"\{topic\.(\d+)\}_\{topic\.(\d+)\}");
            result = combinedTopicRegex.Replace(result, match =>
            {
                if (int.TryParse(match.Groups[1].Value, out int pos1) && 
                    int.TryParse(match.Groups[2].Value, out int pos2))
                {
                    var index1 = pos1 - 1; // Convert to 0-based index
                    var index2 = pos2 - 1; // Convert to 0-based index
                    
                    if (index1 >= 0 && index1 < topicParts.Length && 
                        index2 >= 0 && index2 < topicParts.Length)
                    {
                        return $"{Quote(topicParts[index1])}_{Quote(topicParts[index2])}";
                    }
                    else
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, 
                            nameof(ParameterReplacer), nameof(HandleTopicPositionParsing),
                            $"Combined topic positions {pos1}_{pos2} are out of range for topic '{topic}' with {topicParts.Length} parts").Wait();
                        return "";
                    }
                }
                return match.Value; // Return original if parsing fails
            });
            
            return result;
        }

        /// <summary>
        /// Converts CLEAN strings to proper JSON by only quoting the relevant strings.
        /// 
        /// Example:
        /// - Input:  [{"d":123,"tags":[new,old],"property":true}]
        /// - Output: [{"d":123,"tags":["new","old"],"property":true}]
        /// </summary>
        /// <param name="cleanJson">JSON string with some quoted parts</param>
        /// <returns>JSON string with unquoted identifiers and property values quoted</returns>
        public static string ConvertCleanJsonToProperJson(string cleanJson)
        {
            try
            {
                // Remove "CLEAN:" prefix if present (case insensitive)
                if (cleanJson.StartsWith("CLEAN:", StringComparison.OrdinalIgnoreCase))
                {
                    cleanJson = cleanJson.Substring(6).Trim();
                }

                var result = new System.Text.StringBuilder();
                int i = 0;
                bool inString = false;
                bool inUnquotedValue = false;
                var bracketStack = new Stack<char>();

                while (i < cleanJson.Length)
                {
                    char c = cleanJson[i];
                    
                    // Toggle string state on quotes
                    if (c == '"')
                    {
                        result.Append(c);
                        inString = !inString;
                        i++;
                        continue;
                    }
                    
                    // If we're inside a quoted string, just append and continue
                    if (inString)
                    {
                        if (c == '\\' && i + 1 < cleanJson.Length)
                        {
                            // Skip escaped characters
                            result.Append(c).Append(cleanJson[i + 1]);
                            i += 2;
                            continue;
                        }
                        result.Append(c);
                        i++;
                        continue;
                    }
                    
                    // Handle bracket tracking
                    if (c == '{' || c == '[')
                    {
                        result.Append(c);
                        bracketStack.Push(c);
                        inUnquotedValue = true; // Start value tracking after opening bracket
                        i++;
                        continue;
                    }
                    
                    if (c == '}' || c == ']')
                    {
                        result.Append(c);
                        if (bracketStack.Count > 0)
                        {
                            bracketStack.Pop();
                        }
                        inUnquotedValue = false; // Reset value tracking after bracket
                        i++;
                        continue;
                    }
                    
                    // Handle property assignment (property: value)
                    if (c == ':')
                    {
                        result.Append(c);
                        inUnquotedValue = false; // No value tracking mode after colon - explicit property assignment
                        i++;
                        
                        // Skip whitespace after colon
                        while (i < cleanJson.Length && char.IsWhiteSpace(cleanJson[i]))
                        {
                            result.Append(cleanJson[i]);
                            i++;
                        }
                        
                        // Check if value starts with a quote, bracket, or boolean - if so, skip this value (it's already properly handled)
                        if (i < cleanJson.Length)
                        {
                            char nextChar = cleanJson[i];
                            if (nextChar == '"' || nextChar == '{' || nextChar == '[' || 
                                (i + 4 <= cleanJson.Length && cleanJson.Substring(i, 4) == "true") ||
                                (i + 5 <= cleanJson.Length && cleanJson.Substring(i, 5) == "false") ||
                                (i + 4 <= cleanJson.Length && cleanJson.Substring(i, 4) == "null"))
                            {
                                // Skip the value after colon - it has explicit syntax (no unquoted values)
                                continue;
                            }
                            else
                            {
                                // Handle unquoted value after colon - preserve complex expressions
                                var unquotedValue = new System.Text.StringBuilder();
                                int valueBracketDepth = 0;
                                bool inValueString = false;
                                
                                while (i < cleanJson.Length)
                                {
                                    char vc = cleanJson[i];
                                    
                                    // Handle strings within the value
                                    if (inValueString)
                                    {
                                        if (vc == '\\' && i + 1 < cleanJson.Length)
                                        {
                                            // Skip escaped characters
                                            unquotedValue.Append(vc).Append(cleanJson[i + 1]);
                                            i += 2;
                                        }
                                        else
                                        {
                                            unquotedValue.Append(vc);
                                            if (vc == '"')
                                            {
                                                inValueString = false;
                                            }
                                            i++;
                                        }
                                    }
                                    else if (vc == '"')
                                    {
                                        inValueString = true;
                                        unquotedValue.Append(vc);
                                        i++;
                                    }
                                    else
                                    {
                                        // Update brace/bracket depth
                                        if (vc == '{' || vc == '[')
                                        {
                                            valueBracketDepth++;
                                        }
                                        else if (vc == '}' || vc == ']')
                                        {
                                            if (valueBracketDepth == 0)
                                            {
                                                // This bracket closes our property context, stop here
                                                break;
                                            }
                                            valueBracketDepth--;
                                        }
                                        
                                        // Stop at comma or semicolon when not nested
                                        if (valueBracketDepth == 0 && (vc == ',' || vc == ';'))
                                        {
                                            break;
                                        }
                                        
                                        unquotedValue.Append(vc);
                                        i++;
                                    }
                                }
                                
                                // Process the unquoted value
                                var valueStr = unquotedValue.ToString().Trim();

                                // Keep numbers unquoted, except those with leading zeros.
                                var isNumeric = (long.TryParse(valueStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ||
                                                double.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) &&
                                               (valueStr.Length <= 1 || !valueStr.StartsWith('0') || valueStr.StartsWith("0.", StringComparison.Ordinal)
                                                                     || valueStr.StartsWith("-0.", StringComparison.Ordinal));
                                
                                if (isNumeric)
                                {
                                    result.Append(valueStr);
                                }
                                else
                                {
                                    result.Append('"').Append(valueStr).Append('"');
                                }
                            }
                        }
                        continue;
                    }
                    
                    // Handle comma - set flag to start tracking unquoted values in arrays
                    if (c == ',')
                    {
                        result.Append(c);
                        inUnquotedValue = true; // Start tracking potential unquoted values after comma
                        i++;
                        continue;
                    }
                    
                    // Handle semicolon - replace with comma for easier MQTT tokenization
                    if (c == ';')
                    {
                        result.Append(','); // Replace semicolon with comma
                        inUnquotedValue = true; // Start tracking potential unquoted values after semicolon
                        i++;
                        continue;
                    }
                    
                    // Handle unquoted values only in array context
                    if (inUnquotedValue)
                    {
                        // Check if this looks like an unquoted identifier or keyword
                        if (char.IsLetter(c) || c == '_' || c == '@' || c == '$')
                        {
                            // Collect the full identifier
                            int start = i;
                            while (i < cleanJson.Length && 
                                   (char.IsLetterOrDigit(cleanJson[i]) || cleanJson[i] == '_' || cleanJson[i] == '@' || cleanJson[i] == '$'))
                            {
                                i++;
                            }
                            
                            string identifier = cleanJson.Substring(start, i - start);
                            
                            // Check if we're in an array context (last bracket was '[')
                            bool inArray = bracketStack.Count > 0 && bracketStack.Peek() == '[';
                            
                            // Check if it's a known JSON keyword or boolean
                            if (inArray && (identifier == "true" || identifier == "false" || identifier == "null"))
                            {
                                // Keep JSON keywords unquoted
                                result.Append(identifier);
                            }
                            else
                            {
                                // Quote the unquoted value (identifier)
                                result.Append('"').Append(identifier).Append('"');
                            }
                            continue;
                        }
                    }
                    
                    // Default: append the character as-is
                    result.Append(c);
                    i++;
                }
                
                var transformedJson = result.ToString();
                
                // Validate the JSON
                try
                {
                    Newtonsoft.Json.JsonConvert.DeserializeObject<JToken>(transformedJson);
                    return transformedJson;
                }
                catch (JsonReaderException jsonEx)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, 
                        nameof(ParameterReplacer), nameof(ConvertCleanJsonToProperJson),
                        $"JSON validation failed: {jsonEx.Message}. Input: {cleanJson}. Result: {transformedJson}").Wait();
                    return transformedJson;
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                    nameof(ParameterReplacer), nameof(ConvertCleanJsonToProperJson),
                    $"Error converting CLEAN JSON: {ex.Message}").Wait();
                return cleanJson;
            }
        }
        

        /// <summary>
        /// Handles custom timestamp formats: {timestamp.yyyy}, {timestamp.yyyy-MM-dd}, {timestamp.HH:mm:ss}
        /// </summary>
        private static string HandleCustomTimestampFormats(string query)
        {
            var timestampRegex = new Regex(@"\{timestamp\.([^}]+)\}");
            
            return timestampRegex.Replace(query, match =>
            {
                var format = match.Groups[1].Value;
                var baseFormat = format.EndsWith(UrlModifier, StringComparison.Ordinal) ? format[..^UrlModifier.Length] : format;
                
                // Handle standard formats
                if (baseFormat == "utc" || baseFormat == "unix" || baseFormat == "unix_ms" || baseFormat == "iso")
                {
                    return match.Value; // Let standard timestamp handling take care of it
                }
                
                // Handle custom formats
                try
                {
                    var now = DateTime.UtcNow;
                    return now.ToString(format, CultureInfo.InvariantCulture);
                }
                catch (FormatException ex)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, 
                        nameof(ParameterReplacer), nameof(HandleCustomTimestampFormats),
                        $"Invalid timestamp format '{format}': {ex.Message}").Wait();
                    return match.Value; // Return original if format is invalid
                }
            });
        }
        #endregion
        #region Utility Methods for Generic Queries

        /// <summary>
        /// Gets a dictionary of all supported parameter names and their synonyms.
        /// Useful for building UI assistance or documentation.
        /// </summary>
        public static Dictionary<string, string[]> GetSupportedParameters()
        {
            return new Dictionary<string, string[]>
            {
                ["value.json"] = new[] { "payload.json", "payload" },
                ["source_topic"] = new[] { "topic" },
                ["timestamp"] = new[] { "timestamp" }
            };
        }

        /// <summary>
        /// Gets documentation for all supported parameters.
        /// Useful for building help text or documentation.
        /// </summary>
        public static Dictionary<string, string> GetParameterDocumentation()
        {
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

        /// <summary>
        /// Validates that a parameter name is supported.
        /// Useful for building form validation.
        /// </summary>
        public static bool IsSupportedParameter(string parameterName)
        {
            var supportedParams = GetSupportedParameters();
            
            // Check main parameters
            if (supportedParams.ContainsKey(parameterName))
                return true;
                
            // Check synonyms
            foreach (var synonyms in supportedParams.Values)
            {
                if (synonyms.Contains(parameterName))
                    return true;
            }
            
            // Check if it matches topic.N pattern (topic position parsing)
            if (parameterName.StartsWith("topic.", StringComparison.Ordinal))
                return true;
            
            // Check if it matches topic.N_topic.M pattern (combined topic positions)
            if (parameterName.Contains("topic.") && parameterName.Contains("_topic."))
                return true;
                
            // Check if it matches json.path pattern
            if (parameterName.Contains(".json."))
                return true;
                
            // Check if it matches csv.N pattern
            if (parameterName.Contains(".csv."))
                return true;
                
            return false;
        }

        #endregion

        #region Logging and Debugging

        /// <summary>
        /// Hook for logging parameter replacement; currently does nothing.
        /// </summary>
        public static async Task LogParameterReplacement(string originalQuery, string replacedQuery, Dictionary<string, object> parameters)
        {
        }

        #endregion
    }
}
