/*
 * Stores JSON payloads as rows in CrateDB tables over the PostgreSQL wire protocol through Npgsql.
 * It also runs named query events whose results are published to a topic, and reads tables back as
 * JSON, CSV or tab-separated text. A store checks for a model schema and converts "CLEAN:"
 * payloads. It then opens a connection through a one-retry wrapper, ensures the table exists from
 * the schema, and sends a parameterized INSERT built from the payload's keys. The static table
 * registry is keyed by route name, so every handler with the same name shares one set of created
 * tables. Retrieval is static and uses a handler looked up by route name, recording its outcome on
 * that handler's Status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TalroTix.LOT;
using Dapper;
using Newtonsoft.Json;
using System.Text;
using System.Data;
using Npgsql;
using TalroTix.Routes.Base;
using TalroTix.Station;

namespace TalroTix.Routes.DB;

public class CrateDBHandler : IStorableRoute, IEventBasedRoute, IMonitoredRoute
{
    public CrateDBConfig Config { get; private set; }
    public string Name { get; }
    public RouteStatus Status { get; } = new RouteStatus(20);
    /// <summary>
    /// Keyed by event name; AddEvent overwrites an existing entry with the same name instead of
    /// rejecting it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DatabaseEvent> _events = new();
    private readonly string ConnectionString;

    // Track which tables have been created per route.
    // In-memory set per route so CREATE TABLE runs at most once per process per (route, table).
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> TableRegistry = new();

    /// <summary>
    /// A null config throws, but name is not checked. Name becomes the TableRegistry key, so two
    /// handlers built with the same name share their created-table set.
    /// </summary>
    public CrateDBHandler(CrateDBConfig config, string name)
    {
        Config = config ?? throw new ArgumentNullException(nameof(config));
        ConnectionString = $"Server={config.Host};" +
                           $"Port={config.Port};" +
                           $"User ID={config.Username};" +
                           $"Password={config.Password};" +
                           $"Database={config.DataBase};";
        Name = name;
    }

    /// <summary>Clears the in-memory set of tables known to exist for this route so that the
    /// next store will attempt another CREATE TABLE IF NOT EXISTS round-trip.
    /// Call this when a model field type is changed at runtime.</summary>
    public static void ForgetCreatedTables(string routeName)
    {
        // A null name is skipped because ConcurrentDictionary rejects null keys. Removing the
        // whole inner set makes every table of the route go through CREATE TABLE IF NOT EXISTS
        // again.
        if (routeName != null)
            TableRegistry.TryRemove(routeName, out _);
    }

    /// <summary>
    /// Becomes true as soon as CreateTableAsync has run once for the route, even if that creation
    /// failed, because GetOrAdd creates the inner set before any statement is sent.
    /// </summary>
    internal static bool HasCreatedTablesFor(string routeName)
        => TableRegistry.ContainsKey(routeName);

    /// <summary>
    /// Marks a table as already created without touching the database, so CreateTableAsync returns
    /// early for it.
    /// </summary>
    internal static void MarkTableCreatedForTests(string routeName, string table)
        => TableRegistry.GetOrAdd(routeName, _ => new ConcurrentDictionary<string, byte>())[table] = 0;

    /// <summary>Extracts <see cref="CrateDBConfig"/> from the named connector route in the broker config.</summary>
    public static CrateDBConfig GetCrateDbConfig(LOT.RouteProvider route, string configType = "CRATEDB_CONFIG")
    {
        // Only the first config with a matching type is used; any later ones are ignored.
        LOT.RouteConfig foundConfig = route.Configs.FirstOrDefault(c => c.ConfigType == configType);

        if (foundConfig == null)
            throw new Exception($"{configType} not found in connector {route.Name}");

        // PORT defaults to "5432" and is parsed with int.Parse, so a non-numeric setting throws
        // FormatException here. HOST defaults to null.
        return new CrateDBConfig
        {
            Host = RouteHandler.GetResolvedSetting(foundConfig.Settings, "HOST", null),
            Port = int.Parse(RouteHandler.GetResolvedSetting(foundConfig.Settings, "PORT", "5432")),
            DataBase = RouteHandler.GetResolvedSetting(foundConfig.Settings, "DATABASE", ""),
            Username = RouteHandler.GetResolvedSetting(foundConfig.Settings, "USERNAME", ""),
            Password = RouteHandler.GetResolvedSetting(foundConfig.Settings, "PASSWORD", "")
        };
    }


    // --- Instance methods (IStorableRoute) ---
    public DbConnection CreateConnection()
    {
        // Returns an unopened connection; the caller opens and disposes it.
        return new NpgsqlConnection(ConnectionString);
    }

    public DbCommand CreateCommand(string query, DbConnection connection)
    {
        // The cast throws InvalidCastException if the connection was not created by
        // CreateConnection.
        return new NpgsqlCommand(query, (NpgsqlConnection)connection);
    }

    public void Store(string tableName, string payload, Dictionary<string, LOT.ModelProvider.ModelField>? fields)
    {
        if (fields == null || !fields.Any())
        {
            // The log call is not awaited, so the method returns without waiting for the log
            // write.
            Station.Logger.LogEventAsync(
                Station.Logger.Level.Warning,
                Station.Logger.Outcome.Fail,
                "CrateDB Store",
                "Missing schema",
                $"Cannot store data in CrateDB table '{tableName}' without a schema from a model."
            );
            return;
        }

        // Blocks the calling thread. Failures inside the insert are caught further down, but an
        // exception from the payload conversion surfaces here wrapped in an AggregateException.
        StoreAsync(tableName, payload, fields).Wait();
    }

    public async Task StoreAsync(string tableName, string payload, Dictionary<string, LOT.ModelProvider.ModelField>? fields = null)
    {
        if (fields == null || !fields.Any())
        {
            await Station.Logger.LogEventAsync(
                Station.Logger.Level.Warning,
                Station.Logger.Outcome.Fail,
                "CrateDB Store",
                "Missing schema",
                $"Cannot store data in CrateDB table '{tableName}' without a schema from a model.");
            return;
        }

        string processedPayload = payload;
        // A null payload throws NullReferenceException here. The whole string, prefix included, is
        // handed to the converter.
        if (payload.StartsWith("CLEAN:"))
        {
            processedPayload = ParameterReplacer.ConvertCleanJsonToProperJson(payload);
        }

        await CrateDbStoreAsync(tableName, processedPayload, fields);
    }

    public void CrateDbStore(string table, string jsonData, Dictionary<string, LOT.ModelProvider.ModelField> fieldType)
    {
        CrateDbStoreAsync(table, jsonData, fieldType).Wait();
    }

    /// <summary>
    /// Every failure is caught here and reported only through Status and the log, never rethrown,
    /// so callers cannot tell from the returned task whether the row was written.
    /// </summary>
    public async Task CrateDbStoreAsync(string table, string jsonData, Dictionary<string, LOT.ModelProvider.ModelField> fieldType)
    {
        Dictionary<string, object> fieldData;
        try
        {
            // Newtonsoft gives whole numbers as long, fractions as double, and date-like strings
            // as DateTime. Nested objects or arrays come back as JToken types, which the value
            // switch below rejects. Example: {"id":7,"temp":21.5} gives 7L and 21.5.
            fieldData = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);
            if (fieldData == null || !fieldData.Any())
            {
                throw new Exception("The provided JSON data is null or empty.");
            }

            // Table creation and insert share one connection, so a transient retry repeats both
            // steps.
            await RunWithConnectionAsync(async connection =>
            {
                await CreateTableAsync(table, fieldType, connection);

                using var insertCommand = CreateCommand(string.Empty, connection);

                // The column list comes from the payload's keys, not from the schema; each key is
                // lower-cased and quoted, so "Temp" becomes "temp".
                string columns = string.Join(", ", fieldData.Keys.Select(QuoteIdentifier));

                var placeholders = new List<string>();
                int index = 0;
                foreach (var value in fieldData.Values)
                {
                    // A DateTime is sent as text without fractional seconds or time zone. A JSON
                    // null becomes DBNull, and any other type aborts the whole row.
                    object dbValue = value switch
                    {
                        int or long or double or float or decimal => value,
                        string str => str,
                        DateTime dt => $"{dt:yyyy-MM-dd HH:mm:ss}",
                        bool b => b,
                        null => DBNull.Value,
                        _ => throw new Exception($"Unsupported data type: {value.GetType()}")
                    };

                    // Keys and Values of one Dictionary enumerate in the same order, which keeps
                    // placeholders aligned with columns. Example: {"a":1,"b":"x"} gives ("a", "b")
                    // VALUES (@p0, @p1).
                    var parameter = insertCommand.CreateParameter();
                    parameter.ParameterName = $"p{index}";
                    parameter.Value = dbValue;
                    insertCommand.Parameters.Add(parameter);
                    placeholders.Add($"@p{index}");
                    index++;
                }

                string values = string.Join(", ", placeholders);

                // The table name is not quoted, so CrateDB folds it to lower case, the same way
                // the CREATE TABLE statement names it.
                string query = $"INSERT INTO doc.{table} ({columns}) VALUES ({values});";
                insertCommand.CommandText = query;

                int result = await insertCommand.ExecuteNonQueryAsync();
                return result;
            }).ConfigureAwait(false);

            // Success is recorded only after the INSERT has returned.
            this.Status.RecordSuccess();
        }
        catch (Exception ex)
        {
            this.Status.RecordError(ex);
            // Any failure, including malformed JSON that never reached the database, marks the
            // route disconnected.
            this.Status.RecordDisconnected();
            // Not awaited; the catch finishes without waiting for the log write.
            Station.Logger.LogEventAsync(
                Station.Logger.Level.Error,
                Station.Logger.Outcome.Fail,
                "CrateDB",
                "Store Query",
                $"{ex.Message}"
            );
        }
    }

    // Unquoted identifiers are folded to lower case by CrateDB, so quoted names are lower-cased to match.
    private static string QuoteIdentifier(string name)
        => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    public void CreateTable(string table, Dictionary<string, LOT.ModelProvider.ModelField> fieldType, DbConnection connection)
    {
        CreateTableAsync(table, fieldType, connection).Wait();
    }

    /// <summary>
    /// The first successful call for a (route, table) pair sends the statement; later calls return
    /// at the registry check without a round-trip.
    /// </summary>
    public async Task CreateTableAsync(string table, Dictionary<string, LOT.ModelProvider.ModelField> fieldType, DbConnection connection)
    {
        // Per-route in-memory guard: CREATE TABLE runs at most once per process per (routeName, tableName).
        var createdTables = TableRegistry.GetOrAdd(Name, _ => new ConcurrentDictionary<string, byte>());
        // Check and add are not atomic. Two concurrent stores may both send the statement, which
        // IF NOT EXISTS turns into a no-op for the second.
        if (createdTables.ContainsKey(table))
            return;

        try
        {
            using (var createTableCommand = CreateCommand(string.Empty, connection))
            {
                StringBuilder createTableQueryBuilder = new();
                createTableQueryBuilder.AppendLine($"CREATE TABLE IF NOT EXISTS doc.{table} (");

                createTableQueryBuilder.AppendLine(string.Join(", ", fieldType.Select(field =>
                {
                    // Only these four model types map to columns; any other type throws, and the
                    // whole statement is abandoned. Example: a DOUBLE field "temp" becomes "temp
                    // DOUBLE PRECISION".
                    string columnType = field.Value.SpecificType.Type switch
                    {
                        ExpressionVarHolder.KeywordType.INT => "INT",
                        ExpressionVarHolder.KeywordType.DOUBLE => "DOUBLE PRECISION",
                        ExpressionVarHolder.KeywordType.STRING => "TEXT",
                        ExpressionVarHolder.KeywordType.TIME_STRING => "TIMESTAMP",
                        _ => throw new Exception($"Unsupported type for field '{field.Key}'.")
                    };

                    // Column names are unquoted, so CrateDB lower-cases them; QuoteIdentifier
                    // lower-cases insert columns to match.
                    return $"{field.Key} {columnType}";
                })));

                createTableQueryBuilder.AppendLine(");");

                createTableCommand.CommandText = createTableQueryBuilder.ToString();
                await createTableCommand.ExecuteNonQueryAsync();
                // The table is recorded only after the statement succeeds, so a failed creation is
                // retried on the next store.
                createdTables.TryAdd(table, 0);
            }
        }
        catch (Exception ex)
        {
            Station.Logger.LogEventAsync(
                Station.Logger.Level.Error,
                Station.Logger.Outcome.Fail,
                "CrateDB",
                "Create Table Query",
                $"Error creating table '{table}' for route '{Name}': {ex.Message}"
            );
            // Rethrowing skips the insert and lets CrateDbStoreAsync record the error on Status.
            throw;
        }
    }

    /// <summary>
    /// Runs work at most twice. A transient NpgsqlException on the first attempt clears the pool
    /// and loops once more; any other exception, or any failure on the second attempt, propagates.
    /// Work may therefore execute twice and should be repeatable.
    /// </summary>
    private async Task<T> RunWithConnectionAsync<T>(Func<NpgsqlConnection, Task<T>> work)
    {
        for (int attempt = 0; ; attempt++)
        {
            // Each attempt gets its own connection, disposed at the end of that loop iteration
            // before a retry opens a new one.
            await using var connection = new NpgsqlConnection(ConnectionString);
            try
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // Marked connected as soon as the open succeeds, before work runs, so a failing
                // query still leaves this recorded first.
                this.Status.RecordConnected();
                T result = await work(connection).ConfigureAwait(false);
                return result;
            }
            catch (NpgsqlException ex) when (attempt == 0 && ex.IsTransient)
            {
                // Dropping the pooled connections for this connection string makes the retry open
                // a fresh physical connection instead of reusing a broken one.
                NpgsqlConnection.ClearPool(connection);
            }
        }
    }

    // Persistent Event Execution
    public async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
    {
        // An unknown event throws before the try block, so it reaches the caller instead of being
        // logged and swallowed.
        if (!_events.TryGetValue(eventName, out var dbEvent))
            throw new ArgumentException($"Event '{eventName}' not found in connector '{Name}'");

        try
        {
            // Parameters are substituted into the query text itself rather than sent as command
            // parameters.
            string cmdText = parameters != null
                ? ParameterReplacer.ReplaceParameters(dbEvent.Query, parameters, true, false)
                : dbEvent.Query;

            string json = await RunWithConnectionAsync(async connection =>
            {
                // Dapper returns each row as a dynamic object; serialized, the rows form a JSON
                // array of objects, or "[]" when nothing matched.
                var result = await connection.QueryAsync<dynamic>(cmdText).ConfigureAwait(false);
                return JsonConvert.SerializeObject(result);
            }).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
            {
                // A missing or null "source_topic" parameter gives an empty string for topic
                // mapping.
                string sourceTopic = parameters?.TryGetValue("source_topic", out var st) == true ? (st?.ToString() ?? "") : "";
                var topic = TopicMapper.MapTopicWithMultipleWildcards(dbEvent.SourceTopic, dbEvent.DestinationTopic, sourceTopic);
                
                // Results are published only when a destination topic is set; otherwise the query
                // runs and its result is discarded.
                StationRuntime.SendPublishOfTopic(topic, json, "CrateDBHandler", 0, false);
            }
            
            Status.RecordSuccess();
        }
        catch (Exception ex)
        {
            // Unlike the store path, a failed event does not mark the route disconnected, and it
            // is logged as a warning and swallowed.
            Status.RecordError(ex);
            await Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                "CrateDB",
                "Event",
                $"Event '{eventName}' failed on route '{Name}': {ex.Message}"
            ).ConfigureAwait(false);
        }
    }

    // Event management
    public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

    // Lifecycle management
    public Task StartAsync()
    {
        // No start-up work is needed because every operation opens its own connection.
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
            throw new ArgumentException("Event name cannot be null or empty");

        if (string.IsNullOrEmpty(dbEvent.Query))
            throw new ArgumentException($"Event '{dbEvent.Name}' must have a QUERY");

        // Scheduled events must name a destination, because their results have no caller to return
        // to.
        if (dbEvent.Type == EventType.Scheduled && string.IsNullOrEmpty(dbEvent.DestinationTopic))
            throw new ArgumentException($"Scheduled event '{dbEvent.Name}' must have a DESTINATION_TOPIC");

        _events[dbEvent.Name] = dbEvent;
    }

    public void RemoveEvent(string eventName)
    {
        // Null or empty names are ignored rather than passed to TryRemove, which rejects null.
        if (!string.IsNullOrEmpty(eventName))
            _events.TryRemove(eventName, out _);
    }

    // --- Simple bridge methods ---
    public static string CrateDbRetrieve(
        string routeName,
        string table,
        string condition,
        List<string> columns = null,
        CrateDbResultFormat format = CrateDbResultFormat.Raw)
    {
        // One DB connection per call.
        DbConnection connection = null;

        try
        {
            // Routes are looked up by name in RouteHandler's registry; an unknown name is thrown,
            // logged and rethrown by the catch below.
            if (!RouteHandler._crateBridgeRoutes.TryGetValue(routeName, out var bridge))
                throw new Exception($"Connector '{routeName}' is not configured.");

            connection = bridge.CreateConnection();
            connection.Open();

            // Column names are joined exactly as given, without quoting; null or empty selects
            // every column.
            string columnsText = (columns == null || !columns.Any())
                ? "*"
                : string.Join(", ", columns);

            // The condition text is placed verbatim after WHERE; blank or whitespace-only means no
            // filter.
            string whereClause = string.IsNullOrWhiteSpace(condition)
                ? string.Empty
                : $"WHERE {condition}";

            string query = $"SELECT {columnsText} FROM doc.{table} {whereClause};";

            using (var command = bridge.CreateCommand(query, connection))
            using (var reader = command.ExecuteReader())
            {
                // With no rows the result is an empty string in every format, including Json.
                if (reader.HasRows)
                {
                    DataTable dataTable = ReadData(reader);
                    string result = ConvertDataTableToString(dataTable, format);
                    bridge.Status.RecordSuccess();
                    return result;
                }

                bridge.Status.RecordSuccess();
                return string.Empty;
            }
        }
        catch (Exception ex)
        {
            // An unknown route name has no handler, so no Status gets the error.
            if (RouteHandler._crateBridgeRoutes.TryGetValue(routeName, out var failedBridge))
            {
                failedBridge.Status.RecordError(ex);
            }
            // A missing table is returned as an error string instead of thrown. Every other
            // failure is logged and rethrown.
            if (ex.Message.Contains("relation") && ex.Message.Contains("does not exist"))
            {
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Error,
                    Station.Logger.Outcome.Fail,
                    "CrateDB Route",
                    "Retrieve",
                    $"Table '{table}' does not exist for route '{routeName}'."
                );
                return $"Error: Table '{table}' does not exist.";
            }
            Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, "CrateDB Retrieve", "Error", $"{ex.Message}");
            throw;
        }
        finally
        {
            // The connection is closed here only if it is open; nothing else disposes it.
            if (connection != null && connection.State == ConnectionState.Open)
                connection.Close();
        }
    }

    private static DataTable ReadData(DbDataReader reader)
    {
        DataTable dataTable = new DataTable();
        // Load consumes the reader to its end and takes column names from it.
        dataTable.Load(reader);
        return dataTable;
    }

    private static string ConvertDataTableToString(DataTable dataTable, CrateDbResultFormat format)
    {
        switch (format)
        {
            case CrateDbResultFormat.Json:
                // Newtonsoft writes a DataTable as an array of objects, one per row keyed by
                // column name.
                return JsonConvert.SerializeObject(dataTable);
            case CrateDbResultFormat.Csv:
                return FormatAsCsv(dataTable);
            case CrateDbResultFormat.Raw:
                return FormatAsRaw(dataTable);
            default:
                // Reached only for a value outside the defined enum members.
                throw new ArgumentException("Invalid format value");
        }
    }

    /// <summary>
    /// Every field, header included, is quoted and inner quotes are doubled. Each line ends with
    /// Environment.NewLine. Example: He said "hi" becomes "He said ""hi""".
    /// </summary>
    internal static string FormatAsCsv(DataTable dataTable)
    {
        var csv = new StringBuilder();

        for (var i = 0; i < dataTable.Columns.Count; i++)
        {
            AppendCsvField(csv, dataTable.Columns[i].ColumnName);
            if (i < dataTable.Columns.Count - 1) csv.Append(',');
        }

        csv.AppendLine();

        foreach (DataRow row in dataTable.Rows)
        {
            for (var i = 0; i < dataTable.Columns.Count; i++)
            {
                AppendCsvField(csv, row[i]);
                if (i < dataTable.Columns.Count - 1) csv.Append(',');
            }

            csv.AppendLine();
        }

        return csv.ToString();
    }

    private static void AppendCsvField(StringBuilder sb, object value)
    {
        // Null and DBNull become an empty quoted field. Convert.ToString formats numbers and dates
        // with the current culture.
        string text = value is null or DBNull ? string.Empty : Convert.ToString(value) ?? string.Empty;
        sb.Append('"').Append(text.Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
    }

    private static string FormatAsRaw(DataTable dataTable)
    {
        var raw = new StringBuilder();
        // Each value is followed by a tab and each row by a newline. TrimEnd strips only the
        // trailing tab and newline of the whole text. Example: rows (1,a) and (2,b) give "1\ta\t",
        // a newline, then "2\tb".
        foreach (DataRow row in dataTable.Rows)
        {
            foreach (var item in row.ItemArray)
                raw.AppendFormat("{0}\t", item);
            raw.AppendLine();
        }

        return raw.ToString().TrimEnd();
    }
}
