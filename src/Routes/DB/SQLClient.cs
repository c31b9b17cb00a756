/*
 * Stores JSON payloads as rows, runs named SQL events and serves read-only agent queries against
 * PostgreSQL, MySQL/MariaDB or SQL Server through one ADO.NET provider factory. GetSQLConfig turns
 * a route's SQL_CONFIG settings into an SQLConfig. The constructor completes its connection
 * string, builds an optional write gate and resolves the factory, and each store, query,
 * connection test and event then opens its own connection from it. Writes flatten the payload into
 * columns, create the table on first use and remember it in a name cache, with one retry for
 * dropped or concurrently created tables. Events run on timers or on demand, publish their JSON
 * result to a topic and share a RouteStatus whose disconnected state turns later events into
 * throttled reconnect probes; MySQL commands run synchronously on the thread pool while the other
 * drivers use their async APIs.
 */
using System;
using System.Data;
using Dapper;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Data.Common;
using Npgsql;
using MySql.Data.MySqlClient;
using System.Linq;
using Microsoft.Data.SqlClient;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using Serilog;
using System.Collections.Concurrent;
using System.Threading;
using ModelField = TalroTix.LOT.ModelProvider.ModelField;

namespace TalroTix.Routes.DB
{
    // Event-based SQL Connector - supports scheduled and MQTT-triggered events
    public class SQLClient : IStorableRoute, IQueryableRoute, IEventBasedRoute, IMonitoredRoute, IAgentQueryableConnector
    {
        /// <summary>
        /// Shared with the caller that built it: the constructor overwrites its ConnectionString
        /// with the completed or pool-adjusted string, and every later connection, pool clear and
        /// agent connection string reads that value.
        /// </summary>
        private readonly SQLConfig _config;
        /// <summary>
        /// Registered events by name in a plain Dictionary, so AddEvent with an existing name
        /// replaces the earlier event, and ExecuteEventAsync throws for names that are not in it.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new Dictionary<string, DatabaseEvent>();
        /// <summary>
        /// One timer per scheduled event name; StartScheduledEvent disposes any previous timer for
        /// the name before storing the new one, and StopAsync disposes and clears them all.
        /// </summary>
        private readonly Dictionary<string, Timer> _scheduledTimers = new Dictionary<string, Timer>();
        /// <summary>
        /// Token handed to the write gate while an event waits for a slot; StopAsync cancels it,
        /// and StartAsync swaps in a fresh source, and a fresh gate, once it has been cancelled.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Shared health record: writes, events and connection tests record successes, errors and
        /// connect/disconnect transitions here, and ExecuteEventAsync reads its ConnectionState to
        /// decide whether an event first has to act as a reconnect probe.
        /// </summary>
        public RouteStatus Status { get; } = new RouteStatus(20);

        public string Name { get; }

        // Cache of tables this client knows exist. Avoids running a metadata SELECT
        // against the catalog for every event.
        private readonly ConcurrentDictionary<string, byte> _knownTables =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// Resolved once in the constructor from the database type; all connections and
        /// connection-string builders come from it, so the provider cannot change for the life of
        /// the client.
        /// </summary>
        private readonly DbProviderFactory _factory;
        /// <summary>
        /// Set and cleared by StartAsync and StopAsync so repeated calls do nothing, and read by
        /// AddEvent to decide whether a new scheduled event gets its timer right away.
        /// </summary>
        private bool _isRunning;

        // Optional caps on in-flight event-triggered writes (SQLClient) — not a pool size.
        private SqlWriteGate _writeGate;

        /// <summary>
        /// Test-support: number of mirror writes shed by an active
        /// <see cref="SqlWriteQueueFullPolicy.DropOldest"/> write gate so far.
        /// </summary>
        internal long WriteQueueDroppedCount => _writeGate?.DroppedCount ?? 0;

        /// <summary>
        /// Minimum gap between reconnect attempts, so a burst of failing events against a
        /// dead database produces one probe per gap rather than one probe per event.
        /// Per client, because reconnection is per client.
        /// </summary>
        internal const int ReconnectProbeIntervalMs = 5000;
        /// <summary>
        /// Environment.TickCount64 value in milliseconds before which no reconnect probe may start;
        /// 0 means a probe is due at once, which is what MarkConnectionLost resets it to.
        /// </summary>
        private long _nextReconnectProbeTicks;

        /// <summary>
        /// Order matters: the connection string is finalized first because the write gate, the
        /// provider lookup and every later connection read _config; an unknown database type throws
        /// from GetProviderName before any provider is registered.
        /// </summary>
        public SQLClient(SQLConfig config, string name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name;

            // Build connection string if not provided
            if (string.IsNullOrEmpty(_config.ConnectionString))
            {
                // With no CONNECTION_STRING the string is assembled from SERVER, PORT, DATABASE
                // and the credentials, pool settings included; a supplied string only has the pool
                // settings merged into it.
                _config.ConnectionString = BuildConnectionString(_config);
            }
            else
            {
                _config.ConnectionString = ApplyPoolSettingsToConnectionString(_config.ConnectionString, _config);
            }

            // Create write gate if concurrency limit is configured
            _writeGate = CreateWriteGate(_config, name);

            // Database provider registration (required for .NET Core/.NET 5+)
            var providerName = GetProviderName(_config.DatabaseType);
            // GetFactory can only resolve invariant names registered in this process, so the
            // registration has to come before the lookup below.
            RegisterDatabaseProviders();
            
            try
            {
                // Any failure in this block, including the null check's own
                // InvalidOperationException, is caught below and rewrapped, so callers see one
                // InvalidOperationException naming the provider and database type, with the cause
                // as inner exception.
                _factory = DbProviderFactories.GetFactory(providerName);
                if (_factory == null)
                {
                    throw new InvalidOperationException(
                        $"Database provider '{providerName}' is not available. " +
                        $"Please ensure the required NuGet package is installed.");
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to initialize database provider '{providerName}' for database type '{_config.DatabaseType}'. " +
                    $"Error: {ex.Message}", ex);
            }

            // One SQL user across agent connectors means one lockout history, so a route
            // that sets no AGENT_QUERY_* limit at all counts against its siblings.
            var sharedLoginWarning = _config.AgentQueries?.SharedLoginWarning(name);
            // Logged fire-and-forget at warning level; construction neither waits for the log
            // write nor depends on it.
            if (sharedLoginWarning != null)
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "SQLClient",
                    $"Agent queries on route '{name}' use the connector's own login", sharedLoginWarning);
        }

        /// <summary>
        /// Registers all three drivers whatever type is configured, so one client's construction
        /// makes every provider resolvable; an ArgumentException from a repeated registration is
        /// swallowed so that building many clients does not fail here.
        /// </summary>
        private void RegisterDatabaseProviders()
        {
            // These registrations are safe to call multiple times
            try
            {
                DbProviderFactories.RegisterFactory("Npgsql", NpgsqlFactory.Instance);
            }
            catch (ArgumentException)
            {
                // Already registered
            }

            try
            {
                DbProviderFactories.RegisterFactory("MySql.Data.MySqlClient", MySqlClientFactory.Instance);
            }
            catch (ArgumentException)
            {
                // Already registered
            }

            try
            {
                DbProviderFactories.RegisterFactory("Microsoft.Data.SqlClient", SqlClientFactory.Instance);
            }
            catch (ArgumentException)
            {
                // Already registered
            }
        }

        /// <summary>
        /// Maps the case-insensitive database type to the invariant name used with
        /// DbProviderFactories; MARIADB and MYSQL share one provider, as do SQLSERVER and MSSQL,
        /// and a null type reaches the default and throws ArgumentException.
        /// </summary>
        private string GetProviderName(string databaseType)
        {
            switch (databaseType?.ToUpper())
            {
                case "POSTGRESQL":
                    return "Npgsql";
                case "MARIADB":
                    return "MySql.Data.MySqlClient"; // MySqlClientFactory also supports MariaDB
                case "MYSQL":
                    return "MySql.Data.MySqlClient";
                case "SQLSERVER":
                    return "Microsoft.Data.SqlClient";
                case "MSSQL":
                    return "Microsoft.Data.SqlClient";
                default:
                    throw new ArgumentException("Unsupported database type: " + databaseType);
            }
        }

        /// <summary>
        /// Creates a write gate from config if <c>WRITE_CONCURRENCY</c> is set, otherwise returns null.
        /// </summary>
        private static SqlWriteGate CreateWriteGate(SQLConfig config, string routeName)
        {
            // A missing or non-positive WRITE_CONCURRENCY disables the gate, and ExecuteEventAsync
            // then skips the enter and exit steps entirely. For example WRITE_CONCURRENCY=4 with
            // no WRITE_QUEUE_CAPACITY gives a gate of 4 concurrent writes with a queue capacity of
            // 1000.
            int maxConcurrency = config.WriteConcurrency ?? 0;
            if (maxConcurrency <= 0)
                return null;

            int queueCapacity = config.WriteQueueCapacity ?? 1000;
            // The policy text is parsed leniently, so a misspelled value falls back to Block with
            // a warning rather than stopping the connector.
            var policy = ParseWriteQueueFullPolicy(config.WriteQueueFullPolicy);
            // The capacity note is appended only for Block, for which the log text states the
            // capacity is ignored.
            Log.Information(
                "SQLClient: write gate enabled on connector '{Route}' (concurrency={Concurrency}, queueCapacity={Capacity}, policy={Policy}{CapacityNote})",
                routeName, maxConcurrency, queueCapacity, policy,
                policy == SqlWriteQueueFullPolicy.Block ? "; capacity ignored for block" : "");
            // A new gate for each call; StartAsync calls this again after StopAsync has disposed
            // the previous gate.
            return new SqlWriteGate(maxConcurrency, queueCapacity, policy, routeName);
        }

        /// <summary>
        /// Case-insensitive and trimmed, accepting underscore, hyphen and joined spellings for each
        /// drop policy, with "wait" and "backpressure" as aliases of Block. Blank input returns
        /// Block silently; an unknown word returns Block after a warning.
        /// </summary>
        private static SqlWriteQueueFullPolicy ParseWriteQueueFullPolicy(string raw)
        {
            var text = raw?.Trim();
            if (string.IsNullOrWhiteSpace(text))
                return SqlWriteQueueFullPolicy.Block;
            switch (text.ToLowerInvariant())
            {
                case "drop_oldest":
                case "drop-oldest":
                case "dropoldest":
                    return SqlWriteQueueFullPolicy.DropOldest;
                case "drop_newest":
                case "drop-newest":
                case "dropnewest":
                    return SqlWriteQueueFullPolicy.DropNewest;
                case "block":
                case "wait":
                case "backpressure":
                    return SqlWriteQueueFullPolicy.Block;
                default:
                    Log.Warning("SQLClient: unknown WRITE_QUEUE_FULL_POLICY '{Raw}'; using block", raw);
                    return SqlWriteQueueFullPolicy.Block;
            }
        }

        /// <summary>
        /// Merges <c>MAX_POOL_SIZE</c> / <c>MIN_POOL_SIZE</c> / lifetimes into a raw
        /// ADO.NET connection string (used when <c>CONNECTION_STRING</c> is set on the connector).
        /// Returns the original string if provider parsing fails.
        /// </summary>
        internal static string ApplyPoolSettingsToConnectionString(string connectionString, SQLConfig config)
        {
            // A null config or an empty string passes through untouched, as does any database type
            // outside the three families; only values the config actually sets are written, so
            // keys already in the string survive unless overridden.
            if (config == null || string.IsNullOrEmpty(connectionString))
                return connectionString;

            // Invariant upper-casing lets "mariadb", "MsSql" and similar spellings match
            // regardless of the current culture.
            var type = config.DatabaseType?.ToUpperInvariant();
            try
            {
                switch (type)
                {
                    case "POSTGRESQL":
                    {
                        // Parsed through the provider's own builder; a key it rejects throws and
                        // is caught below, returning the input unchanged. Example:
                        // "Host=db;Username=u" with MAX_POOL_SIZE=50 comes back with Host and
                        // Username kept and the pool maximum set to 50. CONNECTION_IDLE_LIFETIME
                        // is applied only in this branch.
                        var builder = new NpgsqlConnectionStringBuilder(connectionString);
                        if (config.MaxPoolSize.HasValue) builder.MaxPoolSize = config.MaxPoolSize.Value;
                        if (config.MinPoolSize.HasValue) builder.MinPoolSize = config.MinPoolSize.Value;
                        if (config.ConnectionIdleLifetimeSeconds.HasValue)
                            builder.ConnectionIdleLifetime = config.ConnectionIdleLifetimeSeconds.Value;
                        if (config.ConnectionLifetimeSeconds.HasValue)
                            builder.ConnectionLifetime = config.ConnectionLifetimeSeconds.Value;
                        return builder.ConnectionString;
                    }
                    case "MARIADB":
                    case "MYSQL":
                    {
                        var builder = new MySqlConnectionStringBuilder(connectionString);
                        // GetSQLConfig's setting parsers reject negative values, so for configs
                        // built there these uint casts receive non-negative ints.
                        if (config.MaxPoolSize.HasValue) builder.MaximumPoolSize = (uint)config.MaxPoolSize.Value;
                        if (config.MinPoolSize.HasValue) builder.MinimumPoolSize = (uint)config.MinPoolSize.Value;
                        // MariaDB/MySQL has no idle timeout in this builder; ConnectionLifeTime maps to max lifetime
                        if (config.ConnectionLifetimeSeconds.HasValue)
                            builder.ConnectionLifeTime = (uint)config.ConnectionLifetimeSeconds.Value;
                        return builder.ConnectionString;
                    }
                    case "SQLSERVER":
                    case "MSSQL":
                    {
                        // SqlConnectionStringBuilder throws for keywords it does not support,
                        // which lands in the catch below and leaves the string exactly as
                        // supplied.
                        var builder = new SqlConnectionStringBuilder(connectionString);
                        if (config.MaxPoolSize.HasValue) builder.MaxPoolSize = config.MaxPoolSize.Value;
                        if (config.MinPoolSize.HasValue) builder.MinPoolSize = config.MinPoolSize.Value;
                        // SqlServer maps ConnectionLifetimeSeconds to "Load Balance Timeout" (routing affinity).
                        if (config.ConnectionLifetimeSeconds.HasValue)
                            builder.LoadBalanceTimeout = config.ConnectionLifetimeSeconds.Value;
                        return builder.ConnectionString;
                    }
                    default:
                        // An unknown type returns the input without pool settings; GetProviderName
                        // then rejects that type during construction anyway.
                        return connectionString;
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning and the unmodified string is returned, so a pool setting
                // that cannot be applied does not stop the connector from starting.
                Log.Warning(ex,
                    "SQLClient: could not apply pool settings to CONNECTION_STRING; leaving it unchanged");
                return connectionString;
            }
        }

        /// <summary>
        /// Dispatches on the case-insensitive type to a dialect-specific builder; unsupported types
        /// throw ArgumentException during construction.
        /// </summary>
        private string BuildConnectionString(SQLConfig config)
        {
            switch (config.DatabaseType?.ToUpper())
            {
                case "POSTGRESQL":
                    return BuildPostgreSqlConnectionString(config);
                case "MARIADB":
                case "MYSQL":
                    return BuildMySqlConnectionString(config);
                case "SQLSERVER":
                case "MSSQL":
                    return BuildSqlServerConnectionString(config);
                default:
                    throw new ArgumentException("Unsupported database type: " + config.DatabaseType);
            }
        }

        /// <summary>
        /// Built through NpgsqlConnectionStringBuilder, which handles quoting of the values it is
        /// given; both timeouts are in seconds, and pool settings are merged last through the
        /// shared helper.
        /// </summary>
        internal static string BuildPostgreSqlConnectionString(SQLConfig config)
        {
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = config.Server,
                Port = config.Port,
                Database = config.Database,
                Username = config.Username,
                Password = config.Password,
                Timeout = config.ConnectionTimeout,
                CommandTimeout = config.CommandTimeout
            };

            if (config.UseSsl)
            {
                // With TLS on, TRUST_SERVER_CERTIFICATE chooses between an encrypted connection
                // with the trust flag set (Require) and full verification of certificate chain and
                // host name (VerifyFull); with TLS off the driver is told not to use it.
                builder.SslMode = config.TrustServerCertificate ? SslMode.Require : SslMode.VerifyFull;
                builder["Trust Server Certificate"] = config.TrustServerCertificate;
            }
            else
            {
                builder.SslMode = SslMode.Disable;
            }

            // Pool settings go through the same merge used for supplied connection strings, so
            // both paths apply them the same way.
            return ApplyPoolSettingsToConnectionString(builder.ConnectionString, config);
        }

        /// <summary>
        /// Assembled by joining "key=value" pairs with semicolons rather than through a builder, as
        /// the other two families do; each value is inserted as given.
        /// </summary>
        private string BuildSqlServerConnectionString(SQLConfig config)
        {
            var connectionParts = new List<string>
            {
                $"Server={config.Server},{config.Port}",
                $"Database={config.Database}",
                $"User Id={config.Username}",
                $"Password={config.Password}",
                $"Connection Timeout={config.ConnectionTimeout}",
                $"Command Timeout={config.CommandTimeout}"
            };

            if (config.UseSsl)
            {
                connectionParts.Add("Encrypt=true");
                if (config.TrustServerCertificate)
                {
                    connectionParts.Add("TrustServerCertificate=true");
                }
            }
            else
            {
                connectionParts.Add("Encrypt=false");
            }

            if (config.MaxPoolSize.HasValue)
                connectionParts.Add($"Max Pool Size={config.MaxPoolSize.Value}");
            if (config.MinPoolSize.HasValue)
                connectionParts.Add($"Min Pool Size={config.MinPoolSize.Value}");
            if (config.ConnectionLifetimeSeconds.HasValue)
                connectionParts.Add($"Load Balance Timeout={config.ConnectionLifetimeSeconds.Value}");

            // Example: server db1, port 1433, database plant, TLS on with trust, timeouts of 30
            // and MAX_POOL_SIZE 20 yield "Server=db1,1433;Database=plant;User
            // Id=...;Password=...;Connection Timeout=30;Command
            // Timeout=30;Encrypt=true;TrustServerCertificate=true;Max Pool Size=20".
            return string.Join(";", connectionParts);
        }

        internal static string BuildMySqlConnectionString(SQLConfig config)
        {
            // The checked casts turn a negative PORT or timeout into an OverflowException instead
            // of a huge unsigned value. The utf8mb4 character set matches the table charset
            // CreateTableAsync pins, and public-key retrieval is allowed only when TLS is off.
            var builder = new MySqlConnectionStringBuilder
            {
                Server = config.Server,
                Port = checked((uint)config.Port),
                Database = config.Database,
                UserID = config.Username,
                Password = config.Password,
                ConnectionTimeout = checked((uint)config.ConnectionTimeout),
                DefaultCommandTimeout = checked((uint)config.CommandTimeout),
                SslMode = config.UseSsl ? MySqlSslMode.Required : MySqlSslMode.Disabled,
                AllowPublicKeyRetrieval = !config.UseSsl,
                ConvertZeroDateTime = true,
                CharacterSet = "utf8mb4"
            };

            // Pool settings are set on this builder directly rather than through
            // ApplyPoolSettingsToConnectionString, again with checked casts.
            if (config.MaxPoolSize.HasValue)
                builder.MaximumPoolSize = checked((uint)config.MaxPoolSize.Value);
            if (config.MinPoolSize.HasValue)
                builder.MinimumPoolSize = checked((uint)config.MinPoolSize.Value);
            if (config.ConnectionLifetimeSeconds.HasValue)
                builder.ConnectionLifeTime = checked((uint)config.ConnectionLifetimeSeconds.Value);

            return builder.ConnectionString;
        }

        /// <summary>
        /// Synchronous wrapper over StoreAsync. Its catch repeats StoreAsync's duplicate-table
        /// recovery: it marks the table as known, opens a fresh connection and inserts the
        /// flattened payload directly, with no existence check or CREATE.
        /// </summary>
        public void Store(string tableName, string payload, Dictionary<string, ModelField> fields)
        {
            try
            {
                // First try to store the data
                this.StoreAsync(tableName, payload, fields).Wait();
            }
            catch (Exception ex)
            {
                // If it's a duplicate error, try to repair by checking table existence and recreating if needed
                if (ex.Message.Contains("42P07") || 
                    (ex.Message.Contains("relation") && ex.Message.Contains("already exists")))
                {
                    // Caching the name first means later StoreAsync calls for this table skip the
                    // existence query as well.
                    _knownTables.TryAdd(tableName, 0);

                    // Create a new connection for the retry
                    using (var connection = _factory.CreateConnection())
                    {
                        connection.ConnectionString = _config.ConnectionString;
                        connection.Open();
                        
                        // Convert payload to normalized data (flatten JSON objects first)
                        var jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                        var flattenedData = FlattenJsonObject(jsonData, "");
                        
                        // Normalize key names (dots to underscores)
                        var normalizedData = new Dictionary<string, object>();
                        foreach (var kvp in flattenedData)
                        {
                            var normalizedKey = kvp.Key.Replace(".", "_");
                            normalizedData[normalizedKey] = kvp.Value;
                        }
                        
                        // A payload that flattens to no keys inserts nothing and still returns
                        // normally.
                        if (normalizedData.Count == 0)
                        {
                            return;
                        }
                        
                        var sql = InsertSql(tableName, normalizedData.Keys);

                        // Values are bound as @p0, @p1, ... in key order; see InsertSql.
                        connection.Execute(sql, InsertParameters(normalizedData), commandTimeout: _config.CommandTimeout);
                    }
                    return;
                }
                
                // Otherwise, re-throw the original exception
                throw;
            }
        }

        /// <summary>
        /// Writes one payload as one row. Steps in order: convert a CLEAN: payload, open a
        /// connection, ensure the table (creating it from the flattened model fields), flatten and
        /// normalize the payload, then INSERT. A cached table that has since been dropped gets one
        /// recreate-and-retry, a duplicate-table failure gets one plain re-insert, and any other
        /// failure is recorded on Status, classified and rethrown.
        /// </summary>
        public async Task StoreAsync(string tableName, string payload, Dictionary<string, ModelField> fields)
        {
            try
            {
                // Check if payload is new clean JSON format and convert it
                string processedPayload = payload;
                // Ordinal comparison, so only the exact upper-case prefix triggers the conversion.
                if (payload.StartsWith("CLEAN:", StringComparison.Ordinal))
                {
                    processedPayload = ParameterReplacer.ConvertCleanJsonToProperJson(payload);
                }

                using (var connection = _factory.CreateConnection())
                {
                    connection.ConnectionString = _config.ConnectionString;
                                              await connection.OpenAsync();
                    // Recorded as soon as Open succeeds and before any table or insert work, so a
                    // reachable server counts as connected even when the write then fails on its
                    // data.
                    Status.RecordConnected();
                    
                    // Flatten nested fields if provided
                    Dictionary<string, ModelField> flattenedFields = null;
                    if (fields != null)
                    {
                        // A null fields argument stays null for table creation, which then creates
                        // only the id and timestamp columns.
                        flattenedFields = FlattenModelFields(fields);
                    }

                    // Check if table exists, create if not
                    await EnsureTableExistsAsync(tableName, flattenedFields, connection);

                    // Parse and flatten the payload
                    var jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(processedPayload);
                    // Newtonsoft deserializes nested objects as JObject and arrays as JArray,
                    // which is what FlattenJsonObject looks for. Example:
                    // {"temp":21,"loc":{"site":"A"}} becomes the keys temp and loc_site.
                    var flattenedData = FlattenJsonObject(jsonData, "");
                    
                    // Normalize key names (dots to underscores)
                    var normalizedData = new Dictionary<string, object>();
                    foreach (var kvp in flattenedData)
                    {
                        // Only dots already inside a key are affected, because flattening joins
                        // levels with underscores; a key "a.b" becomes column a_b, the same name
                        // CreateTableAsync derives from a model field "a.b".
                        var normalizedKey = kvp.Key.Replace(".", "_");
                        normalizedData[normalizedKey] = kvp.Value;
                    }
                    
                    // Returning here skips Status.RecordSuccess as well as the INSERT.
                    if (normalizedData.Count == 0)
                    {
                        return;
                    }

                    // The column list comes from this dictionary's Keys and InsertParameters walks
                    // its Values, so column i and @pi line up as long as the dictionary is not
                    // changed in between.
                    var sql = InsertSql(tableName, normalizedData.Keys);
                    try
                    {
                        // On MySQL the statement runs synchronously on the thread pool inside
                        // ExecuteSqlAsync; the command timeout is COMMAND_TIMEOUT in seconds.
                        await ExecuteSqlAsync(connection, sql, InsertParameters(normalizedData), commandTimeout: _config.CommandTimeout);
                    }
                    catch (Exception ex) when (IsMissingTable(ex) && _knownTables.TryRemove(tableName, out _))
                    {
                        // Stale cache entry: the table was dropped out from under us. Recreate
                        // and retry once. Only entered when an evicted entry existed and the
                        // eviction just won, so a concurrent missing-table error degrades to a
                        // single no-op recreate rather than a retry storm.
                        Log.Warning("SQLClient: table '{Table}' on connector '{Route}' no longer exists; recreating it", tableName, Name);
                        await EnsureTableExistsAsync(tableName, flattenedFields, connection);
                        await ExecuteSqlAsync(connection, sql, InsertParameters(normalizedData), commandTimeout: _config.CommandTimeout);
                    }
                    // Reached only after the INSERT, first try or retry, succeeded.
                    Status.RecordSuccess();
                }
            }
            catch (Exception ex)
            {
                // If it's a duplicate error, try to repair by checking table existence and recreating if needed
                if (ex.Message.Contains("42P07") || 
                    (ex.Message.Contains("relation") && ex.Message.Contains("already exists")))
                {
                    // The table evidently exists, so it is cached before the retry, and the retry
                    // goes straight to INSERT without a CREATE.
                    _knownTables.TryAdd(tableName, 0);

                    // Create a new connection for the retry
                    using (var connection = _factory.CreateConnection())
                    {
                        connection.ConnectionString = _config.ConnectionString;
                        // A new connection is needed because the one used above was disposed when
                        // the exception left its using block.
                        await connection.OpenAsync();
                        
                        // Convert payload to normalized data (flatten JSON objects first)
                        var jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                        var flattenedData = FlattenJsonObject(jsonData, "");
                        
                        // Normalize key names (dots to underscores)
                        var normalizedData = new Dictionary<string, object>();
                        foreach (var kvp in flattenedData)
                        {
                            var normalizedKey = kvp.Key.Replace(".", "_");
                            normalizedData[normalizedKey] = kvp.Value;
                        }
                        
                        if (normalizedData.Count == 0)
                        {
                            return;
                        }
                        
                        var sql = InsertSql(tableName, normalizedData.Keys);

                        await ExecuteSqlAsync(connection, sql, InsertParameters(normalizedData), commandTimeout: _config.CommandTimeout);
                    }
                    return;
                }
                
                // Every failure other than a duplicate table ends here: the error is recorded, a
                // transport failure flips the route to disconnected and clears the driver pool, a
                // query or data error leaves the connection state alone, and the exception is
                // rethrown to the caller.
                Status.RecordError(ex);
                if (SqlTransportFailure.IsTransportFailure(ex))
                    MarkConnectionLost();
                else
                    Log.Warning("SQLClient: store failed on connector '{Route}' but connection kept (query/data error): {Error}", Name, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// True when this connector talks to MySQL or MariaDB; its database calls then run
        /// synchronously on the thread pool.
        /// </summary>
        private bool UsesMySqlData => Dialect == SqlDialect.MySql;

        /// <summary>
        /// These three helpers choose per call between a synchronous Dapper call on the thread pool
        /// for MySQL/MariaDB and Dapper's async API for the other drivers, so callers await either
        /// way.
        /// </summary>
        private Task<IEnumerable<object>> QueryRowsAsync(DbConnection connection, string sql)
        {
            return UsesMySqlData
                ? Task.Run(() => connection.Query<object>(sql))
                : connection.QueryAsync<object>(sql);
        }

        private Task<int> ExecuteSqlAsync(DbConnection connection, string sql, object parameters, int? commandTimeout = null)
        {
            return UsesMySqlData
                ? Task.Run(() => connection.Execute(sql, parameters, commandTimeout: commandTimeout))
                : connection.ExecuteAsync(sql, parameters, commandTimeout: commandTimeout);
        }

        /// <summary>
        /// Returns 0 when the query yields no row, since QueryFirstOrDefault falls back to the
        /// default int.
        /// </summary>
        private Task<int> QueryCountAsync(DbConnection connection, string sql)
        {
            return UsesMySqlData
                ? Task.Run(() => connection.QueryFirstOrDefault<int>(sql))
                : connection.QueryFirstOrDefaultAsync<int>(sql);
        }

        /// <summary>
        /// Boolean view of the connection test; it does not throw, because the message variant
        /// catches every exception.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            var (connected, _) = await TestConnectionWithMessageAsync();
            return connected;
        }

        /// <summary>
        /// UI-facing connect test: never throws, returns a human-readable failure message
        /// (notably when the broker process runs in invariant-globalization mode and the
        /// SQL Server data access has no working locale data).
        /// </summary>
        public async Task<(bool Connected, string Message)> TestConnectionWithMessageAsync()
        {
            // Opens a fresh connection and runs SELECT 1 with COMMAND_TIMEOUT; success records
            // Connected, which is also how a successful reconnect probe moves Status out of
            // Reconnecting.
            try
            {
                using (var connection = _factory.CreateConnection())
                {
                    connection.ConnectionString = _config.ConnectionString;
                                                                  await connection.OpenAsync();
                    Status.RecordConnected();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT 1";
                        command.CommandTimeout = _config.CommandTimeout;

                        // MySQL/MariaDB: run the synchronous call on the thread pool
                        if (UsesMySqlData)
                        {
                            await Task.Run(() => command.ExecuteScalar());
                        }
                        else
                        {
                            await command.ExecuteScalarAsync();
                        }
                        return (true, "Database connection successful.");
                    }
                }
            }
            catch (Exception ex)
            {
                // The process's invariant-globalization flag is passed in so the message can
                // explain the SQL Server culture failure.
                var description = DescribeConnectionFailure(_config.DatabaseType, ex, ProcessGlobalization.IsInvariantMode);
                // The raw exception is recorded unless DescribeConnectionFailure rewrote the
                // message; then a NotSupportedException carrying the readable text wraps it, so
                // Status shows the same text the caller receives.
                Status.RecordError(description == ex.Message
                    ? ex
                    : new NotSupportedException(description, ex));
                // Recording Disconnected here means a failed reconnect probe drops Status from
                // Reconnecting back to Disconnected until the next probe window opens.
                Status.RecordDisconnected();
                // Fire-and-forget, so the returned result does not wait on logging.
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "SQLClient",
                    "Connection test failed for route '" + Name + "'", "{Message}", description);
                return (false, description);
            }
        }

        /// <summary>
        /// Turns a driver failure into something a human can act on. In .NET
        /// globalization-invariant mode the SQL Server driver cannot resolve a culture and
        /// fails with a cryptic <see cref="NotSupportedException"/>.
        /// </summary>
        internal static string DescribeConnectionFailure(string databaseType, Exception ex, bool invariantMode)
        {
            // Static and free of side effects: it returns the replacement text only when all three
            // conditions hold (invariant mode, a NotSupportedException and a SQL Server type). The
            // same exception from a PostgreSQL connector returns ex.Message unchanged.
            var type = databaseType?.ToUpperInvariant();
            var likelyInvariantCultureFailure = invariantMode && ex is NotSupportedException
                && (type == "SQLSERVER" || type == "MSSQL");
            if (likelyInvariantCultureFailure)
            {
                return "SQL Server connector unavailable: this broker process runs in .NET "
                    + "globalization-invariant mode, which Microsoft.Data.SqlClient does not support. "
                    + "Unset DOTNET_SYSTEM_GLOBALIZATION_INVARIANT and make sure the host has ICU "
                    + "installed (libicu on Linux).";
            }
            return ex.Message;
        }

        /// <summary>
        /// Entry point with an optional model. With fields it flattens them and stores through
        /// Store; without, it builds one STRING-typed field per flattened payload key, so a table
        /// it creates gets TEXT columns (NVARCHAR(MAX) on SQL Server). Success returns true, and
        /// every failure is rethrown wrapped in an Exception with a fixed message prefix.
        /// </summary>
        public async Task<bool> StoreDataAsync(string payload, string tableName = null, Dictionary<string, ModelField> modelFields = null)
        {
            try
            {
                // A null table name writes to default_table; an empty string is passed through as
                // it is.
                var finalTableName = tableName ?? "default_table";
                
                // An empty model dictionary takes the untyped path, the same as null.
                if (modelFields != null && modelFields.Any())
                {
                    // Use typed field information for creating tables
                    var flattenedFields = FlattenModelFields(modelFields);
                    Store(finalTableName, payload, flattenedFields);
                }
                else
                {
                    // Parse the JSON payload and create basic field definitions on-the-fly
                    var jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                    var flattenedData = FlattenJsonObject(jsonData, "");

                    // Create basic field definitions from the data
                    var basicFields = new Dictionary<string, ModelField>();
                    foreach (var kvp in flattenedData)
                    {
                        // Keys here are the flattened payload keys; CreateTableAsync converts any
                        // dots in them to underscores when naming columns.
                        basicFields[kvp.Key] = new ModelField
                        {
                            Name = kvp.Key,
                            SpecificType = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.STRING, "")
                        };
                    }
                    
                    // Re-serialize the flattened data
                    var flattenedPayload = Newtonsoft.Json.JsonConvert.SerializeObject(flattenedData);
                    // The payload is re-serialized already flat, so the flattening inside
                    // StoreAsync finds no nested objects and keeps the keys as they are.
                    Store(finalTableName, flattenedPayload, basicFields);
                }
                
                return true;
            }
            catch (Exception stex)
            {
                // The wrapper keeps the cause as InnerException; callers that match on exception
                // type or SQL error codes have to look there.
                throw new Exception("Failed to store data asynchronously: " + stex.Message, stex);
            }
        }

        /// <summary>
        /// Flattens nested objects into one level by joining keys with underscores and turns arrays
        /// into compact JSON strings; JObject and JArray cover Newtonsoft's output, Dictionary and
        /// List cover callers passing CLR collections. Example: {"a":{"b":1},"c":[1,2]} becomes
        /// {"a_b":1,"c":"[1,2]"}. data must not be null, as the loop does not check it.
        /// </summary>
        private Dictionary<string, object> FlattenJsonObject(Dictionary<string, object> data, string prefix = "")
        {
            var result = new Dictionary<string, object>();

            foreach (var kvp in data)
            {
                // Keys from different paths can collide: {"a_b":1,"a":{"b":2}} yields a single
                // a_b, and the value written last in enumeration order wins because result is
                // assigned by key.
                var key = string.IsNullOrEmpty(prefix) ? kvp.Key : $"{prefix}_{kvp.Key}";
                
                // ToObject turns the JObject into a dictionary whose nested values are again
                // JObject or JArray, so the recursion reaches every depth.
                if (kvp.Value is JObject jObj)
                {
                    // Recursively flatten nested JSON objects
                    var nestedDict = jObj.ToObject<Dictionary<string, object>>();
                    var flattenedNested = FlattenJsonObject(nestedDict, key);
                    foreach (var nestedKvp in flattenedNested)
                    {
                        // Nested keys already carry the full prefix, so they are copied as they
                        // are.
                        result[nestedKvp.Key] = nestedKvp.Value;
                    }
                }
                else if (kvp.Value is JArray jArr)
                {
                    // Convert array to JSON string
                    result[key] = jArr.ToString(Newtonsoft.Json.Formatting.None);
                }
                else if (kvp.Value is Dictionary<string, object> dict)
                {
                    // Recursively flatten nested dictionaries
                    var flattenedNested = FlattenJsonObject(dict, key);
                    foreach (var nestedKvp in flattenedNested)
                    {
                        result[nestedKvp.Key] = nestedKvp.Value;
                    }
                }
                else if (kvp.Value is List<object> list)
                {
                    // Convert lists to JSON string
                    result[key] = JsonConvert.SerializeObject(list);
                }
                else
                {
                    // Keep primitive values as is
                    result[key] = kvp.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Flattens nested model fields into leaf fields keyed by their full dotted path, so a
        /// field "loc" with child "site" becomes key and Name "loc.site". Each leaf is a new
        /// ModelField copying the source's properties with IsNested forced to false, and the source
        /// fields are not assigned to.
        /// </summary>
        private Dictionary<string, ModelField> FlattenModelFields(Dictionary<string, ModelField> fields, string prefix = "")
        {
            var result = new Dictionary<string, ModelField>();

            foreach (var kvp in fields)
            {
                // Dots here, unlike the underscore in FlattenJsonObject; CreateTableAsync and the
                // payload normalization both turn dots into underscores, so the two paths arrive
                // at the same column name.
                var key = string.IsNullOrEmpty(prefix) ? kvp.Key : $"{prefix}.{kvp.Key}";
                var field = kvp.Value;

                // A field marked nested but without children is kept as a leaf and gets a column
                // of its own.
                if (field.IsNested && field.Fields != null && field.Fields.Any())
                {
                    // Recursively flatten nested fields
                    var flattenedNested = FlattenModelFields(field.Fields, key);
                    foreach (var nestedKvp in flattenedNested)
                    {
                        result[nestedKvp.Key] = nestedKvp.Value;
                    }
                }
                else
                {
                    // Keep non-nested fields as is
                    var flattenedField = new ModelField
                    {
                        Name = key,
                        Description = field.Description,
                        SpecificType = field.SpecificType,
                        Value = field.Value,
                        MappedTopic = field.MappedTopic,
                        IsNested = false,
                        IsCollection = field.IsCollection,
                        IsDeclaredField = field.IsDeclaredField,
                        DeclaredModelName = field.DeclaredModelName,
                        isUsedInTrigger = field.isUsedInTrigger,
                        isTypeScripted = field.isTypeScripted
                    };
                    // A later entry with the same path overwrites an earlier one.
                    result[key] = flattenedField;
                }
            }

            return result;
        }

        #region IQueryableRoute Implementation

        /// <summary>
        /// Builds SELECT &lt;columns&gt; FROM &lt;target&gt; with an optional WHERE and returns all
        /// rows as a JSON array. Column names are wrapped in double quotes with embedded quotes
        /// doubled; targetName and whereClause go into the SQL text exactly as given.
        /// </summary>
        public async Task<string> QueryAsync(string targetName, string whereClause, List<string> columns = null)
        {
            using (var connection = _factory.CreateConnection())
            {
                connection.ConnectionString = _config.ConnectionString;
                await connection.OpenAsync();

                // Build query with selected columns
                var selectClause = columns != null && columns.Any()
                    ? string.Join(", ", columns.Select(c => $"\"{c.Replace("\"", "\"\"", StringComparison.Ordinal)}\""))
                    : "*";

                // No column list, or an empty one, selects *.
                var sql = $"SELECT {selectClause} FROM {targetName}";

                if (!string.IsNullOrWhiteSpace(whereClause))
                {
                    sql += $" WHERE {whereClause}";
                }

                // Dapper returns each row as a dynamic object keyed by column name, which Json.NET
                // serializes as one JSON object per row.
                IEnumerable<object> result = await QueryRowsAsync(connection, sql);

                return JsonConvert.SerializeObject(result);
            }
        }

        /// <summary>
        /// Runs SELECT * on tableName with an optional WHERE clause taken as given and returns the
        /// rows as a JSON array in the same shape as QueryAsync.
        /// </summary>
        public async Task<string> QueryDataAsync(string modelName, string tableName, string whereClause)
        {
            using (var connection = _factory.CreateConnection())
            {
                connection.ConnectionString = _config.ConnectionString; 
                await connection.OpenAsync();

                string sql = $"SELECT * FROM {tableName}";
                
                if (!string.IsNullOrWhiteSpace(whereClause))
                {
                    sql += $" WHERE {whereClause}";
                }

                IEnumerable<object> rows = await QueryRowsAsync(connection, sql);
                
                // Serialize result to JSON string
                return JsonConvert.SerializeObject(rows);
            }
        }

        #endregion

        #region IAgentQueryableConnector

        /// <summary>
        /// Configured access for agent queries. Always <see cref="AgentQueryAccess.Off"/>
        /// unless the connector sets <c>AGENT_QUERY_ACCESS</c> to something more.
        /// </summary>
        public AgentQueryAccess AgentQueries => _config.AgentQueries.Access;

        /// <summary>
        /// Upper bound for any agent result; RunAgentQueryAsync uses the smaller of this and the
        /// caller's request.
        /// </summary>
        public int AgentMaxRows => _config.AgentQueries.MaxRows;

        /// <summary>
        /// Derived from the configured database type on every read; it drives the MySQL thread-pool
        /// path, identifier quoting and the agent runner.
        /// </summary>
        private SqlDialect Dialect => SqlParameterReplacer.DialectOf(_config.DatabaseType);

        /// <summary>
        /// Runs a statement for an agent. Refuses before anything else when the connector
        /// does not allow agent queries at all. Otherwise the connection is opened
        /// read-only and the statement is classified, checked against the scope and given
        /// its timeout. The raw result from <see cref="ExecuteCustomQueryAsync"/> is
        /// never returned from this method.
        /// </summary>
        public Task<AgentQueryResult> RunAgentQueryAsync(string query, int maxRows, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Checked before any connection is created, so a connector with agent access off never
            // opens a database connection for an agent.
            if (AgentQueries == AgentQueryAccess.Off)
                return Task.FromResult(AgentQueryResult.Refused("out_of_scope",
                    $"Connector '{Name}' does not allow agent queries."));
            // Example: a request for 5000 rows on a connector capped at 500 runs with 500.
            // AgentTimeout takes the smaller of the deadline and COMMAND_TIMEOUT with a floor of
            // one second: a 10 s deadline with COMMAND_TIMEOUT 30 gives 10 s, and COMMAND_TIMEOUT
            // 0 uses the deadline alone. The runner gets a delegate returning an unopened agent
            // connection.
            return AgentQueryRunner.RunAsync(
                CreateAgentConnection, Dialect, AgentQueryRunner.HasReadOnlyTransactions(Dialect, isCrateDb: false),
                query, Math.Min(maxRows, AgentMaxRows), AgentTimeout(timeout), cancellationToken);
        }

        public async Task<AgentQueryResult> DescribeSchemaAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (AgentQueries == AgentQueryAccess.Off)
                return AgentQueryResult.Refused("out_of_scope",
                    $"Connector '{Name}' does not allow agent queries.");
            // Runs the dialect's schema query through the same read-only runner as agent queries,
            // then regroups the rows with GroupSchema only when the run succeeded; refusals and
            // failures are returned unchanged.
            var result = await AgentQueryRunner.RunAsync(
                CreateAgentConnection, Dialect, AgentQueryRunner.HasReadOnlyTransactions(Dialect, isCrateDb: false),
                AgentQueryRunner.SchemaQuery(Dialect, isCrateDb: false), ReconnectProbeIntervalMs,
                AgentTimeout(timeout), cancellationToken);
            return result.Success
                ? result with { Rows = AgentQueryRunner.GroupSchema(result.Rows) }
                : result;
        }

        /// <summary>
        /// The tighter of the agent deadline and this connector's own
        /// <c>COMMAND_TIMEOUT</c>. The driver timeout is what really stops a runaway
        /// statement; the runner's cancellation is a backstop behind it.
        /// </summary>
        private TimeSpan AgentTimeout(TimeSpan deadline)
            => TimeSpan.FromSeconds(Math.Max(1, _config.CommandTimeout == 0 ? deadline.TotalSeconds : Math.Min(_config.CommandTimeout, deadline.TotalSeconds)));

        /// <summary>
        /// Returns the connection unopened; a provider that yields null fails with a message naming
        /// the connector.
        /// </summary>
        private DbConnection CreateAgentConnection()
        {
            var connection = _factory.CreateConnection()
                ?? throw new InvalidOperationException($"Connector '{Name}' could not create a database connection.");
            connection.ConnectionString = AgentConnectionString();
            return connection;
        }

        /// <summary>
        /// The connection to use for agent queries: the dedicated read-only role's own
        /// <c>AGENT_QUERY_CONNECTION_STRING</c> when set, otherwise the connector's
        /// connection string with only the credentials overridden.
        /// </summary>
        private string AgentConnectionString()
        {
            // Precedence: a dedicated agent connection string wins outright; without one and
            // without an agent username the connector's own string and login are used; otherwise
            // the connector's string is reparsed and only user and password are replaced.
            var settings = _config.AgentQueries;
            if (!string.IsNullOrEmpty(settings.ConnectionString))
                return settings.ConnectionString;
            if (string.IsNullOrEmpty(settings.Username)) return _config.ConnectionString;

            var builder = _factory.CreateConnectionStringBuilder()
                ?? throw new InvalidOperationException($"Connector '{Name}' cannot build an agent connection string.");
            builder.ConnectionString = _config.ConnectionString;
            builder[Dialect == SqlDialect.SqlServer ? "User ID"
                : Dialect == SqlDialect.MySql ? "User Id" : "Username"] = settings.Username;
            // A missing agent password becomes an empty string, so the connector's own password is
            // never carried over to the agent user.
            builder["Password"] = settings.Password ?? string.Empty;
            return builder.ConnectionString;
        }

        #endregion

        /// <summary>
        /// Runs any statement text through Dapper's Query on a new connection and returns the rows
        /// as a JSON array; event queries reach the database through here after parameter
        /// replacement.
        /// </summary>
        public async Task<string> ExecuteCustomQueryAsync(string query)
        {
            using (var connection = _factory.CreateConnection())
            {
                connection.ConnectionString = _config.ConnectionString;
                await connection.OpenAsync();
                IEnumerable<object> result = await QueryRowsAsync(connection, query);
                return JsonConvert.SerializeObject(result);
            }
        }

        /// <summary>
        /// Ensures a table exists, preferring the cache so the metadata SELECT isn't run
        /// for every write.
        /// </summary>
        private async Task EnsureTableExistsAsync(string tableName, Dictionary<string, ModelField> fields, DbConnection connection)
        {
            // Fast path: once a name is cached no metadata query runs. The cache belongs to this
            // client and compares ordinally, so "Orders" and "orders" are checked separately.
            if (_knownTables.ContainsKey(tableName))
                return;

            try
            {
                string sql = GetTableExistsSql(tableName);
                // A COUNT(*) against the catalog; 0 means absent and leads to CREATE TABLE with
                // the given fields.
                var result = await QueryCountAsync(connection, sql);
                int exists = result;
                
                if (exists == 0)
                {
                    await CreateTableAsync(tableName, fields, connection);
                }
                // Cached whether the table existed or was just created; StoreAsync evicts the
                // entry only when an INSERT reports a missing table.
                _knownTables.TryAdd(tableName, 0);
            }
            catch (Exception ex)
            {
                // On any database error regarding permissions or table access,
                // assume we need to create the table
                if (ex.Message.Contains("permission denied") || 
                    ex.Message.Contains("does not exist") ||
                    ex.Message.Contains("42P07") ||  // PostgreSQL duplicate table error
                    ex.Message.Contains("already exists"))
                {
                    // Message text is matched rather than error codes, so one check spans all
                    // three drivers; CreateTableAsync itself tolerates a table that already
                    // exists, and the name is cached only if it returns without throwing.
                    await CreateTableAsync(tableName, fields, connection);
                    _knownTables.TryAdd(tableName, 0);
                }
                else
                {
                    // For other errors, re-throw
                    throw;
                }
            }
        }

        /// <summary>
        /// Detects the "relation/table does not exist" family of errors across MSSQL,
        /// MySQL and PostgreSQL, unwrapping any wrapping exceptions along the way.
        /// </summary>
        internal static bool IsMissingTable(Exception ex)
        {
            // Walks the InnerException chain so a driver exception wrapped in an Exception or
            // AggregateException is still recognized.
            for (var current = ex; current != null; current = current.InnerException)
            {
                switch (current)
                {
                    case SqlException sqlEx:
                        // Both the exception's own Number and each entry in Errors are checked, so
                        // the code counts wherever it appears.
                        if (sqlEx.Number == 208) return true;
                        foreach (SqlError error in sqlEx.Errors)
                            if (error.Number == 208) return true;
                        break;
                    // The PostgreSQL and MySQL cases match on their driver's code property; any
                    // other exception type falls through and the loop moves on to the inner
                    // exception.
                    case PostgresException pgEx when pgEx.SqlState == "42P01":
                        return true;
                    case MySqlException mysqlEx when mysqlEx.Number == 1146:
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The table name is embedded as a quoted literal with single quotes doubled, so O'Hara
        /// becomes 'O''Hara'.
        /// </summary>
        private string GetTableExistsSql(string tableName)
        {
            var literalName = tableName.Replace("'", "''");
            switch (_config.DatabaseType?.ToUpper())
            {
                case "POSTGRESQL":
                    // PostgreSQL checks only the public schema, so a table of the same name in
                    // another schema does not count.
                    return $"SELECT COUNT(*) FROM information_schema.tables WHERE table_name = '{literalName}' AND table_schema = 'public'";
                case "MARIADB":
                case "MYSQL":
                    return MySqlTableExistsSql(tableName);
                case "SQLSERVER":
                    // SQL Server matches the name in any schema.
                    return $"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{literalName}'";
                case "MSSQL":
                    return $"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{literalName}'";
                default:
                    throw new ArgumentException("Unsupported database type: " + _config.DatabaseType);
            }
        }

        /// <summary>
        /// Existence check for MySQL/MariaDB. A qualified <c>DB.table</c> name is checked
        /// against that schema, otherwise against the session's default database. Names
        /// are passed as escaped literals.
        /// </summary>
        internal static string MySqlTableExistsSql(string tableName)
        {
            // Splits at the first dot only: "shop.orders" checks table orders in schema shop,
            // "a.b.c" checks table "b.c" in schema a, and "orders" checks the session's current
            // database.
            var parts = tableName.Split('.', 2);
            if (parts.Length != 2)
                return $"SELECT COUNT(*) FROM information_schema.tables WHERE table_name = {MySqlLiteral(tableName)} AND table_schema = DATABASE()";
            return $"SELECT COUNT(*) FROM information_schema.tables WHERE table_name = {MySqlLiteral(parts[1])} AND table_schema = {MySqlLiteral(parts[0])}";
        }

        /// <summary>
        /// Backslashes are doubled before quotes because MySQL treats a backslash as an escape
        /// inside string literals by default; O'x\y becomes 'O''x\\y'.
        /// </summary>
        private static string MySqlLiteral(string value)
        {
            return "'" + value.Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("'", "''", StringComparison.Ordinal) + "'";
        }

        /// <summary>
        /// Builds and runs CREATE TABLE: an auto-increment id and a defaulted timestamp column
        /// unless the model already has a field named id or timestamp in any case, then one column
        /// per model field typed by GetSqlType. A failure that turns out to be a concurrent create
        /// is swallowed once a recheck finds the table; any other failure is wrapped with the table
        /// name.
        /// </summary>
        private async Task CreateTableAsync(string tableName, Dictionary<string, ModelField> fields, DbConnection connection)
        {
            try
            {
                var columns = new List<string>();
                
                // Check if model already has an id field
                bool hasExplicitIdField = fields != null && fields.Any(f => f.Key.Equals("id", StringComparison.OrdinalIgnoreCase));
                
                // Check if model already has a timestamp field
                bool hasExplicitTimestampField = fields != null && fields.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase));
                
                // Add ID column only if not already defined in model
                if (!hasExplicitIdField)
                {
                    // The id and timestamp columns are written unquoted, while model fields go
                    // through Identifier.
                    columns.Add(GetAutoIncrementIdColumn(_config.DatabaseType));
                }
                
                // Add timestamp column only if not already defined in model
                if (!hasExplicitTimestampField)
                {
                    columns.Add(GetTimestampColumn(_config.DatabaseType));
                }
                
                // Add model fields
                if (fields != null)
                {
                    foreach (var field in fields)
                    {
                        // Normalize field names (dots to underscores)
                        var normalizedFieldName = field.Key.Replace(".", "_");
                        // The type comes from the field's SpecificType; types not listed in
                        // GetSqlType become the dialect's text type.
                        var qType = GetSqlType(field.Value, _config.DatabaseType);
                        // Example on PostgreSQL: model field "loc.site" of type DOUBLE becomes
                        // "loc_site" DOUBLE PRECISION.
                        columns.Add($"{Identifier(normalizedFieldName)} {qType}");
                    }
                }
                
                // Ensure we have at least one column besides the auto-generated ones
                if (columns.Count == 0)
                {
                    throw new Exception($"Cannot create table '{tableName}' with no columns. Please ensure the model has at least one field.");
                }
                
                // Pin MySQL tables to utf8mb4 so string columns can hold 4-byte characters
                // such as emoji, independent of the server's default charset.
                var charsetClause = UsesMySqlData ? " DEFAULT CHARSET=utf8mb4" : string.Empty;
                // Example on MySQL with one INT field temp: CREATE TABLE `t` (id INT
                // AUTO_INCREMENT PRIMARY KEY, timestamp TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                // `temp` INT) DEFAULT CHARSET=utf8mb4.
                var createTableSql = $"CREATE TABLE {TableIdentifier(tableName)} ({string.Join(", ", columns)}){charsetClause}";
                
                
                // No command timeout is passed to Dapper here, unlike the INSERT path.
                await ExecuteSqlAsync(connection, createTableSql, null);
            }
            catch (Exception ex)
            {
                // If the failed CREATE TABLE was really a concurrent "already exists" race,
                // don't raise — the table is there, which is what the caller wanted.
                // PostgreSQL reports duplicate-table creates as 42P07 or a confusing
                // "permission denied for schema public" (the race won by another DB session
                // surfaces as an ownership error); MySQL reports 1050 "already exists".
                if (ex.Message.Contains("already exists") ||
                    ex.Message.Contains("42P07") ||
                    (ex.Message.Contains("permission denied") && ex.Message.Contains("schema public")))
                {
                    // The recheck decides: if the table is there the name is cached and the create
                    // counts as done; if not, the error falls through to the wrap below.
                    var exists = await QueryCountAsync(connection, GetTableExistsSql(tableName));
                    if (exists > 0)
                    {
                        _knownTables.TryAdd(tableName, 0);
                        return;
                    }
                }
                // Wrapped with the table name and the driver message; the driver exception stays
                // as InnerException, so IsMissingTable can still reach it.
                throw new Exception("Failed to create table '" + tableName + "'. Error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds the INSERT for a flattened payload. Column names are emitted through
        /// <see cref="Identifier"/>, so they are quoted for the dialect (backticks on MySQL
        /// where they may be keywords). Values are bound positionally as <c>@p0</c>,
        /// <c>@p1</c>, ... in column order; see <see cref="InsertParameters"/>.
        /// </summary>
        private string InsertSql(string tableName, IEnumerable<string> columnNames)
        {
            // Materialized once so the column list and the placeholder list are built from the
            // same ordered sequence.
            var columns = columnNames.ToList();
            var columnList = string.Join(", ", columns.Select(Identifier));
            // Placeholders carry only the position, not the column name, so column names that
            // could not serve as parameter names (spaces, keywords) still bind. Example: columns
            // temp and site give VALUES (@p0, @p1).
            var valueList = string.Join(", ", columns.Select((_, i) => "@p" + i));
            return $"INSERT INTO {TableIdentifier(tableName)} ({columnList}) VALUES ({valueList})";
        }

        private static Dictionary<string, object> InsertParameters(Dictionary<string, object> data)
        {
            var parameters = new Dictionary<string, object>(data.Count);
            var index = 0;
            foreach (var value in data.Values)
                parameters["p" + index++] = value;
            return parameters;
        }

        private string Identifier(string name)
        {
            // Quotes one column name for the connector's dialect, doubling that dialect's closing
            // quote inside the name: a`b becomes `a``b` on MySQL and a]b becomes [a]]b] on SQL
            // Server.
            switch (Dialect)
            {
                case SqlDialect.MySql:
                    return QuoteMySqlIdentifier(name);
                case SqlDialect.SqlServer:
                    return "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";
                // Every dialect other than MySQL and SQL Server takes the double-quoted form;
                // "Temp" is emitted as "temp", so the column matches an unquoted reference to
                // Temp.
                default:
                    // PostgreSQL folds unquoted names to lower case; keep that spelling when quoting.
                    return "\"" + name.ToLowerInvariant().Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
            }
        }

        /// <summary>
        /// The table reference as emitted in SQL. On MySQL a table may be spelled as
        /// <c>DB.table</c>; each segment is backtick-quoted so a keyword-named database
        /// or table stays addressable.
        /// </summary>
        private string TableIdentifier(string tableName)
        {
            // Only MySQL quotes the table reference; for the other dialects the name goes into
            // CREATE and INSERT as given.
            if (!UsesMySqlData) return tableName;
            // Split at the first dot only, so "db.t" becomes `db`.`t` and "a.b.c" becomes
            // `a`.`b.c`.
            return string.Join(".", tableName.Split('.', 2).Select(QuoteMySqlIdentifier));
        }

        /// <summary>
        /// Doubles embedded backticks so arbitrary names can be backtick-quoted.
        /// </summary>
        internal static string QuoteMySqlIdentifier(string name)
            => "`" + name.Replace("`", "``", StringComparison.Ordinal) + "`";

        /// <summary>
        /// Maps the field's keyword type to a column type for each dialect; an unknown database
        /// type returns TEXT for every field.
        /// </summary>
        private string GetSqlType(ModelField field, string databaseType)
        {
            switch (databaseType?.ToUpper())
            {
                case "POSTGRESQL":
                    // TIME_STRING fields become native date/time columns (TIMESTAMP, DATETIME2 or
                    // DATETIME), not text.
                    return field.SpecificType.Type switch
                    {
                        ExpressionVarHolder.KeywordType.INT => "INTEGER",
                        ExpressionVarHolder.KeywordType.DOUBLE => "DOUBLE PRECISION",
                        ExpressionVarHolder.KeywordType.BOOL => "BOOLEAN",
                        ExpressionVarHolder.KeywordType.TIME_STRING => "TIMESTAMP",
                        _ => "TEXT"
                    };
                case "SQLSERVER":
                case "MSSQL":
                    return field.SpecificType.Type switch
                    {
                        ExpressionVarHolder.KeywordType.INT => "INT",
                        ExpressionVarHolder.KeywordType.DOUBLE => "FLOAT",
                        ExpressionVarHolder.KeywordType.BOOL => "BIT",
                        ExpressionVarHolder.KeywordType.TIME_STRING => "DATETIME2",
                        _ => "NVARCHAR(MAX)"
                    };
                case "MARIADB":
                case "MYSQL":
                    return field.SpecificType.Type switch
                    {
                        ExpressionVarHolder.KeywordType.INT => "INT",
                        ExpressionVarHolder.KeywordType.DOUBLE => "DOUBLE",
                        ExpressionVarHolder.KeywordType.BOOL => "TINYINT(1)",
                        ExpressionVarHolder.KeywordType.TIME_STRING => "DATETIME",
                        _ => "TEXT"
                    };
                default:
                    return "TEXT";
            }
        }

        /// <summary>
        /// Unrecognized types get the PostgreSQL form, the same fallback GetTimestampColumn uses.
        /// </summary>
        private string GetAutoIncrementIdColumn(string databaseType)
        {
            switch (databaseType?.ToUpper())
            {
                case "POSTGRESQL":
                    return "id SERIAL PRIMARY KEY";
                case "MARIADB":
                    return "id INT AUTO_INCREMENT PRIMARY KEY";
                case "MYSQL":
                    return "id INT AUTO_INCREMENT PRIMARY KEY";
                case "SQLSERVER":
                    return "id INT IDENTITY(1,1) PRIMARY KEY";
                case "MSSQL":
                    return "id INT IDENTITY(1,1) PRIMARY KEY";
                default:
                    return "id SERIAL PRIMARY KEY"; // Default to PostgreSQL
            }
        }

        /// <summary>
        /// The defaults differ by dialect: PostgreSQL and MySQL take the server's current time
        /// through NOW() or CURRENT_TIMESTAMP, while SQL Server uses UTC through GETUTCDATE().
        /// </summary>
        private string GetTimestampColumn(string databaseType)
        {
            switch (databaseType?.ToUpper())
            {
                case "POSTGRESQL":
                    return "timestamp TIMESTAMPTZ DEFAULT NOW()";
                case "MARIADB":
                    return "timestamp TIMESTAMP DEFAULT CURRENT_TIMESTAMP";
                case "MYSQL":
                    return "timestamp TIMESTAMP DEFAULT CURRENT_TIMESTAMP";
                case "SQLSERVER":
                    return "timestamp DATETIME2 DEFAULT GETUTCDATE()";
                case "MSSQL":
                    return "timestamp DATETIME2 DEFAULT GETUTCDATE()";
                default:
                    return "timestamp TIMESTAMPTZ DEFAULT NOW()"; // Default to PostgreSQL
            }
        }

        /// <summary>
        /// Reads the route's first SQL_CONFIG node, matched case-insensitively, into an SQLConfig
        /// whose database type is the route's Type. A CONNECTION_STRING short-circuits the discrete
        /// connection settings, while pool, write-gate and agent settings are read either way;
        /// invalid or inconsistent values throw with the connector's name.
        /// </summary>
        public static SQLConfig GetSQLConfig(RouteProvider route)
        {
            RouteConfig configNode = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("SQL_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (configNode == null)
                throw new Exception($"SQL_CONFIG not found in connector {route.Name}");

            var config = new SQLConfig
            {
                DatabaseType = route.Type,
                ConnectionString = RouteHandler.GetResolvedSetting(configNode.Settings, "CONNECTION_STRING")
            };

            // Check if connection string is provided
            if (string.IsNullOrEmpty(config.ConnectionString))
            {
                // Read only when no CONNECTION_STRING is given; with one, these fields keep
                // whatever SQLConfig initializes them to.
                config.Server = RouteHandler.GetResolvedSetting(configNode.Settings, "SERVER");
                // The default port follows the database type, for example 3306 for MARIADB and
                // 5432 for an unknown type.
                config.Port = RouteHandler.ParseIntSetting(configNode.Settings, "PORT", GetDefaultPort(config.DatabaseType));
                config.Database = RouteHandler.GetResolvedSetting(configNode.Settings, "DATABASE");
                config.Username = RouteHandler.GetResolvedSetting(configNode.Settings, "USERNAME");
                config.Password = RouteHandler.GetResolvedSetting(configNode.Settings, "PASSWORD");
                var ssl = RouteHandler.GetResolvedSetting(configNode.Settings, "USE_SSL", "false");
                // A setting that resolves to blank counts as false without reaching the boolean
                // parser.
                config.UseSsl = !string.IsNullOrWhiteSpace(ssl) && RouteHandler.ParseBoolSetting(configNode.Settings, "USE_SSL", "false");
                var trust = RouteHandler.GetResolvedSetting(configNode.Settings, "TRUST_SERVER_CERTIFICATE", "false");
                config.TrustServerCertificate = !string.IsNullOrWhiteSpace(trust) && RouteHandler.ParseBoolSetting(configNode.Settings, "TRUST_SERVER_CERTIFICATE", "false");
                // Both timeouts are in seconds, with "30" passed as the default.
                config.ConnectionTimeout = RouteHandler.ParseIntSetting(configNode.Settings, "CONNECTION_TIMEOUT", "30");
                config.CommandTimeout = RouteHandler.ParseIntSetting(configNode.Settings, "COMMAND_TIMEOUT", "30");

                // Validate required parameters
                if (string.IsNullOrEmpty(config.Server))
                    throw new Exception($"SERVER parameter is required for {config.DatabaseType} connector '{route.Name}'");
                if (string.IsNullOrEmpty(config.Database))
                    throw new Exception($"DATABASE parameter is required for {config.DatabaseType} connector '{route.Name}'");
                if (string.IsNullOrEmpty(config.Username))
                    throw new Exception($"USERNAME parameter is required for {config.DatabaseType} connector '{route.Name}'");
                if (string.IsNullOrEmpty(config.Password))
                    throw new Exception($"PASSWORD parameter is required for {config.DatabaseType} connector '{route.Name}'");
            }

            // Pool / Connection Pooling settings (optional on any DATABASE_ROUTER route)
            config.MaxPoolSize = ParseOptionalPositiveIntSetting(
                route.Name, "MAX_POOL_SIZE",
                RouteHandler.GetResolvedSetting(configNode.Settings, "MAX_POOL_SIZE"));
            // Zero is accepted for the minimum and the two lifetimes but not for MAX_POOL_SIZE:
            // MIN_POOL_SIZE=0 parses while MAX_POOL_SIZE=0 throws.
            config.MinPoolSize = ParseOptionalNonNegativeIntSetting(
                route.Name, "MIN_POOL_SIZE",
                RouteHandler.GetResolvedSetting(configNode.Settings, "MIN_POOL_SIZE"));
            config.ConnectionIdleLifetimeSeconds = ParseOptionalNonNegativeIntSetting(
                route.Name, "CONNECTION_IDLE_LIFETIME",
                RouteHandler.GetResolvedSetting(configNode.Settings, "CONNECTION_IDLE_LIFETIME"));
            config.ConnectionLifetimeSeconds = ParseOptionalNonNegativeIntSetting(
                route.Name, "CONNECTION_LIFETIME",
                RouteHandler.GetResolvedSetting(configNode.Settings, "CONNECTION_LIFETIME"));

            // Checked only when both are set: MIN 10 with MAX 5 throws, while MIN 10 alone is left
            // for the driver.
            if (config.MinPoolSize.HasValue && config.MaxPoolSize.HasValue &&
                config.MinPoolSize.Value > config.MaxPoolSize.Value)
            {
                throw new Exception(
                    $"MIN_POOL_SIZE ({config.MinPoolSize.Value}) must be <= MAX_POOL_SIZE ({config.MaxPoolSize.Value}) " +
                    $"for connector '{route.Name}'");
            }

            // Write gate (optional): WRITE_CONCURRENCY limits in-flight SELECT/INSERT/UPDATE/
            // DELETE work issued by SQLClient event triggers. This is NOT MAX_POOL_SIZE —
            // pool still needs headroom for health checks, test connection, and agent queries.
            // MAX_CONCURRENT_WRITES is accepted as a legacy alias.
            config.WriteConcurrency = ParseOptionalPositiveIntSetting(
                route.Name, "WRITE_CONCURRENCY",
                RouteHandler.GetResolvedSetting(configNode.Settings, "WRITE_CONCURRENCY"))
                ?? ParseOptionalPositiveIntSetting(
                route.Name, "MAX_CONCURRENT_WRITES",
                RouteHandler.GetResolvedSetting(configNode.Settings, "MAX_CONCURRENT_WRITES"));
            // CreateWriteGate falls back to a capacity of 1000 when this is unset.
            config.WriteQueueCapacity = ParseOptionalPositiveIntSetting(
                route.Name, "WRITE_QUEUE_CAPACITY",
                RouteHandler.GetResolvedSetting(configNode.Settings, "WRITE_QUEUE_CAPACITY"));
            // The ?? covers a null from the resolver despite the default, so this field is never
            // null.
            config.WriteQueueFullPolicy = RouteHandler.GetResolvedSetting(configNode.Settings,
                "WRITE_QUEUE_FULL_POLICY", "block") ?? "block";

            // Agent query scope (optional): everything defaults to off, so an unconfigured
            // connector cannot be queried by an agent at all.
            config.AgentQueries = AgentQuerySettings.From(route.Name,
                key => RouteHandler.GetResolvedSetting(configNode.Settings, key),
                AgentQueryRunner.HasReadOnlyTransactions(
                    SqlParameterReplacer.DialectOf(config.DatabaseType), isCrateDb: false));

            // Reached only when every setting parsed; the constructor still has to finish the
            // connection string and resolve the provider.
            return config;
        }

        /// <summary>
        /// Blank means unset and returns null; anything else must parse, after trimming, as an int
        /// greater than zero, or it throws with the setting name and raw text, so " 8 " gives 8 and
        /// "eight" throws.
        /// </summary>
        private static int? ParseOptionalPositiveIntSetting(string routeName, string settingName, string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return (int?)null;
            if (!int.TryParse(raw.Trim(), out var parsed) || parsed <= 0)
            {
                throw new Exception(
                    $"{settingName} must be a positive integer for connector '{routeName}' (got '{raw.Trim()}')");
            }
            return parsed;
        }

        /// <summary>
        /// Same contract with zero allowed: "0" gives 0 and "-1" throws.
        /// </summary>
        private static int? ParseOptionalNonNegativeIntSetting(string routeName, string settingName, string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return (int?)null;
            if (!int.TryParse(raw.Trim(), out var parsed) || parsed < 0)
            {
                throw new Exception(
                    $"{settingName} must be a non-negative integer for connector '{routeName}' (got '{raw.Trim()}')");
            }
            return parsed;
        }

        /// <summary>
        /// Returned as text for ParseIntSetting; unknown types fall back to the PostgreSQL port.
        /// </summary>
        private static string GetDefaultPort(string databaseType)
        {
            switch (databaseType?.ToUpper())
            {
                case "POSTGRESQL": return "5432";
                case "MARIADB": return "3306";
                case "MYSQL": return "3306";
                case "SQLSERVER": return "1433";
                case "MSSQL": return "1433";
                default: return "5432";
            }
        }

        // Helper method for connection strings (for configuration examples)
        public static string GetRequiredNuGetPackage(string databaseType)
        {
            // Package name for each database type, for setup messages; unlike GetDefaultPort it
            // throws for unknown types.
            switch (databaseType?.ToUpper())
            {
                case "POSTGRESQL":
                    return "Npgsql";
                case "MARIADB":
                    return "MySql.Data";
                case "MYSQL":
                    return "MySql.Data";
                case "SQLSERVER":
                    return "Microsoft.Data.SqlClient";
                case "MSSQL":
                    return "Microsoft.Data.SqlClient";
                default:
                    throw new ArgumentException("Unsupported database type: " + databaseType);
            }
        }

        // Helper method to get supported database types
        public static string[] GetSupportedDatabaseTypes()
        {
            // The five accepted spellings; they match the case labels used throughout, which
            // compare upper-cased input.
            return new string[]
            {
                "POSTGRESQL",
                "MARIADB",
                "MYSQL",
                "SQLSERVER",
                "MSSQL"
            };
        }

        #region Event Execution Methods

        /// <summary>
        /// Runs one registered event. While Status is disconnected or reconnecting the call first
        /// doubles as a reconnect probe and returns quietly when none is due or the probe fails;
        /// otherwise it takes a write-gate slot if a gate exists, replaces parameters, runs the
        /// query, publishes the JSON result when a destination topic is set and records the
        /// outcome. Failures in the query and publish steps do not propagate; they are classified,
        /// logged and handed to the route's on-error handler.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            // Connection-loss gate: once any event has flagged the broker as disconnected
            // (via the central classification in MarkConnectionLost), subsequent events
            // should not pile up CPU/sockets/log spam against a server that isn't there.
            // Periodically attempt a fresh TCP probe to detect recovery.
            if (Status.ConnectionState == RouteConnectionState.Disconnected ||
                Status.ConnectionState == RouteConnectionState.Reconnecting)
            {
                // Most calls in this state return false straight away because another probe holds
                // the interval slot, so a burst of events costs one connection attempt per 5 s
                // window.
                if (!await TryReconnectAsync().ConfigureAwait(false))
                {
                    Log.Debug("SQLClient: Skipping event '{EventName}' on route '{Route}' — currently disconnected.", eventName, Name);
                    return;
                }
                // Reconnect succeeded — fall through and run the event now.
            }

            // Looked up only after the connection gate, so while the route is disconnected and no
            // probe succeeds even an unknown name returns quietly instead of throwing.
            if (!_events.TryGetValue(eventName, out var dbEvent))
            {
                throw new ArgumentException($"Event '{eventName}' not found in connector '{Name}'");
            }

            // Starts true so the finally depends only on the gate: with no gate nothing is
            // released, and a refused entry returns before the try, so Exit runs only after a
            // successful enter.
            var entered = true;
            // Captured in a local so the finally releases the same gate instance that was entered,
            // even if StartAsync replaces _writeGate in the meantime.
            var writeGate = _writeGate;
            if (writeGate != null)
            {
                // The token passed is the one StopAsync cancels; a false result skips the event
                // without recording anything on Status.
                entered = await writeGate.TryEnterAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
                if (!entered)
                    return;
            }

            try
            {
                // Replace parameters in query using SqlParameterReplacer
                string query = dbEvent.Query;
                if (parameters != null)
                {
                    // Without parameters, as with every scheduled run, the stored query runs
                    // exactly as registered; with them, placeholders are replaced for the
                    // configured dialect.
                    query = SqlParameterReplacer.ReplaceParameters(query, parameters, SqlParameterReplacer.DialectOf(_config.DatabaseType));
                }

                // Goes through ExecuteCustomQueryAsync, so each event opens its own connection and
                // its result is the rows serialized as a JSON array string.
                var result = await ExecuteCustomQueryAsync(query);
                
                // If destination topic is specified, publish the result
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    var sourceTopic = dbEvent.SourceTopic;
                    var destinationTopicTemplate = dbEvent.DestinationTopic;
                    
                    // Extract the actual source topic from parameters
                    var actualSourceTopic = parameters != null && parameters.TryGetValue("source_topic", out var sourceTopicObj) ? sourceTopicObj?.ToString() : null;
                    // A source_topic that is absent or null maps as an empty string.
                    if (actualSourceTopic == null) actualSourceTopic = "";
                    
                    // TopicMapper derives the destination from the event's SourceTopic pattern,
                    // the destination template and the actual source topic of this call.
                    var destinationTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopicTemplate, actualSourceTopic);
                    // PublishToTopic logs its own send failures instead of throwing, so a failed
                    // publish still counts as a successful event.
                    await PublishToTopic(destinationTopic, result);
                }
                
                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                // Every failure is recorded on Status; only a transport failure changes the
                // connection state and clears the pool, while a query or data error leaves later
                // events running normally.
                Status.RecordError(ex);
                if (SqlTransportFailure.IsTransportFailure(ex))
                {
                    MarkConnectionLost();
                    Log.Warning("SQLClient: Event '{EventName}' failed on connector '{Route}' (connection lost): {Error}", eventName, Name, ex.Message);
                }
                else
                {
                    Log.Warning("SQLClient: Event '{EventName}' failed on connector '{Route}' (query/data error; connection kept): {Error}", eventName, Name, ex.Message);
                }
                // Runs after logging, with the event and its parameters, so the on-error handler
                // sees the same input that failed.
                RouteEventController.TryRunOnErrorHandler(Name, eventName, dbEvent, ex, parameters);
            }
            finally
            {
                // Released in finally so a failed query still frees its slot.
                if (entered && writeGate != null)
                    writeGate.Exit();
            }
        }

        /// <summary>
        /// Marks this route as disconnected after the driver loses its connection.
        /// Also clears the driver's process-wide connection pool so the next Open() throws
        /// after a single TCP handshake attempt instead of waiting indefinitely against a
        /// dead server. Subsequent reconnect attempts from the gate probe a fresh TCP socket.
        /// </summary>
        private void MarkConnectionLost()
        {
            // Order: Disconnected is recorded first so concurrent events already take the probe
            // path, then the pool is cleared, then the probe deadline is reset so the next event
            // can probe at once.
            Status.RecordDisconnected();
            ClearDriverPool();
            // Allow the very next event through the gate to act as a recovery probe.
            Interlocked.Exchange(ref _nextReconnectProbeTicks, 0);
        }

        /// <summary>
        /// Attempts one reconnect probe — at most every <see cref="ReconnectProbeIntervalMs"/>,
        /// no matter how many events arrive meanwhile — and updates state. Returns true if the
        /// database is reachable right now. Safe to call concurrently; only the probe that wins
        /// the interval slot runs.
        /// </summary>
        private async Task<bool> TryReconnectAsync()
        {
            // Example: after MarkConnectionLost the deadline is 0; an event at tick 100000 passes,
            // moves the deadline to 105000 and probes; events before 105000 return false, and the
            // first one after it probes again.
            var now = Environment.TickCount64;
            // Interlocked.Read keeps the 64-bit read atomic on 32-bit platforms too.
            var due = Interlocked.Read(ref _nextReconnectProbeTicks);
            // The compare-exchange succeeds only for the caller that saw the current deadline, so
            // two events passing the time check together produce one probe and the other returns
            // false.
            if (now < due || Interlocked.CompareExchange(ref _nextReconnectProbeTicks, now + ReconnectProbeIntervalMs, due) != due)
                return false;

            // Reconnecting is visible on Status while the probe runs; the connection test then
            // records Connected or Disconnected.
            Status.RecordReconnecting();
            var (connected, _) = await TestConnectionWithMessageAsync().ConfigureAwait(false);
            if (connected)
                Log.Information("SQLClient: connector '{Route}' reconnected", Name);
            return connected;
        }

        /// <summary>
        /// Asks Npgsql/MySql.Data/SqlClient to drop all pooled (idle) connections so that
        /// a fresh connection attempt isn't poisoned by a connection the broker still believes
        /// is healthy.
        /// </summary>
        private void ClearDriverPool()
        {
            try
            {
                // Only the pool for this connection string is cleared; other connectors on the
                // same driver keep theirs unless they use the identical string.
                var dbType = _config.DatabaseType?.ToUpperInvariant();
                switch (dbType)
                {
                    case "POSTGRESQL":
                        // The connection is only constructed, never opened; it serves to identify
                        // the pool.
                        using (var conn = new Npgsql.NpgsqlConnection(_config.ConnectionString))
                            Npgsql.NpgsqlConnection.ClearPool(conn);
                        break;
                    case "MARIADB":
                    case "MYSQL":
                        using (var conn = new MySql.Data.MySqlClient.MySqlConnection(_config.ConnectionString))
                            MySql.Data.MySqlClient.MySqlConnection.ClearPool(conn);
                        break;
                    case "SQLSERVER":
                    case "MSSQL":
                        using (var conn = new Microsoft.Data.SqlClient.SqlConnection(_config.ConnectionString))
                            Microsoft.Data.SqlClient.SqlConnection.ClearPool(conn);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failed pool clear is logged at Debug and ignored; the disconnect has already
                // been recorded.
                Log.Debug(ex, "SQLClient: could not clear the connection pool of connector '{Route}'", Name);
            }
        }

        /// <summary>
        /// A live view of the dictionary, not a copy; enumerating it while events are added or
        /// removed throws InvalidOperationException.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        /// <summary>
        /// Marks the route running and Connected without contacting the database. A client that was
        /// stopped gets a fresh cancellation source and write gate, since StopAsync cancelled the
        /// one and disposed the other.
        /// </summary>
        public async Task StartAsync()
        {
            if (_isRunning)
                return;

            _isRunning = true;
            Status.RecordConnected();
            // A cancelled source cannot be reset, which is why it is replaced here.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource = new CancellationTokenSource();
                _writeGate = CreateWriteGate(_config, Name);
            }
            // Infinite leaves the source with no timed cancellation pending.
            _cancellationTokenSource.CancelAfter(Timeout.Infinite);
            
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SQLClient", "Start", $"Started event-based SQL route '{Name}' with {_events.Count} events");
        }

        public async Task StopAsync()
        {
            if (!_isRunning)
                return;

            _isRunning = false;
            // Cancelling this token is also what makes the next StartAsync replace the source and
            // the write gate.
            _cancellationTokenSource.Cancel();
            
            // Stop all timers
            foreach (var timer in _scheduledTimers.Values)
            {
                timer.Dispose();
            }
            // Emptied so a restart begins with no timers registered.
            _scheduledTimers.Clear();
            // Disposed but left in the field; StartAsync replaces it on the next start.
            _writeGate?.Dispose();
            // Stopping reports Disconnected without touching the database, mirroring StartAsync's
            // Connected.
            Status.RecordDisconnected();
            
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SQLClient", "Stop", $"Stopped event-based SQL route '{Name}'");
        }

        /// <summary>
        /// Validates, then stores or replaces the event by name; a scheduled event needs both a
        /// schedule and a destination topic. Its timer starts here only if the route is already
        /// running.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            if (string.IsNullOrEmpty(dbEvent.Name))
                throw new ArgumentException("Event name cannot be null or empty");
            
            if (string.IsNullOrEmpty(dbEvent.Query))
                throw new ArgumentException("Event query cannot be null or empty");
            
            if (dbEvent.Type == EventType.Scheduled && string.IsNullOrEmpty(dbEvent.Schedule))
                throw new ArgumentException("Scheduled events must have a schedule interval");
            
            if (dbEvent.Type == EventType.Scheduled && string.IsNullOrEmpty(dbEvent.DestinationTopic))
                throw new ArgumentException("Scheduled events must have a destination topic");
            
            // A name already present is overwritten without a warning.
            _events[dbEvent.Name] = dbEvent;
            
            // Start scheduled event if route is running
            if (_isRunning && dbEvent.Type == EventType.Scheduled)
            {
                // Any earlier timer under the same name is disposed inside StartScheduledEvent, so
                // re-adding an event does not leave two timers firing.
                StartScheduledEvent(dbEvent);
            }
        }

        /// <summary>
        /// Disposes the event's timer, if any, before dropping the event; an unknown name is logged
        /// as a warning and otherwise ignored. Both log calls block on Wait.
        /// </summary>
        public void RemoveEvent(string eventName)
        {
            if (string.IsNullOrEmpty(eventName))
                throw new ArgumentException("Event name cannot be null or empty");
            
            if (!_events.ContainsKey(eventName))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "SQLClient", "RemoveEvent", $"Event '{eventName}' not found in route '{Name}'").Wait();
                return;
            }
            
            // Stop scheduled event if running
            if (_scheduledTimers.TryGetValue(eventName, out var timer))
            {
                // Disposing stops future ticks; a callback that is already running is not
                // interrupted.
                timer.Dispose();
                _scheduledTimers.Remove(eventName);
            }
            
            _events.Remove(eventName);
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SQLClient", "RemoveEvent", $"Removed event '{eventName}' from route '{Name}'").Wait();
        }

        /// <summary>
        /// Calls ExecuteEventAsync with no parameters after one interval and then every interval.
        /// The async lambda returns to System.Threading.Timer at its first await, so a slow run
        /// does not hold back the next tick and runs can overlap; a configured write gate is what
        /// bounds them.
        /// </summary>
        private void StartScheduledEvent(DatabaseEvent dbEvent)
        {
            // Stop existing timer if running
            if (_scheduledTimers.ContainsKey(dbEvent.Name))
            {
                _scheduledTimers[dbEvent.Name].Dispose();
            }
            
            // Parse schedule interval
            var interval = ParseScheduleInterval(dbEvent.Schedule);
            
            // Example: "30 SECONDS" gives a first run 30 s after this call and then one every 30
            // s; "0 SECONDS" gives a zero due time and no period, so the event runs once,
            // immediately.
            var timer = new Timer(
                async _ => await ExecuteEventAsync(dbEvent.Name),
                null,
                interval,
                interval);
            
            _scheduledTimers[dbEvent.Name] = timer;
        }

        /// <summary>
        /// Expects exactly "&lt;integer&gt; &lt;unit&gt;" separated by spaces; the unit is
        /// case-insensitive, singular or plural, and one of seconds, minutes, hours or days.
        /// </summary>
        private TimeSpan ParseScheduleInterval(string schedule)
        {
            // Parse format like "10 SECONDS", "1 MINUTE", "5 MINUTES", "1 HOUR", etc.
            var parts = schedule.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // "10SECONDS" and "1 HOUR 30" split into one and three parts and are rejected.
            if (parts.Length != 2)
                throw new ArgumentException($"Invalid schedule format: {schedule}. Expected format: '10 SECONDS', '1 MINUTE', etc.");
            
            if (!int.TryParse(parts[0], out var value))
                throw new ArgumentException($"Invalid number in schedule: {parts[0]}");
            
            var unit = parts[1].ToUpper();
            return unit switch
            {
                "SECOND" or "SECONDS" => TimeSpan.FromSeconds(value),
                "MINUTE" or "MINUTES" => TimeSpan.FromMinutes(value),
                "HOUR" or "HOURS" => TimeSpan.FromHours(value),
                "DAYS" or "DAY" => TimeSpan.FromDays(value),
                _ => throw new ArgumentException($"Invalid time unit: {parts[1]}")
            };
        }

        /// <summary>
        /// Publishes the event result, a JSON array string, to the mapped topic; a send failure is
        /// logged at Error level with the topic name and not rethrown.
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(topic, payload, "SQLClient", 0, false);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SQLClient", "PublishToTopic", $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }
        #endregion
    }
}
