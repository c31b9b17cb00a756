/*
 * Connects a route to an OpenSearch server over HTTP. It works both as a store for JSON documents
 * and as a runner of named events. The constructor builds one HttpClient from an OpenSearchConfig,
 * which GetOpenSearchConfig can read from a route's OPENSEARCH_CONFIG settings, and every request
 * uses paths relative to its BaseUrl. Store, StoreAsync and the generic IndexDocumentAsync all
 * funnel into the string IndexDocumentAsync, which PUTs each payload under a fresh GUID. Events
 * registered through AddEvent run through ExecuteEventAsync, either on demand or from timers that
 * StartAsync creates. Each run is either an index operation or a search, and its JSON result can
 * be published to a mapped topic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using TalroTix.Routes.Auth;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// Connection settings read by the OpenSearchClient constructor; the handler and base address
    /// are built from them once, so changing them afterwards does not affect an existing client.
    /// </summary>
    public class OpenSearchConfig
    {
        /// <summary>
        /// Must be an absolute URI. Request paths are resolved against it, so a base with a path
        /// part needs a trailing slash, or Uri resolution replaces its last segment.
        /// </summary>
        public string BaseUrl { get; set; }
        public string IndexName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool UseSsl { get; set; } = true;
        /// <summary>
        /// When true, the constructor installs a certificate callback that accepts every server
        /// certificate.
        /// </summary>
        public bool IgnoreCertificateErrors { get; set; }
    }

    public class OpenSearchClient : IStorableRoute, IEventBasedRoute, IMonitoredRoute
    {
        private readonly HttpClient _httpClient;
        private readonly OpenSearchConfig _config;

        public string Name { get; }
        /// <summary>
        /// Shared by the paths below: StartAsync and StopAsync mark connection state,
        /// IndexDocumentAsync records successes and ExecuteEventAsync records errors.
        /// </summary>
        public RouteStatus Status { get; } = new RouteStatus(20); // 20 event history

        /// <summary>
        /// Guards StartAsync and StopAsync so that repeated calls to either do nothing.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Events keyed by name. ExecuteEventAsync looks an event up here on every run, so a
        /// replaced event takes effect on its next run.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        /// <summary>
        /// Timers for scheduled events, keyed by event name so that RemoveEvent can dispose the
        /// timer of a removed event.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _scheduledTimers = new();

        /// <summary>
        /// The Uri constructor throws here if BaseUrl is null or not a well-formed absolute URI,
        /// before any request is made.
        /// </summary>
        public OpenSearchClient(OpenSearchConfig config, string name)
        {
            _config = config;
            Name = name;

            // Configure HttpClient for OpenSearch
            var handler = new HttpClientHandler();
            if (_config.IgnoreCertificateErrors)
            {
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true;
            }

            // Set up authentication if provided
            if (!string.IsNullOrEmpty(_config.Username) && !string.IsNullOrEmpty(_config.Password))
            {
                var authBytes = Encoding.ASCII.GetBytes($"{_config.Username}:{_config.Password}");
                // Credentials are set only when both username and password are non-empty.
                // PreAuthenticate lets the handler send them on later requests without waiting for
                // a challenge.
                handler.Credentials = new NetworkCredential(_config.Username, _config.Password);
                handler.PreAuthenticate = true;
            }

            _httpClient = new HttpClient(handler)
            {
                BaseAddress = new Uri(_config.BaseUrl)
            };
        }

        /// <summary>
        /// Blocks the caller until indexing finishes. A failure surfaces as an AggregateException
        /// that wraps the original exception.
        /// </summary>
        public void Store(string targetName, string payload, Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            // Synchronous wrapper for asynchronous operation
            IndexDocumentAsync(targetName, payload, fields).Wait();
        }

        public async Task StoreAsync(string targetName, string payload, Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            await IndexDocumentAsync(targetName, payload, fields);
        }

        /// <summary>
        /// Each call writes a new document under a fresh GUID, so the same payload sent twice
        /// creates two documents. The index name is only lower-cased here and not passed through
        /// SanitizeIndexName. A non-success status throws from EnsureSuccessStatusCode, so
        /// RecordSuccess is reached only after the server accepts the document.
        /// </summary>
        public async Task IndexDocumentAsync(string indexName, string jsonPayload, Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            // Generate a unique ID for the document
            string documentId = Guid.NewGuid().ToString();
            
            // Parse and validate the JSON
            JObject document = JsonConvert.DeserializeObject<JObject>(jsonPayload);
            
            // Add timestamp in UTC format if not present (skip if timestamp is provided in fields)
            bool hasTimestampInFields = fields != null && fields.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase));
            // A timestamp key in fields suppresses the added value even when the payload lacks
            // one. The fields check ignores case, while the payload check is case-sensitive.
            if (!hasTimestampInFields && !document.ContainsKey("timestamp"))
            {
                // The Z is written as a literal character; it marks UTC only because the value
                // comes from UtcNow.
                document["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            }
            
            var documentJson = JsonConvert.SerializeObject(document);
            var url = $"{indexName.ToLower()}/_doc/{documentId}";
            var content = new StringContent(documentJson, Encoding.UTF8, "application/json");
            
            var response = await _httpClient.PutAsync(url, content);
            response.EnsureSuccessStatusCode();
            
            // Record success
            Status.RecordSuccess();
        }

        /// <summary>
        /// Serializes with default Json.NET settings, so property names keep their C# casing before
        /// the string overload adds a timestamp.
        /// </summary>
        public async Task IndexDocumentAsync<T>(string indexName, T obj, Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            // Serialize the object to JSON
            var jsonPayload = JsonConvert.SerializeObject(obj);
            
            // Use the JSON-based method
            await IndexDocumentAsync(indexName, jsonPayload, fields);
        }

        /// <summary>
        /// Copies only query, sort and size from the caller's JSON; any other key, such as from or
        /// aggs, is dropped before the search. Every failure is logged and turned into "[]",
        /// whether it comes from bad input JSON, an HTTP error or an unreadable response. Callers
        /// therefore cannot tell a failed search from one with no hits.
        /// </summary>
        public async Task<string> QueryAsync(string indexName, string queryJson)
        {
            try
            {
                // Parse query to handle sort and size parameters
                var queryObject = JsonConvert.DeserializeObject<JObject>(queryJson);
                
                // Create search body with query, sort, and size
                var searchBody = new JObject();
                
                // Example: {"size":5} becomes {"query":{"match_all":{}},"size":5}.
                if (queryObject.ContainsKey("query"))
                {
                    searchBody["query"] = queryObject["query"];
                }
                else
                {
                    // Default to matching all documents
                    searchBody["query"] = new JObject { { "match_all", new JObject() } };
                }
                
                // Add sort if provided
                if (queryObject.ContainsKey("sort"))
                {
                    searchBody["sort"] = queryObject["sort"];
                }
                
                // Add size if provided
                if (queryObject.ContainsKey("size"))
                {
                    searchBody["size"] = queryObject["size"];
                }
                
                var searchBodyJson = JsonConvert.SerializeObject(searchBody);
                var content = new StringContent(searchBodyJson, Encoding.UTF8, "application/json");
                var url = $"{indexName.ToLower()}/_search";
                
                var response = await _httpClient.PostAsync(url, content);
                response.EnsureSuccessStatusCode();
                
                var responseJson = await response.Content.ReadAsStringAsync();
                
                // Extract the hits.hits array for simplicity
                var responseObject = JsonConvert.DeserializeObject<JObject>(responseJson);
                // Keeps only each hit's _source, so ids and scores are lost. Example: hits.hits of
                // [{"_id":"a","_source":{"x":1}},{"_id":"b"}] yields [{"x":1}], because the second
                // hit has no _source.
                if (responseObject.ContainsKey("hits") && 
                    responseObject["hits"] is JObject hits && 
                    hits.ContainsKey("hits") && 
                    hits["hits"] is JArray hitsArray)
                {
                    // Extract the _source from each hit
                    var results = new JArray();
                    foreach (var hit in hitsArray)
                    {
                        if (hit is JObject hitObject && hitObject.ContainsKey("_source"))
                        {
                            results.Add(hitObject["_source"]);
                        }
                    }
                    
                    return JsonConvert.SerializeObject(results);
                }
                else
                {
                    // Return empty array if no hits
                    return "[]";
                }
            }
            catch (Exception ex)
            {
                // Passes the full exception text as an extra detail argument, unlike the other
                // error logs in this class, which pass only the message.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "OpenSearch Query", "Failure",
                    $"Error querying OpenSearch for route '{Name}': {ex.Message}",
                    ex.ToString());
                return "[]";
            }
        }

        /// <summary>
        /// Throws when the route has no OPENSEARCH_CONFIG entry; the entry is matched ignoring
        /// case. bool.Parse throws a FormatException for a USE_SSL or IGNORE_CERT_ERRORS value that
        /// is not true or false in some casing. Missing flags fall back to true and false
        /// respectively.
        /// </summary>
        public static OpenSearchConfig GetOpenSearchConfig(RouteProvider route)
        {
            var connectorConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("OPENSEARCH_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (connectorConfig == null) throw new Exception($"OPENSEARCH_CONFIG not found in connector {route.Name}");

            return new OpenSearchConfig
            {
                BaseUrl = RouteHandler.GetResolvedSetting(connectorConfig.Settings, "BASE_URL"),
                Username = RouteHandler.GetResolvedSetting(connectorConfig.Settings, "USERNAME"),
                Password = RouteHandler.GetResolvedSetting(connectorConfig.Settings, "PASSWORD"),
                UseSsl = bool.Parse(RouteHandler.GetResolvedSetting(connectorConfig.Settings, "USE_SSL", "true")),
                IgnoreCertificateErrors = bool.Parse(RouteHandler.GetResolvedSetting(connectorConfig.Settings, "IGNORE_CERT_ERRORS", "false"))
            };
        }

        // Event-based route implementation
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            // The lookup sits outside the try block, so an unknown name throws without being
            // recorded in Status or logged.
            if (!_events.TryGetValue(eventName, out var dbEvent))
            {
                throw new Exception($"Event '{eventName}' not found in OpenSearch connector '{Name}'");
            }

            // Any failure inside the try is recorded in Status, logged and rethrown, including
            // text that is not a JSON object. The text counts as an index operation only when its
            // top-level object has both index and body; anything else runs as a search.
            try
            {
                // Replace parameters in query
                string query = dbEvent.Query;
                
                // For OpenSearch, we might need to replace parameters in the JSON body
                if (parameters != null)
                {
                    // Substitution works on the raw event text, before ConvertToProperJson sees
                    // any JSON: or CLEAN: marker.
                    query = ParameterReplacer.ReplaceParameters(query, parameters, treatAsJson: true);
                }
                
                // Handle friendly formats and convert to proper JSON
                string jsonQuery = ConvertToProperJson(query);

                // Check if this is an index operation (has "index" and "body" fields)
                if (JsonConvert.DeserializeObject<JObject>(jsonQuery) is JObject spec && spec.ContainsKey("index") && spec.ContainsKey("body"))
                {
                    // This is an index operation, not a query
                    var result = await ExecuteIndexOperationAsync(jsonQuery);

                    // Publish the indexing result to destination topic if specified
                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        var sourceTopic = dbEvent.SourceTopic;
                        var destinationPattern = dbEvent.DestinationTopic;
                        // The source_topic parameter is passed as the third mapping argument, or
                        // an empty string when it is absent or null. Scheduled runs pass no
                        // parameters, so they map with an empty string.
                        var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic,
                            destinationPattern,
                            (parameters != null && parameters.TryGetValue("source_topic", out var source) ? source?.ToString() : null) ?? "");
                        await PublishToTopic(mappedTopic, result);
                    }
                }
                else
                {
                    // This is a query operation
                    var result = await ExecuteCustomQueryAsync(jsonQuery);

                    // Publish to destination topic if specified
                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        var sourceTopic = dbEvent.SourceTopic;
                        var destinationPattern = dbEvent.DestinationTopic;
                        // Search results are published as the JSON array that
                        // ExecuteCustomQueryAsync returns. With no DestinationTopic, the result is
                        // computed and then discarded.
                        var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic,
                            destinationPattern,
                            (parameters != null && parameters.TryGetValue("source_topic", out var source) ? source?.ToString() : null) ?? "");
                        await PublishToTopic(mappedTopic, result);
                    }
                }
            }
            catch (Exception ex)
            {
                // The lower methods log their own errors before rethrowing, so one failure can
                // produce two log entries: theirs and this one.
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(OpenSearchClient), nameof(ExecuteEventAsync),
                    $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
                // Rethrown after logging; a schedule timer's callback catches it.
                throw;
            }
        }

        /// <summary>
        /// Returns the live value collection, not a copy, so enumerating it while AddEvent or
        /// RemoveEvent runs throws InvalidOperationException.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        public async Task StartAsync()
        {
            // A second call while running returns at once, so timers are never created twice for
            // the same events.
            if (_isRunning) return;
            _isRunning = true;
            Status.RecordConnected(); // Mark as connected when started

            // Set up scheduled events
            foreach (var kvp in _events)
            {
                var eventName = kvp.Key;
                var dbEvent = kvp.Value;

                // Only events present at start get timers. An event added by AddEvent after
                // StartAsync runs only when ExecuteEventAsync is called for it directly.
                if (dbEvent.Type == EventType.Scheduled && !string.IsNullOrEmpty(dbEvent.Schedule))
                {
                    // Parse schedule (e.g., "5 seconds", "10 minutes")
                    var intervalSeconds = ParseScheduleToSeconds(dbEvent.Schedule);
                    // A schedule that ParseScheduleToSeconds cannot read gives 0, which leaves the
                    // event without a timer and writes no log entry.
                    if (intervalSeconds > 0)
                    {
                        // A due time of zero runs each scheduled event immediately on start, then
                        // once per interval. The callback passes only the event name, so no
                        // parameters are substituted. The timer does not wait for the async
                        // callback to finish, so runs can overlap when one takes longer than the
                        // interval.
                        var timer = new Timer(async _ =>
                        {
                            try
                            {
                                await ExecuteEventAsync(eventName);
                            }
                            catch (Exception)
                            {
                                // Already logged by ExecuteEventAsync; keep the timer alive
                            }
                        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(intervalSeconds));

                        _scheduledTimers[eventName] = timer;
                    }
                }
            }

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                nameof(OpenSearchClient), nameof(StartAsync),
                $"Started event-based OpenSearch route '{Name}'");
        }

        /// <summary>
        /// Disposes every timer and clears the map, so a later StartAsync builds fresh timers from
        /// the events registered at that time.
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning) return;
            _isRunning = false;

            // Dispose all timers
            foreach (var timer in _scheduledTimers.Values)
            {
                timer?.Dispose();
            }
            _scheduledTimers.Clear();

            Status.RecordDisconnected(); // Mark as disconnected when stopped

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                nameof(OpenSearchClient), nameof(StopAsync),
                $"Stopped event-based OpenSearch route '{Name}'");
        }

        /// <summary>
        /// Adding an event under an existing name replaces it. A running timer for that name keeps
        /// its old interval but runs the new event's query, because ExecuteEventAsync looks the
        /// event up by name each time.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            _events[dbEvent.Name] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            // The timer is disposed only when the event existed. After removal, a callback that is
            // already queued finds no event, and the timer's catch swallows the resulting
            // exception.
            if (_events.Remove(eventName))
            {
                if (_scheduledTimers.TryRemove(eventName, out var timer))
                {
                    timer?.Dispose();
                }
            }
        }



        /// <summary>
        /// Example: {"index":"Health-Events","body":{"v":1}} sends PUT health_events/_doc/ followed
        /// by a new GUID, with the body {"v":1}. It returns an object with success true, that
        /// documentId, index health_events, and the result and _shards values copied from the
        /// server's reply.
        /// </summary>
        private async Task<string> ExecuteIndexOperationAsync(string query)
        {
            try
            {
                // Parse the query to extract index name and document
                var queryObject = JsonConvert.DeserializeObject<JObject>(query);
                
                if (!queryObject.ContainsKey("index") || !queryObject.ContainsKey("body"))
                {
                    throw new Exception("Index operation must contain 'index' and 'body' fields");
                }

                // ToString on a string token gives its plain text. A non-string index value, such
                // as a number or an object, gives its JSON text instead, which SanitizeIndexName
                // then reshapes.
                string indexName = queryObject["index"].ToString();
                JToken document = queryObject["body"];

                // Sanitize index name for OpenSearch/Elasticsearch
                string sanitizedIndexName = SanitizeIndexName(indexName);
                
                // Generate a unique ID for the document
                string documentId = Guid.NewGuid().ToString();
                
                // Use PUT method with specific document ID instead of POST
                var url = $"{sanitizedIndexName}/_doc/{documentId}";
                // The body token is sent as its own text, so a string body goes out as bare text
                // and not as a JSON object.
                var content = new StringContent(document.ToString(), Encoding.UTF8, "application/json");
                
                var response = await _httpClient.PutAsync(url, content);
                response.EnsureSuccessStatusCode();

                var responseJson = await response.Content.ReadAsStringAsync();
                var responseObject = JsonConvert.DeserializeObject<JObject>(responseJson);

                // Return the indexing response with document ID
                var result = new
                {
                    success = true,
                    documentId = documentId,
                    index = sanitizedIndexName,
                    result = responseObject["result"]?.ToString(),
                    shards = responseObject["_shards"]
                };

                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                // Logs and rethrows so that ExecuteEventAsync still records the error in Status.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(OpenSearchClient), nameof(ExecuteIndexOperationAsync),
                    $"Error executing index operation in route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Example: " My Index-2." becomes "_My_Index-2." after the whitespace step and
        /// "_My_Index_2." after the hyphen step. Trim then strips the leading underscore and
        /// trailing dot, and lower-casing gives "my_index_2". Blank input, or input that trims down
        /// to nothing, becomes default_index.
        /// </summary>
        private string SanitizeIndexName(string indexName)
        {
            if (string.IsNullOrWhiteSpace(indexName))
                return "default_index";

            // Replace invalid characters with underscores
            string sanitized = System.Text.RegularExpressions.Regex.Replace(indexName, @"[\\\/\?""<>|\s]", "_");

            // Replace hyphens with underscores
            sanitized = sanitized.Replace("-", "_");
            
            // Remove leading/trailing underscores and dots
            sanitized = sanitized.Trim('_', '.', '-', '+');

            if (string.IsNullOrEmpty(sanitized))
                return "default_index";
            
            // Ensure it doesn't start with invalid characters
            if (sanitized.StartsWith("-") || sanitized.StartsWith("_") || sanitized.StartsWith("+"))
                sanitized = "index_" + sanitized;
                
            // Ensure it's not too long (OpenSearch/Elasticsearch has a 255 character limit)
            if (Encoding.UTF8.GetByteCount(sanitized) > 255)
                sanitized = sanitized.Substring(0, 200);
                
            // Lower-casing uses the invariant culture, so the result does not depend on the
            // machine's locale.
            return sanitized.ToLowerInvariant();
        }

        /// <summary>
        /// Three cases choose the output. Text containing a backslash followed by a quote is
        /// returned whole. Text starting with JSON: loses only that marker. Text starting with
        /// CLEAN: goes to ParameterReplacer with the marker still included. The escaped-quote check
        /// runs first, so a marked string that also holds an escaped quote keeps its marker. All
        /// other text goes through the character loop, where every branch appends the current
        /// character, so the output equals the input.
        /// </summary>
        private string ConvertToProperJson(string userFriendlyJson)
        {
            // If it already contains escaped quotes, it's probably properly formatted
            if (userFriendlyJson.Contains("\\\""))
            {
                return userFriendlyJson;
            }

            // Check for explicit "JSON:" marker first
            if (userFriendlyJson.StartsWith("JSON:"))
            {
                var jsonContent = userFriendlyJson.Substring(5); // Remove "JSON:" prefix
                // Everything after the five-character "JSON:" marker is handed on as it is.
                return jsonContent;
            }

            // Check for explicit "CLEAN:" marker next
            if (userFriendlyJson.StartsWith("CLEAN:"))
            {
                return ParameterReplacer.ConvertCleanJsonToProperJson(userFriendlyJson);
            }

            // Handle plain text strings: copied as they are, so ordinary JSON stays valid
            var result = new System.Text.StringBuilder();
            // Tracks whether the previous character was a backslash, so the character after it is
            // copied untouched.
            bool escaped = false;
            
            for (int i = 0; i < userFriendlyJson.Length; i++)
            {
                char c = userFriendlyJson[i];
                
                if (escaped)
                {
                    result.Append(c);
                    escaped = false;
                    continue;
                }
                
                if (c == '\\')
                {
                    result.Append(c);
                    escaped = true;
                    continue;
                }
                
                if (c == '"')
                {
                    // A quote is copied as it is. Example: {"a":1} stays {"a":1}.
                    result.Append(c);
                    continue;
                }
                
                result.Append(c);
            }
            
            return result.ToString();
        }

        private string ConvertCleanJsonToProperJson_DEPRECATED(string cleanJson)
        {
            try
            {
                // Convert {index: calrorel-health-events, body: {@timestamp: ..., source_topic: ..., ...}}
                // to {"index": "calrorel_health_events", "body": {"@timestamp": ..., "source_topic": ...}}
                
                string result = cleanJson;

                // Add quotes around property names
                result = result.Replace("{index:", "{\"index\":");
                result = result.Replace(", body:", ", \"body\":");
                result = result.Replace("{@timestamp:", "{\"@timestamp\":");
                result = result.Replace(", source_topic:", ", \"source_topic\":");
                
                // Convert bare property values to quoted strings using regex for better pattern matching
                result = System.Text.RegularExpressions.Regex.Replace(
                    result,
                    @":\s*([a-zA-Z0-9_-]+)(?=\s*,|\s*})",
                    match => {
                        // Get the value and replace hyphens with underscores for valid index names
                        string value = match.Groups[1].Value;
                        string sanitizedValue = value.Replace("-", "_");
                        return $": \"{sanitizedValue}\"";
                    }
                );
                
                // Handle timestamp values which need to be properly quoted
                result = System.Text.RegularExpressions.Regex.Replace(
                    result,
                    @"@timestamp"":\s*([0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3}Z)",
                    @"@timestamp"": ""$1"""
                );
                
                // Handle source_topic values which need to be properly quoted
                result = System.Text.RegularExpressions.Regex.Replace(
                    result,
                    @"source_topic"":\s*([^,}]+?)(?=,|})",
                    @"source_topic"": ""$1"""
                );

                // Validate the converted JSON
                try
                {
                    var testObject = JsonConvert.DeserializeObject<JObject>(result);
                }
                catch (JsonReaderException jex)
                {
                    // If JSON is invalid, try fallback approach
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        nameof(OpenSearchClient), "ConvertCleanJsonToProperJson",
                        $"JSON validation failed: {jex.Message}. Result: {result}").Wait();
                    
                    // Fallback: Use more basic string replacement approach
                    result = cleanJson
                        .Replace("{index:", "{\"index\":")
                        .Replace(", body:", ", \"body\":")
                        .Replace("{@timestamp:", "{\"@timestamp\":")
                        .Replace(", source_topic:", ", \"source_topic\":");
                    
                    // Fix common unquoted values
                    var commonValues = new[] { "calrorel-health-events", "calrorel-sensor-data", "calrorel-logs", "calrorel-restart-events" };
                    foreach (var val in commonValues)
                    {
                        var sanitizedVal = val.Replace("-", "_");
                        result = result.Replace($": {val}", $": \"{sanitizedVal}\"");
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(OpenSearchClient), "ConvertCleanJsonToProperJson",
                    $"Error converting clean JSON: {ex.Message}").Wait();
                
                // Fallback: return original if conversion fails
                return cleanJson;
            }
        }

        /// <summary>
        /// Differs from QueryAsync in two ways: it posts to _search with no index in the path, and
        /// it rethrows errors after logging instead of returning "[]", so ExecuteEventAsync can
        /// record them. Only query, sort and size are copied from the event text; an index key
        /// there is not used for the search.
        /// </summary>
        private async Task<string> ExecuteCustomQueryAsync(string query)
        {
            try
            {
                // For OpenSearch, the query should already be in JSON format with proper escaping
                string jsonQuery = query;
                
                // Parse query config from the query JSON (same as QueryAsync logic)
                var queryObject = JsonConvert.DeserializeObject<JObject>(jsonQuery);
                
                // Create search body with query, sort, and size
                var searchBody = new JObject();
                
                if (queryObject.ContainsKey("query"))
                {
                    searchBody["query"] = queryObject["query"];
                }
                else
                {
                    // Default to matching all documents
                    searchBody["query"] = new JObject { { "match_all", new JObject() } };
                }
                
                // Add sort if provided
                if (queryObject.ContainsKey("sort"))
                {
                    searchBody["sort"] = queryObject["sort"];
                }
                
                // Add size if provided
                if (queryObject.ContainsKey("size"))
                {
                    searchBody["size"] = queryObject["size"];
                }
                
                var searchBodyJson = JsonConvert.SerializeObject(searchBody);
                var content = new StringContent(searchBodyJson, Encoding.UTF8, "application/json");
                // With no index segment, the search is not limited to one named index.
                var url = $"_search";
                
                var response = await _httpClient.PostAsync(url, content);
                response.EnsureSuccessStatusCode();
                
                var responseJson = await response.Content.ReadAsStringAsync();
                
                // Extract the hits.hits array for simplicity
                var responseObject = JsonConvert.DeserializeObject<JObject>(responseJson);
                if (responseObject.ContainsKey("hits") && 
                    responseObject["hits"] is JObject hits && 
                    hits.ContainsKey("hits") && 
                    hits["hits"] is JArray hitsArray)
                {
                    // Extract the _source from each hit
                    var results = new JArray();
                    foreach (var hit in hitsArray)
                    {
                        if (hit is JObject hitObject && hitObject.ContainsKey("_source"))
                        {
                            results.Add(hitObject["_source"]);
                        }
                    }
                    
                    return JsonConvert.SerializeObject(results);
                }
                else
                {
                    // Return empty array if no hits
                    return "[]";
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(OpenSearchClient), nameof(ExecuteCustomQueryAsync),
                    $"Error executing custom query in route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Publish failures are logged and not rethrown, so ExecuteEventAsync treats the run as
        /// completed even when its result was never published.
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                // Publish the result through the broker
                StationRuntime.SendPublishOfTopic(
                    topic: topic,
                    message: payload,
                    senderName: nameof(OpenSearchClient),
                    retainFlag: 0,
                    persistent: false
                );
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(OpenSearchClient), nameof(PublishToTopic),
                    $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Expects exactly two space-separated words: a whole number, then a unit matched ignoring
        /// case. Anything else gives 0. Examples: "5 seconds" gives 5, "1 hour" gives 3600 and "2
        /// days" gives 172800, while "1h" and "1.5 hours" give 0.
        /// </summary>
        private int ParseScheduleToSeconds(string schedule)
        {
            // Simple parser for schedule strings like "5 seconds", "10 minutes", "1 hour"
            if (string.IsNullOrWhiteSpace(schedule)) return 0;

            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return 0;

            if (!int.TryParse(parts[0], out int value)) return 0;

            // Multiplication runs in the default unchecked context, so large values wrap. For
            // example, "30000 days" is 2,592,000,000 seconds, which wraps to -1,702,967,296.
            // StartAsync then skips the event because the result is not positive, and it skips
            // zero or negative inputs the same way.
            return parts[1].ToLowerInvariant() switch
            {
                "second" or "seconds" => value,
                "minute" or "minutes" => value * 60,
                "hour" or "hours" => value * 3600,
                "days" or "day" => value * 86400,
                _ => 0
            };
        }

        // Kept for backward compatibility but deprecated
        [Obsolete("Use RouteEventController.RegisterTopicTriggeredRoute instead")]
        public void AddTopicSubscription(string eventName, string topic)
        {
            // Only starts a warning log whose task is not awaited. No subscription is created;
            // registration happens only through the method named in the attribute.
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                nameof(OpenSearchClient), nameof(AddTopicSubscription),
                $"AddTopicSubscription is deprecated. Use RouteEventController.RegisterTopicTriggeredRoute instead for event '{eventName}' on topic '{topic}'");
        }

        [Obsolete("Use RouteEventController.UnregisterRoute instead")]
        public void RemoveTopicSubscription(string eventName)
        {
            // Likewise only logs. Nothing is unsubscribed, and no event or timer is touched.
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                nameof(OpenSearchClient), nameof(RemoveTopicSubscription),
                $"RemoveTopicSubscription is deprecated. Use RouteEventController.UnregisterRoute instead for event '{eventName}'");
        }
    }
}
