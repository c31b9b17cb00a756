using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Text;
using TalroTix.LOT;
using TalroTix.Routes.Auth;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Grpc.Core;
using Grpc.Net.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.Streaming;

public sealed partial class GrpcRouteClient : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IDisposable, ICredentialRefreshable
{
    private readonly GrpcRouteConfig _config;
    private readonly ConcurrentDictionary<string, DatabaseEvent> _events = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, StreamSession> _sessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, object> _sessionLocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _deadSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _bidiEventGates = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Task> _bidiDrains = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    private readonly CallInvoker? _injectedInvoker;
    private readonly bool _ownsTokenProvider;

    private GrpcChannel? _channel;
    private CallInvoker? _invoker;
    private bool _isRunning;
    private OutboundTokenProvider _tokenProvider;

    internal const int TokenFetchAttempts = 3;
    internal const int SessionReplayLimit = 64;

    public string Name { get; }
    public RouteStatus Status { get; } = new(20);

    public GrpcRouteClient(GrpcRouteConfig config, string name, CallInvoker? callInvoker = null)
        : this(config, name, callInvoker, null)
    {
    }

    internal GrpcRouteClient(GrpcRouteConfig config, string name, CallInvoker? callInvoker, OutboundTokenProvider? tokenProvider)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        _injectedInvoker = callInvoker;

        if (tokenProvider is not null)
        {
            _tokenProvider = tokenProvider;
        }
        else
        {
            // A route without outbound auth settings gets default options, and this client
            // disposes the provider it created.
            _tokenProvider = new OutboundTokenProvider(_config.OutboundAuth ?? new OutboundAuthOptions(), null, null);
            _ownsTokenProvider = true;
        }

        // Status messages pass through the provider's redactor so token text does not reach
        // recorded errors.
        Status.SecretRedactor = _tokenProvider.Redact;
    }

    /// <summary>
    /// Builds the typed config from the route's GRPC_CONFIG node. An invalid RPC_TYPE, SESSION_SCOPE or
    /// DEADLINE throws.
    /// </summary>
    public static GrpcRouteConfig GetGrpcConfig(RouteProvider route)
    {
        RouteConfig? configNode = route.Configs.FirstOrDefault(c =>
            c.ConfigType.Equals("GRPC_CONFIG", StringComparison.OrdinalIgnoreCase));

        // These helpers dereference configNode, which is null-checked only below; they must not be
        // called before that check.
        string Setting(string key, string fallback) =>
            RouteHandler.GetResolvedSetting(configNode!.Settings, key, fallback);

        string Shown(string key, string fallback) =>
            RouteHandler.SettingAsWritten(configNode!.Settings, key, Setting(key, fallback));

        if (configNode is null)
            throw new Exception("GRPC_CONFIG not found in route " + route.Name);

        string? address = RouteHandler.GetResolvedSetting(configNode.Settings, "ADDRESS");
        if (string.IsNullOrWhiteSpace(address))
            throw new Exception("ADDRESS is required in GRPC_CONFIG for route " + route.Name);

        string service = RouteHandler.GetResolvedSetting(configNode.Settings, "SERVICE") ?? "";
        string method = RouteHandler.GetResolvedSetting(configNode.Settings, "METHOD") ?? "";

        GrpcRouteConfig config = new()
        {
            Address = address.Trim(),
            Port = RouteHandler.ParseIntSetting(configNode.Settings, "PORT", "443"),
            UseTls = RouteHandler.ParseBoolSetting(configNode.Settings, "USE_TLS", "true"),
            Service = service.Trim(),
            Method = method.Trim(),
            RpcType = ParseRpcType(Setting("RPC_TYPE", "UNARY"), Shown("RPC_TYPE", "UNARY")),
            SessionScope = ParseSessionScope(Setting("SESSION_SCOPE", "TOPIC"), Shown("SESSION_SCOPE", "TOPIC")),
            DeadlineSeconds = RequirePositiveDeadline(Setting("DEADLINE", "30"), 30, shown: Shown("DEADLINE", "30")),
            IdleTimeoutSeconds = RouteHandler.ParseIntSetting(configNode.Settings, "IDLE_TIMEOUT", "5"),
            OutboundAuth = OutboundAuthOptions.FromSettings(configNode.Settings)
        };

        config.Metadata = ParseMetadata(RouteHandler.GetResolvedSetting(configNode.Settings, "METADATA"));
        return config;
    }

    public static Dictionary<string, string> ParseMetadata(string? raw)
    {
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
            return map;

        string trimmed = raw.Trim();
        // A value starting with '{' is parsed as a JSON object, so invalid JSON throws; any other
        // value is read as comma-separated key=value pairs.
        if (trimmed.StartsWith('{'))
        {
            JObject json = JObject.Parse(trimmed);
            foreach (KeyValuePair<string, JToken?> pair in json)
                map[pair.Key] = pair.Value?.ToString() ?? "";
            return map;
        }

        foreach (string pair in trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int equals = pair.IndexOf('=');
            // A pair with no '=' or with '=' first has no key and is skipped; a later duplicate
            // key overwrites an earlier one.
            if (equals > 0)
                map[pair.Substring(0, equals).Trim()] = pair.Substring(equals + 1).Trim();
        }

        return map;
    }

    public static GrpcEventCall ResolveEventCall(
        GrpcRouteConfig config,
        IReadOnlyDictionary<string, string>? parameters,
        string? eventName = null)
    {
        string Pick(string key, string fallback)
        {
            return parameters != null && parameters.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : fallback ?? "";
        }

        GrpcRpcType rpcType = config.RpcType;
        if (parameters != null && parameters.TryGetValue("RPC_TYPE", out string? rpcTypeRaw) && !string.IsNullOrWhiteSpace(rpcTypeRaw))
            rpcType = ParseRpcType(rpcTypeRaw);

        int deadline = config.DeadlineSeconds;
        if (parameters != null && parameters.TryGetValue("DEADLINE", out string? deadlineRaw) && !string.IsNullOrWhiteSpace(deadlineRaw))
            deadline = RequirePositiveDeadline(deadlineRaw, config.DeadlineSeconds, eventName);

        // Event METADATA entries are merged over the route's, so an event overrides one key
        // without losing the others.
        Dictionary<string, string> metadata = new(config.Metadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        if (parameters != null && parameters.TryGetValue("METADATA", out string? metadataRaw) && !string.IsNullOrWhiteSpace(metadataRaw))
        {
            foreach (KeyValuePair<string, string> pair in ParseMetadata(metadataRaw))
                metadata[pair.Key] = pair.Value;
        }

        return new GrpcEventCall(
            Pick("SERVICE", config.Service),
            Pick("METHOD", config.Method),
            rpcType,
            deadline,
            metadata);
    }

    /// <summary>
    /// Parses a deadline string. Returns false for anything that is not a whole number of seconds of one
    /// or more; this includes zero, negatives, fractions, hex, digit grouping, and values past int.MaxValue.
    /// </summary>
    internal static bool TryParseDeadline(string? raw, out int seconds)
    {
        seconds = 0;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        string trimmed = raw.Trim();
        // Checking every character first rejects signs, spaces inside, and separators that
        // int.TryParse could otherwise accept.
        if (trimmed.Any(c => c is < '0' or > '9'))
            return false;

        return int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
            && seconds >= 1;
    }

    /// <summary>
    /// Blank falls back to the configured value; anything else must be a positive integer. A bad deadline
    /// fails loudly, because silently making up one changes the route's timeout semantics.
    /// </summary>
    internal static int RequirePositiveDeadline(string? raw, int fallback, string? eventName = null, string? shown = null)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return fallback;

        if (TryParseDeadline(raw, out int seconds))
            return seconds;

        string value = shown ?? "'" + raw.Trim() + "'";
        string message = string.IsNullOrEmpty(eventName)
            ? $"DEADLINE {value} must be a positive integer."
            : $"EVENT '{eventName}': DEADLINE {value} must be a positive integer.";
        throw new ArgumentException(message);
    }

    public static GrpcRpcType ParseRpcType(string? value, string? shown = null)
    {
        if (string.IsNullOrWhiteSpace(value))
            return GrpcRpcType.Unary;

        return value.Trim().ToUpperInvariant() switch
        {
            "UNARY" => GrpcRpcType.Unary,
            "SERVER_STREAM" or "SERVERSTREAM" => GrpcRpcType.ServerStream,
            "CLIENT_STREAM" or "CLIENTSTREAM" => GrpcRpcType.ClientStream,
            "BIDIRECTIONAL" or "BIDI" or "DUPLEX" => GrpcRpcType.Bidi,
            _ => throw new ArgumentException($"Unknown RPC_TYPE {shown ?? $"'{value}'"}. Allowed: UNARY, SERVER_STREAM, CLIENT_STREAM, BIDI.")
        };
    }

    public static GrpcSessionScope ParseSessionScope(string? value, string? shown = null)
    {
        if (string.IsNullOrWhiteSpace(value))
            return GrpcSessionScope.Topic;

        return value.Trim().ToUpperInvariant() switch
        {
            "TOPIC" or "SOURCE" or "SOURCE_TOPIC" => GrpcSessionScope.Topic,
            "EVENT" or "SHARED" or "ROUTE" => GrpcSessionScope.Event,
            _ => throw new ArgumentException($"Unknown SESSION_SCOPE {shown ?? $"'{value}'"}. Allowed: TOPIC, EVENT.")
        };
    }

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
    /// Throws when neither the event nor GRPC_CONFIG supplies a service and a method for the call.
    /// </summary>
    public static void RequireResolvedCall(string eventName, GrpcEventCall call)
    {
        if (string.IsNullOrWhiteSpace(call.Service) || string.IsNullOrWhiteSpace(call.Method))
            throw new ArgumentException($"EVENT '{eventName}' requires SERVICE and METHOD, on the event or on GRPC_CONFIG.");
    }

    /// <summary>
    /// Opens a channel once and reports whether it connected within the timeout; a blank ADDRESS fails
    /// without trying.
    /// </summary>
    public static async Task<(bool Ok, string Text)> TryConnectOnceAsync(GrpcRouteConfig config, TimeSpan timeout)
    {
        if (config is null || string.IsNullOrWhiteSpace(config.Address))
            return (false, "ADDRESS is not configured.");

        try
        {
            using GrpcChannel channel = CreateChannel(config);
            using CancellationTokenSource cts = new(timeout);
            await channel.ConnectAsync(cts.Token).ConfigureAwait(false);
            return (true, $"Connected to gRPC at {config.Target}.");
        }
        catch (Exception ex)
        {
            return (false, $"Failed to connect to gRPC at {config.Target}: {ex.Message}");
        }
    }

    internal static string GrpcStatusName(StatusCode code)
    {
        string raw = code.ToString();
        StringBuilder builder = new(raw.Length + 4);

        for (int i = 0; i < raw.Length; i++)
        {
            // A lower-to-upper boundary inserts an underscore, so "InvalidArgument" becomes
            // "INVALID_ARGUMENT" and "OK" stays "OK".
            if (i > 0 && char.IsUpper(raw[i]) && char.IsLower(raw[i - 1]))
                builder.Append('_');

            builder.Append(char.ToUpperInvariant(raw[i]));
        }

        return builder.ToString();
    }

    public static GrpcChannel CreateChannel(GrpcRouteConfig config)
    {
        Uri channelAddress = BuildChannelUri(config);

        // A route runs many calls at once; with one connection per address every concurrent call would
        // queue behind the first one. KeepAlive keeps a quiet route connected so a later trigger does not
        // sit through a replacement connection's first connect.
        var httpHandler = new SocketsHttpHandler
        {
            EnableMultipleHttp2Connections = true,
            KeepAlivePingDelay = TimeSpan.FromSeconds(60),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(30)
        };

        GrpcChannelOptions options = new()
        {
            HttpHandler = httpHandler,
            DisposeHttpClient = true
        };

        if (!config.UseTls)
            options.UnsafeUseInsecureChannelCallCredentials = true;

        return GrpcChannel.ForAddress(channelAddress, options);
    }

    /// <summary>
    /// Wraps a failure that is not already a gRPC one as an UNKNOWN status.
    /// </summary>
    private static RpcException AsRpcException(Exception ex)
        => ex as RpcException ?? new RpcException(new Status(StatusCode.Unknown, ex.Message, ex));

    /// <summary>
    /// Scheme matters: gRPC picks the transport security off the channel address. TLS becomes HTTPS and no
    /// TLS becomes HTTP; the port is 443 unless PORT or a "host:port" ADDRESS gives another one.
    /// </summary>
    public static Uri BuildChannelUri(GrpcRouteConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        string host = (config.Address ?? "").Trim();

        // A dns:/// target carries the host after the triple slash; the prefix cannot go into a URI host.
        if (host.StartsWith("dns:///", StringComparison.OrdinalIgnoreCase))
            host = host.Substring("dns:///".Length);

        if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            host = host.Substring("https://".Length);
        else if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            host = host.Substring("http://".Length);

        host = host.Trim().TrimEnd('/');

        int port = config.Port > 0 ? config.Port : 443;

        // "host:port" in ADDRESS means the port is explicit; a bare host keeps the PORT setting.
        if (!string.IsNullOrEmpty(host) && !host.StartsWith('[')
            && host.LastIndexOf(':') is int colon && colon > 0
            && int.TryParse(host.AsSpan(colon + 1), out int embedded))
        {
            host = host.Substring(0, colon);
            port = embedded;
        }

        string scheme = config.UseTls ? "https" : "http";
        return new Uri($"{scheme}://{host}:{port}");
    }

    internal static byte[] GetPayloadBytes(Dictionary<string, object?>? parameters)
    {
        // Raw bytes supplied by the caller win over the topic's stored payload, which wins over
        // the text payload.
        if (parameters != null
            && parameters.TryGetValue("payload_bytes", out object? raw)
            && raw is byte[] payloadBytes)
        {
            return payloadBytes;
        }

        string? topic = parameters?.GetValueOrDefault("source_topic")?.ToString()
                        ?? parameters?.GetValueOrDefault("topic")?.ToString();

        if (!string.IsNullOrEmpty(topic))
        {
            byte[] bytes = ScriptManager.GetTopicPayloadBytes(topic);
            // An empty stored payload falls through to the text payload, so the result can still
            // be empty and end a stream.
            if (bytes.Length > 0)
                return bytes;
        }

        string payload = parameters?.GetValueOrDefault("payload")?.ToString()
                         ?? parameters?.GetValueOrDefault("value")?.ToString()
                         ?? "";

        return Encoding.UTF8.GetBytes(payload);
    }

    /// <summary>
    /// An empty payload is the signal that closes a streaming call rather than a message to send.
    /// </summary>
    internal static bool IsEndOfStream(byte[]? payload)
        => payload is null || payload.Length == 0;

    /// <summary>
    /// Returns true when the call was answered and false when it was dropped.
    /// </summary>
    private async Task<bool> ExecuteRpcAsync(DatabaseEvent dbEvent, byte[] payload, string sourceTopic, RpcAttempt attempt)
    {
        CallInvoker invoker = _invoker ?? _injectedInvoker
            ?? throw new InvalidOperationException($"gRPC route '{Name}' is not started.");

        GrpcEventCall call = ResolveEventCall(_config, dbEvent.Parameters, dbEvent.Name);
        RequireResolvedCall(dbEvent.Name, call);

        Method<byte[], byte[]> method = CreateMethod(call);
        CallOptions options = await CreateCallOptionsAsync(call, attempt).ConfigureAwait(false);
        string dest = MapDestination(dbEvent, sourceTopic);

        // The reopener captures the resolved call, so a replay fetches new options with the same
        // deadline and metadata.
        CallReopener reopen = new(invoker, method, a => CreateCallOptionsAsync(call, a));

        switch (call.RpcType)
        {
            case GrpcRpcType.ClientStream:
                return await InvokeClientStreamAsync(reopen, options, attempt, dbEvent, payload, sourceTopic, dest).ConfigureAwait(false);
            case GrpcRpcType.Bidi:
                return await InvokeBidiAsync(reopen, options, attempt, dbEvent, payload, sourceTopic, dest).ConfigureAwait(false);
            case GrpcRpcType.ServerStream:
                // Unary and server-stream calls report answered once they return; failures surface
                // as exceptions.
                await InvokeServerStreamAsync(invoker, method, options, payload, dest).ConfigureAwait(false);
                return true;
            default:
                await InvokeUnaryAsync(invoker, method, options, payload, dest).ConfigureAwait(false);
                return true;
        }
    }

    private async Task InvokeUnaryAsync(CallInvoker invoker, Method<byte[], byte[]> method, CallOptions options, byte[] payload, string dest)
    {
        using AsyncUnaryCall<byte[]> call = invoker.AsyncUnaryCall(method, null, options, payload);
        byte[] response = await call.ResponseAsync.ConfigureAwait(false);
        PublishResponse(dest, response);
    }

    private async Task InvokeServerStreamAsync(CallInvoker invoker, Method<byte[], byte[]> method, CallOptions options, byte[] payload, string dest)
    {
        using AsyncServerStreamingCall<byte[]> call = invoker.AsyncServerStreamingCall(method, null, options, payload);
        while (await call.ResponseStream.MoveNext(CancellationToken.None).ConfigureAwait(false))
        {
            PublishResponse(dest, call.ResponseStream.Current);
        }
    }

    private async Task<bool> InvokeClientStreamAsync(
        CallReopener reopen,
        CallOptions options,
        RpcAttempt attempt,
        DatabaseEvent dbEvent,
        byte[] payload,
        string sourceTopic,
        string dest)
    {
        // With EVENT scope the key is the event name alone, so every source topic shares one call;
        // with TOPIC scope the key also carries the topic.
        string key = SessionKey(dbEvent.Name, sourceTopic);

        if (IsEndOfStream(payload))
        {
            // An empty payload with no open session counts as answered; otherwise the answer is
            // whether the single response could be read and published.
            return !TryRemoveSession(key, out StreamSession? endSession)
                || await CloseSessionAsync(endSession, true).ConfigureAwait(false);
        }

        StreamSession session = GetOrCreateSession(key, () =>
        {
            AsyncClientStreamingCall<byte[], byte[]> call = reopen.Invoker.AsyncClientStreamingCall(reopen.Method, null, options);
            return new StreamSession
            {
                Reopen = reopen,
                EventName = dbEvent.Name,
                SourceTopic = sourceTopic,
                DestinationTopic = dest,
                ClientCall = call,
                RequestStream = call.RequestStream,
                AuthToken = attempt.Token,
                Taken = attempt.Token is null ? null : new List<byte[]>(),
                LastSendUtc = DateTime.UtcNow
            };
        });

        // An existing session keeps the token it was opened with, so the attempt reports that
        // token rather than the one fetched for this message.
        attempt.Token = session.AuthToken;
        await WriteOrDropAsync(key, session, payload, false).ConfigureAwait(false);
        return true;
    }

    private async Task<bool> InvokeBidiAsync(
        CallReopener reopen,
        CallOptions options,
        RpcAttempt attempt,
        DatabaseEvent dbEvent,
        byte[] payload,
        string sourceTopic,
        string dest)
    {
        string key = SessionKey(dbEvent.Name, sourceTopic);

        // An empty payload ends the long-lived bidi call with a CloseSend and clears the key's dead marker.
        if (IsEndOfStream(payload))
        {
            StreamSession? endSession;
            // Clearing the dead marker and removing the session under the key lock keeps a
            // concurrent create from seeing one without the other.
            lock (_sessionLocks.GetOrAdd(key, _ => new object()))
            {
                _deadSessions.TryRemove(key, out _);
                TryRemoveSession(key, out endSession);
            }

            if (endSession != null)
            {
                // The session is off the map, so no other caller can reach it. Its drain is tracked for
                // the key rather than awaited here.
                await CloseSessionAsync(endSession, publishResponse: false, waitForPump: false).ConfigureAwait(false);
            }

            return true;
        }

        if (await RejectDeadBidiAsync(key, sourceTopic, payload.Length).ConfigureAwait(false))
            return false;

        // The ContainsKey check is racy, so the branch rechecks the dead marker and the session
        // map under the gate.
        bool isNew = !_sessions.ContainsKey(key);
        StreamSession session;

        if (isNew)
        {
            // A session read or dropped concurrently can still be in flight, and replacing it while it is
            // may interleave two writes on one call or close a call that has already completed. The gate is
            // taken only to create a session, so brand-new keys and traffic on live keys never share one.
            SemaphoreSlim gate = BidiSessionGate(key);
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (await RejectDeadBidiAsync(key, sourceTopic, payload.Length).ConfigureAwait(false))
                    return false;

                // A previous call's drain for this key finishes before the replacement is created.
                if (!_sessions.ContainsKey(key))
                    await DrainBidiSessionAsync(key).ConfigureAwait(false);

                session = GetOrCreateSession(key, () => CreateBidiSession(reopen, options, attempt.Token, dbEvent.Name, sourceTopic, dest));
                BindSessionTopic(session, sourceTopic, dest);
                attempt.Token = session.AuthToken;
                await WriteOrDropAsync(key, session, payload, true).ConfigureAwait(false);
                return true;
            }
            finally
            {
                gate.Release();
                ReleaseIdleBidiGate(key);
            }
        }

        session = GetOrCreateSession(key, () => CreateBidiSession(reopen, options, attempt.Token, dbEvent.Name, sourceTopic, dest));
        BindSessionTopic(session, sourceTopic, dest);
        attempt.Token = session.AuthToken;
        await WriteOrDropAsync(key, session, payload, true).ConfigureAwait(false);
        return true;
    }

    private static void BindSessionTopic(StreamSession session, string sourceTopic, string dest)
    {
        session.SourceTopic = sourceTopic;
        session.DestinationTopic = dest;
    }

    /// <summary>
    /// Opens a fresh bidi call. All the state a reopen needs is kept on the session.
    /// </summary>
    private StreamSession CreateBidiSession(CallReopener reopen, CallOptions options, string? authToken, string eventName, string sourceTopic, string dest)
    {
        AsyncDuplexStreamingCall<byte[], byte[]> call = reopen.Invoker.AsyncDuplexStreamingCall(reopen.Method, null, options);

        return new StreamSession
        {
            Reopen = reopen,
            EventName = eventName,
            SourceTopic = sourceTopic,
            DestinationTopic = dest,
            BidiCall = call,
            RequestStream = call.RequestStream,
            ResponseStream = call.ResponseStream,
            AuthToken = authToken,
            Taken = authToken is null ? null : new List<byte[]>(),
            Cts = new CancellationTokenSource(),
            LastSendUtc = DateTime.UtcNow
            // PumpTask set by caller via GetOrCreateSession
        };
    }

    private async Task<bool> RejectDeadBidiAsync(string key, string sourceTopic, int payloadLength)
    {
        if (!_deadSessions.ContainsKey(key))
            return false;

        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GrpcRouteClient", "InvokeBidiAsync",
            $"gRPC BIDI dropped {payloadLength} bytes on route '{Name}' topic '{sourceTopic}' — previous Call ended until empty CloseSend",
            Array.Empty<object>()).ConfigureAwait(false);

        return true;
    }

    private SemaphoreSlim BidiSessionGate(string key) => _bidiEventGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// The pending drain for this key, or a completed task when there is none.
    /// </summary>
    private Task DrainBidiSessionAsync(string key) => _bidiDrains.TryGetValue(key, out Task? drain) ? drain : Task.CompletedTask;

    /// <summary>
    /// Records a drain for the key, combined with any drain already pending for it.
    /// </summary>
    private void TrackBidiDrain(string key, Task drain)
        => _bidiDrains.AddOrUpdate(key, _ => { ObserveBidiDrain(key, drain); return drain; }, (_, existing) =>
        {
            // Two drains pending for one key are combined, so a replacement session waits for both
            // calls to be disposed.
            Task all = Task.WhenAll(existing, drain);
            ObserveBidiDrain(key, all);
            return all;
        });

    /// <summary>
    /// Clears this drain's own slot once it has finished; a drain added while this one was running is
    /// left alone.
    /// </summary>
    private void ObserveBidiDrain(string key, Task drain)
        => drain.ContinueWith(_ => _bidiDrains.TryRemove(new KeyValuePair<string, Task>(key, drain)),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    private StreamSession GetOrCreateSession(string key, Func<StreamSession> factory)
    {
        if (_sessions.TryGetValue(key, out StreamSession? existing))
            return existing;

        lock (_sessionLocks.GetOrAdd(key, _ => new object()))
        {
            if (_sessions.TryGetValue(key, out existing))
                return existing;
            StreamSession session = factory();
            _sessions[key] = session;

            // The pump is started inside the per-key lock, so exactly one pump runs for each newly
            // created bidi session.
            if (session.ResponseStream != null && session.PumpTask is null)
                session.PumpTask = PumpResponsesAsync(session, session.ResponseStream);

            return session;
        }
    }

    internal int SessionGateCount => _sessionLocks.Count + _bidiEventGates.Count;

    private bool TryRemoveSession(string key, out StreamSession session)
    {
        bool removed = _sessions.TryRemove(key, out session!);
        if (removed)
        {
            _sessionLocks.TryRemove(key, out _);
            ReleaseIdleBidiGate(key);
        }
        return removed;
    }

    /// <summary>
    /// Drops a key's bidi gate once nobody holds it and the key has no session.
    /// </summary>
    private void ReleaseIdleBidiGate(string key)
    {
        // CurrentCount of 1 means no caller holds the gate; removing a held gate would let a
        // second creator run alongside the first.
        if (_bidiEventGates.TryGetValue(key, out SemaphoreSlim? gate)
            && gate.CurrentCount == 1
            && !_sessions.ContainsKey(key))
        {
            // The remove matches both key and gate, so a gate created by another caller in the
            // meantime is kept.
            _bidiEventGates.TryRemove(new KeyValuePair<string, SemaphoreSlim>(key, gate));
        }
    }

    private async Task WriteOrDropAsync(string key, StreamSession session, byte[] payload, bool holdFailedUntilCloseSend)
    {
        StreamSession? failed = null;
        try
        {
            await session.WriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                try
                {
                    await session.RequestStream!.WriteAsync(payload).ConfigureAwait(false);
                    RecordTaken(session, payload);
                }
                catch (RpcException ex) when (IsUnauthenticated(ex) && session.Reopened && IsLiveSession(key, session))
                {
                    // Replayed already, so the session cannot be reopened again. Replacing the call is still
                    // needed, because a refused call never stops refusing.
                    _tokenProvider.InvalidateIfCurrent(session.AuthToken);
                    if (TryRemoveSession(key, out StreamSession? refusedLate))
                        failed = refusedLate;

                    throw new ReplayFailedException(ex);
                }
                catch (RpcException ex) when (IsUnauthenticated(ex) && CanReplay(session) && IsLiveSession(key, session))
                {
                    // The refused payload is recorded before the reopen, so it is written again
                    // together with the earlier ones; if recording pushed the list past
                    // SessionReplayLimit, Taken is null and the refusal is rethrown.
                    RecordTaken(session, payload);
                    if (session.Taken is null)
                        throw;

                    try
                    {
                        await ReopenLockedAsync(session).ConfigureAwait(false);
                    }
                    catch (Exception reopenFailure)
                    {
                        if (TryRemoveSession(key, out StreamSession? failedReopen))
                            failed = failedReopen;

                        throw new ReplayFailedException(reopenFailure);
                    }
                }

                session.LastSendUtc = DateTime.UtcNow;
                MaybeScheduleIdleClose(key, session);
            }
            finally
            {
                session.WriteLock.Release();
            }
        }
        catch (Exception ex)
        {
            // Drop the map entry and close the failed call before propagating, so the next message starts a
            // fresh call on the same session key. A bidi failure that is not a refused token marks the key
            // dead until an empty CloseSend.
            if (failed != null || TryRemoveSession(key, out failed))
                await CloseSessionAsync(failed, publishResponse: false).ConfigureAwait(false);

            // A refused token and a failed replay leave the key usable, so the next message opens
            // a fresh call; only other bidi failures block the key.
            if (holdFailedUntilCloseSend && !IsUnauthenticated(ex) && ex is not ReplayFailedException)
                _deadSessions[key] = 1;

            throw;
        }
    }

    private async Task DropSessionAsync(string eventName, string sourceTopic)
    {
        string key = SessionKey(eventName, sourceTopic);
        if (TryRemoveSession(key, out StreamSession? session))
            await CloseSessionAsync(session, publishResponse: false).ConfigureAwait(false);
    }

    private void MaybeScheduleIdleClose(string key, StreamSession session)
    {
        if (_config.IdleTimeoutSeconds <= 0)
            return;

        // Each successful send restarts the idle timer; a cancelled timer throws out of Task.Delay
        // and leaves the session alone.
        session.IdleCts?.Cancel();
        session.IdleCts = new CancellationTokenSource();
        CancellationToken ct = session.IdleCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_config.IdleTimeoutSeconds), ct).ConfigureAwait(false);
                // TryRemoveSession makes the idle close and any other close race for the session,
                // and only the winner closes it.
                if (TryRemoveSession(key, out StreamSession? closeSession))
                {
                    // Only a client-stream call has a single response to publish on close.
                    bool clientStream = closeSession.ClientCall != null;
                    await CloseSessionAsync(closeSession, clientStream).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Session still in use.
            }
        }, CancellationToken.None);
    }

    private async Task PumpResponsesAsync(StreamSession session, IAsyncStreamReader<byte[]> reader)
    {
        try
        {
            // The pump holds its own cancellation token, so closing or draining a session can stop
            // a MoveNext that would otherwise wait on the server.
            while (await reader.MoveNext(session.Cts!.Token).ConfigureAwait(false))
            {
                // The request reached this call's destination, so its messages are no longer candidates
                // for replay on a later rejection.
                session.Taken = null;
                PublishResponse(session.DestinationTopic, reader.Current);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on close.
        }
        catch (RpcException ex) when (ex.StatusCode is StatusCode.OK or StatusCode.Cancelled)
        {
            // Shutdown cancels the pump, and gRPC reports a disposed call that way; not worth a warning.
        }
        catch (Exception ex)
        {
            string key = SessionKey(session.EventName, session.SourceTopic);

            // Ownership check: only a failure on the session's own live call may drop it. This pump may
            // still be draining a call that a later message or a reopen has already replaced; dropping by
            // key then would tear down a healthy session.
            if (!IsCurrentCall(key, session, reader))
                return;

            bool refused = IsUnauthenticated(ex);
            if (refused)
            {
                (bool replayed, Exception? replayFailure) = await TryReplayAsync(key, session, reader).ConfigureAwait(false);
                if (replayed)
                    return;

                ex = replayFailure ?? ex;

                // A failed replay may itself have been on a call that was already replaced, so the check
                // decides again before anything is torn down.
                if (!IsCurrentCall(key, session, reader))
                    return;
            }

            // The session is removed before the error is published, so the next message opens a
            // new call instead of writing to the failed one.
            TryRemoveSession(key, out _);

            // A refused token is dropped from the cache; any other failure marks the key dead until an
            // empty CloseSend.
            if (refused)
                _tokenProvider.InvalidateIfCurrent(session.AuthToken);
            else
                _deadSessions[key] = 1;

            // INVALID_ARGUMENT and ABORTED are logged as a warning and neither recorded as a route
            // error nor published.
            if (IsExpectedStreamEnd(ex))
            {
                // Routine stream end — not an error.
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GrpcRouteClient", "PumpResponsesAsync",
                    $"gRPC stream ended on route '{Name}': {_tokenProvider.Redact(ex.Message)}", Array.Empty<object>()).ConfigureAwait(false);
            }
            else
            {
                Status.RecordError(ex);
                if (ex is RpcException rpc)
                    PublishStreamRpcFailure(session, rpc);

                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "GrpcRouteClient", "PumpResponsesAsync",
                    $"gRPC stream pump failed on route '{Name}': {_tokenProvider.Redact(ex.Message)}", Array.Empty<object>()).ConfigureAwait(false);
            }
        }
    }

    private bool IsLiveSession(string key, StreamSession session)
        => _sessions.TryGetValue(key, out StreamSession? current) && ReferenceEquals(current, session);

    private bool IsCurrentCall(string key, StreamSession session, IAsyncStreamReader<byte[]> reader)
        => _sessions.TryGetValue(key, out StreamSession? current)
           && ReferenceEquals(current, session)
           && ReferenceEquals(session.ResponseStream, reader);

    private static void RecordTaken(StreamSession session, byte[] payload)
    {
        List<byte[]>? taken = session.Taken;
        if (taken is null)
            return;

        if (taken.Count < SessionReplayLimit)
            taken.Add(payload);
        else
            session.Taken = null;
    }

    /// <summary>
    /// A session is replayed at most once, and only while it still remembers its messages and carries a
    /// token.
    /// </summary>
    private static bool CanReplay(StreamSession session)
        => !session.Reopened && session.Taken is not null && session.AuthToken is not null;

    /// <summary>
    /// Opens a replacement call and writes the remembered messages onto it, under the session's write
    /// lock: a write that passed the ownership check just before this point must land on the replacement,
    /// not on the refused call the reopen is replacing.
    /// </summary>
    private async Task<(bool Replayed, Exception? Failure)> TryReplayAsync(string key, StreamSession session, IAsyncStreamReader<byte[]> reader)
    {
        await session.WriteLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // The reader no longer belongs to the live session, so a concurrent write has already
            // reopened the call; this pump's failure is treated as replayed.
            if (_sessions.TryGetValue(key, out StreamSession? current) && ReferenceEquals(current, session)
                && !ReferenceEquals(session.ResponseStream, reader))
            {
                return (true, null);
            }

            if (!IsCurrentCall(key, session, reader) || !CanReplay(session))
                return (false, null);

            await ReopenLockedAsync(session).ConfigureAwait(false);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex);
        }
        finally
        {
            session.WriteLock.Release();
        }
    }

    /// <summary>
    /// Called with the session's write lock held. Replaces the refused call with one carrying a fresh token,
    /// starts a new response pump for a bidi call, and writes the remembered messages onto it.
    /// </summary>
    private async Task ReopenLockedAsync(StreamSession session)
    {
        List<byte[]> replay = session.Taken!;
        // Reopened and Taken are set before any await, so a second refusal arriving during the
        // reopen sees CanReplay as false.
        session.Reopened = true;
        session.Taken = null;

        // Invalidating the refused token first makes NewOptions fetch a fresh one instead of
        // reusing the cached one.
        _tokenProvider.InvalidateIfCurrent(session.AuthToken);

        CallReopener reopen = session.Reopen!;
        var attempt = new RpcAttempt();
        CallOptions options = await reopen.NewOptions(attempt).ConfigureAwait(false);

        var refusedBidi = session.BidiCall;
        var refusedClient = session.ClientCall;

        if (refusedBidi != null)
        {
            var call = reopen.Invoker.AsyncDuplexStreamingCall(reopen.Method, null, options);
            session.BidiCall = call;
            session.RequestStream = call.RequestStream;
            session.ResponseStream = call.ResponseStream;
            session.AuthToken = attempt.Token;
            session.PumpTask = PumpResponsesAsync(session, call.ResponseStream);
        }
        else
        {
            var call = reopen.Invoker.AsyncClientStreamingCall(reopen.Method, null, options);
            session.ClientCall = call;
            session.RequestStream = call.RequestStream;
            session.AuthToken = attempt.Token;
        }

        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GrpcRouteClient", "ReopenLockedAsync",
            $"gRPC streaming call on route '{Name}' was refused as UNAUTHENTICATED before it answered; opened again with a new token, writing {replay.Count} message(s) again",
            Array.Empty<object>()).ConfigureAwait(false);

        // The old calls are disposed only after the new call is stored on the session, so no
        // writer can pick up a disposed request stream.
        refusedBidi?.Dispose();
        refusedClient?.Dispose();

        try
        {
            foreach (byte[] message in replay)
                await session.RequestStream!.WriteAsync(message).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsUnauthenticated(ex))
        {
            // Even the replacement came back refused; drop its token too.
            _tokenProvider.InvalidateIfCurrent(session.AuthToken);
            throw;
        }
    }

    /// <summary>
    /// INVALID_ARGUMENT and ABORTED end a stream without being recorded as a route error.
    /// </summary>
    private static bool IsExpectedStreamEnd(Exception ex)
    {
        return ex is RpcException { StatusCode: StatusCode.InvalidArgument or StatusCode.Aborted };
    }

    /// <summary>
    /// Completes the call's request side and, when asked, publishes a client-stream call's single response
    /// or error. Returns false when that response could not be read.
    /// </summary>
    private async Task<bool> CloseSessionAsync(StreamSession session, bool publishResponse, bool waitForPump = true)
    {
        // A call whose response could not be read counts as unanswered.
        bool answered = true;

        try
        {
            session.IdleCts?.Cancel();
            if (session.RequestStream != null)
            {
                await session.WriteLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    await session.RequestStream.CompleteAsync().ConfigureAwait(false);
                }
                finally
                {
                    session.WriteLock.Release();
                }
            }

            if (publishResponse && session.ClientCall is not null)
                answered = await PublishClientStreamResponseAsync(session).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            answered = false;
            await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GrpcRouteClient", "CloseSessionAsync",
                $"Error closing gRPC call on route '{Name}': {_tokenProvider.Redact(ex.Message)}", Array.Empty<object>()).ConfigureAwait(false);
        }

        Task drain = DrainPumpThenDisposeAsync(session);

        if (waitForPump)
        {
            await drain.ConfigureAwait(false);
        }
        else if (!string.IsNullOrEmpty(session.EventName))
        {
            // Tracking the drain under the session key lets a later bidi session on that key wait
            // for it before opening a replacement.
            TrackBidiDrain(SessionKey(session.EventName, session.SourceTopic), drain);
        }

        return answered;
    }

    private async Task<bool> PublishClientStreamResponseAsync(StreamSession session)
    {
        try
        {
            byte[] response;

            try
            {
                response = await session.ClientCall!.ResponseAsync.ConfigureAwait(false);
            }
            catch (RpcException ex) when (IsUnauthenticated(ex) && CanReplay(session))
            {
                // Close-time auth refusal: resend under the same write lock as completion.
                await session.WriteLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    await ReopenLockedAsync(session).ConfigureAwait(false);
                    // Completion is repeated on the replacement, because the refused call's
                    // completion does not carry over.
                    await session.RequestStream!.CompleteAsync().ConfigureAwait(false);
                }
                finally
                {
                    session.WriteLock.Release();
                }

                // A second refusal here is not replayed again and falls to the catch below.
                response = await session.ClientCall.ResponseAsync.ConfigureAwait(false);
            }

            PublishResponse(session.DestinationTopic, response);
            return true;
        }
        catch (Exception ex)
        {
            // The refused token is the one this Call carried; it stays cached for as long as its expiry
            // says, so without this every close until then would fail on the same cached token.
            if (IsUnauthenticated(ex))
                _tokenProvider.InvalidateIfCurrent(session.AuthToken);

            Status.RecordError(ex);
            PublishStreamRpcFailure(session, AsRpcException(ex));

            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "GrpcRouteClient", "PublishClientStreamResponseAsync",
                $"gRPC CLIENT_STREAM call failed on route '{Name}': {_tokenProvider.Redact(ex.Message)}", Array.Empty<object>()).ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Waits up to 30 seconds for the response pump, cancels it if it is still running, and disposes the
    /// call only after the pump has ended, so the stream is never disposed under a running MoveNext.
    /// </summary>
    private async Task DrainPumpThenDisposeAsync(StreamSession session)
    {
        try
        {
            if (session.PumpTask != null)
            {
                // A pump still running 30 seconds after completion is cancelled so disposal does
                // not wait forever.
                Task completed = await Task.WhenAny(session.PumpTask, Task.Delay(TimeSpan.FromSeconds(30))).ConfigureAwait(false);
                if (completed != session.PumpTask)
                    session.Cts?.Cancel();

                try
                {
                    await session.PumpTask.ConfigureAwait(false);
                }
                catch
                {
                    // Surfaced already by the pump's own error handling.
                }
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
        // RequestStream and ResponseStream are views onto the call, not resources to dispose separately.
        session.ClientCall?.Dispose();
        session.BidiCall?.Dispose();
        session.Cts?.Dispose();
        session.IdleCts?.Dispose();
    }

    private async Task<CallOptions> CreateCallOptionsAsync(GrpcEventCall call, RpcAttempt attempt)
    {
        // A deadline is at least one second even if DeadlineSeconds is zero or negative.
        DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, call.DeadlineSeconds));

        var metadata = new Metadata();
        foreach (KeyValuePair<string, string> pair in call.Metadata)
            OutboundTokenProvider.AddMetadata(metadata, pair.Key, pair.Value);

        string? token = await ApplyAuthWithRetryAsync(metadata, deadline).ConfigureAwait(false);
        attempt.Token = token;

        return new CallOptions(metadata, deadline);
    }

    /// <summary>
    /// Covers the token fetch only. A transient failure is retried with a doubling backoff, within the
    /// call's deadline; NotSupportedException and ArgumentException pass straight through.
    /// </summary>
    private async Task<string?> ApplyAuthWithRetryAsync(Metadata metadata, DateTime deadline)
    {
        TimeSpan backoff = TokenFetchBackoff;

        for (int attempt = 1; ; attempt++)
        {
            TimeSpan remaining = deadline - DateTime.UtcNow;
            // A deadline already past gives a zero timeout, which cancels the fetch at once
            // instead of throwing on a negative span.
            using var cts = new CancellationTokenSource(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
            try
            {
                return await _tokenProvider.ApplyToMetadataAsync(metadata, cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not NotSupportedException and not ArgumentException)
            {
                bool transient = OutboundTokenProvider.IsTransientFetchFailure(ex);

                // A cancelled fetch ran out of the call's deadline.
                bool deadlineHit = cts.IsCancellationRequested;

                // With the 200 ms default, retries wait 200 ms then 400 ms, three attempts at
                // most, and a retry is skipped if its wait would cross the deadline.
                if (transient && !deadlineHit && attempt < TokenFetchAttempts && DateTime.UtcNow + backoff < deadline)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GrpcRouteClient", "ApplyAuthWithRetryAsync",
                        $"Token fetch for gRPC route '{Name}' failed (attempt {attempt} of {TokenFetchAttempts}), retrying: {_tokenProvider.Redact(ex.Message)}",
                        Array.Empty<object>()).ConfigureAwait(false);

                    await Task.Delay(backoff).ConfigureAwait(false);
                    backoff += backoff;
                    continue;
                }

                // A transient fetch failure maps to UNAVAILABLE; a lasting one maps to
                // UNAUTHENTICATED, which callers treat as a refused token.
                StatusCode code = transient ? StatusCode.Unavailable : StatusCode.Unauthenticated;
                string detail = deadlineHit
                    ? "Token fetch did not finish within the call's deadline."
                    : "Token fetch failed: " + _tokenProvider.Redact(ex.Message);

                throw new TokenFetchFailedException(code, detail, ex);
            }
        }
    }

    /// <summary>
    /// What a refused streaming call needs to be opened again with fresh call options.
    /// </summary>
    private sealed record CallReopener(CallInvoker Invoker, Method<byte[], byte[]> Method,
        Func<RpcAttempt, Task<CallOptions>> NewOptions);

    private sealed class TokenFetchFailedException : RpcException
    {
        public TokenFetchFailedException(StatusCode code, string detail, Exception inner)
            : base(new Status(code, detail, inner))
        {
        }
    }

    private sealed class RpcAttempt
    {
        public string? Token;
    }

    private static readonly Marshaller<byte[]> BytesMarshaller = Marshallers.Create<byte[]>(b => b, b => b);

    internal static TimeSpan TokenFetchBackoff { get; set; } = TimeSpan.FromMilliseconds(200);

    private Method<byte[], byte[]> CreateMethod(GrpcEventCall call)
    {
        MethodType methodType = call.RpcType switch
        {
            GrpcRpcType.ServerStream => MethodType.ServerStreaming,
            GrpcRpcType.ClientStream => MethodType.ClientStreaming,
            GrpcRpcType.Bidi => MethodType.DuplexStreaming,
            _ => MethodType.Unary
        };

        return new Method<byte[], byte[]>(methodType, call.Service, call.Method, BytesMarshaller, BytesMarshaller);
    }

    private string SessionKey(string eventName, string topic)
    {
        return _config.SessionScope == GrpcSessionScope.Event ? eventName : eventName + "\u001F" + topic;
    }

    /// <summary>
    /// Distinguishes a refused token from every other gRPC failure; only the first one may discard the
    /// cached token, because other failures say nothing about whether it was accepted.
    /// </summary>
    private static bool IsUnauthenticated(Exception ex)
        => ex is RpcException { StatusCode: StatusCode.Unauthenticated };

    private static string MapDestination(DatabaseEvent dbEvent, string sourceTopic)
    {
        if (string.IsNullOrWhiteSpace(dbEvent.DestinationTopic))
            return "";

        if (string.IsNullOrWhiteSpace(dbEvent.SourceTopic) || string.IsNullOrWhiteSpace(sourceTopic))
            return dbEvent.DestinationTopic;

        string mapped = TopicMapper.MapTopicWithMultipleWildcards(dbEvent.SourceTopic, dbEvent.DestinationTopic, sourceTopic);

        var parameters = ParameterReplacer.CreateStandardParameters("", sourceTopic, null);

        return ParameterReplacer.ReplaceParameters(mapped, parameters, true, false);
    }

    private void PublishResponse(string? topic, byte[]? payload)
    {
        // An empty destination means the event has none configured, so responses and errors are
        // not published.
        if (string.IsNullOrWhiteSpace(topic) || payload is null)
            return;

        StationRuntime.SendPublishOfTopic(topic, payload, "GrpcRouteClient");
    }

    private void PublishStreamRpcFailure(StreamSession session, RpcException ex)
    {
        // A registered event republishes through its own destination mapping; otherwise the
        // session's stored destination is used.
        if (!string.IsNullOrEmpty(session.EventName) && _events.TryGetValue(session.EventName, out DatabaseEvent? dbEvent))
        {
            PublishRpcFailure(dbEvent, session.SourceTopic ?? "", ex);
            return;
        }

        try
        {
            string json = JsonConvert.SerializeObject(new
            {
                success = false,
                error = GrpcStatusName(ex.StatusCode),
                detail = _tokenProvider.Redact(ex.Status.Detail)
            });
            PublishResponse(session.DestinationTopic, Encoding.UTF8.GetBytes(json));
        }
        catch (Exception publishFailure)
        {
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GrpcRouteClient", "PublishStreamRpcFailure",
                $"gRPC stream error on route '{Name}' was not published: {publishFailure.Message}", Array.Empty<object>()).GetAwaiter().GetResult();
        }
    }

    private void PublishRpcFailure(DatabaseEvent dbEvent, string sourceTopic, RpcException ex)
    {
        try
        {
            string json = JsonConvert.SerializeObject(new
            {
                success = false,
                error = GrpcStatusName(ex.StatusCode),
                detail = _tokenProvider.Redact(ex.Status.Detail)
            });
            PublishResponse(MapDestination(dbEvent, sourceTopic), Encoding.UTF8.GetBytes(json));
        }
        catch (Exception publishFailure)
        {
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GrpcRouteClient", "PublishRpcFailure",
                $"gRPC error for '{dbEvent.Name}' on route '{Name}' was not published: {publishFailure.Message}", Array.Empty<object>()).GetAwaiter().GetResult();
        }
    }

    private sealed class StreamSession
    {
        public string? AuthToken;

        /// <summary>The call this session replays; set for the session's whole life.</summary>
        public required CallReopener Reopen;

        /// <summary>
        /// Every request payload since the last answer that reached the destination, in order, up to
        /// SessionReplayLimit. Null once the call stops being replayable: reopened already, answered,
        /// over the limit, or never authenticated.
        /// </summary>
        public volatile List<byte[]>? Taken;

        /// <summary>Set before the replacement call is started; a session is reopened at most once.</summary>
        public bool Reopened;
        public string EventName;
        public string SourceTopic;
        public string DestinationTopic;
        public IClientStreamWriter<byte[]>? RequestStream;
        public IAsyncStreamReader<byte[]>? ResponseStream;
        public AsyncClientStreamingCall<byte[], byte[]>? ClientCall;
        public AsyncDuplexStreamingCall<byte[], byte[]>? BidiCall;
        public CancellationTokenSource? Cts;
        public CancellationTokenSource? IdleCts;
        public Task? PumpTask;
        public readonly SemaphoreSlim WriteLock = new(1, 1);
        public DateTime LastSendUtc;
    }

    public readonly record struct GrpcEventCall(
        string Service,
        string Method,
        GrpcRpcType RpcType,
        int DeadlineSeconds,
        Dictionary<string, string> Metadata);
    public void AddEvent(DatabaseEvent dbEvent)
    {
        if (dbEvent is null || string.IsNullOrWhiteSpace(dbEvent.Name))
            return;

        _events[dbEvent.Name] = dbEvent;
    }

    public void RemoveEvent(string eventName)
    {
        _events.TryRemove(eventName, out _);
    }

    public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

    public async Task TriggerAsync(string topic, string payload, string mappingName)
    {
        // Only a registered mapping name triggers; any other name is ignored.
        if (_events.TryGetValue(mappingName, out _))
            await ExecuteEventAsync(mappingName, ParameterReplacer.CreateStandardParameters(payload, topic)).ConfigureAwait(false);
    }

    public async Task StartAsync()
    {
        lock (_lock)
        {
            // The flag is set under the lock before connecting, so two concurrent starts cannot
            // both open a channel.
            if (_isRunning)
                return;
            _isRunning = true;
        }

        Status.RecordConnecting();

        try
        {
            // A supplied call invoker is used as is; otherwise a channel is opened and connected.
            if (_injectedInvoker != null)
            {
                _invoker = _injectedInvoker;
            }
            else
            {
                _channel = CreateChannel(_config);

                // Bounded so an unreachable upstream cannot stall startup. Credentials are resolved per call
                // through the token provider, because a token cached at startup would expire while the
                // route lives on.
                using CancellationTokenSource connect = new(TimeSpan.FromSeconds(10));
                await _channel.ConnectAsync(connect.Token).ConfigureAwait(false);

                _invoker = _channel.CreateCallInvoker();
            }

            Status.RecordConnected();
        }
        catch (Exception)
        {
            // Another start must be able to retry after a failed connection.
            lock (_lock)
            {
                _isRunning = false;
            }

            // A failed start disposes the partly opened channel so a retry starts from nothing.
            _channel?.Dispose();
            _channel = null;
            _invoker = null;
            Status.RecordDisconnected();
            throw;
        }
    }

    public async Task StopAsync()
    {
        lock (_lock)
        {
            if (!_isRunning)
                return;
            _isRunning = false;
        }

        // The keys are copied first because sessions are removed while iterating.
        foreach (string key in _sessions.Keys.ToList())
        {
            if (TryRemoveSession(key, out StreamSession? session))
                await CloseSessionAsync(session, publishResponse: false).ConfigureAwait(false);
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

    /// <summary>Drops the cached token so the next call fetches a new one.</summary>
    public void RefreshCredentials()
    {
        _tokenProvider?.Invalidate();
    }

    public void Dispose()
    {
        StopAsync().GetAwaiter().GetResult();
        // A token provider passed in by the caller belongs to the caller and is not disposed here.
        if (_ownsTokenProvider)
            _tokenProvider?.Dispose();
    }
}
