using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Routes.Base;
using System.Text.RegularExpressions;
using TalroTix.LOT;
using static TalroTix.LOT.ModelProvider;
using TalroTix.Station;
using TalroTix.Routes.Auth;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// REST API connector that implements IStorableRoute for interacting with RESTful APIs.
    /// Handles HTTP operations with JSON payload support and BasicAuth authentication.
    /// </summary>
    public class RESTApiClient : IStorableRoute, IQueryableRoute, IEventBasedRoute, IMonitoredRoute, ITriggerableRoute
    {
        private readonly HttpClient _httpClient;
        private readonly RESTApiConfig _config;
        private readonly OutboundTokenProvider? _tokenProvider;
        private readonly OutboundAuthOptions _outboundAuth;
        private bool _isRunning;
        private readonly Dictionary<string, DatabaseEvent> _events = new();

        /// <summary>
        /// Reserved key of the structured query set when the request is refused *before* anything is
        /// sent — a build error, or an endpoint off the configured host (a host swap; see
        /// <see cref="CheckEndpointOrigin"/>). Distinct from "the server answered with an error":
        /// that is still a request that was attempted and counts as an error.
        /// </summary>
        internal const string RejectedKey = "rejected";

        public string Name { get; }
        public RouteStatus Status { get; } = new(windowSize: 20);
        public RESTApiClient(RESTApiConfig config, string name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name;

            if (string.IsNullOrEmpty(_config.BaseUrl))
                throw new ArgumentException($"BaseUrl is required for REST API connector '{name}'");

            // A connector without outbound auth gets default options, so the rest of the class can
            // use _outboundAuth without null checks.
            _outboundAuth = _config.OutboundAuth ?? new OutboundAuthOptions();
            // Fails fast on a missing/identical header name, a missing secret, an absent token endpoint…
            _outboundAuth.Validate(name, "REST_API_CONFIG");

            var handler = new HttpClientHandler();

            if (_config.IgnoreCertificateErrors)
            {
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true;
            }

            // HttpClient-level credentials turn into a Basic Authorization header, so they are not
            // applied for these client-auth kinds.
            if (!(_outboundAuth.ClientAuth is ClientAuthKind.Basic or ClientAuthKind.None
                || (_outboundAuth.ClientAuth == ClientAuthKind.ApiKey && !string.IsNullOrEmpty(_outboundAuth.ApiKeyQueryParam)))
                && !string.IsNullOrEmpty(_config.Username) && !string.IsNullOrEmpty(_config.Password))
            {
                // Handler credentials are used only for client-auth kinds other than Basic,
                // ApiKeyQuery and None. They also need both a username and a password.
                handler.Credentials = new NetworkCredential(_config.Username, _config.Password);
                handler.PreAuthenticate = true;
            }

            try
            {
                _httpClient = new HttpClient(handler)
                {
                    BaseAddress = new Uri(_config.BaseUrl),
                    // Some plants talk to flaky / slow endpoints and would rather wait than give up
                    // at 30 seconds. TIMEOUT (set from the UI) is in seconds. Note this is a hard
                    // ceiling on the WHOLE exchange — connect, request, response AND body read — so a
                    // long request against a server that keeps the connection open until it is done
                    // needs this raised.
                    Timeout = TimeSpan.FromSeconds(_config.RequestTimeout)
                };
            }
            catch (UriFormatException ex)
            {
                throw new ArgumentException(
                    $"Invalid BaseUrl '{_config.BaseUrl}' for REST API connector '{name}': {ex.Message}", ex);
            }

            // Language, custom headers… Content-Type/Accept are NOT default headers: they are
            // per-request, and they used to be hardcoded to application/json + charset=utf-8, so a CSV,
            // XML or form-encoded endpoint got the wrong Accept and could not be stored to at all.
            foreach (var header in _config.DefaultHeaders)
            {
                // Content headers cannot be default request headers in HttpClient, so Add would
                // throw for them. They are skipped here and only apply per request.
                if (IsContentHeader(header.Key))
                    continue; // those belong to the content, per request — a DEFAULT_HEADERS entry is a wrong level, not an override
                if (IsIgnoredHeader(header.Key))
                    continue;
                // Add validates. A malformed default header value throws during construction.
                _httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }

            // DEFAULT_CONTENT_TYPE doubles as the Accept header. An unparseable value fails
            // construction here rather than on the first send.
            if (!string.IsNullOrEmpty(_config.DefaultContentType))
                _httpClient.DefaultRequestHeaders.Accept.Add(ParseAcceptHeader(_config.DefaultContentType, name));

            _tokenProvider = new OutboundTokenProvider(_outboundAuth);
        }

        /// <summary>
        /// Stores data to a REST API endpoint using HTTP POST
        /// </summary>
        /// <param name="endpoint">The API endpoint (relative to BaseAddress)</param>
        /// <param name="payload">JSON payload to send</param>
        /// <param name="fields">Optional metadata fields for the insertion</param>
        public void Store(string endpoint, string payload, Dictionary<string, ModelField>? fields = null)
        {
            StoreAsync(endpoint, payload, fields).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asynchronously stores data to a REST API endpoint using HTTP POST
        /// </summary>
        /// <param name="endpoint">The API endpoint (relative to BaseAddress)</param>
        /// <param name="payload">JSON payload to send</param>
        /// <param name="fields">Optional metadata fields for the insertion</param>
        public async Task StoreAsync(string endpoint, string payload, Dictionary<string, ModelField>? fields = null)
        {
            try
            {
                string updatedPayload;

                // Handle CLEAN JSON format if present
                string cleanPayload = payload;
                // Only a payload starting exactly with "CLEAN:" is converted. The check is
                // case-sensitive and does not trim.
                if (payload.StartsWith("CLEAN:"))
                {
                    cleanPayload = ParameterReplacer.ConvertCleanJsonToProperJson(payload);
                }

                // Parse and modify the payload if needed
                var payloadJson = JsonConvert.DeserializeObject<JObject>(cleanPayload);

                // Add timestamp if not present and no specific timestamp field is defined
                bool hasTimestampField = fields?.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase)) == true;
                // A timestamp is added only when the payload has none and no model field named
                // "timestamp" (any casing) exists. The value looks like
                // "2024-05-01T08:30:00.123Z", in UTC.
                if (!hasTimestampField && !payloadJson.ContainsKey("timestamp"))
                {
                    payloadJson["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                }

                // The payload is re-serialised, so whitespace and key formatting differ from the
                // input even when no timestamp was added.
                updatedPayload = JsonConvert.SerializeObject(payloadJson);

                // Built inside the factory so a retry gets fresh content; the original
                // StringContent cannot be sent twice.
                using var response = await SendAuthorizedAsync(() => new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = CreateStringContent(updatedPayload, _config.DefaultContentType, Name)
                });
                // A non-2xx status throws here, is recorded and logged below, and is then rethrown
                // to the caller. Unlike QueryAsync, Store reports failures by exception.
                response.EnsureSuccessStatusCode();

                Status.RecordSuccess();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(RESTApiClient), nameof(StoreAsync),
                    $"Successfully posted data to endpoint '{RedactForOutput(endpoint)}' for route '{Name}'");
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(StoreAsync),
                    $"Error posting data to REST API for route '{Name}': {_outboundAuth.RedactSecrets(ex.Message)}");
                throw;
            }
        }

        /// <summary>
        /// Asynchronously sends a request to a REST API endpoint
        /// </summary>
        /// <param name="endpoint">The API endpoint (relative to BaseAddress)</param>
        /// <param name="queryJson">JSON containing query parameters or structured request format</param>
        /// <returns>JSON response from the API</returns>
        public async Task<string> QueryAsync(string endpoint, string queryJson)
        {
            // Declared outside the try so the catch blocks can redact the endpoint — see RedactForOutput.
            string targetEndpoint = endpoint;
            // Carries the event's ERROR_ECHO_FIELDS into the catch blocks, which have their own return paths.
            JObject? errorEcho = null;
            try
            {
                // Check if it's a structured request format
                var queryParams = JsonConvert.DeserializeObject<JObject>(queryJson);
                // A missing method means GET. An unknown one is also sent as GET by the switch
                // below.
                string method = queryParams.GetValue("method")?.ToString() ?? "GET";
                // A structured "endpoint" wins over the endpoint argument. Event-driven callers
                // pass "" and rely on this.
                targetEndpoint = queryParams.GetValue("endpoint")?.ToString() ?? endpoint;
                // Read first so even the rejection and exception paths below can splice the echo
                // fields into their error.
                errorEcho = queryParams.GetValue("error_echo") as JObject;

                // The event built a request that must NOT go out (e.g. ENDPOINT resolves to a different
                // host). It is reported as an error, but no HTTP call happened.
                var rejected = queryParams.GetValue(RejectedKey)?.ToString();
                // Checked before anything else is built, so a rejected request never touches
                // headers, content or the token provider.
                if (!string.IsNullOrEmpty(rejected))
                {
                    Status.RecordError();
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(QueryAsync),
                        $"Request not sent in route '{Name}': {rejected}");
                    // statusCode 0 with "RequestRejected" marks a request that never reached the
                    // network, unlike an HTTP status from a server.
                    return BuildErrorJson(new
                    {
                        success = false,
                        statusCode = 0,
                        statusMessage = "RequestRejected",
                        error = rejected,
                        endpoint = RedactForOutput(targetEndpoint),
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                    }, errorEcho);
                }

                var headers = queryParams.GetValue("headers") as JObject;
                // "body" takes precedence over "content" when both are present.
                string? content = queryParams.GetValue("body")?.ToString() ?? queryParams.GetValue("content")?.ToString();

                // Handle CLEAN JSON format if present
                if (!string.IsNullOrEmpty(content) && content.StartsWith("CLEAN:"))
                {
                    // The "CLEAN:" prefix marks a body in the relaxed JSON notation that
                    // ParameterReplacer converts. Bodies without it are sent as written.
                    content = ParameterReplacer.ConvertCleanJsonToProperJson(content);
                }

                // Create HTTP request
                var request = new HttpRequestMessage
                {
                    Method = method.ToUpper() switch
                    {
                        "GET" => HttpMethod.Get,
                        "POST" => HttpMethod.Post,
                        "PUT" => HttpMethod.Put,
                        "DELETE" => HttpMethod.Delete,
                        "PATCH" => HttpMethod.Patch,
                        "HEAD" => HttpMethod.Head,
                        _ => HttpMethod.Get
                    },
                    RequestUri = ResolveEndpoint(_httpClient.BaseAddress, targetEndpoint)
                };

                // Add headers.
                // Content-* and Expires/Last-Modified/Allow describe the BODY, so they go on the CONTENT.
                // For an SSRF-proof CSV POST the configuration is:
                //   ENDPOINT=/api/Ticket   BODY=CSV:{payload}   HEADERS={"Content-Type":"text/csv"}
                // Before, a Content-Type header was rejected (WebHeaderCollection: restricted header),
                // killing the send for every endpoint that did not fall back to a JSON content type.
                // Content-Length is never added by hand: HttpClient derives it and a wrong value corrupts
                // the exchange, so it is dropped if configured.
                var contentHeaders = new Dictionary<string, string>();
                // The two maps split request headers from content headers. The split has to happen
                // before the content exists, because content headers can only be applied once it
                // does.
                var requestHeaders = new Dictionary<string, string>();
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        var headerName = header.Key;
                        var headerValue = header.Value?.ToString() ?? string.Empty;
                        // Content-Length is dropped under any casing or surrounding whitespace;
                        // see IsIgnoredHeader.
                        if (IsIgnoredHeader(headerName)) continue;

                        // The catalog's canonical casing wins (Content-Type, not content-type).
                        if (IsContentHeader(headerName))
                            contentHeaders[CanonicalContentHeader(headerName)] = headerValue;
                        else
                            requestHeaders[headerName] = headerValue;
                    }
                }

                foreach (var requestHeader in requestHeaders)
                {
                    // Add validates the value. A malformed request header throws and ends as an
                    // "Exception" error object.
                    request.Headers.Add(requestHeader.Key, requestHeader.Value);
                }

                // Add content and content-specific headers
                bool hasBody = request.Method == HttpMethod.Post || request.Method == HttpMethod.Put ||
                               request.Method == HttpMethod.Patch || request.Method == HttpMethod.Delete;

                // Binary payloads travel as bytes — base64 in the JSON contract — and go out 1:1.
                // Re-encoding them as text (what used to happen) corrupted them: that was the
                // "file-embedded request fails" bug.
                var bodyBytesB64 = queryParams.GetValue("body_bytes_b64")?.ToString();
                // Bytes are only attached for methods that carry a body. A GET with
                // "body_bytes_b64" is sent without it.
                if (!string.IsNullOrEmpty(bodyBytesB64) && hasBody)
                {
                    // A malformed base64 string throws FormatException, which the general catch
                    // turns into a statusCode 0 error object.
                    byte[] bodyBytes = Convert.FromBase64String(bodyBytesB64);
                    // Bytes with no configured Content-Type go out as application/octet-stream,
                    // not as the connector's JSON default.
                    string bodyContentType = contentHeaders.GetValueOrDefault("Content-Type", "application/octet-stream");
                    request.Content = new ByteArrayContent(bodyBytes);
                    // Binary bodies get no charset: appending "charset=utf-8" to e.g. "image/png"
                    // would describe bytes that are not text.
                    request.Content.Headers.ContentType = ParseContentType(bodyContentType, Name, addUtf8Charset: false);
                }
                else if (!string.IsNullOrEmpty(content) && hasBody)
                {
                    // Without a configured Content-Type the text body uses DEFAULT_CONTENT_TYPE.
                    // It is run through ParseContentType, so an unparseable value fails the
                    // request before sending.
                    string bodyContentType = contentHeaders.GetValueOrDefault("Content-Type", _config.DefaultContentType);
                    request.Content = CreateStringContent(content, bodyContentType, Name);
                }

                // Content-Type is left out here because it was already applied through
                // ParseContentType when the content was built. Adding it again raw would give the
                // content two types.
                var extraContentHeaders = contentHeaders.Where(h => !h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).ToList();
                if (extraContentHeaders.Count > 0)
                {
                    // Headers such as Content-Language or Expires can only live on HttpContent. A
                    // bodyless request (GET, or a body method with no body) gets an empty content
                    // just to carry them.
                    request.Content ??= new ByteArrayContent(Array.Empty<byte>());
                    foreach (var contentHeader in extraContentHeaders)
                    {
                        // Removed first so a configured value replaces any value already on the
                        // content instead of being appended to it.
                        request.Content.Headers.Remove(contentHeader.Key);
                        // Added without validation so that values HttpClient's typed parsers would
                        // reject still go out verbatim. Only values the header store refuses
                        // outright fail the request.
                        if (!request.Content.Headers.TryAddWithoutValidation(contentHeader.Key, contentHeader.Value))
                            throw new ArgumentException($"Invalid {contentHeader.Key} header value for REST API connector '{Name}': '{contentHeader.Value}'");
                    }
                }

                // Execute HTTP request, with one re-authentication retry if the token was stale
                using var response = await SendAuthorizedAsync(() => CloneHttpRequest(request));
                // The body is read before the HEAD branch too. For HEAD it is empty and ignored.
                var responseContent = await response.Content.ReadAsStringAsync();

                // HEAD answers are returned as metadata for any status. A non-2xx HEAD comes back
                // with success=false and counts as an error, but is not turned into the error object below.
                if (request.Method == HttpMethod.Head)
                {
                    // HEAD: the result is the response metadata.
                    if (response.IsSuccessStatusCode)
                        Status.RecordSuccess();
                    else
                        Status.RecordError();

                    // Only the redacted endpoint goes into the HEAD result.
                    return BuildHeadResult(response, RedactForOutput(targetEndpoint));
                }

                if (response.IsSuccessStatusCode)
                {
                    Status.RecordSuccess();
                    // On success the raw response body is returned unchanged, whatever its media
                    // type.
                    return responseContent;
                }
                else
                {
                    // A server's error answer counts as an error, like a refused or failed send.
                    Status.RecordError();
                    // Build error JSON structure
                    var errorResponse = new
                    {
                        success = false,
                        statusCode = (int)response.StatusCode,
                        statusMessage = response.StatusCode.ToString(),
                        error = _outboundAuth.RedactSecrets(responseContent),
                        endpoint = RedactForOutput(targetEndpoint),
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                    };

                    var errorJson = BuildErrorJson(errorResponse, errorEcho);

                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(QueryAsync),
                        $"HTTP error {response.StatusCode} for endpoint '{RedactForOutput(targetEndpoint)}' in route '{Name}': {_outboundAuth.RedactSecrets(responseContent)}");

                    return errorJson;
                }
            }
            catch (HttpRequestException ex)
            {
                // Transport failures (DNS, refused connection, TLS) are returned as an error
                // object rather than thrown, so event callers can still publish them.
                Status.RecordError(ex);

                var errorResponse = new
                {
                    success = false,
                    statusCode = 0,
                    statusMessage = "HttpRequestException",
                    error = _outboundAuth.RedactSecrets(ex.Message),
                    endpoint = RedactForOutput(targetEndpoint),
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };

                var errorJson = BuildErrorJson(errorResponse, errorEcho);

                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(QueryAsync),
                    $"HTTP request error for route '{Name}': {_outboundAuth.RedactSecrets(ex.Message)}");

                return errorJson;
            }
            catch (Exception ex)
            {
                // This also catches parse errors in queryJson, header errors and timeouts. A
                // timeout from HttpClient surfaces as TaskCanceledException and lands here as
                // "Exception", not "HttpRequestException".
                Status.RecordError(ex);

                var errorResponse = new
                {
                    success = false,
                    statusCode = 0,
                    statusMessage = "Exception",
                    error = _outboundAuth.RedactSecrets(ex.Message),
                    endpoint = RedactForOutput(targetEndpoint),
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };

                var errorJson = BuildErrorJson(errorResponse, errorEcho);

                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(QueryAsync),
                    $"Error querying REST API for route '{Name}': {_outboundAuth.RedactSecrets(ex.Message)}");

                return errorJson;
            }
        }

        /// <summary>
        /// Queries data from a REST API endpoint (interface implementation)
        /// </summary>
        /// <param name="modelName">Not used for REST API</param>
        /// <param name="tableName">The API endpoint</param>
        /// <param name="whereClause">JSON query parameters or endpoint</param>
        /// <returns>JSON response from the API</returns>
        public async Task<string> QueryDataAsync(string modelName, string tableName, string whereClause)
        {
            try
            {
                // Modular endpoint construction: tableName + whereClause
                var endpoint = tableName;
                var query = new JObject();

                // whereClause is treated as a JSON object first and as a path segment otherwise.
                // "42" is not a JSON object, so the target becomes "orders/42".
                if (!string.IsNullOrEmpty(whereClause))
                {
                    // Check if whereClause is JSON or path segment
                    try
                    {
                        var jsonQuery = JsonConvert.DeserializeObject<JObject>(whereClause);
                        query = jsonQuery;
                    }
                    catch
                    {
                        // It's a path segment - append to tableName
                        endpoint = $"{tableName}/{whereClause}";
                    }
                }

                // Add method and endpoint to query
                query["method"] = "GET";
                // Any "method" or "endpoint" inside a JSON whereClause is overwritten, so this
                // path always issues a GET to tableName.
                query["endpoint"] = endpoint;

                var structuredQuery = JsonConvert.SerializeObject(query);
                return await QueryAsync(endpoint, structuredQuery);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(QueryDataAsync),
                    $"Error querying data for route '{Name}': {ex.Message}");
                // Failures outside QueryAsync come back as "{}", not as the structured error
                // object.
                return "{}";
            }
        }

        /// <summary>
        /// Gets REST API configuration from route settings
        /// </summary>
        /// <param name="route">The route configuration</param>
        /// <returns>RESTApiConfig object</returns>
        public static RESTApiConfig GetRESTApiConfig(RouteProvider route)
        {
            var restConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (restConfig == null)
                throw new Exception($"REST_API_CONFIG not found in connector {route.Name}");

            // BASE_URL takes precedence; BASE_ADDRESS is consulted only when BASE_URL resolves to
            // null.
            string baseUrl = RouteHandler.GetResolvedSetting(restConfig.Settings, "BASE_URL")
                          ?? RouteHandler.GetResolvedSetting(restConfig.Settings, "BASE_ADDRESS");

            if (string.IsNullOrEmpty(baseUrl))
                throw new Exception($"BASE_URL or BASE_ADDRESS is required in REST_API_CONFIG for connector {route.Name}");

            var config = new RESTApiConfig
            {
                BaseUrl = baseUrl,
                Username = RouteHandler.GetResolvedSetting(restConfig.Settings, "USERNAME"),
                Password = RouteHandler.GetResolvedSetting(restConfig.Settings, "PASSWORD"),
                UseSsl = bool.Parse(RouteHandler.GetResolvedSetting(restConfig.Settings, "USE_SSL", "true")),
                IgnoreCertificateErrors = bool.Parse(RouteHandler.GetResolvedSetting(restConfig.Settings, "IGNORE_CERT_ERRORS", "false")),
                RequestTimeout = int.Parse(RouteHandler.GetResolvedSetting(restConfig.Settings, "REQUEST_TIMEOUT", "30")),
                DefaultContentType = RouteHandler.GetResolvedSetting(restConfig.Settings, "DEFAULT_CONTENT_TYPE", "application/json"),
                ErrorEchoFields = RouteHandler.GetResolvedSetting(restConfig.Settings, "ERROR_ECHO_FIELDS"),
                OutboundAuth = OutboundAuthOptions.FromSettings(restConfig.Settings)
            };

            // Logged synchronously because this factory method is not async. Only the redacted
            // base URL is written.
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(RESTApiClient), nameof(GetRESTApiConfig),
                $"REST API config loaded for route {route.Name}: BaseUrl={RedactEndpoint(baseUrl)}, Timeout={config.RequestTimeout}s").Wait();

            // Parse custom headers
            string? headersValue = RouteHandler.GetResolvedSetting(restConfig.Settings, "DEFAULT_HEADERS");
            if (!string.IsNullOrEmpty(headersValue))
            {
                try
                {
                    var headers = JsonConvert.DeserializeObject<Dictionary<string, string>>(headersValue);
                    // A DEFAULT_HEADERS value that is not a flat string-to-string JSON object is
                    // logged and ignored. The config then keeps its own default headers.
                    config.DefaultHeaders = headers;
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(GetRESTApiConfig),
                        $"Failed to parse DEFAULT_HEADERS for route {route.Name}: {ex.Message}").Wait();
                }
            }

            return config;
        }

        /// <summary>
        /// Executes a named event with optional parameter injection
        /// </summary>
        /// <param name="eventName">Name of the event to execute</param>
        /// <param name="parameters">Optional parameters to inject into the event query</param>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
        {
            try
            {
                if (!_events.ContainsKey(eventName))
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(ExecuteEventAsync),
                        $"Event '{eventName}' not found in route '{Name}'");
                    return;
                }

                var dbEvent = _events[eventName];

                // Check if this is a structured REST API query
                string query;
                // A METHOD or ENDPOINT parameter selects the structured build. Otherwise the
                // event's raw Query must itself be the structured JSON.
                if (dbEvent.Parameters.ContainsKey("METHOD") || dbEvent.Parameters.ContainsKey("ENDPOINT"))
                {
                    // Build structured query from event parameters
                    query = BuildStructuredQuery(dbEvent, parameters);
                }
                else
                {
                    // Use raw query string with parameter injection
                    query = dbEvent.Query;
                    if (parameters != null)
                    {
                        // forJson: true escapes substituted values for a JSON string context,
                        // because the raw query is JSON text.
                        query = ParameterReplacer.ReplaceParameters(query, parameters, escapeSqlQuotes: false);
                    }
                    // Convert CLEAN JSON format if present
                    query = ParameterReplacer.ConvertCleanJsonToProperJson(query);

                    // The same origin check as an ENDPOINT parameter gets in BuildStructuredQuery,
                    // decided on the endpoint the raw query's TEMPLATE names (a path when it names none).
                    var rawRequest = JsonConvert.DeserializeObject<JObject>(query);
                    var templateEndpoint = RawQueryEndpoint.Match(dbEvent.Query ?? "");
                    var originViolation = CheckEndpointOrigin(templateEndpoint.Success ? templateEndpoint.Groups[1].Value : "/",
                        rawRequest?.GetValue("endpoint")?.ToString(), _httpClient?.BaseAddress);
                    if (originViolation != null)
                    {
                        rawRequest[RejectedKey] = $"Event '{dbEvent.Name}': {originViolation}";
                        query = rawRequest.ToString(Formatting.None);
                    }
                }

                // Extract HTTP method from structured query to determine operation type
                var structuredQuery = JsonConvert.DeserializeObject<JObject>(query);
                // A query that is not a JSON object throws here and is caught below. No request is
                // sent in that case.
                var method = structuredQuery.GetValue("method")?.ToString()?.ToUpper() ?? "GET";

                // Error-echo: put the leg's own identifiers into the error object, resolved from the
                // incoming payload. {payload} is already substituted in `query`, so every non-sensitive
                // request field can be peeled back out of it. An API that answers 422 [] for every bad
                // request names no device, so the identifiers are put back in.
                string? echoFields = RouteHandler.GetResolvedSetting(dbEvent.Parameters ?? new Dictionary<string, string>(), "ERROR_ECHO_FIELDS");
                // An ERROR_ECHO_FIELDS setting on the event replaces the connector-wide one
                // entirely; the two lists are not merged.
                if (string.IsNullOrWhiteSpace(echoFields))
                    echoFields = _config.ErrorEchoFields;
                // The echo is read from the incoming "payload" parameter, not from the built body,
                // so fields the template leaves out can still be echoed.
                JObject? errorEcho = BuildErrorEcho(echoFields, parameters?.GetValueOrDefault("payload")?.ToString());
                if (errorEcho != null)
                {
                    structuredQuery["error_echo"] = errorEcho;
                    // Re-serialised only when echo fields were found, so the query text otherwise
                    // stays exactly as built.
                    query = structuredQuery.ToString(Formatting.None);
                }

                // Extract source topic and actual topic for mapping
                string sourceTopicPattern = dbEvent.SourceTopic;
                // An empty actual topic is passed on when the trigger supplied none.
                string actualSourceTopic = parameters?.GetValueOrDefault("source_topic")?.ToString() ?? "";

                // Handle based on HTTP method
                switch (method)
                {
                    case "GET":
                    // HEAD is routed like GET, so its metadata result is published the same way a
                    // query result is.
                    case "HEAD":
                        // Execute as query operation and publish result
                        // HEAD is also a query-shaped operation: the response metadata is the result.
                        await ExecuteQueryOperationAsync(query, dbEvent.DestinationTopic, sourceTopicPattern, actualSourceTopic);
                        break;

                    case "POST":
                    case "PUT":
                    case "PATCH":
                        // Execute as store operation and optionally publish result
                        await ExecuteStoreOperationAsync(query, dbEvent.DestinationTopic, sourceTopicPattern, actualSourceTopic);
                        break;

                    case "DELETE":
                        // Execute as custom operation and optionally publish result
                        await ExecuteCustomOperationAsync(query, dbEvent.DestinationTopic, sourceTopicPattern, actualSourceTopic);
                        break;

                    // Methods outside this list, such as OPTIONS, are only logged and never sent.
                    default:
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(ExecuteEventAsync),
                            $"Unsupported HTTP method '{method}' for event '{eventName}' in route '{Name}'");
                        break;
                }
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(ExecuteEventAsync),
                    $"Error executing event '{eventName}' in route '{Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Gets all events defined for this REST API connector
        /// </summary>
        /// <returns>Collection of database events</returns>
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        /// <summary>
        /// Starts the REST API connector
        /// </summary>
        public async Task StartAsync()
        {
            if (_isRunning)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(StartAsync),
                    $"Route '{Name}' is already running");
                return;
            }

            _isRunning = true;
            Status.RecordConnected();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(RESTApiClient), nameof(StartAsync),
                $"Started REST API route '{Name}'");
        }

        /// <summary>
        /// Stops the REST API connector
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(StopAsync),
                    $"Route '{Name}' is not running");
                return;
            }

            _isRunning = false;
            Status.RecordDisconnected();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(RESTApiClient), nameof(StopAsync),
                $"Stopped REST API route '{Name}'");
        }

        /// <summary>
        /// Adds a database event to this connector
        /// </summary>
        /// <param name="dbEvent">The event to add</param>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            // The first event registered under a name stays, and later duplicates are ignored.
            if (_events.ContainsKey(dbEvent.Name))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(AddEvent),
                    $"Event '{dbEvent.Name}' already exists in route '{Name}'").Wait();
                return;
            }

            _events[dbEvent.Name] = dbEvent;
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(RESTApiClient), nameof(AddEvent),
                $"Added event '{dbEvent.Name}' to route '{Name}'").Wait();
        }

        /// <summary>
        /// Removes a database event from this connector
        /// </summary>
        /// <param name="eventName">Name of the event to remove</param>
        public void RemoveEvent(string eventName)
        {
            if (!_events.ContainsKey(eventName))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(RemoveEvent),
                    $"Event '{eventName}' not found in route '{Name}'").Wait();
                return;
            }

            _events.Remove(eventName);
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(RESTApiClient), nameof(RemoveEvent),
                $"Removed event '{eventName}' from route '{Name}'").Wait();
        }

        /// <summary>
        /// Executes a store operation (POST/PUT/PATCH) and optionally publishes result to MQTT topic
        /// </summary>
        /// <param name="query">The structured JSON query</param>
        /// <param name="destinationTopic">Optional destination topic to publish result</param>
        /// <param name="sourceTopic">Source topic pattern for mapping</param>
        /// <param name="actualSourceTopic">Actual source topic for mapping</param>
        private async Task ExecuteStoreOperationAsync(string query, string destinationTopic, string sourceTopic, string actualSourceTopic)
        {
            try
            {
                // Parse the structured query to extract endpoint and body
                var queryParams = JsonConvert.DeserializeObject<JObject>(query);
                var endpoint = queryParams.GetValue("endpoint")?.ToString() ?? "";
                var body = queryParams.GetValue("body")?.ToString() ?? "{}";

                // Execute the store operation
                string result;

                // Execute as async POST operation
                var response = await QueryAsync("", query);
                result = response;

                // Publish result to destination topic if specified
                if (!string.IsNullOrEmpty(destinationTopic))
                {
                    var mappedDestinationTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, actualSourceTopic);
                    await PublishToTopic(mappedDestinationTopic, result);
                }
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(ExecuteStoreOperationAsync),
                    $"Error executing store operation in route '{Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Executes a query operation (GET) and publishes result to MQTT topic
        /// </summary>
        /// <param name="query">The structured JSON query</param>
        /// <param name="destinationTopic">Destination topic to publish result</param>
        /// <param name="sourceTopic">Source topic pattern for mapping</param>
        /// <param name="actualSourceTopic">Actual source topic for mapping</param>
        private async Task ExecuteQueryOperationAsync(string query, string destinationTopic, string sourceTopic, string actualSourceTopic)
        {
            try
            {
                // Execute the query operation
                string result = await QueryAsync("", query);

                // Always publish query results (this is the main purpose of query operations)
                if (!string.IsNullOrEmpty(destinationTopic))
                {
                    var mappedDestinationTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, actualSourceTopic);
                    await PublishToTopic(mappedDestinationTopic, result);
                }
                else
                {
                    // If no destination topic, still log the result for debugging
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(ExecuteQueryOperationAsync),
                        $"No destination topic specified in event for route '{Name}', result not published");
                }
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(ExecuteQueryOperationAsync),
                    $"Error executing query operation in route '{Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Executes a custom operation (DELETE) and optionally publishes result to MQTT topic
        /// </summary>
        /// <param name="query">The structured JSON query</param>
        /// <param name="destinationTopic">Optional destination topic to publish result</param>
        /// <param name="sourceTopic">Source topic pattern for mapping</param>
        /// <param name="actualSourceTopic">Actual source topic for mapping</param>
        private async Task ExecuteCustomOperationAsync(string query, string destinationTopic, string sourceTopic, string actualSourceTopic)
        {
            try
            {
                // Execute the custom operation
                string result = await QueryAsync("", query);

                // Publish result to destination topic if specified
                if (!string.IsNullOrEmpty(destinationTopic))
                {
                    var mappedDestinationTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, actualSourceTopic);
                    await PublishToTopic(mappedDestinationTopic, result);
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(RESTApiClient), nameof(ExecuteCustomOperationAsync),
                        $"Published result to destination topic '{mappedDestinationTopic}' for route '{Name}'");
                }
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(ExecuteCustomOperationAsync),
                    $"Error executing custom operation in route '{Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a structured JSON query from REST API event parameters
        /// </summary>
        internal string BuildStructuredQuery(DatabaseEvent dbEvent, Dictionary<string, object>? parameters)
        {
            try
            {
                var request = new JObject();

                // Extract parameters from event
                if (dbEvent.Parameters.ContainsKey("METHOD"))
                {
                    var eventMethod = dbEvent.Parameters["METHOD"];
                    if (parameters != null)
                    {
                        // forJson: false because the method is a bare token, not part of a JSON
                        // string.
                        eventMethod = ParameterReplacer.ReplaceParameters(eventMethod, parameters, escapeSqlQuotes: false);
                    }
                    request["method"] = eventMethod;
                }

                if (dbEvent.Parameters.ContainsKey("ENDPOINT"))
                {
                    var endpoint = dbEvent.Parameters["ENDPOINT"];
                    if (parameters != null)
                    {
                        // forPath: runtime values are encoded as path segments; literal '/' untouched
                        endpoint = ParameterReplacer.ReplaceParameters(endpoint, parameters, escapeSqlQuotes: false, urlEncodeStructuredValues: true);
                    }
                    request["endpoint"] = endpoint;

                    // Security net behind SanitizeDynamicUrlValue: a dynamic payload value must not be
                    // able to move the request off the host configured on the connector. Uri.Combine
                    // and ResolveEndpoint both happily resolve an absolute reference ("https://host/x")
                    // or protocol-relative one ("//host/x") against the base address and swap the host.
                    // Checked against the TEMPLATE, because legitimate paths can contain ':' of their
                    // own (/time/europe/rome) and trip a naive scheme heuristic.
                    var originViolation = CheckEndpointOrigin(dbEvent.Parameters["ENDPOINT"], endpoint, _httpClient?.BaseAddress);
                    if (originViolation != null)
                        request[RejectedKey] = $"Event '{dbEvent.Name}': {originViolation}";
                }

                // Prepare headers
                var headers = new Dictionary<string, string>(_config.DefaultHeaders); // Start with config headers

                // Add parameter headers (interpolate if needed)
                if (parameters != null)
                {
                    var interpolatedConfigHeaders = new Dictionary<string, string>();
                    foreach (var header in headers)
                    {
                        var interpolatedValue = ParameterReplacer.ReplaceParameters(header.Value, parameters, escapeSqlQuotes: false);
                        interpolatedConfigHeaders[header.Key] = interpolatedValue;
                    }
                    headers = interpolatedConfigHeaders;
                }

                // Add parameter headers from event
                if (dbEvent.Parameters.ContainsKey("HEADERS"))
                {
                    try
                    {
                        var headersJson = dbEvent.Parameters["HEADERS"];
                        var paramHeaders = JsonConvert.DeserializeObject<Dictionary<string, string>>(headersJson);

                        // Interpolate parameters in headers
                        if (parameters != null)
                        {
                            var interpolatedHeaders = new Dictionary<string, string>();
                            foreach (var header in paramHeaders)
                            {
                                var interpolatedValue = ParameterReplacer.ReplaceParameters(header.Value, parameters, escapeSqlQuotes: false);
                                interpolatedHeaders[header.Key] = interpolatedValue;
                            }
                            paramHeaders = interpolatedHeaders;
                        }

                        foreach (var header in paramHeaders)
                        {
                            // Event headers override connector headers of the same name. Keys are
                            // case-sensitive here, so "accept" and "Accept" both survive.
                            headers[header.Key] = header.Value;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A malformed HEADERS value is logged and skipped. The request still goes
                        // out with the connector headers.
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(BuildStructuredQuery),
                            $"Failed to parse HEADERS for event '{dbEvent.Name}': {ex.Message}").Wait();
                    }
                }

                if (headers.Count > 0)
                {
                    request["headers"] = JObject.FromObject(headers);
                }

                // Add body if specified (interpolate if needed)
                if (dbEvent.Parameters.ContainsKey("BODY"))
                {
                    var body = dbEvent.Parameters["BODY"];
                    if (parameters != null)
                    {
                        body = ParameterReplacer.ReplaceParameters(body, parameters, escapeSqlQuotes: false);
                    }

                    // Preserve original types - the body might be JSON with strings, numbers, booleans, nulls
                    try
                    {
                        // A body that parses as JSON keeps its types (numbers, booleans, null).
                        // Anything else is sent as a plain string.
                        var jsonBody = JToken.Parse(body);
                        request["body"] = jsonBody;
                    }
                    catch
                    {
                        // If it's not valid JSON, keep it as a string
                        request["body"] = body;
                    }
                }

                // A binary payload goes out 1:1 as bytes when {payload} is the COMPLETE body
                // (trimmed, optionally in double quotes) or when no BODY is configured.
                // Uses the RAW body template, not the resolved JToken, because JToken.Parse of
                // a plain string without quotes throws and the body would reach JSON unchanged.
                bool bodyConfigured = dbEvent.Parameters.TryGetValue("BODY", out var rawBodyTemplate);
                bool bodyIsPayloadOnly = !bodyConfigured;
                if (!bodyIsPayloadOnly)
                {
                    var rawBody = (rawBodyTemplate ?? "").Trim();
                    // Only a body template that is exactly the placeholder counts. "{payload}" and
                    // "\"{payload}\"" qualify; "{\"d\":{payload}}" does not.
                    bodyIsPayloadOnly = rawBody == "{payload}" || rawBody == "\"{payload}\"";
                }

                var method = (request.GetValue("method")?.ToString() ?? "GET").Trim().ToUpperInvariant();
                // DELETE carries a body only when the event configures BODY.
                bool hasBodyMethod = method is "POST" or "PUT" or "PATCH" || (method == "DELETE" && bodyConfigured);

                // The body bytes travel in the contract ("body_bytes_b64") and go 1:1 toward
                // http. The event still governs method/Content-Type.
                if (bodyIsPayloadOnly && hasBodyMethod
                    && parameters != null && parameters.TryGetValue("payload_bytes", out var pb)
                    && pb is byte[] bodyBytes && bodyBytes.Length > 0)
                {
                    request["body_bytes_b64"] = Convert.ToBase64String(bodyBytes);
                    // The text body is removed so QueryAsync cannot fall back to it and send the
                    // bytes re-encoded as text.
                    request.Remove("body");
                }

                return JsonConvert.SerializeObject(request);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(BuildStructuredQuery),
                    $"Error building structured query for event '{dbEvent.Name}': {ex.Message}").Wait();
                // A build error: the request is *rejected*, it was never attempted — which is what
                // tells the caller apart from "the server answered with an error".
                return JsonConvert.SerializeObject(new JObject { [RejectedKey] = $"Event '{dbEvent.Name}': could not build the request: {ex.Message}" });
            }
        }

        /// <summary>
        /// Publishes a message to an MQTT topic using the station runtime
        /// </summary>
        /// <param name="topic">The destination MQTT topic</param>
        /// <param name="payload">The message payload</param>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                // A publish failure is logged and swallowed, so a failed publish never fails the
                // HTTP operation that produced the result.
                StationRuntime.SendPublishOfTopic(topic, payload, nameof(RESTApiClient));
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RESTApiClient), nameof(PublishToTopic),
                    $"Error publishing to topic '{topic}' in route '{Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Disposes the HTTP client when done
        /// </summary>
        public void Dispose()
        {
            // The token provider is disposed separately because it is created and owned by this
            // connector.
            _httpClient?.Dispose();
            _tokenProvider?.Dispose();
        }

        /// <summary>
        /// Headers that describe the request BODY: they live on `HttpContent.Headers`, the per-request
        /// contract path. Some of them are restricted headers, i.e. the ones HttpClient
        /// itself throws for; accepting them under ANY casing used to make the whole send fail with
        /// WebHeaderCollection — the catch-all stop was so wide it also bit the CORRECT way of sending a
        /// CSV: a request built in code with HEADERS={"Content-Type":"text/csv"} could never be sent.
        /// </summary>
        private static readonly string[] ContentHeaderNames =
        {
            "Content-Type", "Content-Encoding", "Content-Range", "Content-Language",
            "Content-Disposition", "Content-MD5", "Content-Location",
            "Expires", "Last-Modified", "Allow"
        };

        /// <summary>True when the header describes the content (case-insensitive).</summary>
        internal static bool IsContentHeader(string? name)
            => ContentHeaderNames.Any(h => h.Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Catalog casing of a content header (case-insensitive lookup, canonical casing out).</summary>
        private static string CanonicalContentHeader(string name)
            => ContentHeaderNames.First(h => h.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Content-Length is never set by hand: HttpClient owns it, and a wrong value corrupts the
        /// exchange. Configured ones are dropped — before, they failed the whole send.
        /// </summary>
        internal static bool IsIgnoredHeader(string? name)
            => string.Equals(name?.Trim(), "Content-Length", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Resolves an ENDPOINT the way <see cref="HttpClient"/> sends it.
        ///
        /// An endpoint that already matches the base path (a full path returned by an earlier call,
        /// typed with or without that prefix) is used as-is instead of being doubled.
        /// </summary>
        internal static Uri? ResolveEndpoint(Uri? baseAddress, string? endpoint)
        {
            // Without a base address the endpoint itself must form a URI. A null endpoint fails
            // here in the Uri constructor.
            if (baseAddress == null)
                return new Uri(endpoint!, UriKind.RelativeOrAbsolute);

            endpoint ??= "";
            string basePath = baseAddress.AbsolutePath.TrimEnd('/');

            if (basePath.Length > 0
                && endpoint.StartsWith('/') && !endpoint.StartsWith("//", StringComparison.Ordinal)
                && !endpoint.StartsWith(basePath + "/", StringComparison.Ordinal)
                && endpoint != basePath
                && !endpoint.StartsWith(basePath + "?", StringComparison.Ordinal))
            {
                // basePath has no trailing slash and the endpoint starts with one, so the join has
                // exactly one '/': "/api" + "/items" gives "/api/items".
                return new Uri(baseAddress, basePath + endpoint);
            }

            return new Uri(baseAddress, endpoint);
        }

        /// <summary>
        /// ENDPOINT is a path within the host the connector is configured for — never an address.
        /// Decided on the TEMPLATE because a legitimate path can contain ':' of its own (/time/europe/rome).
        /// </summary>
        private static readonly Regex AbsoluteUrlPrefix = new(@"^[A-Za-z][A-Za-z0-9+.\-]*://",
            RegexOptions.Compiled);

        /// <summary>The "endpoint" value a raw event query's template names, before any payload value is put in.</summary>
        private static readonly Regex RawQueryEndpoint = new(@"""endpoint""\s*:\s*""([^""]*)""", RegexOptions.Compiled);

        /// <summary>
        /// Non-null when the *resolved* ENDPOINT would go to a host other than the one the connector is
        /// configured for. An SSRF variant of the protocol-swap one: Uri.Combine and
        /// <see cref="ResolveEndpoint"/> both happily resolve an absolute reference
        /// (<c>https://host/x</c>) or protocol-relative one (<c>//host/x</c>) against the base address
        /// and swap the host — so a payload value of <c>"http://localhost/smuggled"</c> or
        /// <c>"//internal.lan/admin"</c> would land on another host even though the SCHEME-only guard
        /// in <c>SanitizeDynamicUrlValue</c> cannot see it (an ENDPOINT is a path, there is no scheme).
        ///
        /// Decided on the TEMPLATE, not on the endpoint alone: a legitimate path can contain ':' of its
        /// own (<c>/time/europe/rome</c>), so the resolved string cannot be scheme-sniffed — but the
        /// template kept a literal <c>scheme://authority</c> prefix, and that is how it is detected.
        /// A fully dynamic template (<c>{payload.url}</c>) has no authority at all and carries no
        /// reference-resolution syntax either, so <see cref="ResolveEndpoint"/> can only treat it as
        /// a path — the attack is the value, never a template the client configured itself.
        ///
        /// Compared by AUTHORITY (scheme + host + port), deliberately: EndpointResolver swaps a
        /// scheme-less SERVER prefix for the request's own host, so a same-host ENDPOINT can legitimately
        /// resolve to a different scheme or port if the prefix is ever configured as an absolute form.
        /// Null when either side has no host (a path-only base address) — nothing to compare against.
        /// </summary>
        internal static string? CheckEndpointOrigin(string? template, string? endpoint, Uri? baseAddress)
        {
            // A blank template or a missing resolved endpoint has nothing to resolve, so no origin
            // violation is reported.
            if (string.IsNullOrWhiteSpace(template) || endpoint == null)
                return null;
            Uri allowed;
            var templatePath = template.Trim();
            var authPrefix = AbsoluteUrlPrefix.Match(templatePath);

            if (authPrefix.Success)
            {
                var rest = templatePath.Substring(authPrefix.Length);              // "host[:port][/path]"
                int pathAt = rest.IndexOfAny(new[] { '/', '?', '#' });
                string authority = pathAt < 0 ? rest : rest.Substring(0, pathAt);  // host[:port]
                if (authority.Contains('{') || !Uri.TryCreate((authPrefix.Value ?? "") + authority, UriKind.Absolute, out allowed))
                    return null;                                                // prefix itself is dynamic — cannot verify here
            }
            else if (baseAddress != null)
            {
                allowed = baseAddress;
            }
            else
            {
                // If there is no template authority and no base address, there is no host to hold
                // the request to.
                return null;
            }

            Uri resolved;
            try
            {
                resolved = authPrefix.Success ? new Uri(allowed, endpoint) : ResolveEndpoint(allowed, endpoint)!;
            }
            catch (UriFormatException) { return null; }

            if (Uri.Compare(resolved, allowed, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                    StringComparison.OrdinalIgnoreCase) == 0)
                return null;                                                    // same host — path/query only, fine

            // The message names only the two authorities, never the full resolved URL. Any query
            // string carried by the payload therefore does not reach the rejected reason, the log
            // or the published error.
            return $"ENDPOINT resolved to {resolved.GetLeftPart(UriPartial.Authority)} but the connector "
                 + $"only calls {allowed.GetLeftPart(UriPartial.Authority)}; a payload value cannot change the target host";
        }

        /// <summary>Query parameters that look like secrets; values are replaced by *** in diagnostics.</summary>
        private static readonly Regex SensitiveQueryParam = new(
            @"key|token|secret|passw|pwd|sig|credential|auth|appid",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Masks the secret *values* of a URL for the log and the TCP bridge / service command receiver.
        /// <c>?appid=…</c> travelled plaintext in the command output until now.
        /// </summary>
        internal static string RedactEndpoint(string? endpoint)
            => RedactEndpoint(endpoint, null);

        /// <summary>
        /// Same, plus the connector's configured API-key parameter (e.g. a weather API that names its
        /// key <c>apikey</c>) — the driver knows it, <see cref="SensitiveQueryParam"/> only covers the
        /// most common names.
        /// </summary>
        internal static string RedactEndpoint(string? endpoint, string? extraParam)
        {
            var queryStart = endpoint?.IndexOf('?') ?? -1;
            // Without a '?' there are no query values to mask, and the input is returned
            // untouched, including null.
            if (queryStart < 0)
                return endpoint!;

            // The #fragment is not part of the query: `#token=xyz` is client-side and never reaches the API.
            var hashStart = endpoint!.IndexOf('#', queryStart);
            // Only the part between '?' and '#' is scanned. In "/x?appid=1#token=2" only "appid=1"
            // is masked, and the fragment is copied back unchanged.
            var query = hashStart < 0 ? endpoint.Substring(queryStart + 1) : endpoint.Substring(queryStart + 1, hashStart - queryStart - 1);

            var pairs = query.Split('&');
            for (int i = 0; i < pairs.Length; i++)
            {
                var eq = pairs[i].IndexOf('=');
                // Pairs with no '=' or an empty name ("=abc") are left as they are, because there
                // is no name to match.
                if (eq <= 0) continue;
                // The name is unescaped before matching, so "api%5Fkey=…" is recognised like
                // "api_key=…". The original encoded name is kept in the output.
                var name = Uri.UnescapeDataString(pairs[i].Substring(0, eq));
                // The regex matches substrings, so "sessionToken", "x_signature" and "authority"
                // are all masked. The configured extra name must match exactly, with ordinal
                // casing.
                if (SensitiveQueryParam.IsMatch(name)
                    || (!string.IsNullOrEmpty(extraParam) && name.Equals(extraParam, StringComparison.Ordinal)))
                    pairs[i] = pairs[i].Substring(0, eq + 1) + "***";
            }

            // Only values are replaced. Names, order, separators and the fragment survive, so
            // "?appid=abc&q=rome" becomes "?appid=***&q=rome".
            return endpoint.Substring(0, queryStart + 1) + string.Join('&', pairs)
                 + (hashStart < 0 ? "" : endpoint.Substring(hashStart));
        }

        /// <summary>
        /// <see cref="RedactEndpoint(string?)"/> plus the connector's configured API-key parameter
        /// name — some providers name the key `apikey`, `appid`, `key`… whatever is configured on the
        /// driver is masked in the output too.
        /// </summary>
        private string? RedactForOutput(string? endpoint)
            => _outboundAuth.RedactSecrets(RedactEndpoint(endpoint, _outboundAuth.ApiKeyQueryParam?.Trim()));

        /// <summary>
        /// The result caught up with its own request: the error object the connector builds for a
        /// non-2xx answer, with the event's ERROR_ECHO_FIELDS spliced in. Error-echo fields NEVER win —
        /// endpoint, timestamp and friends are the connector's own.
        /// </summary>
        internal static string BuildErrorJson(object errorResponse, JObject? errorEcho)
        {
            // With nothing to echo, the error object is serialised as is, matching the no-echo
            // shape byte for byte.
            if (errorEcho == null || !errorEcho.HasValues)
                return JsonConvert.SerializeObject(errorResponse);

            var merged = JObject.FromObject(errorResponse);
            foreach (var field in errorEcho.Properties())
            {
                // Echo fields never override the connector's own keys. An echo field called
                // "endpoint" or "statusCode" is dropped rather than replacing the redacted value.
                if (merged.Property(field.Name) == null)
                    merged[field.Name] = field.Value.DeepClone();
            }
            return merged.ToString(Formatting.None);
        }

        /// <summary>
        /// Peels the request fields a leg's ERROR_ECHO_FIELDS asks for out of its **resolved** payload:
        /// dot paths (<c>ticketData.resources.resourceCode</c>), never masked — this is diagnostics, not
        /// a log line. A field is reported under its leaf name unless an earlier field already claimed
        /// that name. Null when there is nothing to echo (no fields, unparseable payload, nothing found).
        /// </summary>
        internal static JObject? BuildErrorEcho(string? fields, string? payload)
        {
            if (string.IsNullOrWhiteSpace(fields) || string.IsNullOrWhiteSpace(payload))
                return null;

            JObject? body;
            try
            {
                // Default date parsing would turn an ISO-8601 "timestamp" into a DateTime before it
                // reaches us, and the printed value would no longer match what the device sent.
                using var reader = new JsonTextReader(new StringReader(payload)) { DateParseHandling = DateParseHandling.None };
                // A payload whose root is an array or a scalar gives no object to walk, so nothing
                // is echoed.
                body = JToken.ReadFrom(reader) as JObject;
            }
            catch (JsonException) { return null; } // CSV / XML payloads carry nothing to echo back

            if (body == null)
                return null;

            var echo = new JObject();
            // Empty entries from "a,,b" or a trailing comma are ignored after trimming.
            foreach (var raw in fields.Split(','))
            {
                var path = raw.Trim();
                if (path.Length == 0)
                    continue;

                JToken? node = body;
                foreach (var segment in path.Split('.'))
                {
                    // A path through a non-object, such as an array or a scalar, stops the walk.
                    // That field is skipped rather than failing the whole echo.
                    node = (node as JObject)?.GetValue(segment);
                    if (node == null)
                        break;
                }
                if (node == null)
                    continue;

                var name = path.Contains('.') ? path.Substring(path.LastIndexOf('.') + 1) : path;
                // On a leaf-name collision the later field keeps its full path. "a.id,b.id" yields
                // keys "id" and "b.id".
                if (echo.ContainsKey(name))
                    name = path;
                echo[name] = node.DeepClone();
            }

            // Null rather than an empty object, so callers can skip adding "error_echo" entirely.
            return echo.HasValues ? echo : null;
        }

        /// <summary>
        /// What a HEAD request yields: the *response metadata* — without the body, which nobody reads.
        /// </summary>
        internal static string BuildHeadResult(HttpResponseMessage response, string endpoint)
        {
            var responseHeaders = new JObject();
            foreach (var header in response.Headers.Concat(response.Content.Headers))
            {
                responseHeaders[header.Key] = string.Join(", ", header.Value);
            }

            var headResponse = new JObject
            {
                ["success"] = response.IsSuccessStatusCode,
                ["statusCode"] = (int)response.StatusCode,
                ["statusMessage"] = response.StatusCode.ToString(),
                ["headers"] = responseHeaders,
                ["endpoint"] = endpoint,
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
            };

            return JsonConvert.SerializeObject(headResponse);
        }

        /// <summary>
        /// Parses a configured content type into a <see cref="MediaTypeHeaderValue"/>.
        ///
        /// `DEFAULT_HEADERS={"Content-Type":"text/csv"}` (and the same under "content-type", any
        /// casing) used to throw WebHeaderCollection’s restricted-header exception on EVERY send — the
        /// connector then fell back to its JSON default and JSON-only endpoints silently rejected the
        /// CSV.
        ///
        /// The content type is configuration, and configuration that cannot be parsed is reported as
        /// such instead of surfacing later as a 415 from the remote side.
        /// </summary>
        internal static MediaTypeHeaderValue ParseContentType(string? contentType, string routeName, bool addUtf8Charset = true)
        {
            // Blank and unparseable content types both throw, so a bad configuration surfaces
            // before sending.
            if (string.IsNullOrWhiteSpace(contentType) || !MediaTypeHeaderValue.TryParse(contentType.Trim(), out var parsed))
                throw new ArgumentException(
                    $"Invalid Content-Type '{contentType}' for REST API connector '{routeName}'. " +
                    "Expected a media type such as 'application/json' or 'multipart/form-data; boundary=...'.");

            // Add charset=utf-8 only for textual content types, and only when none is configured:
            // a configured "multipart/form-data; boundary=…" must never gain a bogus charset.
            if (addUtf8Charset && parsed.CharSet == null && !parsed.MediaType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
                parsed.CharSet = "utf-8";

            return parsed;
        }

        /// <summary>Parses DEFAULT_CONTENT_TYPE for the Accept default header; same error contract as ParseContentType but without charset injection.</summary>
        internal static MediaTypeWithQualityHeaderValue ParseAcceptHeader(string? contentType, string routeName)
        {
            if (string.IsNullOrWhiteSpace(contentType) || !MediaTypeWithQualityHeaderValue.TryParse(contentType.Trim(), out var parsed))
                throw new ArgumentException(
                    $"Invalid DEFAULT_CONTENT_TYPE '{contentType}' for REST API connector '{routeName}'. " +
                    "Expected a media type such as 'application/json'.");

            return parsed;
        }

        /// <summary>
        /// Builds UTF-8 string content with the given content type.
        /// </summary>
        internal static StringContent CreateStringContent(string content, string? contentType, string routeName)
        {
            // The body is always UTF-8, matching the charset added by ParseContentType. A null
            // content is sent as an empty body.
            var stringContent = new StringContent(content ?? string.Empty, Encoding.UTF8);
            stringContent.Headers.ContentType = ParseContentType(contentType, routeName);
            return stringContent;
        }

        /// <summary>
        /// Sends a request built by <paramref name="requestFactory"/> and returns the response. In OAuth
        /// mode the factory also supplies the Authorization header, and a 401 while a token was still in
        /// cache gives exactly ONE retry with a fresh token (see
        /// <see cref="OutboundAuthOptions.ReauthOn401"/>) — the provider only refreshes proactively when
        /// <c>TokenLifeTimeSec</c> is filled in, so a silently revoked token otherwise stays broken
        /// until the connector is restarted. HttpContent instances cannot be resent; the factory is
        /// invoked again for the retry.
        /// </summary>
        private async Task<HttpResponseMessage> SendAuthorizedAsync(Func<HttpRequestMessage> requestFactory)
        {
            return _tokenProvider == null
                ? await _httpClient.SendAsync(requestFactory()).ConfigureAwait(false)
                : await _tokenProvider.SendWithUnauthorizedRetryAsync(_httpClient, requestFactory).ConfigureAwait(false);
        }

        /// <summary>
        /// Deep copy of a request for a possible one-shot resend (method + URI + headers + content).
        /// </summary>
        private HttpRequestMessage CloneHttpRequest(HttpRequestMessage template)
        {
            var clone = new HttpRequestMessage(template.Method, template.RequestUri);

            foreach (var header in template.Headers)
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);

            if (template.Content != null)
            {
                // The content is fully buffered to bytes so every clone carries an identical body.
                // A body is therefore held in memory for the whole exchange.
                var bytes = template.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                clone.Content = new ByteArrayContent(bytes);

                foreach (var header in template.Content.Headers)
                    clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            return clone;
        }

        /// <summary>
        /// Implementation of ITriggerableRoute interface
        /// Executes a configured event by name for database routes
        /// </summary>
        /// <param name="topic">The source topic that triggered this operation</param>
        /// <param name="payload">The payload associated with the trigger</param>
        /// <param name="mappingName">The name of the event to execute</param>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            try
            {
                // Create standard parameters for the event
                var parameters = ParameterReplacer.CreateStandardParameters(payload, topic);

                // Execute the configured event with parameter injection
                await ExecuteEventAsync(mappingName, parameters);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RESTApiClient), "Trigger",
                    $"Failed to trigger event '{mappingName}' in route '{Name}': {ex.Message}");
            }
        }
    }
}
