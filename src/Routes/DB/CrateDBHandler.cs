using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using Npgsql;
using TalroTix.LOT;
using static TalroTix.LOT.ModelProvider;
using TalroTix.Routes.Base;
using TalroTix.Station;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// CrateDB data-store and database-agent connector.
    ///
    /// CrateDB speaks the PostgreSQL wire protocol, so this connector uses the
    /// Npgsql client: <c>STORE IN</c> and events run PostgreSQL-shaped SQL, and
    /// agent queries use the Postgres dialect.
    ///
    /// Tables are created on the first write with one typed column per model
    /// field (INT/DOUBLE/STRING/BOOL/TIME_STRING map to BIGINT, DOUBLE
    /// PRECISION, TEXT, BOOLEAN and TIMESTAMP).
    ///
    /// All tables of a route live in a single schema — CrateDB's
    /// <c>doc</c> by default, or the <c>DATABASE</c> setting when that is
    /// non-empty.
    /// </summary>
    public class CrateDBHandler : IStorableRoute, IEventBasedRoute, IMonitoredRoute, IAgentQueryableConnector
    {
        private readonly string ConnectionString;
        private const string DefaultSchema = "doc";

        // PostgreSQL SQLSTATE for "undefined_table". A STORE IN can race a
        // DROP TABLE done outside the route, so the insert recreates the
        // table and retries once.
        private const string UndefinedTableSqlState = "42P01";

        internal const int ReconnectProbeIntervalMs = 5000;
        private long _nextReconnectProbeTicks;
        private int _connectionLost;
        private long _skippedWhileDown;
        private const int ConnectionProbeTimeoutSeconds = 8;

        public CrateDBConfig Config { get; private set; }
        public string Name { get; }
        public RouteStatus Status { get; } = new RouteStatus(20);

        private readonly ConcurrentDictionary<string, DatabaseEvent> _events = new ConcurrentDictionary<string, DatabaseEvent>();

        public CrateDBHandler(CrateDBConfig config, string name)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            ConnectionString = BuildConnectionString(config);
            Name = name;
        }

        /// <summary>
        /// Build the Npgsql connection string from the operator-supplied parts.
        ///
        /// Values are assigned through the builder's properties, never spliced
        /// into a string, so credentials containing `;`, `=` or quotes cannot
        /// change what is parsed.
        /// </summary>
        internal static string BuildConnectionString(CrateDBConfig config)
        {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder
            {
                Host = config.Host,
                Port = config.Port,
                Username = config.Username,
                Password = config.Password,
                Database = StoreSchemaOf(config),
                Timeout = config.ConnectionTimeout,
                CommandTimeout = config.CommandTimeout
            };

            if (config.UseSsl)
            {
                // With certificate trust enabled, SSL is required; otherwise SSL is required
                // and the server certificate and host name are verified.
                builder.SslMode = config.TrustServerCertificate ? SslMode.Require : SslMode.VerifyFull;
                builder["Trust Server Certificate"] = config.TrustServerCertificate;
            }
            else
            {
                builder.SslMode = SslMode.Disable;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// The schema that holds the route's tables: the configured database,
        /// or CrateDB's <c>doc</c> when the operator left the setting blank.
        /// </summary>
        internal static string StoreSchemaOf(CrateDBConfig config)
        {
            return string.IsNullOrWhiteSpace(config.DataBase) ? DefaultSchema : config.DataBase;
        }

        /// <summary>
        /// Quote a name exactly as the operator typed it, doubling embedded
        /// quotes. The schema is taken from connection settings, not from a
        /// record, so preserving its case is what makes it match the name the
        /// store was configured with.
        /// </summary>
        internal static string QuoteExactIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Parse a boolean connector setting. A missing (or blank) setting means
        /// <c>false</c>, but an unrecognized one throws rather than silently
        /// defaulting — a typo like <c>TRUST_SERVER_CERTIFICATE=ture</c> would
        /// otherwise hide the fact that the option the operator believed they
        /// enabled is being ignored.
        /// </summary>
        internal static bool ParseBool(string key, string value)
        {
            // Blank counts as false, but whitespace around a valid value is trimmed and accepted.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (bool.TryParse(value.Trim(), out bool result))
            {
                return result;
            }

            throw new ArgumentException($"CRATEDB_CONFIG {key} must be true or false, got '{value}'.");
        }

        /// <summary>
        /// Parse the TCP connection timeout as a whole number of seconds, 1 or
        /// more. Parsed indifferent to the current culture, so a route loads
        /// identically on every node.
        /// </summary>
        internal static int ParseConnectionTimeout(string value)
        {
            // NumberStyles.None rejects signs, thousands separators, currency
            // symbols and exponents.
            if (int.TryParse(value?.Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int seconds) && seconds >= 1)
            {
                return seconds;
            }
            throw new ArgumentException(
                "CRATEDB_CONFIG CONNECTION_TIMEOUT must be a whole number of seconds (1 or more), got '" + value + "'.");
        }

        /// <summary>
        /// Parse the server port. Strict and culture-invariant for the same
        /// reason as <see cref="ParseConnectionTimeout"/>, with the valid TCP
        /// range enforced here rather than left to a cryptic connection error.
        /// </summary>
        internal static int ParsePort(string value)
        {
            // NumberStyles.None rejects signs, thousands separators, currency
            // symbols and exponents.
            if (int.TryParse(value?.Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int port) && port >= 1 && port <= 65535)
            {
                return port;
            }
            throw new ArgumentException(
                "CRATEDB_CONFIG PORT must be a whole number from 1 to 65535, got '" + value + "'.");
        }

        /// <summary>
        /// Parse the command timeout. Strict and culture-invariant like the
        /// other numeric settings. <c>0</c> means unbounded.
        /// </summary>
        internal static int ParseCommandTimeout(string value)
        {
            // Unlike the other numeric settings, no lower bound is checked; NumberStyles.None
            // already rules out negatives, so 0 is the minimum.
            if (int.TryParse(value?.Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int seconds))
            {
                return seconds;
            }
            throw new ArgumentException(
                "CRATEDB_CONFIG COMMAND_TIMEOUT must be a whole number of seconds (0 or more), got '" + value + "'.");
        }

        // Route name -> tables this node has already created for it. Static
        // and keyed by route name, not by route instance, so a rebuilt route
        // keeps the knowledge across the rebuild and does not repeat the
        // CREATE TABLE on every STORE. The undefined-table retry path forgets
        // a table that no longer exists.
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> TableRegistry = new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>();

        /// <summary>
        /// Forget the tables a handler has created, so the next write creates
        /// them again if needed. Called when the route is removed or replaced,
        /// which keeps the registry from accumulating entries for routes that
        /// no longer exist.
        /// </summary>
        public static void ForgetCreatedTables(string routeName)
        {
            if (routeName != null)
            {
                // A null route name is ignored, since the dictionary does not accept null keys.
                TableRegistry.TryRemove(routeName, out _);
            }
        }

        /// <summary>
        /// True when the route already has creation knowledge to seed.
        /// </summary>
        internal static bool HasCreatedTablesFor(string routeName)
        {
            return TableRegistry.ContainsKey(routeName);
        }

        /// <summary>
        /// Test hook: record a table as created without touching a server, so
        /// the seeding of a route that has already created tables can be
        /// exercised in isolation. Production code learns a table exists only
        /// by creating it.
        /// </summary>
        internal static void MarkTableCreatedForTests(string routeName, string table)
        {
            TableRegistry.GetOrAdd(routeName, _ => new ConcurrentDictionary<string, byte>())[table] = 0;
        }

        /// <summary>Load the connection properties from the database route's config.</summary>
        public static CrateDBConfig GetCrateDbConfig(RouteProvider route, string configType = "CRATEDB_CONFIG")
        {
            RouteConfig? configNode = route.Configs.FirstOrDefault(c => c.ConfigType == configType)
                ?? throw new Exception(configType + " not found in connector " + route.Name);

            return new CrateDBConfig
            {
                Host = RouteHandler.GetResolvedSetting(configNode.Settings, "HOST", null),
                Port = ParsePort(RouteHandler.GetResolvedSetting(configNode.Settings, "PORT", "5432")),
                DataBase = RouteHandler.GetResolvedSetting(configNode.Settings, "DATABASE", ""),
                Username = RouteHandler.GetResolvedSetting(configNode.Settings, "USERNAME", ""),
                Password = RouteHandler.GetResolvedSetting(configNode.Settings, "PASSWORD", ""),
                CommandTimeout = ParseCommandTimeout(RouteHandler.GetResolvedSetting(configNode.Settings, "COMMAND_TIMEOUT", "30")),
                ConnectionTimeout = ParseConnectionTimeout(RouteHandler.GetResolvedSetting(configNode.Settings, "CONNECTION_TIMEOUT", "15")),
                UseSsl = ParseBool("USE_SSL", RouteHandler.GetResolvedSetting(configNode.Settings, "USE_SSL", "false")),
                TrustServerCertificate = ParseBool("TRUST_SERVER_CERTIFICATE", RouteHandler.GetResolvedSetting(configNode.Settings, "TRUST_SERVER_CERTIFICATE", "false")),
                AgentQueries = AgentQuerySettings.From(route.Name,
                    key => RouteHandler.GetResolvedSetting(configNode.Settings, key, null), false)
            };
        }

        public AgentQueryAccess AgentQueries => Config.AgentQueries.Access;
        public int AgentMaxRows => Config.AgentQueries.MaxRows;

        /// <summary>
        /// Agent-only query surface. Refusal is the connector's permanent
        /// answer (<c>out_of_scope</c>), so a tool loop can never retry it.
        /// </summary>
        public Task<AgentQueryResult> RunAgentQueryAsync(string query, int maxRows, TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (AgentQueries == AgentQueryAccess.Off)
            {
                return Task.FromResult(AgentQueryResult.Refused("out_of_scope", "Connector '" + Name + "' does not allow agent queries."));
            }

            return AgentQueryRunner.RunAsync(CreateAgentConnection, SqlDialect.Postgres, readOnlyTransaction: false, query,
                Math.Min(maxRows, AgentMaxRows), AgentTimeout(timeout), cancellationToken);
        }

        public async Task<AgentQueryResult> DescribeSchemaAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            AgentQueryResult result = await AgentQueryRunner.RunAsync(CreateAgentConnection, SqlDialect.Postgres,
                readOnlyTransaction: false, AgentQueryRunner.SchemaQuery(SqlDialect.Postgres, isCrateDb: true),
                ReconnectProbeIntervalMs, AgentTimeout(timeout), cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                return result;
            }
            return result with { Rows = AgentQueryRunner.GroupSchema(result.Rows) };
        }

        private TimeSpan AgentTimeout(TimeSpan deadline)
        {
            // The agent timeout is the smaller of the command timeout and the caller's deadline,
            // but never below one second. Example: command timeout 30 and a 0.4 s deadline gives 1
            // s. A command timeout of 0 is unbounded, so the caller's deadline alone applies.
            double limit = Config.CommandTimeout == 0 ? deadline.TotalSeconds : Math.Min(Config.CommandTimeout, deadline.TotalSeconds);
            double seconds = Math.Max(1d, limit);
            return TimeSpan.FromSeconds(seconds);
        }

        private DbConnection CreateAgentConnection()
        {
            AgentQuerySettings settings = Config.AgentQueries;
            if (!string.IsNullOrEmpty(settings.ConnectionString))
            {
                return new NpgsqlConnection(settings.ConnectionString);
            }

            // Without a dedicated agent connection string, the store's host, port, schema and SSL
            // settings are reused with the agent's own credentials.
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(ConnectionString)
            {
                Username = settings.Username,
                Password = settings.Password
            };
            return new NpgsqlConnection(builder.ConnectionString);
        }

        public DbConnection CreateConnection()
        {
            return new NpgsqlConnection(ConnectionString);
        }

        public DbCommand CreateCommand(string query, DbConnection connection)
        {
            return new NpgsqlCommand(query, (NpgsqlConnection)connection);
        }

        public void Store(string tableName, string payload, Dictionary<string, ModelField> fields)
        {
            if (fields == null || !fields.Any())
            {
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "CrateDB Store", "Missing schema", $"Cannot store data in CrateDB table '{tableName}' without a schema from a model.");
                return;
            }

            // The synchronous entry point blocks on the async store, so failures inside it are
            // logged and recorded rather than thrown.
            StoreAsync(tableName, payload, fields).Wait();
        }

        public async Task StoreAsync(string tableName, string payload, Dictionary<string, ModelField> fields = null)
        {
            if (fields == null || !fields.Any())
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "CrateDB Store", "Missing schema", $"Cannot store data in CrateDB table '{tableName}' without a schema from a model.");
                return;
            }

            string jsonData = payload;
            // Payloads marked with the CLEAN: prefix are converted to standard JSON before
            // insertion; all others are passed through unchanged.
            if (payload.StartsWith("CLEAN:", StringComparison.Ordinal))
            {
                jsonData = ParameterReplacer.ConvertCleanJsonToProperJson(payload);
            }

            await CrateDbStoreAsync(tableName, jsonData, fields);
        }

        /// <summary>
        /// Insert a record, creating the table on the first write of the route.
        /// </summary>
        public async Task CrateDbStoreAsync(string table, string jsonData, Dictionary<string, ModelField> fieldType)
        {
            if (!await EnsureConnectedAsync().ConfigureAwait(false))
            {
                NoteSkippedWhileDown();
                return;
            }

            string insertQuery;
            try
            {
                // The INSERT is built before any connection is opened, so malformed or empty JSON
                // fails without touching the server.
                insertQuery = BuildInsertStatement(StoreSchemaOf(Config), table, jsonData);

                await RunWithConnectionAsync(async connection =>
                {
                    await CreateTableAsync(table, fieldType, connection).ConfigureAwait(false);
                    try
                    {
                        return await ExecuteNonQueryAsync(insertQuery, connection).ConfigureAwait(false);
                    }
                    catch (PostgresException ex) when (ex.SqlState == UndefinedTableSqlState)
                    {
                        // The table was dropped outside the route: recreate it
                        // and retry once.
                        ForgetCreatedTable(Name, table);
                        await CreateTableAsync(table, fieldType, connection).ConfigureAwait(false);
                        return await ExecuteNonQueryAsync(insertQuery, connection).ConfigureAwait(false);
                    }
                }).ConfigureAwait(false);

                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                if (IsConnectionFailure(ex))
                {
                    MarkConnectionLost();
                }

                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "CrateDB",
                    "Store Query",
                    $"STORE IN '{table}' failed on connector '{Name}': {ex.Message}").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Run a single non-query command on an open connection.
        /// </summary>
        private async Task<int> ExecuteNonQueryAsync(string sql, NpgsqlConnection connection)
        {
            await using NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Build the INSERT of a STORE IN. Values are written as SQL literals
        /// with embedded quotes doubled, and names are quoted.
        /// </summary>
        internal static string BuildInsertStatement(string schema, string table, string jsonData)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None
            };
            // DateParseHandling.None keeps date-like JSON strings as strings, so they are written
            // as text literals exactly as received rather than reformatted by the parser.
            Dictionary<string, object>? data = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData, settings);
            if (data == null || data.Count == 0)
            {
                throw new ArgumentException("The provided JSON data is null or empty.");
            }

            string columnNames = string.Join(", ", data.Keys.Select(QuoteIdentifier));
            string values = string.Join(", ", data.Values.Select(FormatLiteral));

            // The schema keeps its configured case, while the table name is folded to lower case
            // like the columns.
            return $"INSERT INTO {QuoteExactIdentifier(schema)}.{QuoteIdentifier(table)} ({columnNames}) VALUES ({values});";
        }

        private static string FormatLiteral(object? value)
        {
            return value switch
            {
                null => "NULL",
                bool b => b ? "TRUE" : "FALSE",
                int or long or decimal => Convert.ToString(value, CultureInfo.InvariantCulture)!,
                double d when double.IsFinite(d) => d.ToString("R", CultureInfo.InvariantCulture),
                float f when float.IsFinite(f) => f.ToString("R", CultureInfo.InvariantCulture),
                string s => "'" + s.Replace("'", "''") + "'",
                DateTime dt => "'" + dt.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'",
                _ => throw new ArgumentException($"Unsupported data type: {value.GetType().Name}")
            };
        }

        /// <summary>
        /// Double-quote a name lower-cased, the way CrateDB folds an unquoted
        /// identifier, doubling any quote character inside so a field name
        /// cannot terminate the identifier early.
        /// </summary>
        internal static string QuoteIdentifier(string name)
        {
            // Lower-casing means two record fields that differ only by case map to the same
            // column.
            return "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Drop this node's memory of a table so the next write creates it
        /// again.
        /// </summary>
        private static void ForgetCreatedTable(string routeName, string table)
        {
            if (TableRegistry.TryGetValue(routeName, out ConcurrentDictionary<string, byte> createdTables))
            {
                createdTables.TryRemove(table, out _);
            }
        }

        /// <summary>Whether a write failure means the CrateDB connection is gone.</summary>
        internal static bool IsConnectionFailure(Exception ex)
        {
            if (SqlTransportFailure.IsTransportFailure(ex))
            {
                return true;
            }

            Exception root = ex.GetBaseException();

            // A rejected login is treated as a lost connection as well.
            return root is PostgresException pg &&
                   (pg.SqlState == "28P01" || pg.SqlState == "28000");
        }

        public async Task CreateTableAsync(string table, Dictionary<string, ModelField> fieldType, DbConnection connection)
        {
            ConcurrentDictionary<string, byte> createdTables =
                TableRegistry.GetOrAdd(Name, _ => new ConcurrentDictionary<string, byte>());

            // The registry check happens before any SQL, so after the first successful creation a
            // STORE costs only the INSERT.
            if (createdTables.ContainsKey(table))
            {
                return;
            }

            try
            {
                using DbCommand createTableCommand = CreateCommand("", connection);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"CREATE TABLE IF NOT EXISTS {QuoteExactIdentifier(StoreSchemaOf(Config))}.{QuoteIdentifier(table)} (");
                sb.AppendLine(string.Join(", ", fieldType.Select(field =>
                    $"{QuoteIdentifier(field.Key)} {ColumnType(field.Key, field.Value)}")));
                sb.AppendLine(");");

                createTableCommand.CommandText = sb.ToString();
                await createTableCommand.ExecuteNonQueryAsync();

                // The table is recorded only after CREATE succeeds; a failed creation is logged
                // and rethrown, so the next write tries again.
                createdTables.TryAdd(table, 0);
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "CrateDB", "Create Table Query", $"Error creating table '{table}' for route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// SQL column type for a model field. Any other field type is rejected.
        /// </summary>
        internal static string ColumnType(string fieldName, ModelField field)
        {
            return field.SpecificType.Type switch
            {
                ExpressionVarHolder.KeywordType.INT => "BIGINT",
                ExpressionVarHolder.KeywordType.DOUBLE => "DOUBLE PRECISION",
                ExpressionVarHolder.KeywordType.BOOL => "BOOLEAN",
                ExpressionVarHolder.KeywordType.STRING => "TEXT",
                ExpressionVarHolder.KeywordType.TIME_STRING => "TIMESTAMP",
                _ => throw new ArgumentException($"Unsupported type {field.SpecificType.Type} for field '{fieldName}'.")
            };
        }

        /// <summary>
        /// While the connection is marked lost, probe it at most once per
        /// reconnect interval instead of leaving the route faulted.
        /// </summary>
        private async Task<bool> EnsureConnectedAsync()
        {
            if (Volatile.Read(ref _connectionLost) == 0)
            {
                return true;
            }

            long now = Environment.TickCount64;
            long nextProbe = Interlocked.Read(ref _nextReconnectProbeTicks);
            // Only the caller whose compare-exchange moves the deadline forward runs the probe;
            // concurrent callers that lose the race, or arrive before the deadline, count as
            // skipped instead of probing in parallel. Example: a probe at tick 10000 sets the next
            // allowed probe to 15000.
            if (now < nextProbe || Interlocked.CompareExchange(ref _nextReconnectProbeTicks, now + ReconnectProbeIntervalMs, nextProbe) != nextProbe)
            {
                return false;
            }

            Status.RecordReconnecting();
            var (success, message) = await TestConnectionWithMessageAsync().ConfigureAwait(false);
            // The skip counter is drained on every probe, success or failure, so each reconnect or
            // unreachable log reports only the writes skipped since the previous probe, and a
            // failed probe with nothing skipped stays silent.
            long skipped = Interlocked.Exchange(ref _skippedWhileDown, 0);
            if (success)
            {
                Volatile.Write(ref _connectionLost, 0);
                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "CrateDB",
                    "Reconnected",
                    $"Connector '{Name}' reconnected; {skipped} event(s) or STORE IN row(s) were skipped while CrateDB was unreachable.").ConfigureAwait(false);
            }
            else if (skipped > 0)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "CrateDB",
                    "Unreachable",
                    $"Connector '{Name}' skipped {skipped} event(s) or STORE IN row(s) while CrateDB was unreachable: {message}").ConfigureAwait(false);
            }

            return success;
        }

        private void NoteSkippedWhileDown()
        {
            Interlocked.Increment(ref _skippedWhileDown);
        }

        private void MarkConnectionLost()
        {
            Status.RecordDisconnected();
            Volatile.Write(ref _connectionLost, 1);
            // The reconnect probe opens a fresh connection, and pooled ones
            // must not be handed out while the server is down.
            try
            {
                using NpgsqlConnection connection = new NpgsqlConnection(ConnectionString);
                // ClearPool can throw ArgumentException for an unusable connection string; that is
                // ignored so marking the connection lost always completes.
                NpgsqlConnection.ClearPool(connection);
            }
            catch (ArgumentException)
            {
            }
            // Resetting the deadline to zero lets the very next write probe at once rather than
            // waiting a full interval after the failure.
            Interlocked.Exchange(ref _nextReconnectProbeTicks, 0);
        }

        /// <summary>Whether a query failure is one retrying can recover from.</summary>
        internal static bool IsRetryable(NpgsqlException ex)
        {
            // Timeouts are excluded even when marked transient, because retrying a command that
            // already ran out of time would double the wait without a different outcome.
            return ex.IsTransient && ex.InnerException is not TimeoutException;
        }

        public async Task<(bool Success, string Message)> TestConnectionWithMessageAsync()
        {
            // Pooling off: the probe connects directly, so no pooled socket is
            // kept open after the test.
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(ConnectionString)
            {
                Pooling = false,
                Timeout = Math.Min(Config.ConnectionTimeout, ConnectionProbeTimeoutSeconds),
                CommandTimeout = ConnectionProbeTimeoutSeconds
            };

            try
            {
                await using NpgsqlConnection connection = new NpgsqlConnection(builder.ConnectionString);
                await connection.OpenAsync().ConfigureAwait(false);

                await using NpgsqlCommand command = new NpgsqlCommand("SELECT 1", connection);
                await command.ExecuteScalarAsync().ConfigureAwait(false);

                Status.RecordConnected();
                return (true, "CrateDB connection successful.");
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                Status.RecordDisconnected();
                return (false, $"CrateDB connection to {Config.Host}:{Config.Port} failed: {ex.Message}");
            }
        }

        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            // An unknown event name throws before the connection check, so it is never counted as
            // a skipped write.
            if (!_events.TryGetValue(eventName, out DatabaseEvent dbEvent))
            {
                throw new ArgumentException($"Event '{eventName}' not found in connector '{Name}'");
            }

            if (!await EnsureConnectedAsync().ConfigureAwait(false))
            {
                NoteSkippedWhileDown();
                return;
            }

            try
            {
                string query = parameters != null
                    ? SqlParameterReplacer.ReplaceParameters(dbEvent.Query, parameters, SqlDialect.Postgres)
                    : dbEvent.Query;

                string result = await RunWithConnectionAsync(async connection =>
                {
                    IEnumerable<dynamic> rows = await connection.QueryAsync(query).ConfigureAwait(false);
                    return JsonConvert.SerializeObject(rows);
                }).ConfigureAwait(false);

                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // Resolve the topic wildcards in the DESTINATION_TOPIC
                    // from the topic that triggered the event.
                    string sourceTopicString = parameters != null && parameters.TryGetValue("source_topic", out object sourceTopic)
                        ? sourceTopic?.ToString() ?? ""
                        : "";
                    string publishTopic = TopicMapper.MapTopicWithMultipleWildcards(dbEvent.SourceTopic,
                        dbEvent.DestinationTopic, sourceTopicString);
                    StationRuntime.SendPublishOfTopic(publishTopic, result, "CrateDBHandler");
                }

                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                // A dead CrateDB session must reach the connector's connected
                // state whoever triggered the query.
                if (IsConnectionFailure(ex))
                {
                    MarkConnectionLost();
                }
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "CrateDB", "Event", $"Event '{eventName}' failed on route '{Name}': {ex.Message}").ConfigureAwait(false);
                // Optional ON_ERROR handler.
                RouteEventController.TryRunOnErrorHandler(Name, eventName, dbEvent, ex, parameters);
            }
        }

        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        public Task StartAsync()
        {
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            Status.RecordDisconnected();
            return Task.CompletedTask;
        }

        public void AddEvent(DatabaseEvent dbEvent)
        {
            if (string.IsNullOrEmpty(dbEvent.Name))
            {
                throw new ArgumentException("Event name cannot be null or empty");
            }

            if (string.IsNullOrEmpty(dbEvent.Query))
            {
                throw new ArgumentException($"Event '{dbEvent.Name}' must have a QUERY");
            }

            // A scheduled event has no caller to receive its rows, so it must publish them to a
            // topic.
            if ((dbEvent.Type == EventType.Scheduled) && (string.IsNullOrEmpty(dbEvent.DestinationTopic)))
            {
                throw new ArgumentException($"Scheduled event '{dbEvent.Name}' must have a DESTINATION_TOPIC");
            }

            // Adding an event with an existing name replaces the earlier one.
            _events[dbEvent.Name] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            if (!string.IsNullOrEmpty(eventName))
            {
                _ = _events.TryRemove(eventName, out _);
            }
        }

        /// <summary>
        /// Run an operation on a freshly opened connection, retrying it once on
        /// a replacement connection after a transient failure.
        /// </summary>
        private async Task<T> RunWithConnectionAsync<T>(Func<NpgsqlConnection, Task<T>> work)
        {
            const int reconnectAttempts = 1;
            // With one reconnect attempt the work runs at most twice; the second failure, or any
            // non-retryable one, propagates to the caller.
            for (int attempt = 0; ; attempt++)
            {
                // Open a dedicated connection per operation: Npgsql allows only one
                // in-flight command per NpgsqlConnection, so concurrent event and
                // store handlers cannot share one.
                var connection = new NpgsqlConnection(ConnectionString);
                try
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                    Status.RecordConnected();
                    // A successful open clears the lost flag directly, so a write that bypasses
                    // the probe path still restores the connected state.
                    Volatile.Write(ref _connectionLost, 0);
                    try
                    {
                        return await work(connection).ConfigureAwait(false);
                    }
                    catch (NpgsqlException ex) when (attempt < reconnectAttempts && IsRetryable(ex))
                    {
                        // A connection left half-closed by a killed network
                        // session poisons the pool, so discard the pooled
                        // sockets before retrying.
                        NpgsqlConnection.ClearPool(connection);
                        // retry on a replacement connection
                    }
                }
                finally
                {
                    await connection.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
