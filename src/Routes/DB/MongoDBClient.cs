using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using TalroTix.LOT;
using static TalroTix.LOT.ModelProvider;
using TalroTix.Routes.Base;
using TalroTix.Station;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;
using MongoDB.Driver.Core.Clusters;
using MongoDB.Driver.Core.Configuration;
using MongoDB.Driver.Core.Servers;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.DB;

/// <summary>
/// Connector that stores documents in a MongoDB database and runs insert and find queries for its events.
/// </summary>
public class MongoDBClient : IStorableRoute, IEventBasedRoute, IMonitoredRoute, IDisposable
{
    /// <summary>Interval between reconnection attempts while the server is down.</summary>
    internal const int ReconnectProbeIntervalMs = 5000;
    internal const int DefaultMaxPoolSize = 10;
    /// <summary>How long the driver waits for a TCP connection to the server.</summary>
    internal static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>How long the driver keeps looking for a reachable matching server when an operation starts.</summary>
    internal static readonly TimeSpan DefaultServerSelectionTimeout = TimeSpan.FromSeconds(5);
    /// <summary>How long the driver waits for a single server answer once connected.</summary>
    internal static readonly TimeSpan DefaultSocketTimeout = TimeSpan.FromSeconds(10);
    /// <summary>How long a TestConnectionAsync waits before giving up.</summary>
    internal static readonly TimeSpan ConnectionProbeTimeout = TimeSpan.FromSeconds(8);
    /// <summary>Canonical extended JSON, terse: ObjectId and dates are wrapped in their $-operators.</summary>
    private static readonly JsonWriterSettings ResultJson = new JsonWriterSettings { OutputMode = JsonOutputMode.CanonicalExtendedJson, Indent = false };
    /// <summary>The keys a find QUERY's document may carry; anything else is a mistake, named back.</summary>
    private static readonly HashSet<string> FindKeys = new(["collection", "filter", "projection", "sort", "limit", "skip"], StringComparer.Ordinal);
    private readonly MongoClient _client;
    private readonly IMongoDatabase _database;
    /// <summary>The configuration the connector was opened with, kept for the reports below.</summary>
    private readonly MongoConfig _config;
    /// <summary>The endpoint as it was configured, kept for the reports below.</summary>
    private readonly string _endpoint;
    private readonly TimeSpan _serverSelectionTimeout;
    private readonly ConcurrentDictionary<string, DatabaseEvent> _events = new(StringComparer.Ordinal);
    private int _disposed;
    private long _nextReconnectProbeTicks;
    private int _connectionLost;
    /// <summary>EVENTs and STORE IN documents dropped while the server was unreachable; reported and reset when the connection is probed again.</summary>
    private long _skippedWhileDown;

    public string Name { get; }
    public RouteStatus Status { get; } = new(windowSize: 20);

    /// <summary>The driver's cluster behind this connector.</summary>
    internal ICluster DriverCluster => _client.Cluster;

    public MongoDBClient(MongoConfig config, string routeName)
    {
        Name = routeName;
        _config = config;
        MongoClientSettings settings = BuildSettings(config);
        // The configurator keeps the connector referenced for as long as the driver keeps the configurator.
        MongoDBClient owner = this;
        // The lambda captures the connector, so the driver keeps it reachable for as long as it
        // keeps these settings.
        settings.ClusterConfigurator = _ => GC.KeepAlive(owner);
        _endpoint = DescribeEndpoint(config.ConnectionString);
        _serverSelectionTimeout = settings.ServerSelectionTimeout;
        _client = new MongoClient(settings);
        _database = _client.GetDatabase(config.Database);
    }

    /// <summary>
    /// Builds the driver settings from the connector's configuration: the URI's own options are kept, USERNAME/PASSWORD replace the login when given, and the connect, server selection and socket timeouts and the pool size get a default unless the URI sets them.
    /// </summary>
    public static MongoClientSettings BuildSettings(MongoConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.ConnectionString))
        {
            throw new ArgumentException("MONGODB_CONFIG requires WITH CONNECTION_STRING (mongodb://host:port or mongodb+srv://host).");
        }
        if (string.IsNullOrWhiteSpace(config.Database))
        {
            throw new ArgumentException("MONGODB_CONFIG requires WITH DATABASE.");
        }
        MongoUrl url;
        MongoClientSettings settings;
        try
        {
            url = new(config.ConnectionString);
        }
        catch (Exception ex) when (ex is MongoConfigurationException or ArgumentException or FormatException)
        {
            throw new ArgumentException("CONNECTION_STRING is not a valid MongoDB URI. It must start with mongodb:// or mongodb+srv://, and a user name or password in it must be percent-encoded (@ : / ? # [ ] % as %40 %3A %2F …); or leave the login out of the URI and use WITH USERNAME / WITH PASSWORD.");
        }
        try
        {
            // The login is replaced only when USERNAME is non-empty. PASSWORD alone is ignored,
            // and a missing PASSWORD becomes an empty string.
            if (!string.IsNullOrEmpty(config.Username))
            {
                // WITH USERNAME / WITH PASSWORD replace the login the URI carries; every other option of the URI is kept.
                url = new MongoUrlBuilder(config.ConnectionString)
                {
                    Username = config.Username,
                    Password = config.Password ?? ""
                }.ToMongoUrl();
            }
            settings = MongoClientSettings.FromUrl(url);
        }
        catch (Exception ex) when (ex is MongoConfigurationException or ArgumentException or FormatException)
        {
            // The driver's message is redacted because it may echo the connection string with its
            // credentials.
            throw new ArgumentException("CONNECTION_STRING is not usable: " + RouteErrorRedactor.Redact(ex.Message));
        }
        // Defaults are applied only where the URI's query string does not name the option, so a
        // value the URI gives explicitly is never overwritten.
        HashSet<string> optionsInUri = UriOptionNames(config.ConnectionString);
        if (!optionsInUri.Contains("connectTimeoutMS"))
        {
            settings.ConnectTimeout = DefaultConnectTimeout;
        }
        if (!optionsInUri.Contains("serverSelectionTimeoutMS"))
        {
            settings.ServerSelectionTimeout = DefaultServerSelectionTimeout;
        }
        if (!optionsInUri.Contains("socketTimeoutMS"))
        {
            settings.SocketTimeout = DefaultSocketTimeout;
        }
        if (!optionsInUri.Contains("maxPoolSize"))
        {
            settings.MaxConnectionPoolSize = DefaultMaxPoolSize;
        }
        return settings;
    }

    /// <summary>The option names actually present in a URI's query string, e.g. 'connectTimeoutMS'. Anything without a query string has none of its own.</summary>
    internal static HashSet<string> UriOptionNames(string connectionString)
    {
        // Matching is case-insensitive, so 'connecttimeoutms' in a URI still counts as set and
        // keeps the default from overriding it.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        int queryStart = connectionString.IndexOf('?');
        if (queryStart < 0)
        {
            return names;
        }
        // Both '&' and ';' are accepted as option separators. Empty entries such as a trailing '&'
        // are dropped.
        foreach (string option in connectionString[(queryStart + 1)..].Split(options: StringSplitOptions.RemoveEmptyEntries, separator: ['&', ';']))
        {
            int equals = option.IndexOf('=');
            // An option without '=' still counts as present under its bare name.
            names.Add(Uri.UnescapeDataString(equals < 0 ? option : option[..equals]).Trim());
        }
        return names;
    }

    /// <summary>The endpoint named by a MongoDB connection string, safe for a log line: the host:port list, or for an SRV URI its host. Returns a neutral text when the string does not parse.</summary>
    public static string DescribeEndpoint(string connectionString)
    {
        try
        {
            MongoUrl url = new(connectionString);
            return url.Scheme == ConnectionStringScheme.MongoDBPlusSrv
                ? "mongodb+srv://" + url.Server.Host
                : string.Join(",", url.Servers.Select(s => $"{s.Host}:{s.Port}"));
        }
        catch (Exception)
        {
            return "(invalid connection string)";
        }
    }

    public static MongoConfig GetMongoConfig(RouteProvider route)
    {
        RouteConfig configurationSection =
            route.Configs.FirstOrDefault(c => string.Equals(c.ConfigType, "MONGODB_CONFIG", StringComparison.OrdinalIgnoreCase))
           ?? throw new ArgumentException($"MONGODB_CONFIG section is required for MongoDB connector '{route.Name}'.");
        Dictionary<string, string> settings = configurationSection.Settings;
        return new MongoConfig
        {
            ConnectionString = RouteHandler.GetResolvedSetting(settings, "CONNECTION_STRING") ?? "",
            Database = RouteHandler.GetResolvedSetting(settings, "DATABASE") ?? "",
            Username = RouteHandler.GetResolvedSetting(settings, "USERNAME"),
            Password = RouteHandler.GetResolvedSetting(settings, "PASSWORD")
        };
    }

    /// <summary>
    /// Decides whether an operation is worth attempting. While the connection is down, at most one operation per reconnect-probe interval is allowed through to test the server; everything else is skipped instead of being queued behind a connection that is not there.
    /// </summary>
    private async Task<bool> EnsureConnectedAsync()
    {
        if (Volatile.Read(ref _connectionLost) == 0)
        {
            return true;
        }
        long now = Environment.TickCount64;
        long previous = Interlocked.Read(ref _nextReconnectProbeTicks);
        // Only one caller per interval wins the compare-exchange and probes; the others return
        // false. After MarkConnectionLost the deadline is 0, so the first caller probes at once.
        // Example: a probe at tick 100000 sets the next deadline to 105000, and any caller before
        // that is skipped.
        if (now < previous || Interlocked.CompareExchange(ref _nextReconnectProbeTicks, now + ReconnectProbeIntervalMs, previous) != previous)
        {
            return false;
        }
        Status.RecordReconnecting();
        (bool success, string failure) = await TestConnectionAsync().ConfigureAwait(false);
        // The skip count is reset whether or not the probe succeeds, so each report covers only
        // the operations skipped since the previous probe.
        long dropped = Interlocked.Exchange(ref _skippedWhileDown, 0);
        if (success)
        {
            // The flag is cleared only after a successful ping. A failed probe leaves the
            // connector marked as lost, and the next probe waits a full interval.
            Volatile.Write(ref _connectionLost, 0);
            await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(MongoDBClient), "Reconnected",
                $"Connector '{Name}' reconnected; {dropped} event(s) or STORE IN document(s) were skipped while MongoDB was unreachable.").ConfigureAwait(false);
        }
        else if (dropped > 0)
        {
            await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(MongoDBClient), "Unreachable",
                $"Connector '{Name}' skipped {dropped} event(s) or STORE IN document(s) while MongoDB was unreachable: {failure}").ConfigureAwait(false);
        }
        return success;
    }

    /// <summary>Counts one operation skipped because the server is unreachable, so the reconnection can report it later.</summary>
    private void NoteSkippedWhileDown()
    {
        Interlocked.Increment(ref _skippedWhileDown);
    }

    /// <summary>Registers that the connection to the server is down, so the next operation probes it at once.</summary>
    private void MarkConnectionLost()
    {
        Status.RecordDisconnected();
        Volatile.Write(ref _connectionLost, 1);
        // Resetting the deadline to 0 makes the next call to EnsureConnectedAsync probe
        // immediately instead of waiting out an old interval.
        Interlocked.Exchange(ref _nextReconnectProbeTicks, 0);
    }

    private void MarkWorking()
    {
        if (Status.ConnectionState != RouteConnectionState.Connected)
        {
            Status.RecordConnected();
        }
        Status.RecordSuccess();
    }

    /// <summary>True when the exception — or one of its inner exceptions — is about reaching the server rather than about the request being wrong.</summary>
    internal static bool IsTransportFailure(Exception ex)
    {
        for (Exception? cause = ex; cause != null; cause = cause.InnerException)
        {
            if (cause is MongoConnectionException or TimeoutException or SocketException or IOException)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Checks whether the MongoDB server answers a ping within ConnectionProbeTimeout. A failure comes back as a sentence naming the endpoint and the most likely cause.</summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync()
    {
        try
        {
            using CancellationTokenSource cts = new(ConnectionProbeTimeout);
            await _database.RunCommandAsync((Command<BsonDocument>)"{ping: 1}", cancellationToken: cts.Token).ConfigureAwait(false);
            return (true, $"MongoDB at {_endpoint} answered (database '{_config.Database}').");
        }
        catch (Exception ex)
        {
            string error = DescribeFailure(ex);
            await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(MongoDBClient), nameof(TestConnectionAsync),
                $"Connector '{Name}': {error}").ConfigureAwait(false);
            return (false, error);
        }
    }

    public async Task<bool> IsConnectedAsync()
    {
        (bool success, string _) = await TestConnectionAsync().ConfigureAwait(false);
        return success;
    }

    /// <summary>
    /// The error of a failed operation, described from the exception chain together with the heartbeat errors the driver recorded for its servers.
    /// </summary>
    internal string DescribeFailure(Exception ex)
    {
        List<Exception> causes = new();
        for (Exception? cause = ex; cause != null; cause = cause.InnerException)
        {
            causes.Add(cause);
        }
        try
        {
            // Heartbeat errors are added after the operation's own exception chain, so the
            // operation's exception stays first and becomes the fallback message.
            foreach (ServerDescription server in _client.Cluster.Description.Servers)
            {
                for (Exception? heartbeatCause = server.HeartbeatException; heartbeatCause != null; heartbeatCause = heartbeatCause.InnerException)
                {
                    causes.Add(heartbeatCause);
                }
            }
        }
        catch (Exception)
        {
            // A report is never worth a failure of its own.
        }
        return DescribeFailure(causes, _endpoint, _config, _serverSelectionTimeout);
    }

    /// <summary>The same description over a list of exceptions.</summary>
    internal static string DescribeFailure(IReadOnlyList<Exception> causes, string endpoint, MongoConfig config, TimeSpan serverSelectionTimeout)
    {
        // Checks run from most to least specific. An authentication or TLS failure often also
        // carries socket or timeout exceptions, so those must be tested first to be named
        // correctly.
        if (causes.Any(e => e is MongoAuthenticationException))
        {
            return $"Authentication failed at {endpoint}: check the user name, the password and the authentication database (authSource).";
        }
        if (causes.Any(e => e is AuthenticationException))
        {
            return $"TLS handshake with {endpoint} failed: the server certificate is not trusted or does not match the host. Use tlsCAFile, or tlsInsecure=true for a self-signed certificate in a test setup.";
        }
        SocketException? socketError = causes.OfType<SocketException>().FirstOrDefault();
        switch (socketError?.SocketErrorCode)
        {
            case SocketError.ConnectionRefused:
                return $"Connection refused by {endpoint}: is MongoDB running and listening on that port?";
            case SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData:
                return $"Cannot resolve the host of {endpoint}: check the host name and DNS.";
            case SocketError.NetworkUnreachable or SocketError.HostUnreachable:
                return $"No route to {endpoint}: check the network and the host address.";
        }
        if (causes.Any(e => e is TimeoutException or OperationCanceledException))
        {
            // The number reported is the server selection timeout, which is 5 s unless the URI
            // sets serverSelectionTimeoutMS.
            return $"No answer from {endpoint} within {serverSelectionTimeout.TotalSeconds:0.#} s: check the host, the port and any firewall.";
        }
        Exception? first = causes.Count > 0 ? causes[0] : null;
        return $"MongoDB at {endpoint} (database '{config.Database}') failed: {RouteErrorRedactor.Redact(first?.Message)}";
    }

    public void Store(string collectionName, string payload, Dictionary<string, ModelField> fields) =>
        StoreAsync(collectionName, payload, fields).GetAwaiter().GetResult();

    public async Task StoreAsync(string collectionName, string payload, Dictionary<string, ModelField> fields)
    {
        if (!await EnsureConnectedAsync().ConfigureAwait(false))
        {
            NoteSkippedWhileDown();
            return;
        }
        try
        {
            BsonDocument document = BsonDocument.Parse(payload);
            // Unless the model declares a 'timestamp' field or the payload carries one, the document is stamped with the current UTC time.
            bool timestampDeclared = fields != null && fields.Keys.Any(k => k.Equals("timestamp", StringComparison.OrdinalIgnoreCase));
            if (!timestampDeclared && !document.Contains("timestamp"))
            {
                document.Add("timestamp", DateTime.UtcNow);
            }
            await _database.GetCollection<BsonDocument>(collectionName).InsertOneAsync(document).ConfigureAwait(false);
            MarkWorking();
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            if (IsTransportFailure(ex))
            {
                MarkConnectionLost();
            }
            await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(MongoDBClient), nameof(StoreAsync),
                $"Connector '{Name}' could not store a document in '{collectionName}': {DescribeError(ex)}").ConfigureAwait(false);
            // The exception is rethrown after logging, so callers still see the failure. Skipped
            // documents, by contrast, return without throwing.
            throw;
        }
    }

    /// <summary>
    /// Turns an operation failure into the sentence worth reporting: transport failures are diagnosed, anything else is reported as it is, redacted.
    /// </summary>
    private string DescribeError(Exception ex)
    {
        if (!IsTransportFailure(ex))
        {
            return RouteErrorRedactor.Redact(ex.Message);
        }
        return DescribeFailure(ex);
    }

    /// <summary>Runs an event: the QUERY gets its placeholders filled, runs as an insert or a find, and the result is published to the event's destination topic when it has one. An unknown event name raises.</summary>
    public async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
    {
        if (!_events.TryGetValue(eventName, out DatabaseEvent? dbEvent))
        {
            throw new ArgumentException($"Event '{eventName}' not found in MongoDB connector '{Name}'");
        }
        // The event name is checked before the connection, so an unknown event raises even while
        // the server is down.
        if (!await EnsureConnectedAsync().ConfigureAwait(false))
        {
            NoteSkippedWhileDown();
            return;
        }
        string result;
        try
        {
            string query = MongoParameterReplacer.ReplaceParameters(dbEvent.Query, parameters);
            BsonDocument queryDocument = ParseQuery(query);
            // The presence of 'document' alone selects an insert. ParseQuery has already rejected
            // unknown keys for finds only.
            result = queryDocument.Contains("document")
                ? await InsertAsync(queryDocument).ConfigureAwait(false)
                : await FindAsync(queryDocument).ConfigureAwait(false);
            MarkWorking();
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            if (IsTransportFailure(ex))
            {
                MarkConnectionLost();
            }
            throw new MongoConnectorQueryException($"Event '{eventName}' on MongoDB connector '{Name}' failed: {DescribeError(ex)}", ex);
        }
        // The result is published only after a successful run. A failure throws before this point,
        // so nothing is published.
        if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
        {
            string? sourceTopic = parameters != null && parameters.TryGetValue("source_topic", out object? st) ? st?.ToString() : null;
            string mapped = TopicMapper.MapTopicWithMultipleWildcards(dbEvent.SourceTopic, dbEvent.DestinationTopic, sourceTopic ?? "");
            StationRuntime.SendPublishOfTopic(mapped, result, nameof(MongoDBClient));
        }
    }

    /// <summary>
    /// Parses a filled QUERY. An event is either an insert —
    /// {"collection": "telemetry", "document": {...}} — or a find: {"collection": "telemetry", "filter": {...}, "projection": {...}, "sort": {...}, "limit": 10, "skip": 0}.
    /// </summary>
    internal static BsonDocument ParseQuery(string query)
    {
        string json = query.Trim();
        // A QUERY written as a CLEAN: string is turned into plain JSON first.
        if (json.StartsWith("CLEAN:", StringComparison.OrdinalIgnoreCase))
        {
            json = ParameterReplacer.ConvertCleanJsonToProperJson(json);
        }
        BsonDocument spec;
        try
        {
            spec = BsonDocument.Parse(json);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException or EndOfStreamException or BsonSerializationException)
        {
            throw new MongoConnectorQueryException($"QUERY is not a JSON object once its placeholders are filled: {ex.Message}", ex);
        }
        if (!spec.TryGetValue("collection", out BsonValue? collection)
         || !collection.IsString || string.IsNullOrWhiteSpace(collection.AsString))
        {
            throw new MongoConnectorQueryException("QUERY must name its collection: {collection: name, document: {…}} to insert, {collection: name, filter: {…}} to find.");
        }
        if (spec.TryGetValue("document", out BsonValue? document))
        {
            if (!document.IsBsonDocument)
            {
                throw new MongoConnectorQueryException($"QUERY 'document' must be a JSON object, not {document.BsonType}.");
            }
            // An insert spec returns without checking its other keys, so extra keys next to
            // 'document' are ignored.
            return spec;
        }
        foreach (BsonElement element in spec)
        {
            if (!FindKeys.Contains(element.Name))
            {
                throw new MongoConnectorQueryException($"QUERY key '{element.Name}' is not a find option (collection, filter, projection, sort, limit, skip).");
            }
        }
        return spec;
    }

    /// <summary>Writes the resolved document into its collection, stamping it with the current UTC time when it carries none, and answers with the collection, MongoDB's id and that timestamp.</summary>
    private async Task<string> InsertAsync(BsonDocument spec)
    {
        string collectionName = spec["collection"].AsString;
        BsonDocument document = spec["document"].AsBsonDocument;
        if (!document.Contains("timestamp"))
        {
            document.Add("timestamp", DateTime.UtcNow);
        }
        await _database.GetCollection<BsonDocument>(collectionName).InsertOneAsync(document).ConfigureAwait(false);
        // A 'timestamp' the caller supplied that is not a BSON date, such as a string, yields null
        // here and is reported as its own text.
        BsonDateTime? storedAt = document["timestamp"] as BsonDateTime;
        return new BsonDocument
        {
            {
                "success",
                true
            },
            {
                "collection",
                collectionName
            },
            // The document's '_id' as a string.
            {
                "insertedId",
                document.GetValue("_id", BsonNull.Value).ToString()
            },
            // A date stamp in ISO UTC form; any other value as its text.
            {
                "timestamp",
                storedAt?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) ?? document["timestamp"].ToString()
            }
        }.ToJson(ResultJson);
    }

    /// <summary>Runs a find and answers with the matching documents as one JSON array.</summary>
    private async Task<string> FindAsync(BsonDocument spec)
    {
        IMongoCollection<BsonDocument> collection = _database.GetCollection<BsonDocument>(spec["collection"].AsString);
        BsonDocument filter = spec.TryGetValue("filter", out BsonValue? f) && !f.IsBsonNull
            ? AsDocument(f, "filter")
            : new BsonDocument();
        IFindFluent<BsonDocument, BsonDocument> find = collection.Find(filter);
        if (spec.TryGetValue("projection", out BsonValue? p) && !p.IsBsonNull)
        {
            find = find.Project(p.IsString ? FieldList(p.AsString) : AsDocument(p, "projection"));
        }
        if (spec.TryGetValue("sort", out BsonValue? s) && !s.IsBsonNull)
        {
            find = find.Sort(s.IsString ? SortFromText(s.AsString) : AsDocument(s, "sort"));
        }
        if (spec.TryGetValue("skip", out BsonValue? sk) && !sk.IsBsonNull)
        {
            find = find.Skip(AsInt(sk, "skip"));
        }
        // A limit of 0 or below means no limit. AsInt is called twice here, and both calls give
        // the same value.
        if (spec.TryGetValue("limit", out BsonValue? l) && !l.IsBsonNull && AsInt(l, "limit") > 0)
        {
            find = find.Limit(AsInt(l, "limit"));
        }
        List<BsonDocument> documents = await find.ToListAsync().ConfigureAwait(false);
        // This is only a capacity guess of about 64 characters per document; the builder grows as
        // needed.
        StringBuilder sb = new StringBuilder(64 * documents.Count + 2).Append('[');
        for (int i = 0; i < documents.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            // Each document is one compact object in extended JSON — ObjectId stays '{"$oid": ...}', dates stay '{"$date": ...}'.
            sb.Append(documents[i].ToJson(ResultJson));
        }
        return sb.Append(']').ToString();
    }

    /// <summary>Runs a find on a collection; the query JSON may carry 'filter' as a JSON string plus 'projection', 'sort' and 'limit'. Answers '[]' when it fails.</summary>
    public async Task<string> QueryAsync(string collectionName, string queryJson)
    {
        try
        {
            BsonDocument parameters = BsonDocument.Parse(string.IsNullOrWhiteSpace(queryJson) ? "{}" : queryJson);
            BsonDocument query = new("collection", collectionName);
            if (parameters.TryGetValue("filter", out BsonValue? filter) && filter.IsString && !string.IsNullOrWhiteSpace(filter.AsString))
            {
                // In this entry point 'filter' is accepted only as a JSON string. A filter given
                // as an object is ignored, and a blank string leaves an empty filter that matches
                // every document.
                query["filter"] = BsonDocument.Parse(filter.AsString);
            }
            // 'skip' is not copied, so QueryAsync cannot page.
            foreach (string key in new[] { "projection", "sort", "limit" })
            {
                if (parameters.TryGetValue(key, out BsonValue? value))
                {
                    query[key] = value;
                }
            }
            string result = await FindAsync(query).ConfigureAwait(false);
            MarkWorking();
            return result;
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            if (IsTransportFailure(ex))
            {
                MarkConnectionLost();
            }
            await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(MongoDBClient), nameof(QueryAsync),
                $"Connector '{Name}' could not query '{collectionName}': {DescribeError(ex)}").ConfigureAwait(false);
            // Every failure, including a bad filter, comes back as an empty array. Callers cannot
            // tell "no match" from "error" except through Status and the log.
            return "[]";
        }
    }

    private static BsonDocument AsDocument(BsonValue value, string key)
    {
        if (!value.IsBsonDocument)
        {
            throw new MongoConnectorQueryException($"QUERY '{key}' must be a JSON object, not {value.BsonType}.");
        }
        return value.AsBsonDocument;
    }

    private static int AsInt(BsonValue value, string key)
    {
        if (!value.IsNumeric)
        {
            throw new MongoConnectorQueryException($"QUERY '{key}' must be a number, not {value.BsonType}.");
        }
        // ToInt32 truncates fractional numbers, so a limit of 2.9 becomes 2.
        return value.ToInt32();
    }

    /// <summary>"device, timestamp" as a projection document ({device: 1, timestamp: 1}).</summary>
    private static BsonDocument FieldList(string text)
    {
        BsonDocument projection = new();
        foreach (string field in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            projection[field] = 1;
        }
        return projection;
    }

    /// <summary>"timestamp desc" as a sort document ({timestamp: -1}); one field, ascending unless followed by 'desc'.</summary>
    private static BsonDocument SortFromText(string text)
    {
        string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return new BsonDocument();
        }
        // Words after the second are ignored. Example: "ts desc x" sorts {ts: -1}, while "ts down"
        // sorts ascending.
        bool descending = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
        return new BsonDocument(parts[0], descending ? -1 : 1);
    }

    public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

    public void AddEvent(DatabaseEvent dbEvent) => _events[dbEvent.Name] = dbEvent;

    public void RemoveEvent(string eventName) => _events.TryRemove(eventName, out _);

    public Task StartAsync() => Task.CompletedTask;

    public Task StopAsync()
    {
        Status.RecordDisconnected();
        Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unregisters and disposes the driver's cluster and the client, once.
    /// </summary>
    public void Dispose()
    {
        // The exchange makes Dispose run its body once, even when StopAsync and a direct Dispose
        // call race.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }
        // The cluster is unregistered so the driver's registry does not keep it, and its heartbeat
        // threads, alive after this connector is gone.
        ClusterRegistry.Instance.UnregisterAndDisposeCluster(_client.Cluster);
        _client.Dispose();
        GC.SuppressFinalize(this);
    }

}
