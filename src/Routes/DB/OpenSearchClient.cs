using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// The OpenSearch database connector, speaking its REST API: one object per DATABASE block, with
    /// routed events and STORE IN.
    ///
    /// An event's QUERY is a JSON object: {index, body} indexes a document, anything else is a search.
    /// A search's hits are published to the event's DESTINATION topic.
    /// </summary>
    public class OpenSearchClient : IStorableRoute, IEventBasedRoute, IMonitoredRoute, IDisposable
    {
        private readonly HttpClient _http;
        private readonly OpenSearchConfig _config;
        private readonly string _endpoint;
        private readonly ConcurrentDictionary<string, DatabaseEvent> _events = new(StringComparer.Ordinal);
        private int _disposed;
        private long _nextReconnectProbeTicks;
        private int _connectionLost;
        private long _skippedWhileDown;

        internal static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(30);
        internal static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(5);

        public string Name { get; }

        public string Endpoint => _endpoint;

        public RouteStatus Status { get; } = new RouteStatus(20);

        public OpenSearchClient(OpenSearchConfig config, string name)
            : this(config, name, CreateHandler(config))
        { }

        internal OpenSearchClient(OpenSearchConfig config, string name, HttpMessageHandler handler)
        {
            _config = config;
            Name = name;
            _endpoint = DescribeEndpoint(config.BaseUri);
            _http = new HttpClient(handler, disposeHandler: true)
            {
                BaseAddress = config.BaseUri,
                Timeout = config.RequestTimeout
            };
            if (!string.IsNullOrEmpty(config.Username))
            {
                // This value is sent with every request; a cluster without security needs no
                // USERNAME.
                var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(config.Username + ":" + config.Password));
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basic);
            }
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        private static SocketsHttpHandler CreateHandler(OpenSearchConfig config)
        {
            var handler = new SocketsHttpHandler
            {
                ConnectTimeout = config.ConnectTimeout,
                // Connections are pooled and recycled now and then, so a rotated certificate or a
                // balanced node is not stuck behind an old keep-alive; idle connections are closed.
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            if (config.IgnoreCertificateErrors)
            {
                // Setting SslOptions replaces the whole option set, which is fine here because no
                // other TLS option is configured.
                handler.SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (_, _, _, _) => true
                };
            }
            return handler;
        }

        public static OpenSearchConfig GetOpenSearchConfig(RouteProvider route)
        {
            RouteConfig configNode = route.Configs.FirstOrDefault(c =>
                                         c.ConfigType.Equals("OPENSEARCH_CONFIG", StringComparison.OrdinalIgnoreCase))
                                     ?? throw new ArgumentException("OPENSEARCH_CONFIG section is required for " +
                                                                    "OpenSearch connector '" + route.Name + "'.");
            return BuildConfig(key => RouteHandler.GetResolvedSetting(configNode.Settings, key));
        }

        internal static OpenSearchConfig BuildConfig(Func<string, string?> setting)
        {
            string useSsl = setting("USE_SSL");
            var config = new OpenSearchConfig
            {
                BaseUri = ParseBaseUrl(setting("BASE_URL"), string.IsNullOrWhiteSpace(useSsl) ? null : ParseBool(useSsl, "USE_SSL")),
                Username = NullIfEmpty(setting("USERNAME")),
                Password = NullIfEmpty(setting("PASSWORD")),
                IgnoreCertificateErrors = ParseBool(setting("IGNORE_CERT_ERRORS"), "IGNORE_CERT_ERRORS"),
                RequestTimeout = ParseSeconds(setting("REQUEST_TIMEOUT"), "REQUEST_TIMEOUT", DefaultRequestTimeout),
                ConnectTimeout = ParseSeconds(setting("CONNECTION_TIMEOUT"), "CONNECTION_TIMEOUT", DefaultConnectTimeout)
            };
            // A password alone would be silently unused, since the header is set only when a user
            // name is present.
            if (config.Username is null && config.Password is not null)
                throw new ArgumentException("PASSWORD needs a USERNAME (basic authentication); leave both out " +
                                            "for a cluster without security.");
            // HTTP basic authentication separates user name and password with ':'.
            if (config.Username?.Contains(':') == true)
                throw new ArgumentException("USERNAME must not contain ':' (HTTP basic authentication cannot " +
                                            "carry it, and OpenSearch refuses such user names).");
            return config;
        }

        private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

        private static bool ParseBool(string? text, string key, bool fallback = false)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            if (!bool.TryParse(text.Trim(), out bool value))
                throw new ArgumentException(key + " must be true or false.");
            return value;
        }

        private static TimeSpan ParseSeconds(string? text, string key, TimeSpan fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            // NumberStyles.None refuses signs, spaces inside and thousands separators; for example
            // "30" gives 30 s, "+30" or "0" throws.
            if (!int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int seconds)
                || seconds <= 0 || seconds > 3600)
                throw new ArgumentException(key + " must be a whole number of seconds from 1 to 3600.");
            return TimeSpan.FromSeconds(seconds);
        }

        internal static Uri ParseBaseUrl(string? text, bool? useSsl)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("OPENSEARCH_CONFIG requires WITH BASE_URL (e.g. https://localhost:9200).");
            string url = text!.Trim();
            if (!url.Contains("://", StringComparison.Ordinal))
                url = (useSsl == false ? "http://" : "https://") + url;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || string.IsNullOrEmpty(uri.Host))
                throw new ArgumentException("BASE_URL must be an http:// or https:// URL of the server " +
                                            "(e.g. https://localhost:9200).");
            if (!string.IsNullOrEmpty(uri.UserInfo))
                throw new ArgumentException("BASE_URL must not carry a login (it is never sent): put it in " +
                                            "USERNAME and PASSWORD.");
            if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                throw new ArgumentException("BASE_URL must not carry a query or a fragment " +
                                            "(e.g. https://localhost:9200).");
            if (useSsl is { } ssl && ssl != (uri.Scheme == Uri.UriSchemeHttps))
                throw new ArgumentException("USE_SSL " + (ssl ? "true" : "false") + " contradicts the " +
                                            uri.Scheme + "://" + " BASE_URL: drop USE_SSL or make them agree.");
            // HttpClient resolves relative request paths against the base address; without a trailing
            // slash it would drop the base path's last segment.
            var builder = new UriBuilder(uri);
            if (!builder.Path.EndsWith('/')) builder.Path += "/";
            return builder.Uri;
        }

        internal static string DescribeEndpoint(Uri baseUri) =>
            baseUri.Scheme + "://" + baseUri.Host + ":" + baseUri.Port + baseUri.AbsolutePath.TrimEnd('/');

        // ---------------------------------------------------------------
        // Connection state
        //
        // Once the server is found unreachable, every event and STORE IN skips at once instead of
        // waiting for its own timeout, probing once per ReconnectProbeIntervalMs until the server
        // answers again.
        // ---------------------------------------------------------------

        /// <summary>How often a skipping write re-probes a lost server (see EnsureConnectedAsync).</summary>
        internal const int ReconnectProbeIntervalMs = 5000;

        /// <summary>How long one connection probe waits for <c>GET /</c> before it counts the server
        /// unreachable.</summary>
        internal static readonly TimeSpan ConnectionProbeTimeout = TimeSpan.FromSeconds(8);

        /// <summary>
        /// The connection check a write runs first: true when the server is believed reachable, and
        /// false right away while it is lost, except once per <see cref="ReconnectProbeIntervalMs"/>:
        /// then the write probes the server (a bounded <c>GET /</c>) and keeps skipping unless that
        /// succeeds. The probe logs "Reconnected" or "Unreachable" with how many events and STORE IN
        /// documents were skipped since the previous probe.
        /// </summary>
        private async Task<bool> EnsureConnectedAsync()
        {
            // The fast path while connected: no clock read and no interlocked write, so healthy
            // writes pay nothing for the tracking.
            if (Volatile.Read(ref _connectionLost) == 0) return true;
            long now = Environment.TickCount64;
            long due = Interlocked.Read(ref _nextReconnectProbeTicks);
            // The compare-exchange lets exactly one caller claim a due probe: concurrent writers
            // that read the same due value lose the swap and skip, so at most one probe runs per
            // interval.
            if (now < due || Interlocked.CompareExchange(ref _nextReconnectProbeTicks,
                    now + ReconnectProbeIntervalMs, due) != due)
                return false;
            Status.RecordReconnecting();
            var (success, message) = await TestConnectionAsync().ConfigureAwait(false);
            // The skip counter is swapped to zero whatever the probe's outcome, so each log line
            // reports only the skips since the previous probe.
            long skipped = Interlocked.Exchange(ref _skippedWhileDown, 0);
            if (success)
            {
                Volatile.Write(ref _connectionLost, 0);
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    nameof(OpenSearchClient), "Reconnected",
                    "Connector '" + Name + "' reconnected; " + skipped + " event(s) or STORE IN " +
                    "document(s) were skipped while OpenSearch was unreachable.").ConfigureAwait(false);
            }
            else
            {
                // Still unreachable: warn only when something was skipped since the last probe.
                Status.RecordDisconnected();
                if (skipped > 0)
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        nameof(OpenSearchClient), "Unreachable",
                        "Connector '" + Name + "' skipped " + skipped + " event(s) or STORE IN document(s) " +
                        "while OpenSearch was unreachable: " + message).ConfigureAwait(false);
            }
            return success;
        }

        /// <summary>One event or STORE IN document skipped: counted, and reported by EnsureConnectedAsync
        /// with its next probe (nothing is logged per skip).</summary>
        private void NoteSkippedWhileDown() => Interlocked.Increment(ref _skippedWhileDown);

        /// <summary>
        /// The server was found unreachable by an operation: remember it at once, so every following
        /// write skips instead of paying its own timeout, and let the next write probe right away.
        /// </summary>
        private void MarkConnectionLost()
        {
            Status.RecordDisconnected();
            Volatile.Write(ref _connectionLost, 1);
            // Resetting the due time to zero makes the next write's probe due at once, since
            // TickCount64 is always above zero.
            Interlocked.Exchange(ref _nextReconnectProbeTicks, 0);
        }

        /// <summary>
        /// An operation reached the server at all (any HTTP answer): record the connector as connected
        /// unless a loss is still being tracked.
        /// </summary>
        private void MarkReachable()
        {
            // While a loss is tracked, only a successful probe clears it; a stray HTTP answer must
            // not flip the status back to connected before EnsureConnectedAsync does.
            if (Volatile.Read(ref _connectionLost) == 0 &&
                Status.ConnectionState != RouteConnectionState.Connected)
                Status.RecordConnected();
        }

        /// <summary>
        /// An operation succeeded: the connector reaches the server for sure.
        /// </summary>
        private void MarkWorking()
        {
            if (Status.ConnectionState != RouteConnectionState.Connected) Status.RecordConnected();
            Status.RecordSuccess();
        }

        /// <summary>
        /// True for an exception of the transport (the server or its network), false for one the server
        /// answered (an <see cref="OpenSearchConnectorException"/> with a status): only a transport
        /// failure means the server is gone.
        /// </summary>
        internal static bool IsTransportFailure(Exception ex)
        {
            for (Exception? e = ex; e is not null; e = e.InnerException)
            {
                // A connector exception with a status is a server answer even when it wraps a
                // transport-like inner exception, so the walk stops here with false before
                // reaching that inner one.
                if (e is OpenSearchConnectorException { Status: not null }) return false;
                // TaskCanceledException is how HttpClient reports its own Timeout, so a request
                // that runs out of time counts as a lost server.
                if (e is HttpRequestException or TimeoutException or TaskCanceledException
                    or SocketException or IOException or System.Security.Authentication.AuthenticationException)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks that the server is reachable (GET /). A login the cluster refuses is a reachable
        /// server — the probe reports what each failure means, in terms of the address and the login.
        /// </summary>
        public async Task<(bool success, string message)> TestConnectionAsync()
        {
            try
            {
                // The probe has its own short budget, independent of the configured request
                // timeout, so a reconnect check never blocks a write for the full request timeout.
                using var probe = new CancellationTokenSource(ConnectionProbeTimeout);
                using HttpResponseMessage response = await _http.GetAsync("", probe.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    string version = "";
                    try
                    {
                        string text = await response.Content.ReadAsStringAsync(probe.Token).ConfigureAwait(false);
                        var info = ParseJson(text) as JObject;
                        string? number = info?["version"]?["number"]?.ToString();
                        string flavor = info?["version"]?["distribution"]?.ToString() ?? "Elasticsearch";
                        if (!string.IsNullOrEmpty(number)) version = " (" + flavor + " " + number + ")";
                    }
                    catch (JsonException) { /* the banner is a bonus: the reachability is the test */ }
                    // MarkReachable, not MarkWorking: a probe alone neither clears a tracked loss
                    // nor counts as a successful operation.
                    MarkReachable();
                    return (true, "OpenSearch at " + _endpoint + " answered" + version + ".");
                }
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    // A user allowed to read some indices but not cluster information gets 403 on
                    // GET /: the login was accepted, which is what the probe asks.
                    MarkReachable();
                    return (true, "OpenSearch at " + _endpoint +
                                  " accepted the login (the user may not read cluster information, which " +
                                  "the connector does not need).");
                }
                // Any other status counts as a failed probe, including 401, so a refused login
                // keeps a lost connector skipping.
                string body = await response.Content.ReadAsStringAsync(probe.Token).ConfigureAwait(false);
                string message = DescribeHttpError(response.StatusCode, body, "GET /");
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(OpenSearchClient),
                    nameof(TestConnectionAsync), "Connector '" + Name + "': " + message).ConfigureAwait(false);
                return (false, message);
            }
            catch (Exception ex)
            {
                string message = DescribeFailure(ex, ConnectionProbeTimeout);
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(OpenSearchClient),
                    nameof(TestConnectionAsync), "Connector '" + Name + "': " + message).ConfigureAwait(false);
                return (false, message);
            }
        }

        public async Task<bool> IsConnectedAsync() => (await TestConnectionAsync().ConfigureAwait(false)).success;

        /// <summary>
        /// Turns a failure into a sentence that names the configured address and the cause a
        /// configuration fix can change (certificate, unreachable host, timeout, ...).
        /// <paramref name="budget"/> caps the timeout named in the sentence, when the caller waited
        /// less than the configured one (<see cref="TestConnectionAsync"/> probes with
        /// <see cref="ConnectionProbeTimeout"/>).
        /// </summary>
        internal string DescribeFailure(Exception ex, TimeSpan? budget = null)
        {
            // The whole inner-exception chain is flattened once, because the telling cause (socket
            // error, TLS failure) usually sits several levels below the HttpRequestException.
            var chain = new List<Exception>();
            for (Exception? e = ex; e is not null; e = e.InnerException) chain.Add(e);

            // A connector error already carries its own sentence (status, reason).
            if (chain.OfType<OpenSearchConnectorException>().FirstOrDefault() is { } connectorError)
                return connectorError.Message;

            // TLS before the rest: an AuthenticationException can hide inside the HttpRequestException's
            // chain.
            if (chain.Any(e => e is System.Security.Authentication.AuthenticationException))
            {
                // When certificates are ignored the handshake failed for another reason: name it.
                return _config.IgnoreCertificateErrors
                    ? "TLS handshake with " + _endpoint + " failed: " +
                      RouteErrorRedactor.Redact(chain[^1].Message)
                    : "TLS handshake with " + _endpoint + " failed: the server certificate is not trusted " +
                      "or does not match the host. Install its CA on the broker host, or set IGNORE_CERT_ERRORS " +
                      "true for a self-signed certificate in a test setup.";
            }

            // Only the first socket exception in the chain decides the message; a chain without
            // one falls through the switch to the timeout and generic cases.
            SocketException? socket = chain.OfType<SocketException>().FirstOrDefault();
            switch (socket?.SocketErrorCode)
            {
                case SocketError.ConnectionRefused:
                    return "Connection refused by " + _endpoint + ": is OpenSearch running and listening on that port?";
                case SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData:
                    return "Cannot resolve the host of " + _endpoint + ": check the host name and DNS.";
                case SocketError.NetworkUnreachable or SocketError.HostUnreachable:
                    return "No route to " + _endpoint + ": check the network and the host address.";
                case SocketError.ConnectionAborted or SocketError.ConnectionReset:
                    return _endpoint + " closed the connection: is it an OpenSearch " +
                           (_config.BaseUri.Scheme == Uri.UriSchemeHttps ? "HTTPS" : "HTTP") + " port?";
            }

            if (chain.Any(e => e is TimeoutException or TaskCanceledException or OperationCanceledException))
            {
                // The exception usually does not say which timeout ran out: a message that mentions
                // connecting points at the connect timeout, anything else at the request timeout.
                bool connecting = chain.Any(e => e.Message.Contains("connect", StringComparison.OrdinalIgnoreCase))
                                  && socket is null;
                TimeSpan budgetOf = connecting ? _config.ConnectTimeout : _config.RequestTimeout;
                // For example, a 30 s request timeout with the 8 s probe budget reports "within 8
                // s", the time actually waited.
                if (budget is { } given && given < budgetOf) budgetOf = given;
                return "No answer from " + _endpoint + " within " +
                       budgetOf.TotalSeconds.ToString("0.#", CultureInfo.CurrentCulture) + " s (timed out): " +
                       "check the host, the port and any firewall.";
            }

            if (chain.Any(e => e is HttpRequestException) && chain.Any(e => e is IOException))
                return _endpoint + " closed the connection: is it an OpenSearch " +
                       (_config.BaseUri.Scheme == Uri.UriSchemeHttps ? "HTTPS" : "HTTP") + " port?";

            // The innermost exception's message is the most specific cause; it is redacted before
            // it reaches a log.
            return "OpenSearch at " + _endpoint + " failed: " + RouteErrorRedactor.Redact(chain[^1].Message);
        }

        /// <summary>The sentence an HTTP error answer is: status, reason, and what a configuration fix can do.</summary>
        internal string DescribeHttpError(System.Net.HttpStatusCode status, string body, string request)
        {
            string reason = ErrorReason(body);
            return ((int)status switch
            {
                (int)System.Net.HttpStatusCode.Unauthorized
                    => "Authentication failed at " + _endpoint + ": check USERNAME and PASSWORD.",
                (int)System.Net.HttpStatusCode.Forbidden
                    => "OpenSearch at " + _endpoint + " refused " + request + " (403 Forbidden): " +
                       "the user lacks the permission. " + reason,
                (int)System.Net.HttpStatusCode.TooManyRequests
                    => "OpenSearch at " + _endpoint + " is overloaded (429 Too Many Requests) and refused " +
                       request + ". " + reason,
                _ => "OpenSearch at " + _endpoint + " refused " + request + " (" + (int)status + " " + status + "). " +
                     reason
            }).TrimEnd();
        }

        /// <summary>
        /// The most useful part of an OpenSearch error answer ({"error":{...},"status":400}):
        /// "type: reason" — with the innermost cause when there is one.
        /// </summary>
        internal static string ErrorReason(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return "";
            string reason;
            try
            {
                JToken? error = ParseJson(body)?["error"];
                if (error is JObject errorObject)
                {
                    string? type = errorObject["type"]?.ToString();
                    string? cause = errorObject["reason"]?.ToString();
                    string? caused = errorObject["caused_by"]?["reason"]?.ToString();
                    // For example {"error":{"type":"mapper_parsing_exception","reason":"failed to
                    // parse","caused_by":{"reason":"bad date"}}} gives "mapper_parsing_exception:
                    // failed to parse: bad date".
                    reason = string.Join(": ", new[] { type, cause, caused }.Where(s => !string.IsNullOrEmpty(s)));
                }
                else
                {
                    // An "error" that is a plain string is used as it stands; a body with no
                    // "error" at all is quoted whole.
                    reason = (error?.ToString()) ?? body;
                }
            }
            catch (JsonException)
            {
                reason = body;
            }
            reason = RouteErrorRedactor.Redact(reason.Replace('\n', ' ').Replace('\r', ' ').Trim());
            // For example a 1000-character reason keeps its first 300 characters and gains "…".
            return reason.Length <= MaxErrorReasonLength ? reason : reason[..MaxErrorReasonLength] + "…";
        }

        private const int MaxErrorReasonLength = 300;

        /// <summary>
        /// Strict JSON parsing: date-like strings stay strings, and several JSON values glued together
        /// are refused instead of read as one.
        /// </summary>
        internal static JToken? ParseJson(string text)
        {
            using var strict = new JsonTextReader(new StringReader(text));
            // Without this, ISO-looking strings would become DateTime values and be reformatted
            // when written back into documents.
            strict.DateParseHandling = DateParseHandling.None;
            strict.FloatParseHandling = FloatParseHandling.Double;
            var token = JToken.ReadFrom(strict);
            // A trailing comment is tolerated; any other token after the first value means the
            // text held more than one JSON value.
            if (strict.Read() && strict.TokenType != JsonToken.Comment)
                throw new JsonReaderException("Additional text after the JSON value.");
            return token;
        }

        // ---------------------------------------------------------------
        // REST plumbing
        // ---------------------------------------------------------------

        private async Task<JToken?> SendAsync(HttpMethod method, string path, string? body, string request)
        {
            using var message = new HttpRequestMessage(method, path);
            if (body is not null) message.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await _http.SendAsync(message).ConfigureAwait(false);
            // The body is read before the status check so the error sentence can quote the
            // server's reason.
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new OpenSearchConnectorException(DescribeHttpError(response.StatusCode, text, request), null,
                    response.StatusCode);
            try
            {
                // An empty body gives null rather than a parse error; callers read fields with ?.
                // for that reason.
                return string.IsNullOrWhiteSpace(text) ? null : ParseJson(text);
            }
            catch (JsonException ex)
            {
                // The exception carries the success status, so IsTransportFailure treats a
                // non-JSON answer as a reachable server.
                throw new OpenSearchConnectorException(
                    "OpenSearch at " + _endpoint + " answered " + request + " with something that is not JSON.",
                    ex, response.StatusCode);
            }
        }

        /// <summary>
        /// Wraps a failure that is not already an <see cref="OpenSearchConnectorException"/> in one whose
        /// message describes it (see <see cref="DescribeFailure"/>).
        /// </summary>
        private Exception Describe(Exception ex) =>
            ex is OpenSearchConnectorException
                ? ex
                : new OpenSearchConnectorException(DescribeFailure(ex), ex);

        /// <summary>
        /// Escaping keeps a name with '/', '?' or '#' from changing the request path or adding a
        /// query.
        /// </summary>
        private static string IndexPath(string index) => Uri.EscapeDataString(index);

        // ---------------------------------------------------------------
        // Store in records/documents
        // ---------------------------------------------------------------

        public void Store(string targetName, string payload, Dictionary<string, ModelProvider.ModelField>? fields = null)
        {
            // Blocks on the async path; callers on a context that resumes on the blocked thread
            // could deadlock, which the ConfigureAwait(false) calls throughout avoid inside this
            // class.
            StoreAsync(targetName, payload, fields).GetAwaiter().GetResult();
        }

        public async Task StoreAsync(string targetName, string payload,
            Dictionary<string, ModelProvider.ModelField>? fields = null)
        {
            // A skipped document is dropped, not queued: only its count is reported at the next
            // probe.
            if (!await EnsureConnectedAsync().ConfigureAwait(false))
            {
                NoteSkippedWhileDown();
                return;
            }
            try
            {
                // fields is STORE IN's column map: OpenSearch has no table to adapt, so only a
                // "timestamp" field among them matters (it stops the automatic timestamp).
                await IndexDocumentAsync(targetName, payload, fields).ConfigureAwait(false);
                MarkWorking();
            }
            catch (Exception ex)
            {
                var error = Describe(ex);
                Status.RecordError(error);
                // Only transport failures start loss tracking; a refused document leaves later
                // writes running.
                if (IsTransportFailure(ex)) MarkConnectionLost();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(OpenSearchClient),
                    "StoreAsync", "Connector '" + Name + "' could not store a document in '" + targetName +
                    "': " + error.Message).ConfigureAwait(false);
                // The rethrown exception is the described one, so callers see the connector
                // sentence rather than the raw transport error.
                throw error;
            }
        }

        /// <summary>
        /// Indexes one JSON document under a new random id, so repeated inserts never overwrite each
        /// other. A document without a timestamp field gets the current time, unless the model has its
        /// own timestamp field.
        /// </summary>
        public async Task IndexDocumentAsync(string indexName, string jsonPayload,
            Dictionary<string, ModelProvider.ModelField>? fields = null)
        {
            JObject document;
            try
            {
                if (ParseJson(jsonPayload) is not JObject parsed)
                    throw new OpenSearchConnectorException("The document to store is not a JSON object.");
                document = parsed;
            }
            catch (JsonException ex)
            {
                throw new OpenSearchConnectorException("The document to store is not JSON: " + ex.Message, ex);
            }
            // The model field name is compared without case, while the document's own key is
            // compared exactly, so a document holding "Timestamp" still gets a "timestamp" added.
            bool owned = fields is not null && fields.Keys.Any(k => k.Equals("timestamp", StringComparison.OrdinalIgnoreCase));
            if (!owned && !document.ContainsKey("timestamp"))
                document["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            // This path only lowercases the name; unlike events it does not sanitize it beyond
            // escaping, so an illegal name is refused by the server.
            string index = indexName.ToLowerInvariant();
            await SendAsync(HttpMethod.Put, IndexPath(index) + "/_doc/" + Guid.NewGuid(),
                            document.ToString(Newtonsoft.Json.Formatting.None), "indexing into '" + index + "'")
                .ConfigureAwait(false);
        }

        // ---------------------------------------------------------------
        // Querying
        // ---------------------------------------------------------------

        /// <summary>
        /// The search's hits, as a JSON array of their _source documents. <paramref name="queryJson"/> is
        /// the JSON search spec ({"query": …, "sort": …, "size": …}): "query" may be a full clause
        /// ({"match": {"name": "value"}}) or a query string ("app.level: ERROR"), "sort" a clause or a
        /// string ("timestamp desc"), and "size" bounds the hit count. Failures are logged and give "[]".
        /// </summary>
        public async Task<string> QueryAsync(string indexName, string? queryJson)
        {
            try
            {
                // A null, blank or non-object spec becomes an empty search, which matches every
                // document up to the server's default size.
                JObject spec = (string.IsNullOrWhiteSpace(queryJson) ? null : ParseJson(queryJson!)) as JObject ?? new JObject();
                var search = new JObject();
                if (spec["query"] is JToken query)
                {
                    if (query.Type == JTokenType.String)
                    {
                        string text = query.ToString();
                        // A string that holds a whole query object is itself a clause: sent as query
                        // text it would be analyzed as one giant term.
                        search["query"] = TryParseObject(text)
                                          ?? new JObject { ["query_string"] = new JObject { ["query"] = text } };
                    }
                    else search["query"] = query;
                }
                if (spec["sort"] is JToken sort)
                {
                    if (sort.Type == JTokenType.String)
                    {
                        // "timestamp desc": a field and an optional order.
                        string[] parts = sort.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length > 0)
                        {
                            // Any order word other than "desc", or none, gives ascending; words
                            // after the second are ignored.
                            string order = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase)
                                ? "desc" : "asc";
                            search["sort"] = new JArray(new JObject { [parts[0]] = new JObject { ["order"] = order } });
                        }
                    }
                    else search["sort"] = sort;
                }
                if (spec["size"] is JToken size) search["size"] = size;
                string result = await SearchAsync(ResolveIndex(indexName), search).ConfigureAwait(false);
                MarkWorking();
                return result;
            }
            catch (Exception ex)
            {
                var error = Describe(ex);
                Status.RecordError(error);
                if (IsTransportFailure(ex)) MarkConnectionLost();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(OpenSearchClient),
                    "QueryAsync", "Connector '" + Name + "' could not search '" + indexName + "': " + error.Message)
                    .ConfigureAwait(false);
                // A failed search yields an empty array instead of throwing, so callers cannot
                // tell no hits from a failure except through the log and status.
                return "[]";
            }
        }

        /// <summary>The text as one JSON object, when it is exactly one.</summary>
        private static JObject? TryParseObject(string text)
        {
            if (!text.TrimStart().StartsWith('{')) return null;
            try { return ParseJson(text) as JObject; }
            catch (JsonException) { return null; }
        }

        // ---------------------------------------------------------------
        // Routed events
        // ---------------------------------------------------------------

        /// <summary>
        /// Runs an event: its QUERY, with the parameters filled in, is one JSON object — a document to
        /// index ({"index": "device_events", "body": {...}, "id": optional}) or a search (anything else:
        /// {"index": …, "query": …, "sort": …, "size": …}). The result (the index answer or the search's
        /// hits) is published to the event's DESTINATION topic, mapped from the source topic.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
        {
            // The event is looked up before the connection check so an unknown name always throws
            // instead of being counted as skipped.
            if (!_events.TryGetValue(eventName, out DatabaseEvent? dbEvent))
                throw new ArgumentException($"Event '{eventName}' not found in OpenSearch connector '{Name}'");

            string resultInJson;
            // Only now, once the event is known: an unknown event is not a skipped one.
            if (!await EnsureConnectedAsync().ConfigureAwait(false))
            {
                NoteSkippedWhileDown();
                return;
            }
            try
            {
                // Parameters are filled in before parsing, so a value that breaks the JSON
                // surfaces as the "placeholders are filled" error.
                string parameterized = MongoParameterReplacer.ReplaceParameters(dbEvent.Query, parameters);
                JObject spec = ParseQuery(parameterized);
                resultInJson = IsIndexOperation(spec)
                    ? await IndexEventAsync(spec).ConfigureAwait(false)
                    : await SearchEventAsync(spec).ConfigureAwait(false);
                MarkWorking();
            }
            catch (Exception ex)
            {
                var error = Describe(ex);
                Status.RecordError(error);
                if (IsTransportFailure(ex)) MarkConnectionLost();
                throw new OpenSearchConnectorException(
                    "Event '" + eventName + "' on OpenSearch connector '" + Name + "' failed: " + error.Message, ex);
            }

            // Publishing happens outside the try, so a publish failure is not recorded as a
            // connector error or a lost connection.
            if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
            {
                string? sourceTopic = parameters != null && parameters.TryGetValue("source_topic", out object? topicValue)
                    ? topicValue?.ToString() : null;
                // An absent source_topic is mapped as an empty string rather than null.
                string mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(dbEvent.SourceTopic, dbEvent.DestinationTopic, sourceTopic ?? "");
                StationRuntime.SendPublishOfTopic(mappedTopic, resultInJson, nameof(OpenSearchClient));
            }
        }

        /// <summary>
        /// Parses an event's filled-in QUERY as one JSON object. A "CLEAN:" prefix converts the clean
        /// notation to JSON first; a "JSON:" prefix is stripped.
        /// </summary>
        internal static JObject ParseQuery(string query)
        {
            string trimmed = query.Trim();
            if (trimmed.StartsWith("CLEAN:", StringComparison.OrdinalIgnoreCase))
                trimmed = ParameterReplacer.ConvertCleanJsonToProperJson(trimmed);
            else if (trimmed.StartsWith("JSON:", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed[5..];
            try
            {
                if (ParseJson(trimmed) is not JObject parsed)
                    throw new OpenSearchConnectorException(
                        "QUERY must be a JSON object: {index: name, body: {…}} to index, " +
                        "{index: name, query: {…}} to search.");
                return parsed;
            }
            catch (JsonException ex)
            {
                throw new OpenSearchConnectorException(
                    "QUERY is not a JSON object once its placeholders are filled: " + ex.Message, ex);
            }
        }

        /// <summary>An index operation is exactly {index, body} — a search may name an "index" too.</summary>
        internal static bool IsIndexOperation(JObject spec) => spec.ContainsKey("index") && spec.ContainsKey("body");

        private async Task<string> IndexEventAsync(JObject spec)
        {
            if (spec["body"] is not JObject body)
                throw new OpenSearchConnectorException(
                    "QUERY 'body' must be a JSON object, not " + spec["body"]?.Type + ".");
            // The "index" key is known present here, since IsIndexOperation required it before
            // this method is called.
            string index = SanitizeIndexName(spec["index"]!.ToString());
            // Wildcards and comma lists are allowed for searches but would name many indices for a
            // single document write.
            if (index.IndexOfAny(new[] { '*', ',' }) >= 0)
                throw new OpenSearchConnectorException(
                    "QUERY 'index' must name one index to write to, not '" + index + "'.");
            JToken? idToken = spec["id"];
            // A missing, null or empty id gets a random one, so such events never overwrite each
            // other; a given id replaces that document.
            string documentId = (idToken is not null && idToken.Type != JTokenType.Null && !string.IsNullOrEmpty(idToken.ToString()))
                ? idToken.ToString() : Guid.NewGuid().ToString();
            JToken? response = await SendAsync(HttpMethod.Put, IndexPath(index) + "/_doc/" + Uri.EscapeDataString(documentId),
                                               body.ToString(Newtonsoft.Json.Formatting.None), "indexing into '" + index + "'")
                                .ConfigureAwait(false);
            return new JObject
            {
                ["success"] = true,
                ["documentId"] = documentId,
                ["index"] = index,
                ["result"] = response?["result"]?.ToString(),
                ["shards"] = response?["_shards"]?.DeepClone()
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        private Task<string> SearchEventAsync(JObject spec)
        {
            // The spec is cloned so removing "index" does not alter the caller's object;
            // everything else goes to the server as the search body.
            var search = (JObject)spec.DeepClone();
            string? indexName = search["index"]?.ToString();
            search.Remove("index");
            return SearchAsync(string.IsNullOrWhiteSpace(indexName) ? null : SanitizeIndexName(indexName), search);
        }

        /// <summary>
        /// The index to search, lowercased; none (a search of all indices) when no name is given.
        /// </summary>
        private string? ResolveIndex(string? indexName) =>
            !string.IsNullOrWhiteSpace(indexName) ? indexName!.ToLowerInvariant() : null;

        /// <summary>
        /// The _source documents of a search's hits, as a bare JSON array.
        /// </summary>
        private async Task<string> SearchAsync(string? index, JObject search)
        {
            // Without an index the search goes to _search at the base path, which covers all
            // indices the user may read.
            string path = index is null ? "_search" : IndexPath(index) + "/_search";
            JToken? response = await SendAsync(HttpMethod.Post, path, search.ToString(Newtonsoft.Json.Formatting.None),
                                               index is null ? "a search" : "a search of '" + index + "'").ConfigureAwait(false);
            var result = new StringBuilder("[");
            if (response?["hits"]?["hits"] is JArray hits)
            {
                bool first = true;
                foreach (JToken hit in hits)
                {
                    // Hits without _source, for example when the search disables it, are left out
                    // of the array rather than added as null.
                    if (hit is JObject h && h.TryGetValue("_source", out JToken? source))
                    {
                        if (!first) result.Append(',');
                        result.Append(source.ToString(Newtonsoft.Json.Formatting.None));
                        first = false;
                    }
                }
            }
            return result.Append(']').ToString();
        }

        /// <summary>
        /// An index name made legal as a URL path segment and as an OpenSearch index name: path-breaking
        /// characters (<c>\</c>, <c>/</c>, <c>?</c>, <c>"</c>, <c>&lt;</c>, <c>&gt;</c>, <c>|</c>) and
        /// whitespace become <c>_</c>, hyphens too; leading and trailing <c>_</c>, <c>.</c>, <c>-</c>,
        /// <c>+</c> are trimmed. Lowercased: OpenSearch rejects uppercase index names.
        /// </summary>
        internal static string SanitizeIndexName(string indexName)
        {
            if (string.IsNullOrWhiteSpace(indexName)) return "default_index";
            // The regex also catches whitespace of any kind, so tabs and newlines become
            // underscores.
            string cleaned = Regex.Replace(indexName, @"[\\\/\?""<>|\s]", "_");
            cleaned = cleaned.Replace("-", "_");
            // Trimming runs after hyphens became underscores, so a leading "-" is already "_" and
            // is removed with them.
            cleaned = cleaned.Trim('_', '.', '-', '+');
            if (string.IsNullOrEmpty(cleaned)) return "default_index";
            cleaned = cleaned.ToLowerInvariant();
            // OpenSearch also rejects names longer than 255 bytes (not characters): keep the first 255
            // UTF-8 bytes, cut back to a character boundary.
            int length = cleaned.Length;
            // For example 300 characters of "é" are 600 bytes; the loop shortens to 127
            // characters, 254 bytes. A surrogate pair is dropped whole so no half character
            // remains.
            while (Encoding.UTF8.GetByteCount(cleaned.AsSpan(0, length)) > 255)
                length -= char.IsLowSurrogate(cleaned[length - 1]) && length > 1 ? 2 : 1;
            return cleaned[..length];
        }

        public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

        /// <summary>
        /// A second event with the same name replaces the first.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent) => _events[dbEvent.Name] = dbEvent;

        public void RemoveEvent(string eventName) => _events.TryRemove(eventName, out _);

        public Task StartAsync() => Task.CompletedTask;

        public Task StopAsync()
        {
            Status.RecordDisconnected();
            Dispose();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent and safe to call from StopAsync and from a
            // caller at once.
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
            _http.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
