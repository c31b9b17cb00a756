/*
 * Connects a route to REST APIs in both directions. Events added to the route are kept in a list,
 * and those whose parameters name a method and an endpoint are also registered as inbound
 * endpoints on a server built from the shared config. When a topic triggers an event, the event's
 * structured config or its JSON query is turned into an HTTP request: the method is checked, the
 * endpoint is normalised, and headers and body have their parameter placeholders replaced. The
 * request is sent through the client, and any response is published to the event's mapped
 * destination topic. StopAsync replaces the client, and the static GetRestApiConfig builds the
 * config from a route's REST_API_CONFIG settings.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Routes.Base;
using TalroTix.Station;
using static TalroTix.Station.Logger;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Authentication;
using TalroTix.LOT;
using TalroTix.Routes.Auth;

namespace TalroTix.Routes.Structural
{
    /// <summary>
    /// The event list, the server and the client are all owned by one route instance, and every log
    /// entry is tagged with the route name.
    /// </summary>
    public class GlobalRestApiRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute
    {
        /// <summary>
        /// The same config object feeds the server, the first client and every replacement client
        /// that StopAsync creates.
        /// </summary>
        private readonly RestApiConfig _config;
        private readonly string _routeName;
        /// <summary>
        /// Lookups by name use FirstOrDefault, so when two events share a name the one added
        /// earliest is the one executed or removed.
        /// </summary>
        private readonly List<DatabaseEvent> _events = new();
        private readonly RestApiServer _server;
        /// <summary>
        /// Not readonly because StopAsync disposes this client and assigns a new one.
        /// </summary>
        private RestApiClient _client;
        private readonly ConcurrentDictionary<string, RestApiEndpoint> _endpoints = new();
        /// <summary>
        /// Guards StartAsync and StopAsync so repeated calls do nothing; it is set only after a
        /// start succeeds and cleared only after a stop succeeds.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// This instance is handed to the server in the constructor, so the server and this route
        /// report into the same status object.
        /// </summary>
        public RouteStatus Status { get; } = new(20);
        public string Name => _routeName;

        /// <summary>
        /// Outbound auth is validated under the route name and the REST_API_CONFIG section before
        /// the server and client are built. The server is constructed even when server mode is off
        /// and is only started by StartAsync.
        /// </summary>
        public GlobalRestApiRoute(RestApiConfig config, string routeName)
        {
            _config = config;
            _routeName = routeName;
            config?.OutboundAuth?.Validate(routeName, "REST_API_CONFIG");
            _server = new RestApiServer(config, routeName, Status);
            _client = new RestApiClient(config);
        }

        /// <summary>
        /// Every event is appended, but only those carrying both a method and an endpoint parameter
        /// also become server endpoints. Others can still be run outbound through
        /// ExecuteEventAsync.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            _events.Add(dbEvent);

            // Register endpoint if this is a REST API event
            if (dbEvent.Parameters != null)
            {
                // Handle both cases: "METHOD" (old format) and "method" (new format)
                var method = dbEvent.Parameters.GetValueOrDefault("METHOD") ?? dbEvent.Parameters.GetValueOrDefault("method");
                // The upper-case key is checked first and the lower-case key only as a fallback,
                // so when both are present the upper-case value wins.
                var endpointPath = dbEvent.Parameters.GetValueOrDefault("ENDPOINT") ?? dbEvent.Parameters.GetValueOrDefault("endpoint");

                // An empty method or path skips registration; the event is still kept in the list.
                if (!string.IsNullOrEmpty(method) && !string.IsNullOrEmpty(endpointPath))
                {
                    // Check if this event has reply configuration
                    var replyTopic = dbEvent.Parameters.GetValueOrDefault("REPLY_TOPIC") ?? dbEvent.Parameters.GetValueOrDefault("reply_topic");
                    var replyTimeoutStr = dbEvent.Parameters.GetValueOrDefault("REPLY_TIMEOUT") ?? dbEvent.Parameters.GetValueOrDefault("reply_timeout");
                    var responseAction = dbEvent.Parameters.GetValueOrDefault("RESPONSE_ACTION") ?? dbEvent.Parameters.GetValueOrDefault("response_action");

                    // The timeout is replaced by any value that parses as an integer, with no
                    // range check, so "0" gives 0 and "abc" leaves 30.
                    var replyTimeout = 30; // default timeout
                    if (!string.IsNullOrEmpty(replyTimeoutStr) && int.TryParse(replyTimeoutStr, out var parsedTimeout))
                    {
                        replyTimeout = parsedTimeout;
                    }

                    // Per-endpoint auth mode override
                    var authMode = dbEvent.Parameters.GetValueOrDefault("AUTH_MODE") ?? dbEvent.Parameters.GetValueOrDefault("auth_mode");

                    // The method is upper-cased, so "post" registers as "POST". The path is stored
                    // exactly as given, unlike outbound endpoints, which get a leading slash.
                    var endpoint = new RestApiEndpoint
                    {
                        Path = endpointPath,
                        Method = method.ToUpper(),
                        DestinationTopic = dbEvent.DestinationTopic,
                        ReplyTopic = replyTopic,
                        ReplyTimeout = replyTimeout,
                        ResponseAction = responseAction,
                        EventName = dbEvent.Name,
                        AuthMode = authMode
                    };

                    // Registration happens at once, whether or not the route has been started.
                    _server.RegisterEndpoint(endpoint);
                }
            }
        }

        /// <summary>
        /// Returns the backing list itself, so callers see later additions and removals.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents() => _events;

        /// <summary>
        /// Removes only the first event with the given name, then asks the server to drop the
        /// endpoints registered under that event name. A missing name is logged as a warning rather
        /// than thrown.
        /// </summary>
        public void RemoveEvent(string eventName)
        {
            var eventToRemove = _events.FirstOrDefault(e => e.Name == eventName);
            if (eventToRemove != null)
            {
                _events.Remove(eventToRemove);
                _server.UnregisterEndpoints(eventName);
                // Blocking on the logger keeps this method synchronous.
                Logger.LogEventAsync(Level.Information, Outcome.Success, "GlobalRestApiRoute", "RemoveEvent", $"Event '{eventName}' removed from route '{_routeName}'").Wait();
            }
            else
            {
                Logger.LogEventAsync(Level.Warning, Outcome.Fail, "GlobalRestApiRoute", "RemoveEvent", $"Event '{eventName}' not found in route '{_routeName}'").Wait();
            }
        }

        /// <summary>
        /// When server mode is off, starting only sets the running flag and records a connection.
        /// If the server fails to start, the flag stays false, the error is logged and the
        /// exception is rethrown to the caller.
        /// </summary>
        public async Task StartAsync()
        {
            if (_isRunning) return;

            try
            {
                if (_config.EnableServer)
                {
                    await _server.StartAsync();
                }

                _isRunning = true;
                Status.RecordConnected();

                await LogEventAsync(Level.Information, Outcome.Success, "GlobalRestApiRoute", "Start", $"Global REST API route '{_routeName}' started successfully");
            }
            catch (Exception ex)
            {
                await LogEventAsync(Level.Error, Outcome.Fail, "GlobalRestApiRoute", "Start", $"Failed to start Global REST API route '{_routeName}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Mirrors StartAsync: it does nothing when not running, and it stops the server only when
        /// server mode is enabled.
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning) return;

            try
            {
                if (_config.EnableServer)
                {
                    await _server.StopAsync();
                }

                // The client is disposed on stop and replaced with a fresh one, so events executed
                // after a stop and restart use a live client.
                _client.Dispose();
                _client = new RestApiClient(_config);
                // The flag is cleared only after the server stop and the client swap succeed.
                // After an exception it stays true, so a later StopAsync tries again.
                _isRunning = false;
                Status.RecordDisconnected();

                await LogEventAsync(Level.Information, Outcome.Success, "GlobalRestApiRoute", "Stop", $"Global REST API route '{_routeName}' stopped successfully");
            }
            catch (Exception ex)
            {
                await LogEventAsync(Level.Error, Outcome.Fail, "GlobalRestApiRoute", "Stop", $"Failed to stop Global REST API route '{_routeName}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Finds the event by name, builds a request, sends it, records success and publishes the
        /// result. Every exception is caught here, recorded on Status and logged, and none is
        /// rethrown, so callers never see a send failure.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            try
            {
                var dbEvent = _events.FirstOrDefault(e => e.Name == eventName);
                if (dbEvent == null)
                {
                    await LogEventAsync(Level.Warning, Outcome.Fail, "GlobalRestApiRoute", "ExecuteEvent", $"Event '{eventName}' not found in route '{_routeName}'");
                    return;
                }

                // Check if we have structured REST API config, otherwise parse from query
                RestApiRequest requestData;
                
                // A structured RestApiConfig on the event takes precedence, and the query text is
                // used only when that config is null.
                if (dbEvent.RestApiConfig != null)
                {
                    // Use structured config
                    requestData = CreateRestApiRequestFromConfig(dbEvent.RestApiConfig, parameters);
                }
                else
                {
                    // Fall back to parsing JSON query
                    requestData = ParseRestApiRequest(dbEvent.Query, parameters);
                }

                // Send the request
                string result;
                {
                    // RecordSuccess below is reached only if this send returns without throwing.
                    var response = await _client.SendRequestAsync(requestData);
                    result = response;
                }

                Status.RecordSuccess();

                // Publish the result to the destination topic
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // The incoming topic is read from the "source_topic" parameter, with an empty
                    // string when it is absent. It is then mapped through the event's source and
                    // destination topic patterns to get the concrete topic to publish to.
                    var sourceTopic = parameters?.GetValueOrDefault("source_topic")?.ToString() ?? "";
                    var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(dbEvent.SourceTopic, dbEvent.DestinationTopic, sourceTopic);
                    // The response body is embedded as a string field, so a JSON response appears
                    // escaped inside "result", for example
                    // {"eventName":"e","routeName":"r","result":"{\"id\":1}","timestamp":"..."}.
                    var responsePayload = new
                    {
                        eventName = eventName,
                        routeName = _routeName,
                        result = result,
                        timestamp = DateTime.UtcNow
                    };
                    var jsonPayload = JsonConvert.SerializeObject(responsePayload);
                    // The publisher tag is the route name with a prefix; a route named "orders"
                    // publishes as "rest_api_orders".
                    StationRuntime.SendPublishOfTopic(mappedTopic, jsonPayload, "rest_api_" + _routeName);
                }
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await LogEventAsync(Level.Error, Outcome.Fail, "GlobalRestApiRoute", "ExecuteEvent", $"Failed to execute event '{eventName}' in route '{_routeName}': {ex.Message}");
            }
        }

        /// <summary>
        /// The mapping name is used directly as the event name. This catch only sees failures from
        /// building the parameters, because ExecuteEventAsync handles its own errors.
        /// </summary>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            try
            {
                var parameters = ParameterReplacer.CreateStandardParameters(
                    payload,
                    topic,
                    additionalParams: null);

                await ExecuteEventAsync(mappingName, parameters);
            }
            catch (Exception ex)
            {
                await LogEventAsync(Level.Error, Outcome.Fail, "GlobalRestApiRoute", "Trigger", $"Failed to trigger event '{mappingName}' in route '{_routeName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Creates REST API event configuration from DatabaseEvent settings
        /// </summary>
        private RestApiEventConfig CreateRestApiEventConfigFromSettings(DatabaseEvent dbEvent)
        {
            // Reads only lower-case parameter keys, unlike AddEvent, which also accepts upper-case
            // ones.
            try
            {
                // Returns null for missing or empty parameters instead of an empty config.
                if (dbEvent.Parameters == null || !dbEvent.Parameters.Any())
                    return null;

                var config = new RestApiEventConfig();

                // Extract method
                if (dbEvent.Parameters.ContainsKey("method"))
                    config.Method = dbEvent.Parameters["method"];

                // Extract URL/endpoint
                if (dbEvent.Parameters.ContainsKey("endpoint"))
                    config.Endpoint = dbEvent.Parameters["endpoint"];

                // Extract body
                if (dbEvent.Parameters.ContainsKey("body"))
                    config.Body = dbEvent.Parameters["body"];

                // Extract content type
                if (dbEvent.Parameters.ContainsKey("content_type"))
                    config.ContentType = dbEvent.Parameters["content_type"];

                // Extract headers (JSON array format)
                if (dbEvent.Parameters.ContainsKey("headers"))
                {
                    try
                    {
                        // Headers arrive as a flat JSON array of name and value pairs.
                        // ["Accept","text/plain","X-Id","7"] gives two headers, an odd trailing
                        // name is dropped, and a repeated name keeps its last value.
                        var headersArray = JsonConvert.DeserializeObject<List<string>>(dbEvent.Parameters["headers"]);
                        config.Headers = new Dictionary<string, string>();
                        
                        for (int i = 0; i < headersArray.Count; i += 2)
                        {
                            if (i + 1 < headersArray.Count)
                            {
                                config.Headers[headersArray[i]] = headersArray[i + 1];
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A header parse failure is logged, and the method, endpoint and body
                        // already read are kept.
                        Logger.LogEventAsync(Level.Warning, Outcome.Fail, "GlobalRestApiRoute", "CreateRestApiEventConfigFromSettings", $"Failed to parse headers for event '{dbEvent.Name}': {ex.Message}").Wait();
                    }
                }

                // Both a method and an endpoint are required; without either the whole config is
                // discarded as null.
                return string.IsNullOrEmpty(config.Method) || string.IsNullOrEmpty(config.Endpoint) ? null : config;
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the method returns null rather than throwing.
                Logger.LogEventAsync(Level.Warning, Outcome.Fail, "GlobalRestApiRoute", "CreateRestApiEventConfigFromSettings", $"Failed to create config from settings for event '{dbEvent.Name}': {ex.Message}").Wait();
                return null;
            }
        }

        /// <summary>
        /// Creates REST API request from structured config
        /// </summary>
        private RestApiRequest CreateRestApiRequestFromConfig(RestApiEventConfig config, Dictionary<string, object> parameters)
        {
            // Validates the method and normalises the endpoint and content type. It then applies
            // the route's default headers, then the event's own headers, and finally the body,
            // replacing parameter placeholders in each.
            try
            {
                // Transform the configuration
                var transformedConfig = new RestApiRequest
                {
                    Method = TransformMethod(config.Method),
                    Endpoint = TransformEndpoint(config.Endpoint, parameters),
                    ContentType = TransformContentType(config.ContentType)
                };

                // Apply default headers first
                transformedConfig.Headers = new Dictionary<string, string>(_config.DefaultHeaders);

                // Transform and apply default headers with ParameterReplacer
                var transformedDefaultHeaders = new Dictionary<string, string>();
                // Placeholder replacement is applied to the copied default header values, and the
                // results are collected into a new dictionary that replaces the copy.
                foreach (var header in transformedConfig.Headers)
                {
                    var transformedValue = ParameterReplacer.ReplaceParameters(header.Value, parameters);
                    transformedDefaultHeaders[header.Key] = transformedValue;
                }
                transformedConfig.Headers = transformedDefaultHeaders;

                // Apply config-specific headers (these override defaults)
                foreach (var header in config.Headers)
                {
                    // Transform header value with parameters
                    var transformedValue = ParameterReplacer.ReplaceParameters(header.Value, parameters);
                    // Event headers overwrite defaults with the same key. The dictionaries use the
                    // default case-sensitive comparer, so "accept" and "Accept" would both be
                    // kept.
                    transformedConfig.Headers[header.Key] = transformedValue;
                }

                // Transform content if provided
                if (!string.IsNullOrEmpty(config.Body))
                {
                    // An empty or null body leaves Content unassigned.
                    transformedConfig.Content = ParameterReplacer.ReplaceParameters(config.Body, parameters);
                }

                return transformedConfig;
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception; ExecuteEventAsync logs
                // only this outer message.
                throw new Exception($"Failed to create REST API request from config: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Parses and transforms REST API request from database query
        /// </summary>
        private RestApiRequest ParseRestApiRequest(string query, Dictionary<string, object> parameters)
        {
            // Missing "method" defaults to GET and missing "content_type" to application/json. A
            // missing "endpoint" becomes an empty string, which TransformEndpoint rejects, so a
            // query without an endpoint always fails.
            try
            {
                // Clean the query format
                var cleanedQuery = CleanQueryString(query);
                
                // Parse JSON
                var requestData = JsonConvert.DeserializeObject<Dictionary<string, object>>(cleanedQuery);
                
                // Transform the request
                var transformedRequest = new RestApiRequest
                {
                    Method = TransformMethod(requestData.GetValueOrDefault("method", "GET").ToString()),
                    Endpoint = TransformEndpoint(requestData.GetValueOrDefault("endpoint", "").ToString(), parameters),
                    ContentType = TransformContentType(requestData.GetValueOrDefault("content_type", "application/json").ToString())
                };

                // Transform headers
                transformedRequest.Headers = TransformHeaders(requestData, parameters);
                
                // Transform content
                transformedRequest.Content = TransformContent(requestData, parameters);

                return transformedRequest;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to parse REST API request: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Accepts both strict JSON and a loose form with single quotes or bare property names, and
        /// returns text that Json.NET can parse. Blank input throws at once.
        /// </summary>
        private string CleanQueryString(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                throw new Exception("Query cannot be null or empty");

            // Remove quotes around the entire JSON object
            query = query.Trim();
            if (query.StartsWith("'") && query.EndsWith("'"))
            {
                // Strips one pair of outer single quotes, so '{"method":"GET"}' becomes
                // {"method":"GET"}.
                query = query.Substring(1, query.Length - 2);
            }

            // Replace single quotes with double quotes for valid JSON
            // This handles the format: {'method':'post','endpoint':'/test','body':'{...}'}
            try
            {
                // First, try to parse as-is (if it's already valid JSON)
                JsonConvert.DeserializeObject(query);
                // This parse only checks validity; the parsed result is discarded, and the text
                // that is already valid is returned unchanged.
                return query;
            }
            catch
            {
                // If it fails, try to fix the format by converting single quotes to double quotes
                query = query.Replace("'", "\"");
                
                // Quote unquoted property names
                query = Regex.Replace(query, @"(\w+):", "\"$1\":");
                
                // Validate the cleaned query
                try
                {
                    JsonConvert.DeserializeObject(query);
                    return query;
                }
                catch
                {
                    // The underlying parse error is not included in this message.
                    throw new Exception($"Invalid JSON format in query");
                }
            }
        }

        /// <summary>
        /// A blank method becomes GET, and " post " becomes POST. Anything outside the seven listed
        /// verbs, such as TRACE, throws with the list of accepted verbs.
        /// </summary>
        private string TransformMethod(string method)
        {
            if (string.IsNullOrWhiteSpace(method))
                return "GET";

            var transformedMethod = method.Trim().ToUpper();
            
            var validMethods = new[] { "GET", "POST", "PUT", "DELETE", "PATCH", "HEAD", "OPTIONS" };
            if (!validMethods.Contains(transformedMethod))
            {
                throw new Exception($"Invalid HTTP method: {method}. Valid methods are: {string.Join(", ", validMethods)}");
            }

            return transformedMethod;
        }

        /// <summary>
        /// A blank endpoint throws. Otherwise a leading slash is added before placeholders are
        /// replaced, so "users" becomes "/users", and values substituted afterwards are not checked
        /// for a slash.
        /// </summary>
        private string TransformEndpoint(string endpoint, Dictionary<string, object> parameters)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new Exception("Endpoint cannot be null or empty");

            var transformedEndpoint = endpoint.Trim();
            
            // Ensure endpoint starts with /
            if (!transformedEndpoint.StartsWith("/"))
            {
                transformedEndpoint = "/" + transformedEndpoint;
            }

            // Replace parameters in endpoint - use single replacement to avoid duplication
            transformedEndpoint = ParameterReplacer.ReplaceParameters(transformedEndpoint, parameters);

            return transformedEndpoint;
        }

        /// <summary>
        /// Blank becomes application/json, and other values are lower-cased. "Application/JSON;
        /// charset=utf-8" becomes "application/json; charset=utf-8", which is not in the list, so
        /// it is logged as a warning but still returned and used.
        /// </summary>
        private string TransformContentType(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
                return "application/json";

            var transformedContentType = contentType.Trim().ToLower();
            
            // Validate common content types
            var validContentTypes = new[] { 
                "application/json", "application/xml", "text/plain", "text/html", 
                "application/x-www-form-urlencoded", "multipart/form-data" 
            };
            
            if (!validContentTypes.Contains(transformedContentType))
            {
                Logger.LogEventAsync(Level.Warning, Outcome.Success, "GlobalRestApiRoute", "TransformContentType", $"Non-standard content type: {contentType}").Wait();
            }

            return transformedContentType;
        }

        /// <summary>
        /// Returns an empty dictionary when there is no "headers" key. Any parse failure is logged,
        /// and the headers collected before it are kept.
        /// </summary>
        private Dictionary<string, string> TransformHeaders(Dictionary<string, object> requestData, Dictionary<string, object> parameters)
        {
            var headers = new Dictionary<string, string>();

            if (requestData.ContainsKey("headers"))
            {
                try
                {
                    // Json.NET deserialises a nested object in a Dictionary<string, object> as a
                    // JObject, so this branch covers headers written as a JSON object.
                    if (requestData["headers"] is JObject headersObj)
                    {
                        var headersDict = headersObj.ToObject<Dictionary<string, object>>();
                        foreach (var header in headersDict)
                        {
                            var headerName = header.Key.Trim();
                            var headerValue = header.Value?.ToString() ?? "";
                            
                            // Replace parameters in header value only (name can have special chars)
                            headerValue = ParameterReplacer.ReplaceParameters(headerValue, parameters);

                            if (IsValidHeaderName(headerName))
                            {
                                headers[headerName] = headerValue;
                            }
                            else
                            {
                                // An invalid name is skipped with a warning in this branch, while
                                // the string branch below drops it silently.
                                Logger.LogEventAsync(Level.Warning, Outcome.Success, "GlobalRestApiRoute", "TransformHeaders", $"Invalid header name: {headerName}").Wait();
                            }
                        }
                    }
                    else if (requestData["headers"] is string headersString)
                    {
                        // Headers might be a JSON string
                        var headersDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(headersString);
                        // This branch covers headers given as a JSON string that holds an object,
                        // and applies the same trimming, replacement and name check.
                        foreach (var header in headersDict)
                        {
                            var headerName = header.Key.Trim();
                            var headerValue = header.Value?.ToString() ?? "";
                            
                            var transformedValue = ParameterReplacer.ReplaceParameters(headerValue, parameters);

                            if (IsValidHeaderName(headerName))
                            {
                                headers[headerName] = transformedValue;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Level.Warning, Outcome.Fail, "GlobalRestApiRoute", "TransformHeaders", $"Failed to parse headers: {ex.Message}").Wait();
                }
            }

            return headers;
        }

        /// <summary>
        /// A missing content or body key returns null, meaning no body. Objects and arrays are reserialised
        /// as indented JSON before placeholders are replaced.
        /// </summary>
        private string TransformContent(Dictionary<string, object> requestData, Dictionary<string, object> parameters)
        {
            // "content" takes precedence, and "body" is read only when "content" is absent.
            var contentKey = requestData.ContainsKey("content") ? "content" : "body";
            if (!requestData.ContainsKey(contentKey))
                return null;

            try
            {
                var content = requestData[contentKey];
                
                // A plain string body is used as written, with placeholders replaced.
                if (content is string stringContent)
                {
                    // Simple string content
                    return ParameterReplacer.ReplaceParameters(stringContent, parameters);
                }
                else if (content is JObject jsonContent)
                {
                    // JSON content - serialize and transform
                    var jsonString = jsonContent.ToString();
                    // JObject.ToString produces indented JSON, so the sent body keeps that
                    // formatting after replacement.
                    return ParameterReplacer.ReplaceParameters(jsonString, parameters);
                }
                else if (content is JArray jsonArray)
                {
                    // JSON array content
                    var jsonString = jsonArray.ToString();
                    return ParameterReplacer.ReplaceParameters(jsonString, parameters);
                }
                else
                {
                    // Try to serialize to JSON
                    var jsonString = JsonConvert.SerializeObject(content);
                    // Other values, such as numbers or booleans, are serialised to JSON text, so
                    // 42 becomes "42" and true becomes "true".
                    return ParameterReplacer.ReplaceParameters(jsonString, parameters);
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Level.Warning, Outcome.Fail, "GlobalRestApiRoute", "TransformContent", $"Failed to transform content: {ex.Message}").Wait();
                // A failure is logged and gives null, so the request goes out with no body instead
                // of failing.
                return null;
            }
        }

        /// <summary>
        /// "X-Api-Key" and "X_Trace" pass, while "Content Type" with a space or "X.Id" with a dot
        /// fail.
        /// </summary>
        private bool IsValidHeaderName(string headerName)
        {
            if (string.IsNullOrWhiteSpace(headerName))
                return false;

            // Header names should contain only ASCII letters, numbers, hyphens, and underscores
            var validHeaderPattern = @"^[A-Za-z0-9\-_]+$";
            return Regex.IsMatch(headerName, validHeaderPattern);
        }

        /// <summary>
        /// Builds the route's REST config from its settings. The section is found by a
        /// case-insensitive type match, and a missing section throws. Any boolean or integer
        /// setting that does not parse makes bool.Parse or int.Parse throw, which aborts the build.
        /// </summary>
        public static RestApiConfig GetRestApiConfig(RouteProvider route)
        {
            var restApiConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (restApiConfig == null)
            {
                throw new Exception($"REST_API_CONFIG not found in connector {route.Name}");
            }

            var enableServerValue = bool.Parse(RouteHandler.GetResolvedSetting(restApiConfig.Settings, "ENABLE_SERVER", "false"));
            // ENABLE_CLIENT defaults to the opposite of ENABLE_SERVER. With ENABLE_SERVER "true"
            // and no ENABLE_CLIENT setting, the client is disabled; with neither setting, the
            // server is off and the client is on.
            var oppositeBool = enableServerValue ? "false" : "true";

            // Defaults include port 8080, a timeout of 30, a body limit of 1048576 bytes (1024 ×
            // 1024) and auth mode NONE, and the auth mode is upper-cased.
            var config = new RestApiConfig
            {
                BaseAddress = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "BASE_ADDRESS"),
                ServerPort = int.Parse(RouteHandler.GetResolvedSetting(restApiConfig.Settings, "SERVER_PORT", "8080")),
                EnableServer = enableServerValue,
                EnableClient = bool.Parse(RouteHandler.GetResolvedSetting(restApiConfig.Settings, "ENABLE_CLIENT", oppositeBool)),
                UseSsl = bool.Parse(RouteHandler.GetResolvedSetting(restApiConfig.Settings, "USE_SSL", "false")),
                ClientCertificatePath = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "CLIENT_CERTIFICATE_PATH"),
                ClientCertificatePassword = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "CLIENT_CERTIFICATE_PASSWORD"),
                Username = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "USERNAME"),
                Password = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "PASSWORD"),
                DefaultContentType = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "DEFAULT_CONTENT_TYPE", "application/json"),
                EnableCors = bool.Parse(RouteHandler.GetResolvedSetting(restApiConfig.Settings, "ENABLE_CORS", "true")),
                CorsOrigins = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "CORS_ORIGINS", "*"),
                RequestTimeout = int.Parse(RouteHandler.GetResolvedSetting(restApiConfig.Settings, "REQUEST_TIMEOUT", "30")),
                MaxRequestBodySize = int.Parse(RouteHandler.GetResolvedSetting(restApiConfig.Settings, "MAX_REQUEST_BODY_SIZE", "1048576")),
                AuthMode = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "AUTH_MODE", "NONE").ToUpper(),
                AuthSecret = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "AUTH_SECRET"),
                AuthHeader = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "AUTH_HEADER", "X-API-Key"),
                JwtSecret = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "JWT_SECRET"),
                JwtIssuer = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "JWT_ISSUER"),
                JwtAudience = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "JWT_AUDIENCE"),
                JwtExpiry = int.Parse(RouteHandler.GetResolvedSetting(restApiConfig.Settings, "JWT_EXPIRY", "3600")),
                JwksUrl = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "JWKS_URL"),
                EnableOAuth = bool.Parse(RouteHandler.GetResolvedSetting(restApiConfig.Settings, "ENABLE_OAUTH", "false")),
                OAuthClients = RouteHandler.GetResolvedSetting(restApiConfig.Settings, "OAUTH_CLIENTS"),
                OutboundAuth = OutboundAuthOptions.FromSettings(restApiConfig.Settings)
            };

            // Parse default headers if present
            if (restApiConfig.Settings.ContainsKey("DEFAULT_HEADERS"))
            {
                try
                {
                    var headersJson = RouteHandler.ResolveConfigValue(restApiConfig.Settings["DEFAULT_HEADERS"]);
                    // DEFAULT_HEADERS uses the same flat name and value array as event headers and
                    // is resolved through ResolveConfigValue before parsing. A trailing unpaired
                    // name is ignored.
                    var headersArray = JsonConvert.DeserializeObject<List<string>>(headersJson);
                    for (int i = 0; i < headersArray.Count; i += 2)
                    {
                        if (i + 1 < headersArray.Count)
                        {
                            config.DefaultHeaders[headersArray[i]] = headersArray[i + 1];
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A malformed DEFAULT_HEADERS value is logged, and the config is still
                    // returned with the headers written before the failure, if any.
                    Logger.LogEventAsync(Level.Warning, Outcome.Fail, "RestApiConfig", "ParseDefaultHeaders", $"Failed to parse DEFAULT_HEADERS in route {route.Name}: {ex.Message}").Wait();
                }
            }

            return config;
        }
    }
}
