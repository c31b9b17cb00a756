/*
 * Sends events to one gRPC method as raw byte messages, over one of four call shapes, and
 * publishes the replies back to station topics. ExecuteEventAsync resolves the payload and source
 * topic. ExecuteRpcAsync then builds a Method and CallOptions for that call and hands off to the
 * unary, server-stream, client-stream or bidi handler. The streaming shapes keep StreamSession
 * objects keyed by event, or by event and topic: an empty payload closes a session, an idle timer
 * closes a quiet one, and each bidi session runs a background pump that publishes its replies.
 * StartAsync must run before events unless an invoker was injected, and StopAsync closes every
 * session and clears all per-key state.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using TalroTix.LOT;
using TalroTix.Routes.Auth;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Grpc.Core;
using Grpc.Net.Client;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.Streaming
{
    /// <summary>
    /// All route state sits in concurrent dictionaries keyed case-insensitively, so event names and
    /// session keys that differ only in case refer to the same entry.
    /// </summary>
    public sealed class GrpcRouteClient : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IDisposable
    {
        /// <summary>
        /// Identity marshaller in both directions: request and response bodies pass to and from the
        /// wire as already-serialized bytes, so no message types are needed.
        /// </summary>
        private static readonly Marshaller<byte[]> BytesMarshaller = Marshallers.Create(b => b, b => b);

        private readonly GrpcRouteConfig _config;
        /// <summary>
        /// Registered events by name. AddEvent overwrites an event with the same name, and
        /// ExecuteEventAsync throws for an unknown name.
        /// </summary>
        private readonly ConcurrentDictionary<string, DatabaseEvent> _events = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Open client-stream and bidi sessions keyed by SessionKey; GetOrCreateSession keeps this
        /// to at most one session per key.
        /// </summary>
        private readonly ConcurrentDictionary<string, StreamSession> _sessions = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Plain lock objects per session key, used to serialise session creation and the bidi
        /// CloseSend release; an entry is removed together with its session.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _sessionLocks = new(StringComparer.OrdinalIgnoreCase);
        // A BIDI session whose outbound stream died on its own (no UNAUTHENTICATED) stays dead
        // until a payload-less empty CloseSend releases it.
        private readonly ConcurrentDictionary<string, byte> _deadSessions = new(StringComparer.OrdinalIgnoreCase);
        // Per-session gate that serialises creating BIDI sessions, so parallel workers firing
        // the same event share one Call instead of opening several.
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _bidiEventGates = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pending drain-and-dispose tasks for bidi sessions closed without waiting, so the next
        /// session for the same key can wait until the old Call is torn down.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> _bidiDrains = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards only _isRunning, which makes StartAsync and StopAsync return early when called
        /// concurrently or repeatedly.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Invoker supplied by the caller. When set, StartAsync opens no channel, and
        /// ExecuteRpcAsync can use it even if StartAsync never ran.
        /// </summary>
        private readonly CallInvoker? _injectedInvoker;

        /// <summary>
        /// Created by StartAsync only when no invoker is injected; disposed and cleared by
        /// StopAsync or by a failed start.
        /// </summary>
        private GrpcChannel? _channel;
        private CallInvoker? _invoker;
        private bool _isRunning;
        private readonly OutboundTokenProvider _tokenProvider;
        /// <summary>
        /// True only when the constructor built the provider itself; Dispose then disposes it,
        /// while a provider passed in stays with the caller.
        /// </summary>
        private readonly bool _ownsTokenProvider;

        public string Name { get; }
        public RouteStatus Status { get; } = new(20);

        /// <summary>
        /// The public constructor always builds its own token provider from the config's outbound
        /// auth settings.
        /// </summary>
        public GrpcRouteClient(GrpcRouteConfig config, string name, CallInvoker? callInvoker = null)
            : this(config, name, callInvoker, tokenProvider: null)
        {
        }

        internal GrpcRouteClient(GrpcRouteConfig config, string name, CallInvoker? callInvoker, OutboundTokenProvider? tokenProvider)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            _injectedInvoker = callInvoker;
            // A supplied provider is shared, not owned. Otherwise one is built from OutboundAuth,
            // or from default options when that is null.
            if (tokenProvider is not null)
            {
                _tokenProvider = tokenProvider;
            }
            else
            {
                _tokenProvider = new OutboundTokenProvider(_config.OutboundAuth ?? new OutboundAuthOptions());
                _ownsTokenProvider = true;
            }
        }

        /// <summary>
        /// Case-insensitive and ignores surrounding spaces; null or blank means Unary. For example
        /// ' duplex ' becomes Bidi, while 'STREAM' throws ArgumentException.
        /// </summary>
        public static GrpcRpcType ParseRpcType(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return GrpcRpcType.Unary;
            return value.Trim().ToUpperInvariant() switch
            {
                "UNARY" => GrpcRpcType.Unary,
                "SERVER_STREAM" or "SERVERSTREAM" => GrpcRpcType.ServerStream,
                "CLIENT_STREAM" or "CLIENTSTREAM" => GrpcRpcType.ClientStream,
                "BIDIRECTIONAL" or "BIDI" or "DUPLEX" => GrpcRpcType.Bidi,
                _ => throw new ArgumentException($"Unknown RPC_TYPE '{value}'. Allowed: UNARY, SERVER_STREAM, CLIENT_STREAM, BIDI.")
            };
        }

        /// <summary>
        /// Blank means Topic, one session per event and source topic. EVENT, SHARED or ROUTE mean
        /// one session per event, shared across topics.
        /// </summary>
        public static GrpcSessionScope ParseSessionScope(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return GrpcSessionScope.Topic;
            return value.Trim().ToUpperInvariant() switch
            {
                "TOPIC" or "SOURCE" or "SOURCE_TOPIC" => GrpcSessionScope.Topic,
                "EVENT" or "SHARED" or "ROUTE" => GrpcSessionScope.Event,
                _ => throw new ArgumentException($"Unknown SESSION_SCOPE '{value}'. Allowed: TOPIC, EVENT.")
            };
        }

        /// <summary>
        /// On an unknown value this returns false and sets Unary, so the out value means nothing
        /// unless the result is true.
        /// </summary>
        public static bool TryParseRpcType(string? value, out GrpcRpcType rpcType)
        {
            try
            {
                rpcType = ParseRpcType(value);
                return true;
            }
            catch (ArgumentException)
            {
                rpcType = GrpcRpcType.Unary;
                return false;
            }
        }

        /// <summary>
        /// Reads the route's GRPC_CONFIG section, matched case-insensitively. ADDRESS, SERVICE and
        /// METHOD must be non-blank, or a plain Exception naming the route is thrown; the remaining
        /// keys are read with a fallback value passed alongside.
        /// </summary>
        public static GrpcRouteConfig GetGrpcConfig(RouteProvider route)
        {
            var configSection = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("GRPC_CONFIG", StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception($"GRPC_CONFIG not found in route {route.Name}");

            var address = RouteHandler.GetResolvedSetting(configSection.Settings, "ADDRESS");
            if (string.IsNullOrWhiteSpace(address))
                throw new Exception($"ADDRESS is required in GRPC_CONFIG for route {route.Name}");

            var service = RouteHandler.GetResolvedSetting(configSection.Settings, "SERVICE");
            var method = RouteHandler.GetResolvedSetting(configSection.Settings, "METHOD");
            if (string.IsNullOrWhiteSpace(service) || string.IsNullOrWhiteSpace(method))
                throw new Exception($"SERVICE and METHOD are required in GRPC_CONFIG for route {route.Name}");

            // Numeric and boolean settings go through int.Parse and bool.Parse, so malformed text
            // such as PORT=abc throws FormatException. An unknown RPC_TYPE or SESSION_SCOPE throws
            // ArgumentException from the parsers.
            return new GrpcRouteConfig
            {
                Address = address.Trim(),
                Port = int.Parse(RouteHandler.GetResolvedSetting(configSection.Settings, "PORT", "443")),
                UseTls = bool.Parse(RouteHandler.GetResolvedSetting(configSection.Settings, "USE_TLS", "true")),
                Service = service.Trim(),
                Method = method.Trim(),
                RpcType = ParseRpcType(RouteHandler.GetResolvedSetting(configSection.Settings, "RPC_TYPE", "UNARY")),
                SessionScope = ParseSessionScope(RouteHandler.GetResolvedSetting(configSection.Settings, "SESSION_SCOPE", "TOPIC")),
                DeadlineSeconds = int.Parse(RouteHandler.GetResolvedSetting(configSection.Settings, "DEADLINE", "30")),
                IdleTimeoutSeconds = int.Parse(RouteHandler.GetResolvedSetting(configSection.Settings, "IDLE_TIMEOUT", "5")),
                OutboundAuth = OutboundAuthOptions.FromSettings(configSection.Settings),
                Metadata = ParseMetadata(RouteHandler.GetResolvedSetting(configSection.Settings, "METADATA"))
            };
        }

        /// <summary>
        /// Accepts either a JSON object or comma-separated key=value pairs. Keys compare
        /// case-insensitively, a later duplicate overwrites an earlier one, and blank input gives
        /// an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> ParseMetadata(string? raw)
        {
            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(raw))
                return metadata;

            var trimmed = raw.Trim();
            // JSON form: each property becomes one entry, its value converted with ToString and a
            // null token turned into an empty string. JObject.Parse throws on malformed JSON.
            if (trimmed.StartsWith('{'))
            {
                var jsonObject = JObject.Parse(trimmed);
                foreach (var property in jsonObject)
                    metadata[property.Key] = property.Value?.ToString() ?? "";
                return metadata;
            }

            // Each pair splits at its first '=', so values may themselves contain '='. For 'a=1, b
            // = x=y, =z, c' the result is a=1 and b=x=y; '=z' has an empty key and 'c' has no '=',
            // so both are skipped.
            foreach (var pair in trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var equalsIndex = pair.IndexOf('=');
                if (equalsIndex <= 0)
                    continue;
                metadata[pair[..equalsIndex].Trim()] = pair[(equalsIndex + 1)..].Trim();
            }
            return metadata;
        }

        /// <summary>
        /// One-off reachability check: opens a throwaway channel, waits up to the timeout for it to
        /// connect, and reports the outcome as a message instead of throwing. The channel is
        /// disposed whether or not the connect succeeds.
        /// </summary>
        public static async Task<(bool Ok, string Message)> TryConnectOnceAsync(GrpcRouteConfig config, TimeSpan timeout)
        {
            if (config == null || string.IsNullOrWhiteSpace(config.Address))
                return (false, "ADDRESS is not configured.");

            try
            {
                using var channel = CreateChannel(config);
                using var cts = new CancellationTokenSource(timeout);
                await channel.ConnectAsync(cts.Token).ConfigureAwait(false);
                return (true, $"Connected to gRPC at {config.Target}.");
            }
            catch (Exception ex)
            {
                return (false, $"Failed to connect to gRPC at {config.Target}: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the gRPC channel target from ADDRESS, stripping any dns:///, https:// or http://
        /// prefix and preferring a port embedded in the address over PORT; the scheme follows USE_TLS.
        /// </summary>
        public static Uri BuildChannelUri(GrpcRouteConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);
            var address = (config.Address ?? "").Trim();
            if (address.StartsWith("dns:///", StringComparison.OrdinalIgnoreCase))
                address = address["dns:///".Length..];
            if (address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                address = address["https://".Length..];
            else if (address.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                address = address["http://".Length..];
            address = address.Trim().TrimEnd('/');

            // PORT falls back to 443 when it is zero or negative, and a numeric suffix after the
            // last colon of the address overrides it.
            var port = config.Port > 0 ? config.Port : 443;
            if (!string.IsNullOrEmpty(address) && !address.StartsWith('['))
            {
                var colon = address.LastIndexOf(':');
                // colon > 0 ignores a leading colon. A suffix that is not an integer leaves both
                // the address and the port unchanged.
                if (colon > 0 && int.TryParse(address.AsSpan(colon + 1), out var embeddedPort))
                {
                    address = address[..colon];
                    port = embeddedPort;
                }
            }
            var scheme = config.UseTls ? "https" : "http";
            return new Uri($"{scheme}://{address}:{port}");
        }

        /// <summary>
        /// The handler sends HTTP/2 keep-alive pings after 60 seconds without activity and fails
        /// the connection if a ping goes unanswered for 30 seconds. It may also open extra HTTP/2
        /// connections when one reaches its stream limit.
        /// </summary>
        public static GrpcChannel CreateChannel(GrpcRouteConfig config)
        {
            var address = BuildChannelUri(config);
            var httpHandler = new SocketsHttpHandler
            {
                EnableMultipleHttp2Connections = true,
                KeepAlivePingDelay = TimeSpan.FromSeconds(60),
                KeepAlivePingTimeout = TimeSpan.FromSeconds(30)
            };
            var options = new GrpcChannelOptions
            {
                HttpHandler = httpHandler,
                DisposeHttpClient = true
            };

            // grpc-dotnet refuses call credentials on a non-TLS channel unless this option is set.
            if (!config.UseTls)
                options.UnsafeUseInsecureChannelCallCredentials = true;

            return GrpcChannel.ForAddress(address, options);
        }

        /// <summary>
        /// Resolves the outgoing bytes in priority order. First a byte[] under 'payload_bytes'.
        /// Then bytes held by ScriptManager for 'source_topic' (or 'topic'), used only when
        /// non-empty. Finally the text of 'payload' or 'value' as UTF-8. With none of these the
        /// result is an empty array, which the streaming modes read as end-of-stream.
        /// </summary>
        internal static byte[] GetPayloadBytes(Dictionary<string, object?>? parameters)
        {
            if (parameters is not null && parameters.TryGetValue("payload_bytes", out var raw) && raw is byte[] bytes)
                return bytes;

            var sourceTopic = parameters?.GetValueOrDefault("source_topic")?.ToString()
                ?? parameters?.GetValueOrDefault("topic")?.ToString();
            if (!string.IsNullOrEmpty(sourceTopic))
            {
                var fromTopic = ScriptManager.GetTopicPayloadBytes(sourceTopic);
                if (fromTopic.Length > 0)
                    return fromTopic;
            }

            var payloadText = parameters?.GetValueOrDefault("payload")?.ToString()
                ?? parameters?.GetValueOrDefault("value")?.ToString()
                ?? "";
            return Encoding.UTF8.GetBytes(payloadText);
        }

        /// <summary>
        /// An empty or null message is the close signal for client-stream and bidi sessions, so
        /// such a payload is never written to a stream.
        /// </summary>
        internal static bool IsEndOfStream(byte[]? payload)
            => payload is null || payload.Length == 0;

        /// <summary>
        /// Records success only when the call reports that it completed, so a dropped bidi payload
        /// does not count. On UNAUTHENTICATED it invalidates the cached token, drops the session
        /// and its dead mark, and retries exactly once with a fresh token.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object?>? parameters = null)
        {
            if (!_events.TryGetValue(eventName, out var dbEvent))
                throw new Exception($"Event '{eventName}' not found in gRPC route '{Name}'.");

            var payload = GetPayloadBytes(parameters);
            // The actual topic from the parameters wins over the event's own SourceTopic, and the
            // chosen value feeds both the session key and the destination mapping.
            var sourceTopic = parameters?.GetValueOrDefault("source_topic")?.ToString()
                ?? parameters?.GetValueOrDefault("topic")?.ToString()
                ?? dbEvent.SourceTopic ?? "";

            try
            {
                var completed = await ExecuteRpcAsync(dbEvent, payload, sourceTopic).ConfigureAwait(false);
                if (completed)
                    Status.RecordSuccess();
            }
            catch (RpcException rpcEx) when (rpcEx.StatusCode == StatusCode.Unauthenticated)
            {
                // Only UNAUTHENTICATED reaches this branch, because of the exception filter; any
                // other failure goes to the general catch below.
                _tokenProvider.Invalidate();
                await DropSessionAsync(dbEvent.Name, sourceTopic).ConfigureAwait(false);
                // Clearing the dead mark lets the retry open a new bidi Call instead of being
                // rejected by RejectDeadBidiAsync.
                _deadSessions.TryRemove(SessionKey(dbEvent.Name, sourceTopic), out _);
                try
                {
                    var completed = await ExecuteRpcAsync(dbEvent, payload, sourceTopic).ConfigureAwait(false);
                    if (completed)
                        Status.RecordSuccess();
                }
                catch (Exception retryEx)
                {
                    // A failed retry propagates the retry's own exception and does not pass
                    // through the general catch below, while Status records the original
                    // UNAUTHENTICATED error.
                    Status.RecordError(rpcEx);
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(GrpcRouteClient), nameof(ExecuteEventAsync),
                        $"gRPC UNAUTHENTICATED retry failed for '{eventName}' on route '{Name}': {retryEx.Message}").ConfigureAwait(false);
                    throw;
                }
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(GrpcRouteClient), nameof(ExecuteEventAsync),
                    $"gRPC call failed for event '{eventName}' on route '{Name}': {ex.Message}").ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// A live view over the dictionary values; enumerating it is thread-safe but reflects
        /// concurrent adds and removals.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents()
            => _events.Values;

        /// <summary>
        /// Null events and blank names are ignored. A same-named event replaces the previous one
        /// without touching sessions already open for it.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            if (dbEvent == null || string.IsNullOrWhiteSpace(dbEvent.Name))
                return;
            _events[dbEvent.Name] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            _events.TryRemove(eventName, out _);
        }

        /// <summary>
        /// Unlike ExecuteEventAsync, an unknown mapping name is silently ignored here. A known one
        /// runs with standard parameters built from the payload text and the topic.
        /// </summary>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            if (_events.TryGetValue(mappingName, out var dbEvent))
            {
                var parameters = ParameterReplacer.CreateStandardParameters(payload, topic);
                await ExecuteEventAsync(mappingName, parameters).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// _isRunning is set before connecting, so a second concurrent StartAsync returns at once
        /// even while the first is still connecting.
        /// </summary>
        public async Task StartAsync()
        {
            lock (_lock)
            {
                if (_isRunning)
                    return;
                _isRunning = true;
            }

            Status.RecordConnecting();
            try
            {
                if (_injectedInvoker is not null)
                {
                    _invoker = _injectedInvoker;
                }
                else
                {
                    // A single 10-second budget covers both the connection and the first token
                    // fetch.
                    _channel = CreateChannel(_config);
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await _channel.ConnectAsync(cts.Token).ConfigureAwait(false);
                    _invoker = _channel.CreateCallInvoker();
                    // Fail fast on outbound auth misconfiguration rather than at the first event.
                    await _tokenProvider.GetAccessTokenAsync(cts.Token).ConfigureAwait(false);
                }
                Status.RecordConnected();
            }
            catch
            {
                // Any failure rolls back to the stopped state so that StartAsync can be called
                // again, then rethrows.
                lock (_lock)
                {
                    _isRunning = false;
                }
                _channel?.Dispose();
                _channel = null;
                _invoker = null;
                Status.RecordDisconnected();
                throw;
            }
        }

        /// <summary>
        /// Closes every open session and waits for each pump, without publishing pending
        /// client-stream replies. It then clears all per-key state, including dead marks, so a
        /// later StartAsync begins fresh.
        /// </summary>
        public async Task StopAsync()
        {
            lock (_lock)
            {
                if (!_isRunning)
                    return;
                _isRunning = false;
            }

            // The keys are snapshotted first because sessions are removed while iterating.
            foreach (var key in _sessions.Keys.ToList())
            {
                if (TryRemoveSession(key, out var session))
                    await CloseSessionAsync(session, publishResponse: false, waitForPump: true).ConfigureAwait(false);
            }

            _deadSessions.Clear();
            _bidiDrains.Clear();
            _sessionLocks.Clear();
            _bidiEventGates.Clear();
            _channel?.Dispose();
            _channel = null;
            _invoker = null;
            Status.RecordDisconnected();
        }

        /// <summary>
        /// Blocks on StopAsync synchronously; the token provider is disposed only if this instance
        /// created it.
        /// </summary>
        public void Dispose()
        {
            StopAsync().GetAwaiter().GetResult();
            if (_ownsTokenProvider)
                _tokenProvider?.Dispose();
        }

        /// <summary>
        /// Builds a fresh Method and CallOptions for each event, so headers and the token reflect
        /// the time of the call. Streaming sessions keep the options of the event that opened them,
        /// including its deadline, which then bounds the whole session. Returns false only when a
        /// bidi payload is dropped for a dead key.
        /// </summary>
        private async Task<bool> ExecuteRpcAsync(DatabaseEvent dbEvent, byte[] payload, string sourceTopic)
        {
            // _invoker is null before StartAsync and after StopAsync; the injected invoker, if
            // any, still serves then.
            var invoker = _invoker ?? _injectedInvoker
                ?? throw new InvalidOperationException($"gRPC route '{Name}' is not started.");
            var method = CreateMethod();
            var options = await CreateCallOptionsAsync().ConfigureAwait(false);
            var dest = MapDestination(dbEvent, sourceTopic);

            switch (_config.RpcType)
            {
                case GrpcRpcType.Unary:
                    await InvokeUnaryAsync(invoker, method, options, payload, dest).ConfigureAwait(false);
                    return true;

                case GrpcRpcType.ServerStream:
                    await InvokeServerStreamAsync(invoker, method, options, payload, dest).ConfigureAwait(false);
                    return true;

                case GrpcRpcType.ClientStream:
                    await InvokeClientStreamAsync(invoker, method, options, dbEvent, payload, sourceTopic, dest).ConfigureAwait(false);
                    return true;

                // Every RpcType not matched above, which includes Bidi, takes the duplex path.
                default:
                    return await InvokeBidiAsync(invoker, method, options, dbEvent, payload, sourceTopic, dest).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Publishes the single reply to the mapped destination. An RpcException from the call
        /// propagates to ExecuteEventAsync.
        /// </summary>
        private async Task InvokeUnaryAsync(CallInvoker invoker, Method<byte[], byte[]> method, CallOptions options, byte[] payload, string dest)
        {
            using var call = invoker.AsyncUnaryCall(method, host: null, options, payload);
            var response = await call.ResponseAsync.ConfigureAwait(false);
            PublishResponse(dest, response);
        }

        /// <summary>
        /// Reads replies until the server ends the stream and publishes each one in order; the
        /// call's deadline still bounds the reads.
        /// </summary>
        private async Task InvokeServerStreamAsync(CallInvoker invoker, Method<byte[], byte[]> method, CallOptions options, byte[] payload, string dest)
        {
            using var call = invoker.AsyncServerStreamingCall(method, host: null, options, payload);
            while (await call.ResponseStream.MoveNext(CancellationToken.None).ConfigureAwait(false))
                PublishResponse(dest, call.ResponseStream.Current);
        }

        /// <summary>
        /// Each event writes one message to a client stream kept per session key, and an
        /// end-of-stream payload completes that stream and publishes the server's single reply. An
        /// empty payload with no open session does nothing.
        /// </summary>
        private async Task InvokeClientStreamAsync(CallInvoker invoker, Method<byte[], byte[]> method, CallOptions options,
            DatabaseEvent dbEvent, byte[] payload, string sourceTopic, string dest)
        {
            var key = SessionKey(dbEvent.Name, sourceTopic);

            if (IsEndOfStream(payload))
            {
                if (TryRemoveSession(key, out var session))
                    await CloseSessionAsync(session, publishResponse: true).ConfigureAwait(false);
                return;
            }

            // The Call opens only when no session exists for the key. Later events reuse it and
            // keep its original destination, because client-stream sessions are never rebound.
            var stream = GetOrCreateSession(key, () =>
            {
                var call = invoker.AsyncClientStreamingCall(method, host: null, options);
                return new StreamSession
                {
                    EventName = dbEvent.Name,
                    SourceTopic = sourceTopic,
                    DestinationTopic = dest,
                    ClientCall = call,
                    RequestStream = call.RequestStream,
                    LastSendUtc = DateTime.UtcNow
                };
            });
            // Client-stream failures do not park the key as dead, so the next event opens a new
            // Call.
            await WriteOrDropAsync(key, stream, payload, holdFailedUntilCloseSend: false).ConfigureAwait(false);
        }

        /// <summary>
        /// An empty payload releases the key, whether its session is live or dead. A payload for a
        /// dead key is dropped and reported as false. Any other payload is written to the one
        /// session for the key, which is created under a gate when none exists.
        /// </summary>
        private async Task<bool> InvokeBidiAsync(CallInvoker invoker, Method<byte[], byte[]> method, CallOptions options,
            DatabaseEvent dbEvent, byte[] payload, string sourceTopic, string dest)
        {
            var key = SessionKey(dbEvent.Name, sourceTopic);

            if (IsEndOfStream(payload))
            {
                // The empty message releases a dead (held) Call too; nothing to deliver to it.
                StreamSession? released = null;
                // Holding the per-key lock orders this release against GetOrCreateSession's
                // creation for the same key.
                lock (_sessionLocks.GetOrAdd(key, _ => new object()))
                {
                    _deadSessions.TryRemove(key, out _);
                    TryRemoveSession(key, out released);
                }
                // Closing here does not wait for the pump; the drain is tracked so that the next
                // session for this key waits for it before opening.
                if (released is not null)
                    await CloseSessionAsync(released, publishResponse: false, waitForPump: false).ConfigureAwait(false);
                return true;
            }

            if (await RejectDeadBidiAsync(key, sourceTopic, payload.Length).ConfigureAwait(false))
                return false;

            if (!_sessions.ContainsKey(key))
            {
                // No live session: serialize the creation so parallel workers firing the same
                // event reuse ONE upstream Call instead of each opening their own.
                var gate = BidiSessionGate(key);
                await gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Recheck after the wait — a dying predecessor may have marked it dead.
                    if (await RejectDeadBidiAsync(key, sourceTopic, payload.Length).ConfigureAwait(false))
                        return false;
                    // Waits for any tracked teardown of an earlier Call for this key before
                    // opening a new one.
                    if (!_sessions.ContainsKey(key))
                        await DrainBidiSessionAsync(key).ConfigureAwait(false);
                    var stream = GetOrCreateSession(key, () => CreateBidiSession(invoker, method, options, dbEvent.Name, sourceTopic, dest));
                    BindSessionTopic(stream, sourceTopic, dest);
                    await WriteOrDropAsync(key, stream, payload, holdFailedUntilCloseSend: true).ConfigureAwait(false);
                    return true;
                }
                finally
                {
                    // The gate is released before ReleaseIdleBidiGate checks its count, so a gate
                    // with no other waiters can be dropped right away.
                    gate.Release();
                    ReleaseIdleBidiGate(key);
                }
            }

            // Reuse never takes the gate: the per-session write lock inside WriteOrDropAsync
            // orders the writes.
            var existing = GetOrCreateSession(key, () => CreateBidiSession(invoker, method, options, dbEvent.Name, sourceTopic, dest));
            // Each write rebinds the session to the topic that sent it, so under EVENT scope
            // replies go to the destination of the most recent sender.
            BindSessionTopic(existing, sourceTopic, dest);
            await WriteOrDropAsync(key, existing, payload, holdFailedUntilCloseSend: true).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Binds a session to the topic its traffic currently comes from. A session can
        /// outlive its first message, and without this its replies keep going to whichever
        /// topic — and hence whichever destination mapping — it was first created for.
        /// </summary>
        private static void BindSessionTopic(StreamSession session, string sourceTopic, string dest)
        {
            session.SourceTopic = sourceTopic;
            session.DestinationTopic = dest;
        }

        /// <summary>
        /// Opens the duplex Call and starts its response pump immediately. The pump runs
        /// concurrently and is awaited only when the session is closed; Cts belongs to the session
        /// and stops the pump's reads.
        /// </summary>
        private StreamSession CreateBidiSession(CallInvoker invoker, Method<byte[], byte[]> method, CallOptions options,
            string eventName, string sourceTopic, string dest)
        {
            var call = invoker.AsyncDuplexStreamingCall(method, host: null, options);
            var session = new StreamSession
            {
                EventName = eventName,
                SourceTopic = sourceTopic,
                DestinationTopic = dest,
                BidiCall = call,
                RequestStream = call.RequestStream,
                ResponseStream = call.ResponseStream,
                Cts = new CancellationTokenSource(),
                LastSendUtc = DateTime.UtcNow
            };
            session.PumpTask = PumpResponsesAsync(session);
            return session;
        }

        /// <summary>
        /// Returns true (and logs the drop) when the session key is marked dead — the payload
        /// is dropped until an empty CloseSend releases the key.
        /// </summary>
        private async Task<bool> RejectDeadBidiAsync(string key, string sourceTopic, int payloadLength)
        {
            if (!_deadSessions.ContainsKey(key))
                return false;
            await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(GrpcRouteClient), nameof(InvokeBidiAsync),
                $"gRPC BIDI dropped {payloadLength} bytes on route '{Name}' topic '{sourceTopic}' — previous Call ended until empty CloseSend").ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// One single-slot SemaphoreSlim per key, created on first use.
        /// </summary>
        private SemaphoreSlim BidiSessionGate(string key)
            => _bidiEventGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

        /// <summary>
        /// Returns the pending teardown for the key, or a completed task when none is tracked.
        /// </summary>
        private Task DrainBidiSessionAsync(string key)
            => _bidiDrains.TryGetValue(key, out var drain) ? drain : Task.CompletedTask;

        /// <summary>
        /// When a drain is already pending, the stored task becomes one that finishes only after
        /// both, so a waiter cannot start before either old Call is torn down.
        /// </summary>
        private void TrackBidiDrain(string key, Task drain)
        {
            _bidiDrains.AddOrUpdate(
                key,
                _ => { ObserveBidiDrain(key, drain); return drain; },
                (_, existing) =>
                {
                    var combined = Task.WhenAll(existing, drain);
                    ObserveBidiDrain(key, combined);
                    return combined;
                });
        }

        /// <summary>
        /// Example: after drain A is replaced by WhenAll(A, B), A's continuation finds a different
        /// value under the key and removes nothing, and the combined task's own continuation
        /// removes it later.
        /// </summary>
        private void ObserveBidiDrain(string key, Task drain)
        {
            // Removes the entry only if it still holds this drain, so the dictionary stays
            // bounded to drains still in flight.
            _ = drain.ContinueWith(_ => _bidiDrains.TryRemove(new KeyValuePair<string, Task>(key, drain)),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// The lock-free read serves the common reuse case. The re-check under the per-key lock
        /// makes the factory, which opens a Call, run once per key. If the factory throws, nothing
        /// is stored.
        /// </summary>
        private StreamSession GetOrCreateSession(string key, Func<StreamSession> factory)
        {
            if (_sessions.TryGetValue(key, out var existing))
                return existing;

            lock (_sessionLocks.GetOrAdd(key, _ => new object()))
            {
                if (_sessions.TryGetValue(key, out existing))
                    return existing;
                var session = factory();
                _sessions[key] = session;
                return session;
            }
        }

        /// <summary>Number of per-session locks and gates currently held (diagnostics).</summary>
        internal int SessionGateCount => _sessionLocks.Count + _bidiEventGates.Count;

        /// <summary>
        /// Removes a session and releases its per-session lock and idle gate so that their key sets
        /// stay bounded by the number of sessions currently open.
        /// </summary>
        private bool TryRemoveSession(string key, out StreamSession session)
        {
            var removed = _sessions.TryRemove(key, out session);
            if (removed)
            {
                _sessionLocks.TryRemove(key, out _);
                ReleaseIdleBidiGate(key);
            }
            return removed;
        }

        /// <summary>
        /// Drops a BIDI session's gate once it is idle: its count is back at 1 and no session
        /// is live for the key.
        /// </summary>
        private void ReleaseIdleBidiGate(string key)
        {
            // CurrentCount == 1 means no one holds the gate. The value-matching remove skips a
            // gate that has already been replaced for the key.
            if (_bidiEventGates.TryGetValue(key, out var gate)
                && gate.CurrentCount == 1 && !_sessions.ContainsKey(key))
                _bidiEventGates.TryRemove(new KeyValuePair<string, SemaphoreSlim>(key, gate));
        }

        /// <summary>
        /// Writes a request; on failure the session is dropped and this call fails.
        /// Every write holds the session's write lock, which CloseSessionAsync also takes
        /// before completing the request stream. A BIDI writer (holdFailedUntilCloseSend)
        /// marks the key dead until the empty-message CloseSend for the same key.
        /// </summary>
        private async Task WriteOrDropAsync(string key, StreamSession session, byte[] payload, bool holdFailedUntilCloseSend)
        {
            try
            {
                await session.WriteLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    await session.RequestStream.WriteAsync(payload).ConfigureAwait(false);
                    // A successful write restarts the idle timer.
                    session.LastSendUtc = DateTime.UtcNow;
                    MaybeScheduleIdleClose(key, session);
                }
                finally
                {
                    // The write lock is released here, before the catch below runs, so
                    // CloseSessionAsync can take the same lock without deadlocking.
                    session.WriteLock.Release();
                }
            }
            catch (Exception writeError)
            {
                // Only the caller that actually removes the session closes it; a session already
                // removed by another path is left to that path.
                if (TryRemoveSession(key, out var dead))
                    await CloseSessionAsync(dead, publishResponse: false).ConfigureAwait(false);
                // A Call killed by UNAUTHENTICATED is retried by ExecuteEventAsync with a
                // fresh token; any other failure parks the key as dead.
                if (holdFailedUntilCloseSend && !IsUnauthenticated(writeError))
                    _deadSessions[key] = 1;
                // Rethrows so that ExecuteEventAsync can record the error, or retry on
                // UNAUTHENTICATED.
                throw;
            }
        }

        /// <summary>
        /// Removes and closes the session for the event and topic without publishing a reply; used
        /// before the UNAUTHENTICATED retry.
        /// </summary>
        private async Task DropSessionAsync(string eventName, string? sourceTopic)
        {
            var key = SessionKey(eventName, sourceTopic);
            if (TryRemoveSession(key, out var session))
                await CloseSessionAsync(session, publishResponse: false).ConfigureAwait(false);
        }

        /// <summary>
        /// Each write cancels the previous timer and starts a new one, so the session closes once
        /// no write arrives for IdleTimeoutSeconds. With 5 seconds, writes at t=0 and t=3 close it
        /// at t=8. A value of zero or less disables idle closing.
        /// </summary>
        private void MaybeScheduleIdleClose(string key, StreamSession session)
        {
            if (_config.IdleTimeoutSeconds <= 0)
                return;

            session.IdleCts?.Cancel();
            session.IdleCts = new CancellationTokenSource();
            var idleToken = session.IdleCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(_config.IdleTimeoutSeconds), idleToken).ConfigureAwait(false);
                    // An idle client-stream session publishes its reply on close; a bidi session
                    // has no single reply to collect.
                    if (TryRemoveSession(key, out var idleSession))
                        await CloseSessionAsync(idleSession, publishResponse: idleSession.ClientCall is not null).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
            });
        }

        /// <summary>
        /// DestinationTopic is read for every message, so changes made by BindSessionTopic take
        /// effect mid-stream. Cancellation, and status OK or Cancelled, end the pump quietly
        /// without marking the key.
        /// </summary>
        private async Task PumpResponsesAsync(StreamSession session)
        {
            try
            {
                while (await session.ResponseStream!.MoveNext(session.Cts!.Token).ConfigureAwait(false))
                    PublishResponse(session.DestinationTopic, session.ResponseStream.Current);
            }
            catch (OperationCanceledException) { }
            catch (RpcException rpcEx) when (rpcEx.StatusCode <= StatusCode.Cancelled) { }
            catch (Exception ex)
            {
                var key = SessionKey(session.EventName, session.SourceTopic);
                // Acts only if this session is still the one registered for the key, so a late
                // failure of a replaced or removed session cannot remove or mark a newer one.
                if (!(_sessions.TryGetValue(key, out var current) && ReferenceEquals(current, session)))
                    return;

                TryRemoveSession(key, out _);
                // UNAUTHENTICATED is already retried by ExecuteEventAsync with a fresh
                // token; any other stream death ends the BIDI line, so the key parks
                // as dead until a payload-less empty CloseSend for the topic releases it.
                if (!IsUnauthenticated(ex))
                    _deadSessions[key] = 1;
                // InvalidArgument and Aborted are logged as a warning and do not record an error
                // on Status; the key is still parked as dead.
                if (IsExpectedStreamEnd(ex))
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(GrpcRouteClient), nameof(PumpResponsesAsync),
                        $"gRPC stream ended on route '{Name}': {ex.Message}").ConfigureAwait(false);
                    return;
                }
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(GrpcRouteClient), nameof(PumpResponsesAsync),
                    $"gRPC stream pump failed on route '{Name}': {ex.Message}").ConfigureAwait(false);
            }
        }

        private static bool IsExpectedStreamEnd(Exception ex)
            => ex is RpcException rpcEx && rpcEx.StatusCode is StatusCode.InvalidArgument or StatusCode.Aborted;

        /// <summary>
        /// Completes the request stream under the write lock so it never overlaps a write in
        /// progress, then for a client stream awaits the reply and, if asked, publishes it.
        /// Failures are logged, not thrown. Teardown is awaited when waitForPump is true; otherwise
        /// it is tracked per key for the next bidi creator.
        /// </summary>
        private async Task CloseSessionAsync(StreamSession session, bool publishResponse, bool waitForPump = true)
        {
            try
            {
                session.IdleCts?.Cancel();
                if (session.RequestStream is not null)
                {
                    await session.WriteLock.WaitAsync().ConfigureAwait(false);
                    try { await session.RequestStream.CompleteAsync().ConfigureAwait(false); }
                    finally { session.WriteLock.Release(); }
                }
                if (publishResponse && session.ClientCall is not null)
                {
                    var response = await session.ClientCall.ResponseAsync.ConfigureAwait(false);
                    PublishResponse(session.DestinationTopic, response);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(GrpcRouteClient), nameof(CloseSessionAsync),
                    $"Error closing gRPC call on route '{Name}': {ex.Message}").ConfigureAwait(false);
            }

            var drain = DrainPumpThenDisposeAsync(session);
            if (waitForPump)
                await drain.ConfigureAwait(false);
            else if (!string.IsNullOrEmpty(session.EventName))
                TrackBidiDrain(SessionKey(session.EventName, session.SourceTopic), drain);
        }

        /// <summary>
        /// Gives the pump up to 30 seconds to finish after the request stream completes, then
        /// cancels it. Pump exceptions are swallowed and the session is disposed in every case. A
        /// client-stream session has no pump and goes straight to disposal.
        /// </summary>
        private async Task DrainPumpThenDisposeAsync(StreamSession session)
        {
            try
            {
                if (session.PumpTask is not null)
                {
                    var finished = await Task.WhenAny(session.PumpTask, Task.Delay(TimeSpan.FromSeconds(30)))
                        .ConfigureAwait(false);
                    if (!ReferenceEquals(finished, session.PumpTask))
                        session.Cts?.Cancel();
                    try { await session.PumpTask.ConfigureAwait(false); } catch { }
                }
                else
                {
                    session.Cts?.Cancel();
                }
            }
            finally
            {
                DisposeSession(session);
            }
        }

        private static void DisposeSession(StreamSession session)
        {
            session.ClientCall?.Dispose();
            session.BidiCall?.Dispose();
            session.Cts?.Dispose();
            session.IdleCts?.Dispose();
        }

        /// <summary>
        /// Headers take the configured metadata first, then the token provider adds its entries.
        /// The deadline is at least one second away: DEADLINE 30 gives now+30s, while 0 or a
        /// negative value gives now+1s.
        /// </summary>
        private async Task<CallOptions> CreateCallOptionsAsync()
        {
            var headers = new Metadata();
            foreach (var pair in _config.Metadata)
                OutboundTokenProvider.AddMetadata(headers, pair.Key, pair.Value);

            await _tokenProvider.ApplyToMetadataAsync(headers).ConfigureAwait(false);

            var deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, _config.DeadlineSeconds));
            return new CallOptions(headers, deadline);
        }

        /// <summary>
        /// The method type must match the kind of call the invoker is asked to make; the full path
        /// is '/Service/Method' from the config.
        /// </summary>
        private Method<byte[], byte[]> CreateMethod()
        {
            var type = _config.RpcType switch
            {
                GrpcRpcType.ServerStream => MethodType.ServerStreaming,
                GrpcRpcType.ClientStream => MethodType.ClientStreaming,
                GrpcRpcType.Bidi => MethodType.DuplexStreaming,
                _ => MethodType.Unary
            };

            return new Method<byte[], byte[]>(type, _config.Service, _config.Method, BytesMarshaller, BytesMarshaller);
        }

        /// <summary>
        /// Under EVENT scope every topic for an event shares one session. Under TOPIC scope the
        /// event name and topic are joined by a control character, so 'a'+'bc' and 'ab'+'c' give
        /// different keys.
        /// </summary>
        private string SessionKey(string eventName, string? topic)
            => _config.SessionScope == GrpcSessionScope.Event ? eventName : eventName + "\x1f" + topic;

        private static bool IsUnauthenticated(Exception ex)
        {
            return ex is RpcException rpcEx && rpcEx.StatusCode == StatusCode.Unauthenticated;
        }

        /// <summary>
        /// Returns an empty destination when the event has none, which makes PublishResponse drop
        /// every reply. Without an event source pattern or an actual topic, the destination is used
        /// literally. Otherwise TopicMapper maps it from the pattern and the actual topic, and
        /// standard parameters from that topic are substituted with arithmetic enabled.
        /// </summary>
        private static string MapDestination(DatabaseEvent dbEvent, string? sourceTopic)
        {
            if (string.IsNullOrWhiteSpace(dbEvent.DestinationTopic))
                return "";
            if (string.IsNullOrWhiteSpace(dbEvent.SourceTopic) || string.IsNullOrWhiteSpace(sourceTopic))
                return dbEvent.DestinationTopic;

            var mapped = TopicMapper.MapTopicWithMultipleWildcards(dbEvent.SourceTopic, dbEvent.DestinationTopic, sourceTopic);
            var parameters = ParameterReplacer.CreateStandardParameters("", sourceTopic);
            return ParameterReplacer.ReplaceParameters(mapped, parameters, enableArithmetic: true, enableDynamicVariables: false);
        }

        /// <summary>
        /// A blank topic or a null reply is skipped, but an empty byte array is still published.
        /// </summary>
        private void PublishResponse(string? topic, byte[]? payload)
        {
            if (string.IsNullOrWhiteSpace(topic) || payload is null)
                return;
            StationRuntime.SendPublishOfTopic(topic, payload, nameof(GrpcRouteClient), 0);
        }

        /// <summary>
        /// Mutable state for one open streaming Call. RequestStream is set for both kinds,
        /// ClientCall only for client streams, and BidiCall, ResponseStream, Cts and PumpTask only
        /// for bidi.
        /// </summary>
        private sealed class StreamSession
        {
            public string EventName = null!;
            public string? SourceTopic;
            /// <summary>
            /// Rebound by BindSessionTopic for bidi sessions; the pump reads it for every reply.
            /// </summary>
            public string? DestinationTopic;
            public IClientStreamWriter<byte[]>? RequestStream;
            public IAsyncStreamReader<byte[]>? ResponseStream;
            public AsyncClientStreamingCall<byte[], byte[]>? ClientCall;
            public AsyncDuplexStreamingCall<byte[], byte[]>? BidiCall;
            public CancellationTokenSource? Cts;
            public CancellationTokenSource? IdleCts;
            public Task? PumpTask;
            public DateTime LastSendUtc;
            /// <summary>
            /// Shared by WriteOrDropAsync and CloseSessionAsync so that writes and the completion
            /// of the stream never overlap.
            /// </summary>
            public readonly SemaphoreSlim WriteLock = new(1, 1);
        }
    }
}
