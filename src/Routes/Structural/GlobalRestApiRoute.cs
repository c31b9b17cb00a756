/*
 * Bridges station events and HTTP in both directions. Events added through AddEvent that carry
 * METHOD and ENDPOINT parameters are registered as inbound endpoints on the route's server.
 * ExecuteEventAsync builds an outbound request from an event's structured RestApiConfig, or else
 * by parsing its JSON query string, and sends it through the client. It then publishes a JSON
 * envelope with the response to a destination topic mapped from the triggering topic. TriggerAsync
 * is the entry point for topic messages: it turns payload and topic into standard parameters and
 * runs the named event. The static GetRestApiConfig builds the RestApiConfig that the constructor
 * expects, and StartAsync and StopAsync start and stop the server only when EnableServer is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using TalroTix.Routes.Base;
using TalroTix.Routes.Auth;
using TalroTix.Station;
using TalroTix.Security;
using TalroTix.LOT;

namespace TalroTix.Routes.Structural
{
    /// <summary>
    /// One instance per route. The _events list is the single registry that the lookup, execute and
    /// remove paths search, so its order decides which event wins when names repeat.
    /// </summary>
    public class GlobalRestApiRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute
    {
        public string Name => _routeName;
        /// <summary>
        /// The same RouteStatus object is handed to the server in the constructor, so inbound
        /// server activity and outbound calls made here are both recorded on this status.
        /// </summary>
        public RouteStatus Status { get; } = new(20);

        private readonly RestApiConfig _config;
        private readonly string _routeName;
        private readonly RestApiServer _server;
        /// <summary>
        /// Not readonly because StopAsync disposes this client and replaces it with a fresh one
        /// built from the same config.
        /// </summary>
        private RestApiClient _client;
        private bool _isRunning;
        /// <summary>
        /// Searched with FirstOrDefault by name, so when two events share a name only the earliest
        /// added one is ever executed or removed.
        /// </summary>
        private readonly List<DatabaseEvent> _events = new();
        private readonly ConcurrentDictionary<string, RestApiEndpoint> _endpoints = new();

        public GlobalRestApiRoute(RestApiConfig config, string routeName)
        {
            // Stored as given: StartAsync, StopAsync and CreateRestApiRequestFromConfig read
            // EnableServer and DefaultHeaders from it later.
            _config = config;
            _routeName = routeName;
            // Validate route-level OUTBOUND_AUTH
            config?.OutboundAuth?.Validate(routeName, "REST_API_CONFIG");
            // The route status goes to the server, so endpoint hits it records land on the same
            // status object that this route exposes.
            _server = new RestApiServer(config, routeName, Status);
            _client = new RestApiClient(config);
        }

        public void AddEvent(DatabaseEvent dbEvent)
        {
            // The event is stored whether or not it defines an endpoint; events without METHOD and
            // ENDPOINT can still be run outbound through ExecuteEventAsync.
            _events.Add(dbEvent);

            // Register endpoint in server
            if (dbEvent.Parameters != null)
            {
                // Each parameter is looked up by its upper-case key first and then by its
                // lower-case key, so either spelling works, and the upper-case one wins when both
                // are present.
                var method = dbEvent.Parameters.GetValueOrDefault("METHOD") ?? dbEvent.Parameters.GetValueOrDefault("method");
                var endpoint = dbEvent.Parameters.GetValueOrDefault("ENDPOINT") ?? dbEvent.Parameters.GetValueOrDefault("endpoint");

                // An inbound endpoint is registered only when both method and path are non-empty;
                // otherwise the event exists only for outbound execution.
                if (!string.IsNullOrEmpty(method) && !string.IsNullOrEmpty(endpoint))
                {
                    var replyTopic = dbEvent.Parameters.GetValueOrDefault("REPLY_TOPIC") ?? dbEvent.Parameters.GetValueOrDefault("reply_topic");
                    var replyTimeout = dbEvent.Parameters.GetValueOrDefault("REPLY_TIMEOUT") ?? dbEvent.Parameters.GetValueOrDefault("reply_timeout");
                    var responseAction = dbEvent.Parameters.GetValueOrDefault("RESPONSE_ACTION") ?? dbEvent.Parameters.GetValueOrDefault("response_action");
                    // The reply timeout defaults to 30 when REPLY_TIMEOUT is absent or empty, and
                    // a value of "45" becomes 45 through TryParse.
                    var replyTimeoutValue = 30; // Default 30 seconds
                    if (!string.IsNullOrEmpty(replyTimeout))
                    {
                        int.TryParse(replyTimeout, out replyTimeoutValue);
                    }
                    // Per-endpoint ingress auth mode
                    var authMode = dbEvent.Parameters.GetValueOrDefault("AUTH_MODE") ?? dbEvent.Parameters.GetValueOrDefault("auth_mode");

                    // The event name is stored on the endpoint so that RemoveEvent can later
                    // unregister every endpoint created for this event through
                    // UnregisterEndpoints(eventName).
                    _server.RegisterEndpoint(new RestApiEndpoint
                    {
                        Path = endpoint,
                        Method = method.ToUpper(),
                        DestinationTopic = dbEvent.DestinationTopic,
                        ReplyTopic = replyTopic,
                        ReplyTimeout = replyTimeoutValue,
                        ResponseAction = responseAction,
                        EventName = dbEvent.Name,
                        AuthMode = authMode
                    });
                }
            }
        }

        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events;
        }

        public void RemoveEvent(string eventName)
        {
            // Removes only the first event with this name, and the server endpoints it registered.
            var eventToRemove = _events.FirstOrDefault(e => e.Name == eventName);
            if (eventToRemove != null)
            {
                _events.Remove(eventToRemove);
                _server.UnregisterEndpoints(eventName);
                // Logging here is synchronous through Wait because RemoveEvent is not async, so
                // the caller blocks until the log call completes.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "GlobalRestApiRoute", "RemoveEvent",
                    $"Event '{eventName}' removed from route '{_routeName}'").Wait();
            }
            else
            {
                // A missing name is not an error to the caller: it is only logged as a warning,
                // and the method returns normally.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GlobalRestApiRoute", "RemoveEvent",
                    $"Event '{eventName}' not found in route '{_routeName}'").Wait();
            }
        }

        public async Task StartAsync()
        {
            // A repeated start is ignored, so the server is never started twice and Connected is
            // not recorded again.
            if (_isRunning) return;

            try
            {
                // With the server disabled, starting only marks the route as running; outbound
                // calls through the client need no start step.
                if (_config.EnableServer)
                {
                    await _server.StartAsync();
                }

                // The running flag and the Connected status are set only after the server has
                // started, so a server failure leaves the route stopped and the exception reaches
                // the caller.
                _isRunning = true;
                Status.RecordConnected();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "GlobalRestApiRoute", "Start", $"Global REST API route '{_routeName}' started successfully");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "GlobalRestApiRoute", "Start", $"Failed to start Global REST API route '{_routeName}': {ex.Message}");
                throw;
            }
        }

        public async Task StopAsync()
        {
            // Stopping a route that is not running does nothing, which mirrors the guard in
            // StartAsync.
            if (!_isRunning) return;

            try
            {
                if (_config.EnableServer)
                {
                    await _server.StopAsync();
                }

                // The old client is disposed and a new one is built from the same config, so a
                // later restart or event execution uses a fresh client rather than a disposed one.
                _client.Dispose();
                _client = new RestApiClient(_config);
                // If stopping the server throws, the code jumps to the catch block before the
                // client is replaced or _isRunning is cleared, so the route still counts as
                // running.
                _isRunning = false;
                Status.RecordDisconnected();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "GlobalRestApiRoute", "Stop", $"Global REST API route '{_routeName}' stopped successfully");

            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "GlobalRestApiRoute", "Stop", $"Failed to stop Global REST API route '{_routeName}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Runs a named event outbound. It finds the event, builds the request, sends it, records
        /// success and optionally publishes the response. Every failure after the lookup is caught:
        /// it is recorded on Status, logged and passed to the route's on-error handler, and nothing
        /// is rethrown.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
        {
            // Declared outside the try block so the catch block can tell whether the lookup
            // succeeded before it calls the on-error handler.
            DatabaseEvent? dbEvent = null;
            try
            {
                // Find the event in our event list
                dbEvent = _events.FirstOrDefault(e => e.Name == eventName);
                // An unknown event name is only logged; it neither records an error on Status nor
                // calls the on-error handler.
                if (dbEvent == null)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GlobalRestApiRoute", "ExecuteEvent",
                        $"Event '{eventName}' not found in route '{_routeName}'");
                    return;
                }

                // A structured RestApiConfig on the event takes priority, and the Query string is
                // parsed only when no such config is present.
                RestApiRequest request;

                // Check if we have a structured config or a query (string)
                if (dbEvent.RestApiConfig != null)
                {
                    // Use the event's structured config
                    var eventConfig = dbEvent.RestApiConfig;

                    // Create request from config with parameter replacement
                    request = CreateRestApiRequestFromConfig(eventConfig, parameters);
                }
                else
                {
                    // Fallback to string query parsing
                    request = ParseRestApiRequest(dbEvent.Query, parameters);
                }

                // Send request and get response
                var response = await _client.SendRequestAsync(request);

                // Record success in route status
                Status.RecordSuccess();

                // If there's a destination topic, publish the response with optional topic mapping
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // The topic that triggered this call arrives as the "source_topic" parameter;
                    // when it is absent, an empty string is passed to the mapper.
                    var remoteWildcard = parameters?.GetValueOrDefault("source_topic")?.ToString() ?? "";
                    // The mapper receives the event's source pattern, its destination pattern and
                    // the actual incoming topic, and its result is the topic the response is
                    // published to.
                    var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(dbEvent.SourceTopic, dbEvent.DestinationTopic, remoteWildcard);
                    // The envelope carries the event name, route name, the response object and a
                    // UTC timestamp, and is serialized to JSON before publishing.
                    var envelope = new
                    {
                        event_name = eventName,
                        route_name = _routeName,
                        response = response,
                        timestamp = DateTime.UtcNow
                    };
                    var responseMessage = JsonConvert.SerializeObject(envelope);
                    // The third argument tags the publish with this route as its origin, in the
                    // form "rest_api_" followed by the route name.
                    StationRuntime.SendPublishOfTopic(mappedTopic, responseMessage, $"rest_api_{_routeName}");
                }
            }
            catch (Exception ex)
            {
                // Any failure from building the request, sending it or publishing is recorded here
                // as an error on the route status.
                Status.RecordError(ex);

                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "GlobalRestApiRoute", "ExecuteEvent",
                    $"Failed to execute event '{eventName}' in route '{_routeName}': {ex.Message}");

                // The on-error handler runs only when the event was found, because it needs the
                // event definition.
                if (dbEvent != null)
                {
                    string? sourceTopic = null;
                    string? clientId = null;
                    if (parameters != null)
                    {
                        // The source topic and client id come from the call parameters when
                        // present, and both are converted to strings.
                        if (parameters.TryGetValue("source_topic", out var st))
                            sourceTopic = st?.ToString();
                        if (parameters.TryGetValue("client_id", out var cid))
                            clientId = cid?.ToString();
                    }
                    // The incoming "source_topic" overrides the event's configured SourceTopic,
                    // which is used only when no topic came with the call.
                    RouteEventController.TryRunOnErrorHandler(_routeName, eventName, dbEvent, ex, sourceTopic ?? dbEvent.SourceTopic, clientId);
                }
            }
        }

        /// <summary>
        /// Used when a message arrives on a topic bound to this route: mappingName is the event
        /// name, and the payload and topic become the standard parameter set.
        /// </summary>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            try
            {
                // The parameters built here are expected to include "source_topic", which
                // ExecuteEventAsync reads back for topic mapping and error handling.
                var parameters = ParameterReplacer.CreateStandardParameters(payload, topic);
                await ExecuteEventAsync(mappingName, parameters);
            }
            catch (Exception ex)
            {
                // ExecuteEventAsync already catches and logs its own failures, so this catch
                // mainly covers errors raised while creating the parameters.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "GlobalRestApiRoute", "Trigger", $"Failed to trigger event '{mappingName}' in route '{_routeName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a RestApiEventConfig from an event's flat parameter dictionary. It returns null
        /// when the parameters are empty, when method or endpoint is missing, or when anything
        /// outside header parsing throws.
        /// </summary>
        private RestApiEventConfig? CreateRestApiEventConfigFromSettings(DatabaseEvent dbEvent)
        {
            try
            {
                // This method creates a RestApiEventConfig from the settings dictionary in DatabaseEvent
                // The settings are expected to be flattened (e.g., method, endpoint, body, headers)

                if (dbEvent.Parameters == null || !dbEvent.Parameters.Any())
                {
                    return null;
                }

                // Create config from settings dictionary
                var config = new RestApiEventConfig();

                // Map known settings
                if (dbEvent.Parameters.ContainsKey("method"))
                {
                    config.Method = dbEvent.Parameters["method"];
                }

                if (dbEvent.Parameters.ContainsKey("endpoint"))
                {
                    config.Endpoint = dbEvent.Parameters["endpoint"];
                }

                if (dbEvent.Parameters.ContainsKey("body"))
                {
                    config.Body = dbEvent.Parameters["body"];
                }

                if (dbEvent.Parameters.ContainsKey("content_type"))
                {
                    config.ContentType = dbEvent.Parameters["content_type"];
                }

                // Parse headers from JSON array format
                if (dbEvent.Parameters.ContainsKey("headers"))
                {
                    try
                    {
                        var headersJson = dbEvent.Parameters["headers"];
                        // Headers are stored as a flat JSON string array of alternating names and
                        // values, not as a JSON object.
                        var headersList = JsonConvert.DeserializeObject<List<string>>(headersJson);
                        config.Headers = new Dictionary<string, string>();

                        // Convert array [key1, value1, key2, value2] to dictionary
                        for (int i = 0; i < headersList.Count; i += 2)
                        {
                            if (i + 1 < headersList.Count)
                            {
                                // When a name repeats, the later pair overwrites the earlier one.
                                config.Headers[headersList[i]] = headersList[i + 1];
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log warning but continue without headers
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GlobalRestApiRoute", "CreateRestApiEventConfigFromSettings",
                            $"Failed to parse headers for event '{dbEvent.Name}': {ex.Message}").Wait();
                    }
                }

                // Validate minimum required fields
                if (string.IsNullOrEmpty(config.Method) || string.IsNullOrEmpty(config.Endpoint))
                {
                    return null;
                }

                return config;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GlobalRestApiRoute", "CreateRestApiEventConfigFromSettings",
                    $"Failed to create config from settings for event '{dbEvent.Name}': {ex.Message}").Wait();
                return null;
            }
        }

        /// <summary>
        /// Builds an outbound request from a structured event config. Method, endpoint and content
        /// type go through the Transform helpers. Route default headers are copied and
        /// token-replaced first, then overlaid by the event's own headers, and the body is
        /// token-replaced.
        /// </summary>
        private RestApiRequest CreateRestApiRequestFromConfig(RestApiEventConfig config, Dictionary<string, object>? parameters)
        {
            try
            {
                // Create request with route defaults as base
                var request = new RestApiRequest
                {
                    Method = TransformMethod(config.Method),
                    Endpoint = TransformEndpoint(config.Endpoint, parameters),
                    ContentType = TransformContentType(config.ContentType),
                    // Start with route defaults
                    Headers = new Dictionary<string, string>(_config.DefaultHeaders)
                };

                // Replace tokens in default headers too
                var defaultHeadersWithTokens = new Dictionary<string, string>();
                // Tokens are resolved into a separate dictionary that is then swapped in, because
                // the loop cannot write into request.Headers while enumerating it.
                foreach (var header in request.Headers)
                {
                    var key = header.Key;
                    var value = header.Value;
                    value = ParameterReplacer.ReplaceParameters(value, parameters, enableTokenResolution: true);
                    defaultHeadersWithTokens[key] = value;
                }
                request.Headers = defaultHeadersWithTokens;

                // Merge with event-specific headers (event config overrides defaults)
                foreach (var header in config.Headers)
                {
                    var key = header.Key;
                    var value = header.Value;
                    value = ParameterReplacer.ReplaceParameters(value, parameters, enableTokenResolution: true);
                    request.Headers[key] = value;
                }

                // Set body if present and apply parameter replacement with token resolution
                if (!string.IsNullOrEmpty(config.Body))
                {
                    request.Content = ParameterReplacer.ReplaceParameters(config.Body, parameters, enableTokenResolution: true);
                }

                return request;
            }
            catch (Exception ex)
            {
                // Any failure, including an invalid method or empty endpoint, is rethrown with a
                // prefixed message and the original exception as the inner exception;
                // ExecuteEventAsync then catches it.
                throw new Exception($"Failed to create REST API request from config: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Fallback path for events without a structured config: the Query string is cleaned,
        /// parsed as a JSON object, and turned into a request through the same Transform helpers.
        /// </summary>
        private RestApiRequest ParseRestApiRequest(string query, Dictionary<string, object>? parameters)
        {
            try
            {
                // Remove any surrounding quotes and whitespace
                var cleanQuery = CleanQueryString(query);

                // Parse JSON
                var requestData = JsonConvert.DeserializeObject<Dictionary<string, object>>(cleanQuery);

                // Create the request object
                var request = new RestApiRequest
                {
                    Method = TransformMethod(requestData.GetValueOrDefault("method", "GET").ToString()),
                    Endpoint = TransformEndpoint(requestData.GetValueOrDefault("endpoint", "").ToString(), parameters),
                    ContentType = TransformContentType(requestData.GetValueOrDefault("content_type", "application/json").ToString())
                };

                // Parse headers if present
                request.Headers = TransformHeaders(requestData, parameters);

                // Parse content if present
                request.Content = TransformContent(requestData, parameters);

                return request;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to parse REST API request: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns the query text ready for JSON parsing. The parse result itself is discarded;
        /// parsing is only a check that the text is valid.
        /// </summary>
        private string CleanQueryString(string query)
        {
            // A null, empty or whitespace-only query throws, and ParseRestApiRequest wraps that
            // exception with its own message.
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new Exception("Query cannot be null or empty");
            }

            // Remove surrounding quotes and whitespace
            query = query.Trim();
            // One pair of wrapping single quotes is stripped, so "'{...}'" becomes "{...}". The
            // check needs both ends to be quotes.
            if (query.StartsWith("'", StringComparison.Ordinal) && query.EndsWith("'", StringComparison.Ordinal))
            {
                query = query.Substring(1, query.Length - 2);
            }

            // Validate JSON format
            try
            {
                JsonConvert.DeserializeObject(query);
                return query;
            }
            catch
            {
                // If JSON is invalid, try to fix common issues
                query = query.Replace("'", "\""); // Replace single quotes with double quotes
                // Any word directly followed by a colon gets quoted as a key, for example {method:
                // "POST"} becomes {"method": "POST"}.
                query = Regex.Replace(query, @"(\w+):", "\"$1\":"); // Quote unquoted keys

                try
                {
                    JsonConvert.DeserializeObject(query);
                    return query;
                }
                catch
                {
                    // If the repaired text still does not parse, the original parser error is not
                    // kept; only this generic message is raised.
                    throw new Exception("Invalid JSON format in query");
                }
            }
        }

        /// <summary>
        /// Returns "GET" for a blank method; otherwise the trimmed, upper-cased method, so " post "
        /// becomes "POST".
        /// </summary>
        private string TransformMethod(string method)
        {
            if (string.IsNullOrWhiteSpace(method))
                return "GET";

            var upperMethod = method.Trim().ToUpper();

            // Validate HTTP method
            var validMethods = new[] { "GET", "POST", "PUT", "DELETE", "PATCH", "HEAD", "OPTIONS" };
            // Only the seven listed methods are accepted, so a value such as "FETCH" throws, and
            // that fails the whole request build.
            if (!validMethods.Contains(upperMethod))
            {
                throw new Exception($"Invalid HTTP method: {method}. Valid methods are: {string.Join(", ", validMethods)}");
            }

            return upperMethod;
        }

        /// <summary>
        /// A blank endpoint throws. Otherwise the endpoint is trimmed, given a leading slash if
        /// missing, and has its parameter tokens replaced.
        /// </summary>
        private string TransformEndpoint(string endpoint, Dictionary<string, object>? parameters)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                throw new Exception("Endpoint cannot be null or empty");
            }

            var transformedEndpoint = endpoint.Trim();

            // Ensure endpoint starts with /
            if (!transformedEndpoint.StartsWith("/", StringComparison.Ordinal))
            {
                transformedEndpoint = "/" + transformedEndpoint;
            }

            // Replace parameter placeholders with token resolution
            transformedEndpoint = ParameterReplacer.ReplaceParameters(transformedEndpoint, parameters, enableTokenResolution: true);

            return transformedEndpoint;
        }

        /// <summary>
        /// Returns "application/json" for a blank content type, and otherwise the trimmed,
        /// lower-cased value.
        /// </summary>
        private string TransformContentType(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
                return "application/json";

            var transformedContentType = contentType.Trim().ToLower();

            // Validate common content types
            var validContentTypes = new[]
            {
                "application/json",
                "application/xml",
                "text/plain",
                "text/html",
                "application/x-www-form-urlencoded",
                "multipart/form-data"
            };

            // An unlisted type is still returned and used; it only causes a warning, so
            // "application/json; charset=utf-8" is sent as given and logged as non-standard.
            if (!validContentTypes.Contains(transformedContentType))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "GlobalRestApiRoute", "TransformContentType",
                    $"Non-standard content type: {contentType}").Wait();
            }

            return transformedContentType;
        }

        /// <summary>
        /// Reads the "headers" entry of a parsed query, which may be a JSON object or a string
        /// containing a JSON object. Values are token-replaced, and names failing IsValidHeaderName
        /// are skipped.
        /// </summary>
        private Dictionary<string, string> TransformHeaders(Dictionary<string, object> requestData, Dictionary<string, object>? parameters)
        {
            var headers = new Dictionary<string, string>();

            if (requestData.ContainsKey("headers"))
            {
                try
                {
                    // Handle different header formats
                    if (requestData["headers"] is JObject headersObj)
                    {
                        var headersDict = headersObj.ToObject<Dictionary<string, object>>();
                        foreach (var header in headersDict)
                        {
                            var key = header.Key.Trim();
                            var value = header.Value?.ToString() ?? "";
                            value = ParameterReplacer.ReplaceParameters(value, parameters, enableTokenResolution: true);

                            // Validate header name (no spaces, valid HTTP header characters)
                            if (IsValidHeaderName(key))
                            {
                                headers[key] = value;
                            }
                            else
                            {
                                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "GlobalRestApiRoute", "TransformHeaders",
                                    $"Invalid header name: {key}").Wait();
                            }
                        }
                    }
                    else if (requestData["headers"] is string headersStr)
                    {
                        // Try to parse as a JSON object of headers
                        var headersArray = JsonConvert.DeserializeObject<Dictionary<string, object>>(headersStr);
                        foreach (var header in headersArray)
                        {
                            var key = header.Key.Trim();
                            var value = ParameterReplacer.ReplaceParameters(header.Value?.ToString() ?? "", parameters, enableTokenResolution: true);

                            if (IsValidHeaderName(key))
                            {
                                headers[key] = value;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GlobalRestApiRoute", "TransformHeaders",
                        $"Failed to parse headers: {ex.Message}").Wait();
                }
            }

            return headers;
        }

        /// <summary>
        /// Reads the request body from a parsed query, trying "content" before "body", turns it
        /// into a string and replaces its tokens. It returns null on failure.
        /// </summary>
        private string TransformContent(Dictionary<string, object> requestData, Dictionary<string, object>? parameters)
        {
            // A missing content or body key gives a null body rather than an empty string.
            var contentKey = requestData.ContainsKey("content") ? "content" : "body";
            if (!requestData.ContainsKey(contentKey))
                return null;

            try
            {
                var content = requestData[contentKey];

                // Handle different content formats
                string transformedContent;

                // A string body is token-replaced as it is, without any JSON re-encoding.
                if (content is string contentStr)
                {
                    transformedContent = ParameterReplacer.ReplaceParameters(contentStr, parameters, enableTokenResolution: true);
                }
                else if (content is JObject contentObj)
                {
                    // Convert JObject to JSON string with parameter replacement
                    var jsonStr = contentObj.ToString();
                    transformedContent = ParameterReplacer.ReplaceParameters(jsonStr, parameters, enableTokenResolution: true);
                }
                else if (content is JArray contentArray)
                {
                    // Convert JArray to JSON string with parameter replacement
                    var jsonStr = contentArray.ToString();
                    transformedContent = ParameterReplacer.ReplaceParameters(jsonStr, parameters, enableTokenResolution: true);
                }
                else
                {
                    // Convert other types to JSON string with parameter replacement
                    var jsonStr = JsonConvert.SerializeObject(content);
                    transformedContent = ParameterReplacer.ReplaceParameters(jsonStr, parameters, enableTokenResolution: true);
                }

                return transformedContent;
            }
            catch (Exception ex)
            {
                // A transform failure logs a warning and returns a null body; the request is still
                // built and sent without content.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GlobalRestApiRoute", "TransformContent",
                    $"Failed to transform content: {ex.Message}").Wait();
                return null;
            }
        }

        /// <summary>
        /// Accepts only ASCII letters, digits, hyphens and underscores: "X-Api_Key" passes, while
        /// "X Api", "Content.Type" and an empty name fail.
        /// </summary>
        private bool IsValidHeaderName(string headerName)
        {
            if (string.IsNullOrWhiteSpace(headerName))
                return false;

            // HTTP header names should not contain spaces, colons, or special characters
            // except hyphens and underscores
            var validHeaderPattern = @"^[A-Za-z0-9\-_]+$";
            return Regex.IsMatch(headerName, validHeaderPattern);
        }

        /// <summary>
        /// Builds the route's RestApiConfig from the first config entry of type REST_API_CONFIG,
        /// matched without regard to case, and throws when the route has no such entry. Most
        /// settings go through RouteHandler resolution with a default given as a string.
        /// </summary>
        public static RestApiConfig GetRestApiConfig(RouteProvider route)
        {
            var settingsString = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (settingsString == null)
                throw new Exception("REST_API_CONFIG not found in connector " + route.Name);

            // Determine if server is enabled first
            var enableServer = RouteHandler.ParseBoolSetting(settingsString.Settings, "ENABLE_SERVER", "false");

            // Default ENABLE_CLIENT to opposite of ENABLE_SERVER
            // If server is enabled, client defaults to false
            // If server is disabled, client defaults to true
            var defaultClientEnabled = enableServer ? "false" : "true";

            // MAX_REQUEST_BODY_SIZE defaults to 1048576 bytes, which is 1024 × 1024.
            var config = new RestApiConfig
            {
                BaseAddress = RouteHandler.GetResolvedSetting(settingsString.Settings, "BASE_ADDRESS", null),
                ServerPort = RouteHandler.ParseIntSetting(settingsString.Settings, "SERVER_PORT", "8080"),
                EnableServer = enableServer,
                EnableClient = RouteHandler.ParseBoolSetting(settingsString.Settings, "ENABLE_CLIENT", defaultClientEnabled),
                UseSsl = RouteHandler.ParseBoolSetting(settingsString.Settings, "USE_SSL", "false"),
                ClientCertificatePath = RouteHandler.GetResolvedSetting(settingsString.Settings, "CLIENT_CERTIFICATE_PATH", null),
                ClientCertificatePassword = RouteHandler.GetResolvedSetting(settingsString.Settings, "CLIENT_CERTIFICATE_PASSWORD", null),
                Username = RouteHandler.GetResolvedSetting(settingsString.Settings, "USERNAME", null),
                Password = RouteHandler.GetResolvedSetting(settingsString.Settings, "PASSWORD", null),
                DefaultContentType = RouteHandler.GetResolvedSetting(settingsString.Settings, "DEFAULT_CONTENT_TYPE", "application/json"),
                EnableCors = RouteHandler.ParseBoolSetting(settingsString.Settings, "ENABLE_CORS", "true"),
                CorsOrigins = RouteHandler.GetResolvedSetting(settingsString.Settings, "CORS_ORIGINS", "*"),
                RequestTimeout = RouteHandler.ParseIntSetting(settingsString.Settings, "REQUEST_TIMEOUT", "30"),
                MaxRequestBodySize = RouteHandler.ParseIntSetting(settingsString.Settings, "MAX_REQUEST_BODY_SIZE", "1048576"),

                // Authentication settings
                AuthMode = RouteHandler.GetResolvedSetting(settingsString.Settings, "AUTH_MODE", "NONE").ToUpper(),
                AuthSecret = RouteHandler.GetResolvedSetting(settingsString.Settings, "AUTH_SECRET", null),
                // Keep the raw credential reference, if AUTH_SECRET is one.
                AuthSecretSetting = settingsString.Settings.TryGetValue("AUTH_SECRET", out var authSecretRaw) && RouteHandler.IsCredentialReference(authSecretRaw) ? authSecretRaw : null,
                AuthHeader = RouteHandler.GetResolvedSetting(settingsString.Settings, "AUTH_HEADER", "X-API-Key"),
                JwtSecret = RouteHandler.GetResolvedSetting(settingsString.Settings, "JWT_SECRET", null),
                JwtIssuer = RouteHandler.GetResolvedSetting(settingsString.Settings, "JWT_ISSUER", null),
                JwtAudience = RouteHandler.GetResolvedSetting(settingsString.Settings, "JWT_AUDIENCE", null),
                JwtExpiry = RouteHandler.ParseIntSetting(settingsString.Settings, "JWT_EXPIRY", "3600"),
                JwksUrl = RouteHandler.GetResolvedSetting(settingsString.Settings, "JWKS_URL", null),
                EnableOAuth = RouteHandler.ParseBoolSetting(settingsString.Settings, "ENABLE_OAUTH", "false"),
                OAuthClients = RouteHandler.GetResolvedSetting(settingsString.Settings, "OAUTH_CLIENTS", null),

                // Outbound client-side auth
                OutboundAuth = OutboundAuthOptions.FromSettings(settingsString.Settings)
            };

            // Parse default headers
            if (settingsString.Settings.ContainsKey("DEFAULT_HEADERS"))
            {
                try
                {
                    var defaultHeadersJson = RouteHandler.ResolveConfigValue(settingsString.Settings["DEFAULT_HEADERS"]);
                    var headersList = JsonConvert.DeserializeObject<List<string>>(defaultHeadersJson);

                    // Convert array [key1, value1, key2, value2] to dictionary
                    for (int i = 0; i < headersList.Count; i += 2)
                    {
                        if (i + 1 < headersList.Count)
                        {
                            config.DefaultHeaders[headersList[i]] = headersList[i + 1];
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A malformed DEFAULT_HEADERS value is logged but does not stop route
                    // creation; the config is returned with any pairs added before the failure.
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RestApiConfig", "ParseDefaultHeaders",
                        $"Failed to parse DEFAULT_HEADERS in route {route.Name}: {ex.Message}").Wait();
                }
            }

            return config;
        }
    }
}
