/*
 * Connects a named route to a Snowflake database: it builds settings from a route's
 * SNOWFLAKE_CONFIG section, inserts JSON payloads as rows, turns query results into JSON arrays,
 * and runs registered named events whose results may be published to a topic. Every database call
 * opens its own connection through CreateConnection and disposes it when the call ends. Outcomes
 * are reported to one RouteStatus shared by all methods. Events must be registered with AddEvent
 * before ExecuteEventAsync can find them, while StartAsync and StopAsync only flip a running flag
 * and update status.
 */
using System.Threading.Tasks;
using TalroTix.Routes.Base;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Snowflake.Data.Client;
using TalroTix.Station;
using TalroTix.LOT;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// Plain settings holder; the defaults of 60 and 10 match the fallbacks GetSnowflakeConfig uses
    /// when a setting does not parse.
    /// </summary>
    public class SnowflakeConfig
    {
        public string ConnectionString { get; set; }
        public string Warehouse { get; set; }
        public string Database { get; set; }
        public string Schema { get; set; }
        public string Role { get; set; }
        /// <summary>
        /// Copied to each command's CommandTimeout, which ADO.NET measures in seconds.
        /// </summary>
        public int QueryTimeout { get; set; } = 60;
        /// <summary>
        /// A value of 0 or less adds no MAXPOOLSIZE key; exactly 1 also adds MINPOOLSIZE=1.
        /// </summary>
        public int PoolSize { get; set; } = 10;
    }

    public class SnowflakeClient : IStorableRoute, IEventBasedRoute, IMonitoredRoute
    {
        private readonly SnowflakeConfig _config;
        private readonly string _routeName;
        private bool _isRunning;
        public string Name => _routeName;
        /// <summary>
        /// Keyed by event name, so adding a second event with the same name replaces the first.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new Dictionary<string, DatabaseEvent>();

        public RouteStatus Status { get; } = new RouteStatus(20);

        public SnowflakeClient(SnowflakeConfig config, string routeName)
        {
            _config = config;
            _routeName = routeName;
        }

        private SnowflakeDbConnection CreateConnection()
        {
            // The route's settings are added where the connection string does not set them; the
            // driver's minimum pool of 2 is lowered with a pool of 1.
            var connectionString = _config.ConnectionString.TrimEnd(';');
            // Example: "account=a;warehouse=WH;" with Warehouse "X" and Role "R" loses its
            // trailing semicolon, keeps warehouse=WH because the match ignores case, and becomes
            // "account=a;warehouse=WH;ROLE=R". Database is written under the key DB.
            foreach (var (key, value) in new[] { ("WAREHOUSE", _config.Warehouse), ("DB", _config.Database), ("SCHEMA", _config.Schema), ("ROLE", _config.Role),
                ("MAXPOOLSIZE", _config.PoolSize > 0 ? _config.PoolSize.ToString() : null), ("MINPOOLSIZE", _config.PoolSize == 1 ? "1" : null) })
            {
                // Anchoring on the start or a semicolon means a key is found only as a whole
                // setting name, not inside another value. Blank values are skipped.
                if (!string.IsNullOrWhiteSpace(value) && !Regex.IsMatch(connectionString, $@"(^|;)\s*{key}\s*=", RegexOptions.IgnoreCase))
                    connectionString += $";{key}={value.Trim()}";
            }
            var conn = new SnowflakeDbConnection
            {
                ConnectionString = connectionString
            };
            // If Open throws, the status is not marked connected and the exception reaches the
            // caller's catch block.
            conn.Open();
            Status.RecordConnected();
            return conn;
        }

        public void Store(string tableName, string payload, Dictionary<string, LOT.ModelProvider.ModelField> fields)
        {
            // Blocks the calling thread until the async insert completes and rethrows its
            // exception.
            StoreAsync(tableName, payload, fields).GetAwaiter().GetResult();
        }

        public async Task StoreAsync(string tableName, string payload, Dictionary<string, LOT.ModelProvider.ModelField> fields)
        {
            try
            {
                using var conn = CreateConnection();
                using var command = conn.CreateCommand();
                command.CommandTimeout = _config.QueryTimeout;

                // The payload must be a JSON object; anything else throws here and goes through
                // the error path below.
                var json = JObject.Parse(payload);
                var columns = new List<string>();
                var values = new List<string>();

                foreach (var prop in json.Properties())
                {
                    columns.Add(ValidateColumnName(prop.Name));
                    // Every value is sent as text, so nested objects and arrays are stored as
                    // their JSON text.
                    values.Add(prop.Value.ToString());
                }

                // The check is case-sensitive, so a property named "Timestamp" does not stop this
                // column from being added.
                if (!json.ContainsKey("timestamp"))
                {
                    columns.Add("timestamp");
                    values.Add($"{DateTime.UtcNow:O}");
                }

                var placeholders = new List<string>();
                for (int i = 0; i < values.Count; i++)
                {
                    var parameter = command.CreateParameter();
                    // The parameters are positional: three values get the names "1", "2", "3", and
                    // each matches a "?" in order.
                    parameter.ParameterName = (i + 1).ToString();
                    parameter.DbType = DbType.String;
                    parameter.Value = values[i];
                    command.Parameters.Add(parameter);
                    placeholders.Add("?");
                }

                // Example: payload {"id":5,"name":"a"} for table t gives INSERT INTO t (id, name,
                // timestamp) VALUES (?, ?, ?).
                command.CommandText = $"INSERT INTO {tableName} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", placeholders)})";
                await command.ExecuteNonQueryAsync();
                Status.RecordSuccess();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SnowflakeClient", "StoreAsync", $"Successfully stored row in table '{tableName}' for route '{Name}'");
            }
            catch (Exception ex)
            {
                // A failed insert marks the route both errored and disconnected, then rethrows so
                // the caller sees the failure.
                Status.RecordError(ex);
                Status.RecordDisconnected();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowflakeClient", "StoreAsync", $"Error storing data in Snowflake for route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Requires a letter or underscore first, then letters, digits, underscores or dollar
        /// signs. "order-id" and "1col" throw, and that aborts the whole insert.
        /// </summary>
        private static string ValidateColumnName(string name)
        {
            if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_$]*$"))
            {
                throw new ArgumentException($"Invalid column name '{name}'.");
            }
            return name;
        }

        /// <summary>
        /// Each row becomes an object keyed by column name, and no rows gives "[]". Unlike
        /// StoreAsync, a failure here does not mark the route disconnected, and success is not
        /// logged.
        /// </summary>
        public async Task<string> QueryAsync(string query)
        {
            try
            {
                using var conn = CreateConnection();
                using var command = conn.CreateCommand();
                command.CommandTimeout = _config.QueryTimeout;
                command.CommandText = query;

                using var reader = await command.ExecuteReaderAsync();
                var results = new JArray();

                while (await reader.ReadAsync())
                {
                    var row = new JObject();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = JToken.FromObject(reader.GetValue(i));
                    }
                    results.Add(row);
                }

                Status.RecordSuccess();
                return results.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowflakeClient", "QueryAsync", $"Error querying Snowflake for route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Never throws. Any failure, including one while opening the connection, comes back as
        /// false with the exception message.
        /// </summary>
        public async Task<(bool success, string message)> TestConnectionAsync()
        {
            try
            {
                using var conn = CreateConnection();
                using var command = conn.CreateCommand();
                command.CommandTimeout = _config.QueryTimeout;
                command.CommandText = "SELECT 1";
                await command.ExecuteScalarAsync();
                Status.RecordSuccess();
                return (true, "Snowflake connection successful.");
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                return (false, ex.Message);
            }
        }

        public static SnowflakeConfig GetSnowflakeConfig(RouteProvider route)
        {
            // The first section whose type matches, ignoring case, is used.
            var configSection = route.Configs.Find(c =>
                c.ConfigType.Equals("SNOWFLAKE_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (configSection == null)
            {
                throw new Exception($"SNOWFLAKE_CONFIG section is required for Snowflake connector '{route.Name}'.");
            }

            string connectionString = RouteHandler.GetResolvedSetting(configSection.Settings, "CONNECTION_STRING");
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new Exception($"'CONNECTION_STRING' is required in SNOWFLAKE_CONFIG for connector '{route.Name}'.");
            }

            // Timeouts that don't parse fall back: QUERY_TIMEOUT "abc" gives 60, while "0" parses
            // and stays 0.
            return new SnowflakeConfig
            {
                ConnectionString = connectionString,
                Warehouse = RouteHandler.GetResolvedSetting(configSection.Settings, "WAREHOUSE"),
                Database = RouteHandler.GetResolvedSetting(configSection.Settings, "DATABASE"),
                Schema = RouteHandler.GetResolvedSetting(configSection.Settings, "SCHEMA"),
                Role = RouteHandler.GetResolvedSetting(configSection.Settings, "ROLE"),
                QueryTimeout = int.TryParse(RouteHandler.GetResolvedSetting(configSection.Settings, "QUERY_TIMEOUT"), out int qt) ? qt : 60,
                PoolSize = int.TryParse(RouteHandler.GetResolvedSetting(configSection.Settings, "POOL_SIZE"), out int ps) ? ps : 10,
            };
        }

        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            // An unknown event throws before the try block, so the status is not touched.
            if (!_events.TryGetValue(eventName, out var dbEvent))
            {
                throw new Exception($"Event '{eventName}' not found in Snowflake connector '{Name}'");
            }

            try
            {
                var query = dbEvent.Query;
                // Substitution into the query text happens only when parameters are supplied;
                // otherwise the stored query runs as written.
                if (parameters != null)
                {
                    query = ParameterReplacer.ReplaceParameters(query, parameters , true, false);
                }

                string resultJson = null;
                if (System.Text.RegularExpressions.Regex.IsMatch(query, @"^\s*(?:(?:--|//)[^\n]*(?:\n|$)\s*|/\*.*?(?:\*/|$)\s*)*(?:SELECT|WITH|SHOW)",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline))
                {
                    // QueryAsync records and logs its own failure, so a failed read is recorded
                    // and logged again by the catch below.
                    var result = await QueryAsync(query);
                    resultJson = result;
                }
                else
                {
                    using var conn = CreateConnection();
                    using var command = conn.CreateCommand();
                    command.CommandTimeout = _config.QueryTimeout;
                    command.CommandText = query;
                    await command.ExecuteNonQueryAsync();
                    // Non-query events always report {"success":true}; the affected row count is
                    // discarded.
                    resultJson = JsonConvert.SerializeObject(new { success = true });
                }

                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    var sourceTopic = dbEvent.SourceTopic;
                    var destTopic = dbEvent.DestinationTopic;
                    // A missing or null source_topic parameter passes an empty string to the
                    // mapper.
                    var actualSourceTopic = parameters != null && parameters.TryGetValue("source_topic", out var st) ? st?.ToString() ?? "" : "";
                    var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destTopic, actualSourceTopic);
                    // PublishToTopic catches its own errors, so a failed publish still lets the
                    // event record success.
                    await PublishToTopic(mappedTopic, resultJson);
                }

                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                Status.RecordDisconnected();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowflakeClient", "ExecuteEventAsync", $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
                throw;
            }
        }

        public IEnumerable<DatabaseEvent> GetEvents()
        {
            // Returns the dictionary's live value collection, so later AddEvent or RemoveEvent
            // calls show through it.
            return _events.Values;
        }

        public async Task StartAsync()
        {
            // Repeated starts do nothing. No connection is opened here, and ExecuteEventAsync does
            // not check this flag.
            if (_isRunning) return;
            _isRunning = true;
            Status.RecordConnected();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SnowflakeClient", "StartAsync", $"Started event-based Snowflake route '{Name}'");
        }

        public async Task StopAsync()
        {
            if (!_isRunning) return;
            _isRunning = false;
            Status.RecordDisconnected();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SnowflakeClient", "StopAsync", $"Stopped event-based Snowflake route '{Name}'");
        }

        public void AddEvent(DatabaseEvent dbEvent)
        {
            _events[dbEvent.Name] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            // Removing a name that isn't registered does nothing.
            _events.Remove(eventName);
        }

        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                // Called synchronously; the method is async only so the failure can be logged.
                StationRuntime.SendPublishOfTopic(topic, payload, nameof(SnowflakeClient));
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowflakeClient", "PublishToTopic", $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }
    }
}
