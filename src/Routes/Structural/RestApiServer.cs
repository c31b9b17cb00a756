/*
 * Exposes a route's configured HTTP endpoints and turns each call into an MQTT publish, optionally
 * waiting for a reply on a per-call topic. StartAsync binds an HttpListener and starts a
 * background accept loop, and each accepted request runs on its own task through HandleRequest.
 * That method applies CORS, answers preflight, serves the built-in OAuth token endpoint, looks up
 * the endpoint registered under "METHOD:path", checks authentication and then publishes. Endpoints
 * live in a concurrent dictionary shared by registration calls and request tasks, so they can
 * change while the server runs. Replies are awaited through RestApiReplyRouter keyed by a fresh
 * session id, and route health is reported to RouteStatus and RouteListeners.
 */
using TalroTix.Actions;
using TalroTix.Clustering;
using TalroTix.Routes.Base;
using TalroTix.Station;
using TalroTix.Users;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Routes.Structural
{
    /// <summary>
    /// One instance serves one route on one port; StartAsync must run before requests arrive, and
    /// StopAsync ends the accept loop.
    /// </summary>
    public class RestApiServer
    {
        private readonly RestApiConfig _config;
        private readonly string _routeName;
        private readonly RouteStatus _status;
        /// <summary>
        /// Not readonly because StartAsync swaps in a new listener when it falls back to localhost.
        /// </summary>
        private HttpListener _listener;
        /// <summary>
        /// Guards StartAsync and StopAsync so repeated calls do nothing; it is set only after the
        /// listener has started.
        /// </summary>
        private bool _isRunning;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Keyed as "METHOD:path", for example "POST:/orders", with the method in upper case;
        /// RegisterEndpoint and HandleRequest must build the key the same way or lookups miss.
        /// </summary>
        private readonly ConcurrentDictionary<string, RestApiEndpoint> _endpoints = new();

        public RestApiServer(RestApiConfig config, string routeName, RouteStatus status)
        {
            _config = config;
            _routeName = routeName;
            _status = status;
            // The listener is only created here; no prefix is added until StartAsync.
            _listener = new HttpListener();
        }

        // In a cluster the server must be reachable through the load balancer on
        // every node, so the silent localhost fallback below is off there.
        internal static bool AllowLocalhostFallback => !ClusterLeadership.IsEnabled;

        /// <summary>
        /// Builds the error raised when a clustered node cannot bind the wildcard prefix, for
        /// example port 8080 failing with "Access is denied".
        /// </summary>
        internal static string ClusterBindFailureMessage(string routeName, int port, string reason)
        {
            return $"REST API route '{routeName}' cannot listen on all interfaces on port {port}: {reason}. " +
                   "In a cluster the server must be reachable through the load balancer on every node, so it does not fall back to localhost.";
        }

        public async Task StartAsync()
        {
            // A second call while running returns early instead of adding the same prefix again.
            if (_isRunning)
                return;

            try
            {
                // The "+" host makes the listener accept requests on every interface for the port.
                var prefix = $"http://+:{_config.ServerPort}/";
                // Tracks whether the localhost path ran, because that path already records its own
                // listening entry with a reason.
                bool fellBack = false;
                _listener.Prefixes.Add(prefix);

                try
                {
                    // With clustering enabled the filter on the first catch is false, so a bind
                    // failure goes to the second catch and becomes an InvalidOperationException.
                    _listener.Start();
                }
                catch (HttpListenerException ex) when (AllowLocalhostFallback)
                {
                    // Falling back to localhost makes the route unreachable through
                    // the load balancer — say so.
                    _listener = new HttpListener();
                    // A fresh listener is needed because the failed one already holds the wildcard
                    // prefix; if this Start also fails, the outer catch records the failure and
                    // rethrows.
                    prefix = $"http://localhost:{_config.ServerPort}/";
                    _listener.Prefixes.Add(prefix);
                    _listener.Start();

                    _status?.RecordOperationalIssue(
                        $"Listening on localhost:{_config.ServerPort} only: binding to all interfaces failed ({ex.Message})");

                    // Recorded with a reason — the route is up but not on the
                    // interface it is supposed to be on.
                    RouteListeners.RecordListening(_routeName, "REST_API",
                        $"http://localhost:{_config.ServerPort}/",
                        $"binding to all interfaces failed ({ex.Message}); listening on localhost only");
                    fellBack = true;

                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "RestApiServer", "Start", $"Binding to all interfaces requires admin privileges. Fell back to localhost:{_config.ServerPort} for route '{_routeName}'");
                }
                catch (HttpListenerException ex)
                {
                    throw new InvalidOperationException(ClusterBindFailureMessage(_routeName, _config.ServerPort, ex.Message), ex);
                }

                // The token source is created before the loop starts so StopAsync has something to
                // cancel.
                _cancellationTokenSource = new CancellationTokenSource();
                _isRunning = true;

                if (!fellBack)
                {
                    // Only the wildcard bind is recorded here; the fallback branch recorded its
                    // own entry with the reason.
                    RouteListeners.RecordListening(_routeName, "REST_API", prefix);
                }

                // The accept loop is not awaited, so StartAsync returns as soon as the listener is
                // up.
                _ = Task.Run(async () => await ListenForRequests(_cancellationTokenSource.Token));

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RestApiServer", "Start", $"REST API server started on port {_config.ServerPort} for route '{_routeName}'");
            }
            catch (Exception ex)
            {
                // Any start failure marks the route disconnected and rethrows, so the caller sees
                // the bind error. The failure is recorded against the wildcard prefix even when
                // the localhost retry was the one that failed.
                _status?.RecordDisconnected();
                RouteListeners.RecordFailed(_routeName, "REST_API", $"http://+:{_config.ServerPort}/", ex.Message);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RestApiServer", "Start", $"Failed to start REST API server for route '{_routeName}': {ex.Message}");
                throw;
            }
        }

        public async Task StopAsync()
        {
            if (!_isRunning)
                return;

            try
            {
                // Cancelling before Stop matters: stopping makes the pending GetContextAsync
                // throw, and with cancellation already requested the loop's exception filter lets
                // that exception end the loop instead of logging it as a request error.
                _cancellationTokenSource?.Cancel();
                _listener.Stop();
                _listener.Close();
                // Cleared only after Stop and Close succeed; if either throws, the server still
                // counts as running.
                _isRunning = false;

                RouteListeners.RecordStopped(_routeName);

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RestApiServer", "Stop", $"REST API server stopped for route '{_routeName}'");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RestApiServer", "Stop", $"Failed to stop REST API server for route '{_routeName}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Accepts connections until cancelled; each request is handed to its own task so a slow
        /// handler never delays the next accept.
        /// </summary>
        private async Task ListenForRequests(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    // The token only stops the handler task from starting if cancellation has
                    // already happened; a handler that is running is not interrupted.
                    _ = Task.Run(async () => await HandleRequest(context), cancellationToken);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // Errors while accepting are logged and the loop carries on with the next
                    // connection.
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RestApiServer", "ListenForRequests", $"Error handling request: {ex.Message}");
                }
            }
        }

        private async Task HandleRequest(HttpListenerContext context)
        {
            // Held outside the try so the catch block can still try to send a 500 on the same
            // response.
            var response = context.Response;

            try
            {
                var request = context.Request;

                // Add CORS headers if enabled
                if (_config.EnableCors)
                {
                    // CorsOrigins is sent as given, so one value (or "*") covers every endpoint on
                    // the route.
                    response.Headers.Add("Access-Control-Allow-Origin", _config.CorsOrigins);
                    response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, PATCH, OPTIONS");
                    response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization");
                }

                // Handle OPTIONS preflight
                if (request.HttpMethod == "OPTIONS")
                {
                    // Preflight is answered before the endpoint lookup and before authentication,
                    // so OPTIONS never needs credentials or a registered endpoint.
                    await SendResponse(response, 200, null);
                    return;
                }

                // Find matching endpoint
                var path = request.Url?.AbsolutePath ?? "/";
                // The method is upper-cased to match registration, while the path is compared
                // exactly, so "/Orders" and "/orders" are different endpoints.
                var method = request.HttpMethod.ToUpper();
                // Built-in OAuth2 token endpoint. Lets Calrorel act as its own
                // client_credentials authorization server instead of fronting an
                // external one.
                if (_config.EnableOAuth && method == "POST" && path == "/oauth/token")
                {
                    // Because this is checked before the endpoint table, a registered
                    // POST:/oauth/token endpoint is never reached while OAuth is enabled.
                    await HandleOAuthTokenRequest(request, response);
                    return;
                }

                var endpointKey = $"{method}:{path}";

                // A miss on "METHOD:path" is split into two answers: if any endpoint uses the same
                // path with another method the reply is 405 listing those methods, otherwise 404.
                if (!_endpoints.TryGetValue(endpointKey, out var endpoint))
                {
                    // Endpoint not found
                    var availableMethods = _endpoints.Values.Where(e => e.Path == path).Select(e => e.Method).ToList();
                    if (availableMethods.Any())
                    {
                        _status.RecordError();
                        await SendResponse(response, 405, new { Error = "Method Not Allowed", AllowedMethods = availableMethods });
                        return;
                    }

                    _status.RecordError();
                    await SendResponse(response, 404, new { Error = "Not Found", Message = $"No endpoint registered for {method} {path}" });
                    return;
                }

                // Validate authentication
                var authResult = ValidateAuth(request, endpoint);
                // Failed authentication stops the request before the body is read or anything is
                // published.
                if (!authResult.Authenticated)
                {
                    _status.RecordError();
                    if (authResult.StatusCode == 401)
                    {
                        // Only 401 carries a challenge header; 403 results have no challenge, so
                        // the header is left off.
                        response.Headers.Add("WWW-Authenticate", authResult.Challenge ?? "");
                    }
                    await SendResponse(response, authResult.StatusCode, new { Error = authResult.Error });
                    return;
                }

                // Read request body
                string requestBody = "";
                // Requests without a body keep requestData as an empty string and publish an empty
                // payload.
                if (request.HasEntityBody)
                {
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                    {
                        requestBody = await reader.ReadToEndAsync();
                    }
                }

                // Parse body as structured data when it is JSON. JSON is the
                // normal way to call a REST API, and wrapping it in a JSON
                // string would make {event_name_parameter} unusable for any
                // JSON field.
                object requestData = requestBody;
                if (!string.IsNullOrEmpty(requestBody))
                {
                    var trimmed = requestBody.TrimStart();
                    // The check uses only the first non-whitespace character; a body such as
                    // "{oops" fails to parse and is passed on unchanged.
                    if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
                    {
                        try { requestData = JToken.Parse(requestBody); }
                        catch { /* not valid JSON - send the raw body */ }
                    }
                }

                // Generate a session ID per invocation. Every route / endpoint
                // publishes under the same topic trees, so without this a slow
                // reply from one invocation can be handed to the next one.
                var session = Guid.NewGuid().ToString("N");

                // Hand the validated identity to the route's in-broker subscriber
                // before anything it depends on is published. A ROUTE_TYPE=
                // SUBSCRIBER route cannot call back into this process, so claims
                // reach it over the topic tree instead.
                if (authResult.Claims != null)
                {
                    // The topic is unique to this call because it ends with the session id; only
                    // JWT mode sets Claims, so other modes publish nothing here.
                    var authTopic = "$SYS/Calrorel/Routes/" + _routeName + "/auth/" + session;

                    // The claims go out as compact JSON before the event itself, so the subscriber
                    // can have them by the time the event arrives.
                    StationRuntime.SendPublishOfTopic(authTopic,
                        authResult.Claims.ToString(Newtonsoft.Json.Formatting.None),
                        TalroTix.Helpers.BrokerMqttClientIds.InternalSentinel + "rest_api_server_" + _routeName, 0);
                }

                // Resolve the per-request topics. TOPIC_NAME is where the event
                // is published and SUBSCRIBE_TO_TOPIC is where we listen for a
                // reply.
                var destinationTopic = endpoint.DestinationTopic?.Replace("{session}", session);
                // An endpoint with no reply topic gets a 200 as soon as its publish and action
                // have run.
                var wantsReply = !string.IsNullOrEmpty(endpoint.ReplyTopic);
                var resolvedReplyTopic = wantsReply ? endpoint.ReplyTopic.Replace("{session}", session) : null;

                // Parsed JSON is re-serialized compactly, so "{ \"a\": 1 }" is published as
                // {"a":1}; anything else goes out as the raw body.
                string mqttPayload = requestData is JToken jt ? jt.ToString(Newtonsoft.Json.Formatting.None) : requestBody;

                if (wantsReply)
                {
                    // Stage the publish to run inside AwaitReplyAsync, after the
                    // waiter is registered. Publishing first would let a fast local
                    // reply beat the registration and be lost.
                    Func<Task> publishAction = async () =>
                    {
                        // An endpoint with no destination topic publishes nothing, which allows
                        // endpoints that only run a response action.
                        if (!string.IsNullOrEmpty(destinationTopic))
                        {
                            StationRuntime.SendPublishOfTopic(destinationTopic, mqttPayload, "rest_api_server_" + _routeName, 0);
                        }

                        if (!string.IsNullOrEmpty(endpoint.ResponseAction))
                        {
                            // A failing response action is only logged as a warning and does not
                            // change the HTTP outcome.
                            try { ActionHandler.RunAction(endpoint.ResponseAction); }
                            catch (Exception ex) { await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RestApiServer", "HandleRequest", $"RESPONSE_ACTION '{endpoint.ResponseAction}' failed: {ex.Message}"); }
                        }
                    };

                    // ReplyTimeout is in seconds, so 30 becomes a 30 second wait.
                    var timeout = TimeSpan.FromSeconds(endpoint.ReplyTimeout);
                    // The router registers a waiter for the resolved reply topic and session, runs
                    // publishAction, and returns null if nothing arrives in time.
                    var replyPayload = await RestApiReplyRouter.AwaitReplyAsync(resolvedReplyTopic, session, timeout, publishAction).ConfigureAwait(false);
                    if (replyPayload != null)
                    {
                        _status.RecordSuccess();
                        await SendReplyResponse(response, replyPayload);
                    }
                    else
                    {
                        _status.RecordError();
                        // A null reply is treated as a timeout and reported as 504 with the
                        // configured seconds.
                        await SendResponse(response, 504, new { Error = "Gateway Timeout", Message = $"No reply received within {endpoint.ReplyTimeout} seconds" });
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(destinationTopic))
                    {
                        StationRuntime.SendPublishOfTopic(destinationTopic, mqttPayload, "rest_api_server_" + _routeName, 0);
                    }

                    if (!string.IsNullOrEmpty(endpoint.ResponseAction))
                    {
                        try { ActionHandler.RunAction(endpoint.ResponseAction); }
                        catch (Exception ex) { await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RestApiServer", "HandleRequest", $"RESPONSE_ACTION '{endpoint.ResponseAction}' failed: {ex.Message}"); }
                    }

                    _status.RecordSuccess();
                    // The session id returned here is the same one substituted into the topics, so
                    // a caller can match later messages to this call.
                    await SendResponse(response, 200, new { Status = "accepted", Session = session, Event = endpoint.EventName, Timestamp = DateTime.UtcNow });
                }
            }
            catch (Exception ex)
            {
                // Any unexpected failure counts as a route error and is answered with a generic
                // 500 that does not include the exception text.
                _status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RestApiServer", "HandleRequest", $"Error handling request: {ex.Message}");
                try
                {
                    // The send is guarded because the response may already be written or closed
                    // when the failure happened.
                    await SendResponse(response, 500, new { Error = "Internal Server Error" });
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes the body as JSON and closes the response; a null body leaves an empty response
        /// with only the status code.
        /// </summary>
        private static async Task SendResponse(HttpListenerResponse response, int statusCode, object body)
        {
            response.StatusCode = statusCode;
            response.ContentType = "application/json";

            if (body != null)
            {
                var json = JsonConvert.SerializeObject(body);
                var buffer = Encoding.UTF8.GetBytes(json);
                response.ContentLength64 = buffer.Length;
                await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            }

            // Closing ends the HTTP exchange, so nothing can be written to this response
            // afterwards.
            response.Close();
        }

        /// <summary>
        /// Sends a reply received on a subscribed MQTT topic back to the HTTP client.
        /// The subscriber sets the broker payload; this method writes it directly as
        /// the HTTP response body. If the payload is JSON with a "status_code" field
        /// it is used as the HTTP status code (default 200), its "body" as the response
        /// body, and any "headers" object as HTTP response headers.
        /// </summary>
        private static async Task SendReplyResponse(HttpListenerResponse response, string replyPayload)
        {
            // These defaults apply to any payload that is not a JSON object with "status_code":
            // 200 with the payload as the body.
            int statusCode = 200;
            string body = replyPayload;
            Dictionary<string, string> customHeaders = null;

            try
            {
                // A payload that is plain text or a JSON array makes JObject.Parse throw, so it is
                // sent unchanged.
                var parsed = JObject.Parse(replyPayload);
                if (parsed.ContainsKey("status_code"))
                {
                    statusCode = parsed.Value<int>("status_code");
                    var bodyToken = parsed["body"];
                    // A string body is written without its JSON quotes, while an object body such
                    // as {"id":5} is written as its JSON text; a missing body gives an empty
                    // response.
                    body = bodyToken != null
                        ? (bodyToken.Type == JTokenType.String ? bodyToken.Value<string>() : bodyToken.ToString())
                        : "";
                    if (parsed["headers"] is JObject hdrs)
                        customHeaders = hdrs.ToObject<Dictionary<string, string>>();
                }
            }
            catch { /* not JSON — send raw payload as response body */ }

            response.StatusCode = statusCode;
            // The content type stays application/json even for raw payloads; a custom
            // "Content-Type" header can replace it.
            response.ContentType = "application/json";

            if (customHeaders != null)
                foreach (var kv in customHeaders)
                    response.Headers[kv.Key] = kv.Value;

            var buffer = Encoding.UTF8.GetBytes(body ?? "");
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            response.Close();
        }

        public void RegisterEndpoint(RestApiEndpoint endpoint)
        {
            // The method is upper-cased so "post" and "POST" register under the same key.
            var key = $"{endpoint.Method.ToUpper()}:{endpoint.Path}";
            // Registering the same method and path again replaces the earlier endpoint.
            _endpoints[key] = endpoint;
        }

        public void UnregisterEndpoints(string eventName)
        {
            // Removes every endpoint bound to the event, whatever its path or method; the
            // concurrent dictionary allows removal while it is being enumerated.
            foreach (var entry in _endpoints)
                if (entry.Value.EventName == eventName)
                    _endpoints.TryRemove(entry.Key, out _);
        }

        /// <summary>
        /// OAuth2 <c>client_credentials</c> grant per RFC 6749 §4.4.
        /// Accepts either a JSON body or <c>application/x-www-form-urlencoded</c>,
        /// validates the client against <c>REST_API_OAUTH_CLIENTS</c>, and returns
        /// a signed token carrying the scopes configured for the client. The
        /// signature is what the route's other endpoints verify when
        /// <c>AUTH_MODE=JWT</c>.
        /// </summary>
        private async Task HandleOAuthTokenRequest(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var body = "";
                if (request.HasEntityBody)
                {
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                        body = await reader.ReadToEndAsync();
                }

                string grantType = null, clientId = null, clientSecret = null, requestedScope = null;

                // Form bodies are parsed by hand, for example
                // "grant_type=client_credentials&scope=a%20b" gives a scope of "a b"; any other
                // content type is read as JSON.
                if (request.ContentType?.Contains("application/x-www-form-urlencoded") == true)
                {
                    foreach (var pair in body.Split('&'))
                    {
                        // Splitting at the first "=" only keeps values that contain "=", and pairs
                        // without one are skipped.
                        var kv = pair.Split('=', 2);
                        if (kv.Length != 2) continue;
                        var k = Uri.UnescapeDataString(kv[0]);
                        var v = Uri.UnescapeDataString(kv[1]);
                        switch (k)
                        {
                            case "grant_type": grantType = v; break;
                            case "client_id": clientId = v; break;
                            case "client_secret": clientSecret = v; break;
                            case "scope": requestedScope = v; break;
                        }
                    }
                }
                else
                {
                    try
                    {
                        // An empty or non-JSON body throws here and is answered as a malformed
                        // request.
                        var json = JObject.Parse(body);
                        grantType = json.Value<string>("grant_type");
                        clientId = json.Value<string>("client_id");
                        clientSecret = json.Value<string>("client_secret");
                        requestedScope = json.Value<string>("scope");
                    }
                    catch
                    {
                        await SendResponse(response, 400, new { error = "invalid_request", error_description = "Malformed request body" });
                        return;
                    }
                }

                // A missing grant type also ends here, reported as Grant type ''.
                if (grantType != "client_credentials")
                {
                    await SendResponse(response, 400, new { error = "unsupported_grant_type", error_description = $"Grant type '{grantType}' is not supported" });
                    return;
                }

                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
                {
                    await SendResponse(response, 401, new { error = "invalid_client", error_description = "Missing client_id or client_secret" });
                    return;
                }

                // The lookup is given both the id and the secret, so a null result does not say
                // which of the two was wrong.
                var client = JwtAuthProvider.FindOAuthClient(clientId, clientSecret, _config);
                if (client == null)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RestApiServer", "HandleOAuthTokenRequest",
                        $"Client lookup failed for client_id='{clientId}'. OAuthClients config length: {_config.OAuthClients?.Length ?? 0}");
                    await SendResponse(response, 401, new { error = "invalid_client", error_description = "Invalid client credentials" });
                    return;
                }
                // A client entry without a "scopes" array is issued a token with no scopes and an
                // empty scope string.
                var clientScopes = client.Value<JArray>("scopes")?.Select(s => s.ToString()).ToArray() ?? Array.Empty<string>();

                // The token carries all of the client's configured scopes; the requested scope is
                // parsed but not used.
                var granted = clientScopes;

                // The returned token is what the JWT auth mode later checks on the route's other
                // endpoints.
                var token = JwtAuthProvider.IssueToken(clientId, granted, _config);
                await SendResponse(response, 200, new
                {
                    access_token = token,
                    token_type = "bearer",
                    expires_in = _config.JwtExpiry,
                    scope = string.Join(" ", granted)
                });
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RestApiServer", "HandleOAuthTokenRequest", $"OAuth token error: {ex.Message}");
                await SendResponse(response, 500, new { Error = "server_error" });
            }
        }

        /// <summary>
        /// Per-endpoint AUTH_MODE takes precedence over the route-level setting.
        /// Modes: NONE, API_KEY (header compare), BASIC (broker user list),
        /// BEARER (fixed token compare), JWT (token validation).
        /// </summary>
        private AuthResult ValidateAuth(HttpListenerRequest request, RestApiEndpoint endpoint)
        {
            // A null endpoint mode falls back to the route mode, and a null route mode means NONE;
            // upper-casing makes "jwt" and "JWT" the same.
            var mode = (endpoint.AuthMode ?? _config.AuthMode ?? "NONE").ToUpper();

            if (mode == "NONE")
                return AuthResult.Ok;

            switch (mode)
            {
                case "API_KEY":
                {
                    // The header name defaults to X-API-Key when the route does not set one.
                    var header = _config.AuthHeader ?? "X-API-Key";
                    var provided = request.Headers[header];
                    // A missing key gives 401 with a challenge naming the expected header, while a
                    // wrong key gives 403.
                    if (string.IsNullOrEmpty(provided))
                        return new AuthResult(401, "Unauthorized", $"ApiKey realm=\"{_routeName}\", header=\"{header}\"");
                    if (!SecretEquals(provided, _config.AuthSecret))
                        return new AuthResult(403, "Forbidden", null);
                    return AuthResult.Ok;
                }

                case "BASIC":
                {
                    var authHeader = request.Headers["Authorization"];
                    if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                        return new AuthResult(401, "Unauthorized", $"Basic realm=\"{_routeName}\"");

                    try
                    {
                        // Substring(6) drops the "Basic " prefix; invalid Base64 throws and is
                        // caught below as malformed credentials.
                        var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authHeader.Substring(6)));
                        var colonIndex = decoded.IndexOf(':');
                        if (colonIndex < 0)
                            return new AuthResult(401, "Malformed credentials", $"Basic realm=\"{_routeName}\"");

                        // The split is at the first colon, so "user:a:b" gives the user name
                        // "user" and the password "a:b".
                        var username = decoded.Substring(0, colonIndex);
                        var password = decoded.Substring(colonIndex + 1);
                        // Credentials are checked against the broker's user list, so HTTP callers
                        // use the same accounts as MQTT clients.
                        var user = MQTTUsers.GetUserByUsername(username);
                        if (user == null || !SecretEquals(password, user.Password))
                            return new AuthResult(401, "Invalid credentials", $"Basic realm=\"{_routeName}\"");

                        return AuthResult.Ok;
                    }
                    catch
                    {
                        return new AuthResult(401, "Malformed credentials", $"Basic realm=\"{_routeName}\"");
                    }
                }

                case "BEARER":
                {
                    var authHeader = request.Headers["Authorization"];
                    if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                        return new AuthResult(401, "Unauthorized", $"Bearer realm=\"{_routeName}\"");

                    // Substring(7) drops the "Bearer " prefix, and Trim removes spacing around the
                    // token before the comparison.
                    var token = authHeader.Substring(7).Trim();
                    if (!SecretEquals(token, _config.AuthSecret))
                        return new AuthResult(403, "Invalid token", null);
                    return AuthResult.Ok;
                }

                case "JWT":
                {
                    var authHeader = request.Headers["Authorization"];
                    if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                        return new AuthResult(401, "Unauthorized", $"Bearer realm=\"{_routeName}\"");

                    var tokenStr = authHeader.Substring(7).Trim();
                    var validation = JwtAuthProvider.ValidateToken(tokenStr, _config);
                    if (!validation.Valid)
                        return new AuthResult(401, validation.Error, $"Bearer realm=\"{_routeName}\", error=\"invalid_token\"");
                    // Only this branch returns claims, which HandleRequest then publishes for the
                    // route's subscriber.
                    return new AuthResult { Authenticated = true, StatusCode = 200, Claims = validation.Claims };
                }

                default:
                    // An unrecognised mode such as "DIGEST" rejects every request with 500 instead
                    // of letting it through.
                    return new AuthResult(500, $"Unknown AUTH_MODE: {mode}", null);
            }
        }

        private static bool SecretEquals(string provided, string expected)
        {
            // When either side is null the values are equal only if both are null, so a missing
            // secret never matches a supplied one.
            if (provided == null || expected == null)
                return provided == expected;
            // Hashing both sides gives two 32-byte values, so the fixed-time comparison gets equal
            // lengths whatever the lengths of the secrets.
            var a = SHA256.HashData(Encoding.UTF8.GetBytes(provided));
            var b = SHA256.HashData(Encoding.UTF8.GetBytes(expected));
            return CryptographicOperations.FixedTimeEquals(a, b);
        }

        /// <summary>
        /// A default instance has Authenticated false and StatusCode 0; the constructor is for
        /// failures and Ok for plain success.
        /// </summary>
        private readonly struct AuthResult
        {
            public bool Authenticated { get; init; }
            public int StatusCode { get; init; }
            public string Error { get; init; }
            public string Challenge { get; init; }

            /// <summary>
            /// The verified token's claims, when AUTH_MODE=JWT accepted one. Routes
            /// act on who the caller is, not what header they sent.
            /// </summary>
            public JObject Claims { get; init; }

            public AuthResult(int statusCode, string error, string challenge = null)
            { Authenticated = false; StatusCode = statusCode; Error = error; Challenge = challenge; Claims = null; }

            /// <summary>
            /// Shared success result without claims, used by every mode except JWT.
            /// </summary>
            public static readonly AuthResult Ok = new() { Authenticated = true, StatusCode = 200 };
        }
    }
}
