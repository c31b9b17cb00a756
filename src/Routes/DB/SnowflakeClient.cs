/*
 * Stores JSON rows in Snowflake and runs named SQL events for a route. StoreAsync either hands the
 * payload to a Snowpipe Streaming client, when one was configured, or parses it into a JObject,
 * rejects empty rows and bad identifiers, builds one positional parameterized INSERT and retries
 * transport failures with jittered exponential backoff until MaxRetrySeconds runs out or the route
 * stops. ExecuteEventAsync looks up a registered event, substitutes parameters, runs it as a query
 * or non-query and publishes the JSON result to a mapped topic. Each operation opens its own
 * connection from the string BuildConnectionString assembles out of SnowflakeConfig, and Status
 * tracks connect, success, error and disconnect along the way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Snowflake.Data.Client;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// Settings bag filled by GetSnowflakeConfig; QueryTimeout is applied as the CommandTimeout of
    /// every command this route creates, MaxRetrySeconds is the StoreAsync retry budget and
    /// PoolSize becomes MAXPOOLSIZE.
    /// </summary>
    public class SnowflakeConfig
    {
        /// <summary>
        /// Used whenever MAX_RETRY_SECONDS is missing, not an integer or negative.
        /// </summary>
        public const int DefaultMaxRetrySeconds = 300;

        public string ConnectionString { get; set; }
        public int QueryTimeout { get; set; } = 60;
        public string Warehouse { get; set; }
        public string Database { get; set; }
        public string Schema { get; set; }
        public string Role { get; set; }
        /// <summary>
        /// Null, zero or negative adds nothing to the connection string, so the driver's own pool
        /// limits apply.
        /// </summary>
        public int? PoolSize { get; set; }
        /// <summary>
        /// StoreAsync clamps a negative value to 0, and a budget of 0 means the first transport
        /// failure is already final.
        /// </summary>
        public int MaxRetrySeconds { get; set; } = DefaultMaxRetrySeconds;
    }

    /// <summary>
    /// One instance serves one route: STORE IN writes, registered events and a shared RouteStatus,
    /// with StartAsync and StopAsync switching the running state and the retry cancellation.
    /// </summary>
    public class SnowflakeClient : IStorableRoute, IEventBasedRoute, IMonitoredRoute
    {
        private readonly SnowflakeConfig _config;
        private readonly string _routeName;
        /// <summary>
        /// Makes a second StartAsync or StopAsync in a row return at once.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Keyed by event name, so adding an event with an existing name replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        /// <summary>
        /// Cancelled by StopAsync to end a pending retry delay and to stop further retries;
        /// StartAsync swaps in a fresh source once it has been cancelled, which is why this field
        /// is not readonly.
        /// </summary>
        private CancellationTokenSource _stop = new();
        /// <summary>
        /// Null unless a SnowpipeConfig was passed in; it reports into the same Status as this
        /// route.
        /// </summary>
        private readonly SnowpipeStreamingClient _snowpipe;

        // An unquoted identifier, or a double-quoted one without inner quotes.
        private const string IdentifierPattern = "(?:[A-Za-z_][A-Za-z0-9_$]*|\"[^\"]+\")";

        /// <summary>
        /// Whole-string match, so temp_c or "My Col" pass while a b, a;b or a-b are rejected.
        /// </summary>
        private static readonly Regex SafeColumnName = new Regex("^" + IdentifierPattern + "$", RegexOptions.Compiled);

        /// <summary>
        /// One to three dot-separated identifiers, e.g. table, schema.table or db.schema.table; a
        /// fourth part or a trailing dot fails the match.
        /// </summary>
        private static readonly Regex SafeTableName =
            new Regex("^" + IdentifierPattern + "(?:\\." + IdentifierPattern + "){0,2}$", RegexOptions.Compiled);

        public string Name => _routeName;
        public RouteStatus Status { get; } = new(20);

        // When set, STORE IN rows are handed to the Snowpipe Streaming client
        // instead of being written with plain INSERTs.
        public SnowpipeStreamingClient Snowpipe => _snowpipe;

        // Backoff base of the StoreAsync retry loop, settable so tests run the
        // retry logic fast.
        internal TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Opens nothing; connections are created per operation, and the Snowpipe client, when
        /// configured, shares this route's Status.
        /// </summary>
        public SnowflakeClient(SnowflakeConfig config, string routeName, SnowpipeConfig snowpipe = null)
        {
            _config = config;
            _routeName = routeName;

            if (snowpipe != null)
            {
                _snowpipe = new SnowpipeStreamingClient(snowpipe, config, routeName, Status);
            }
        }

        /// <summary>
        /// The connection string is rebuilt and revalidated on every call, so a ';' in a structural
        /// field throws here before any network work; Status is marked connected only after Open
        /// returns, and the caller owns and disposes the connection.
        /// </summary>
        private SnowflakeDbConnection CreateConnection()
        {
            SnowflakeDbConnection conn = new SnowflakeDbConnection();
            conn.ConnectionString = BuildConnectionString(_config);
            conn.Open();
            Status.RecordConnected();
            return conn;
        }

        /// <summary>
        /// Base Snowflake connection string from the configuration. A structural
        /// field (WAREHOUSE, DATABASE, SCHEMA, ROLE) that the base string already
        /// sets wins over the SNOWFLAKE_CONFIG value, which is then not appended.
        ///
        /// POOL_SIZE also sets MIN_POOL_SIZE when it is below the driver's default
        /// minimum of 2, so that the maximum is never lower than the minimum.
        /// </summary>
        /// <param name="overridden">
        /// When not null, receives the SNOWFLAKE_CONFIG settings the base string
        /// takes precedence over.
        /// </param>
        internal static string BuildConnectionString(SnowflakeConfig config, List<string> overridden = null)
        {
            // Rejects ';' in WAREHOUSE, DATABASE, SCHEMA and ROLE before anything is appended,
            // since it would start a new key.
            ValidateFields(config);

            // A base such as account=a;user=u; becomes account=a;user=u, so each appended segment
            // starts with exactly one ';'.
            string baseString = (config.ConnectionString ?? string.Empty).Trim().TrimEnd(';');
            // Keys the base string already sets, compared case-insensitively, so an explicit base
            // setting always wins.
            HashSet<string> present = ConnectionStringKeys(baseString);

            StringBuilder builder = new StringBuilder(baseString);

            // Returns true only when it actually wrote key=value; a blank value is skipped
            // silently, while a key already present in the base is skipped and its
            // SNOWFLAKE_CONFIG name recorded in overridden.
            bool Append(string key, string value, string setting)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return false;
                }

                if (present.Contains(key))
                {
                    overridden?.Add(setting);
                    return false;
                }

                // With an empty base string the first segment is written without a leading ';'.
                if (builder.Length > 0)
                {
                    builder.Append(';');
                }

                builder.Append(key).Append('=').Append(value.Trim());
                return true;
            }

            // DATABASE is written under the driver key DB; e.g. base account=a;db=X with Database
            // Y finds db present, leaves the string unchanged and reports DATABASE as overridden.
            Append("DB", config.Database, "DATABASE");
            Append("SCHEMA", config.Schema, "SCHEMA");
            Append("WAREHOUSE", config.Warehouse, "WAREHOUSE");
            Append("ROLE", config.Role, "ROLE");

            // Matches only a non-null PoolSize above zero and binds it to poolSize.
            if (config.PoolSize is > 0 and int poolSize)
            {
                // A base-string MAXPOOLSIZE wins over config.PoolSize exactly like
                // the other keys; the MIN raise then follows the effective max,
                // and never when the base string sets MINPOOLSIZE itself.
                if (Append("MAXPOOLSIZE", poolSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "POOL_SIZE")
                    && poolSize < DriverDefaultMinPoolSize
                    && !present.Contains("MINPOOLSIZE"))
                {
                    // Example: PoolSize 1 with no pool keys in the base yields
                    // ...;MAXPOOLSIZE=1;MINPOOLSIZE=1, while PoolSize 5 yields only MAXPOOLSIZE=5;
                    // the leading ';' is right because MAXPOOLSIZE was just appended.
                    builder.Append(";MINPOOLSIZE=")
                        .Append(poolSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            return builder.ToString();
        }

        internal const int DriverDefaultMinPoolSize = 2;

        // Any ';' would end the segment built above.
        internal static void ValidateFields(SnowflakeConfig config)
        {
            (string Setting, string Value)[] fields =
            {
                ("WAREHOUSE", config.Warehouse), ("DATABASE", config.Database), ("SCHEMA", config.Schema),
                ("ROLE", config.Role)
            };

            // Only these four fields are checked; a null value passes, and CONNECTION_STRING
            // itself is not inspected here.
            foreach ((string setting, string value) in fields)
            {
                if (value is not null && value.IndexOf(';') >= 0)
                {
                    throw new ArgumentException(
                        $"'{setting}' in SNOWFLAKE_CONFIG cannot contain ';'.");
                }
            }
        }

        // Case-insensitive, so DB/db and ROLE/role count as the same key.
        // Parsed as a .NET connection string, which throws on a malformed one; a
        // plain ';' split keeps the append path usable then.
        internal static HashSet<string> ConnectionStringKeys(string connectionString)
        {
            // The returned set carries the same case-insensitive comparer, so callers' Contains
            // checks ignore case too.
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The .NET parser understands quoted values, so a ';' inside quotes does not split
                // a key.
                DbConnectionStringBuilder parsed = new DbConnectionStringBuilder
                {
                    ConnectionString = connectionString
                };
                foreach (string key in parsed.Keys)
                {
                    keys.Add(key.Trim());
                }
            }
            catch (ArgumentException)
            {
                // Fallback split: a segment without '=' or starting with '=' contributes no key.
                foreach (string segment in connectionString.Split(';'))
                {
                    int eq = segment.IndexOf('=');
                    if (eq > 0)
                    {
                        keys.Add(segment.Substring(0, eq).Trim());
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Synchronous wrapper retained so both SNOWFLAKE routes share the IStorableRoute contract.
        /// Delegates to StoreAsync so this route never builds a second STORE IN implementation.
        /// </summary>
        public void Store(string tableName, string payload, Dictionary<string, ModelProvider.ModelField> fields)
        {
            // Blocks the calling thread until StoreAsync finishes, including any retry delays;
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException.
            StoreAsync(tableName, payload, fields).GetAwaiter().GetResult();
        }

        public async Task StoreAsync(string tableName, string payload, Dictionary<string, ModelProvider.ModelField> fields)
        {
            // With Snowpipe configured the payload is neither parsed nor validated here, and this
            // method records no status and logs nothing; the enqueue call handles the row from
            // then on.
            if (_snowpipe != null)
            {
                await _snowpipe.EnqueueAsync(tableName, payload, DateTime.UtcNow);
                return;
            }

            // Declared outside the try so the catch can report how many attempts were made; it
            // stays 0 when parsing or validation fails.
            int attempts = 0;
            Stopwatch started = Stopwatch.StartNew();
            // Example: MaxRetrySeconds -5 gives a zero budget, so the filter below never admits a
            // retry.
            TimeSpan retryBudget = TimeSpan.FromSeconds(Math.Max(0, _config.MaxRetrySeconds));

            try
            {
                // A parse failure or an invalid identifier goes straight to the outer catch with
                // attempts 0, so no row-lost suffix is added.
                JObject row = ParseRow(payload);
                // Example: {"a":"","b":null} is rejected, while {"a":0} is stored.
                if (HasNoData(row))
                {
                    throw new StoreRowRejectedException(
                        $"STORE IN row for table '{tableName}' has no data (every value is empty or null), so it was not stored.");
                }

                (string sql, List<string> values) = BuildStoreInsert(tableName, row, DateTime.UtcNow);

                // The SQL and values are built once, and only the execute step repeats.
                while (true)
                {
                    attempts++;
                    try
                    {
                        await ExecuteInsertAsync(sql, values);
                        break;
                    }
                    catch (Exception ex) when (IsTransportFailure(ex) && !_stop.IsCancellationRequested && started.Elapsed < retryBudget)
                    {
                        // Single-row STORE IN is synchronous, so the caller waits
                        // in this loop: retry transparently until MAX_RETRY_SECONDS.
                        Status.RecordOperationalIssue($"Snowflake store is retrying: {ex.Message}");
                        // Each retry is logged as a warning and marked as an operational issue, so
                        // a long outage shows up before the budget ends.
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "SnowflakeClient",
                            "StoreAsync",
                            $"Route '{Name}': row for table '{tableName}' not stored ({ex.Message}); " +
                            $"retry {attempts} for up to {_config.MaxRetrySeconds} s");

                        // Retry index is attempts - 1, so with the 500 ms base the first wait is
                        // 250-500 ms and the second 500-1000 ms; StopAsync cancels the token,
                        // Task.Delay then throws OperationCanceledException and the row is
                        // reported lost. The budget is checked before the wait, so the final wait
                        // may run past it.
                        await Task.Delay(RetryDelay(RetryBaseDelay, attempts - 1), _stop.Token);
                    }
                }

                // Reached only after the break, i.e. after one successful insert.
                Status.RecordSuccess();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SnowflakeClient", "StoreAsync",
                    attempts == 1
                        ? $"Successfully stored row in table '{tableName}' for route '{Name}'"
                        : $"Successfully stored row in table '{tableName}' for route '{Name}' after {attempts - 1} {(attempts == 2 ? "retry" : "retries")}");
            }
            catch (Exception ex)
            {
                // Non-transport errors, such as a SQL error from Snowflake, skip the retry filter
                // and land here after one attempt.
                Status.RecordError(ex);
                if (IsTransportFailure(ex))
                {
                    // Also hit when a transport failure outlasts the budget, leaving the route
                    // shown as disconnected until a later success or connect.
                    Status.RecordDisconnected();
                }

                // The suffix appears only after more than one attempt, e.g. gave up after 3
                // attempts in 12 s; a stop during the very first wait leaves attempts at 1 and
                // adds no suffix.
                string outcome = attempts > 1
                    ? ex is OperationCanceledException
                        ? $" The row is lost: the route stopped while retrying (attempt {attempts})."
                        : $" The row is lost: gave up after {attempts} attempts in {(int)started.Elapsed.TotalSeconds} s (MAX_RETRY_SECONDS {_config.MaxRetrySeconds})."
                    : string.Empty;

                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowflakeClient", "StoreAsync",
                    $"Error storing data in Snowflake for route '{Name}': {ex.Message}{outcome}");
                // Rethrown so StoreAsync and Store callers see the failure after it is recorded
                // and logged.
                throw;
            }
        }

        // The single-row insert step, overridable so tests run the retry paths
        // without a Snowflake warehouse.
        internal virtual async Task ExecuteInsertAsync(string sql, IReadOnlyList<string> values)
        {
            using SnowflakeDbConnection conn = CreateConnection();
            // A fresh connection per insert, disposed when the method returns, so every retry
            // reconnects.
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandTimeout = _config.QueryTimeout;
            cmd.CommandText = sql;

            // Snowflake assigns bound variables to columns by position and ignores their names,
            // so the parameters are numbered to follow the VALUES placeholders left to right.
            for (int i = 0; i < values.Count; i++)
            {
                DbParameter parameter = cmd.CreateParameter();
                // Example: three values get parameters 1, 2 and 3, matching the three '?'
                // placeholders in order.
                parameter.ParameterName = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                parameter.DbType = System.Data.DbType.String;
                // A null from FormatValue becomes DBNull, which inserts SQL NULL.
                parameter.Value = values[i] ?? (object)DBNull.Value;
                cmd.Parameters.Add(parameter);
            }

            // All values are bound as text; Snowflake assigns each one to its schema type on insert.
            await cmd.ExecuteNonQueryAsync();
        }

        // Exponential backoff capped at 30 s, with +- 50 % jitter.
        internal static TimeSpan RetryDelay(TimeSpan baseDelay, int retry)
        {
            // The exponent is capped at 10, so the factor is at most 1024; with a 500 ms base,
            // retry 3 gives 4000 ms and retry 6 gives 32000 ms before the cap below.
            var ceiling = baseDelay.TotalMilliseconds * Math.Pow(2, Math.Min(retry, 10));
            var bounded = Math.Min(ceiling, 30000d);
            // The result lies between half the bounded value and the bounded value, e.g. 4000 ms
            // yields 2000-4000 ms and the cap yields 15-30 s.
            return TimeSpan.FromMilliseconds(bounded / 2 + Random.Shared.NextDouble() * bounded / 2);
        }

        /// <summary>
        /// Marks rows rejected for their content; IsTransportFailure never matches it, so such rows
        /// are never retried.
        /// </summary>
        internal sealed class StoreRowRejectedException : InvalidOperationException
        {
            public StoreRowRejectedException(string message) : base(message)
            {
            }
        }

        // Connection-level failures (SQLSTATE class 08, HTTP, socket and I/O
        // errors, also nested) are worth retrying; anything else is rethrown
        // by the retry loop immediately.
        internal static bool IsTransportFailure(Exception ex)
        {
            // Walks the InnerException chain, so a transport error wrapped in another exception
            // still counts.
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                // Every inner exception of an AggregateException is checked recursively, and one
                // match is enough.
                if (current is AggregateException aggregate &&
                    aggregate.InnerExceptions.Any(IsTransportFailure))
                {
                    return true;
                }

                // Matches only a non-null SqlState in class 08, the connection-exception class;
                // other Snowflake errors are not retried.
                if (current is SnowflakeDbException { SqlState: { } sqlState } && 
                    sqlState.StartsWith("08", StringComparison.Ordinal))
                {
                    return true;
                }

                // Subclasses count too, so any IOException-derived error is retried.
                if (current is System.Net.Http.HttpRequestException or 
                    System.Net.Sockets.SocketException or 
                    System.IO.IOException)
                {
                    return true;
                }
            }

            return false;
        }

        // A storable row must carry at least one non-empty value.
        internal static bool HasNoData(JObject row)
        {
            // Example: {"timestamp":"x","a":" "} has no data, while {"a":false} has.
            foreach (JProperty property in row.Properties())
            {
                // The implicit timestamp column is filled in even for an empty
                // payload, so it cannot count as data.
                if (property.Name.Equals("timestamp", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                JToken value = property.Value;
                // Any non-null, non-string token counts as data, including 0, false, [] and {};
                // strings count only when they hold a non-whitespace character.
                if (value.Type != JTokenType.Null && value.Type != JTokenType.Undefined &&
                    !(value.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)value)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// System.Text.Json is tried first with trailing commas and comments allowed, and numbers
        /// go through ParseNumber; the Newtonsoft reader is used only when that parse throws its
        /// JsonException.
        /// </summary>
        internal static JObject ParseRow(string payload)
        {
            try
            {
                using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(payload, new System.Text.Json.JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = System.Text.Json.JsonCommentHandling.Skip
                });

                if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    // JsonReaderException is Newtonsoft's type, not System.Text.Json's, so the
                    // catch below does not take it and a non-object root propagates to StoreAsync.
                    throw new JsonReaderException(
                        $"STORE IN payload must be a JSON object, got {document.RootElement.ValueKind}.");
                }

                return (JObject)ToJToken(document.RootElement);
            }
            catch (System.Text.Json.JsonException)
            {
                // Fall back to the more lenient Newtonsoft reader for payloads
                // System.Text.Json rejects.
                using JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(payload))
                {
                    DateParseHandling = DateParseHandling.None,
                    FloatParseHandling = FloatParseHandling.Double
                };

                // DateParseHandling.None keeps date-like strings as plain strings, matching the
                // System.Text.Json path; JObject.Load throws when the root is not an object.
                return JObject.Load(reader);
            }
        }

        /// <summary>
        /// Null and Undefined both fall to the default arm and become a JSON null.
        /// </summary>
        private static JToken ToJToken(System.Text.Json.JsonElement element) =>
            element.ValueKind switch
            {
                System.Text.Json.JsonValueKind.Object => ToJObject(element),
                System.Text.Json.JsonValueKind.Array => new JArray(
                    element.EnumerateArray().Select(ToJToken)),
                System.Text.Json.JsonValueKind.String => new JValue(element.GetString()),
                System.Text.Json.JsonValueKind.Number => ParseNumber(element.GetRawText()),
                System.Text.Json.JsonValueKind.True => new JValue(true),
                System.Text.Json.JsonValueKind.False => new JValue(false),
                _ => JValue.CreateNull()
            };

        // A repeated property name keeps its last value.
        private static JObject ToJObject(System.Text.Json.JsonElement element)
        {
            JObject obj = new JObject();
            foreach (System.Text.Json.JsonProperty property in element.EnumerateObject())
            {
                // Indexer assignment overwrites, so {"a":1,"a":2} yields a = 2.
                obj[property.Name] = ToJToken(property.Value);
            }

            return obj;
        }

        // Integers stay integral (long, else BigInteger); other numbers become a
        // decimal when it agrees with the double value, otherwise a double.
        internal static JValue ParseNumber(string raw)
        {
            // Example: "12" and "-7" are integral; "1.5" and "1e3" take the floating path.
            bool integral = raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0;

            if (integral)
            {
                if (long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out long integer))
                {
                    // Fits in a long, so the value is stored as an Integer token.
                    return new JValue(integer);
                }

                // Digits beyond long's range, e.g. a 25-digit integer, still stay exact.
                if (System.Numerics.BigInteger.TryParse(raw, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out System.Numerics.BigInteger big))
                {
                    return new JValue(big); // SQL text conversion writes the exact digits
                }
            }

            // A payload number that is not integral, or an integral one neither type could parse,
            // ends up here.
            double floating = double.Parse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture);

            // A decimal keeps the exact digits of the payload.
            if (decimal.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal exact) &&
                Math.Abs((double)exact - floating) <= Math.Abs(floating) * 1e-14)
            {
                // Example: "0.1" parses to decimal 0.1 within the 1e-14 relative tolerance of the
                // double and is kept exactly; a value such as 1e-30, which decimal cannot hold
                // closely, or one beyond decimal's range, fails the check and stays a double.
                return new JValue(exact);
            }

            return new JValue(floating);
        }

        // Snowflake column types are fixed, so every value is bound as text and
        // Snowflake parses it according to the schema.
        internal static string FormatValue(JToken value)
        {
            // Null or Undefined returns null, which ExecuteInsertAsync binds as DBNull.
            if (value.Type == JTokenType.Null || value.Type == JTokenType.Undefined)
            {
                return null;
            }

            // Integer and Float tokens are formatted with the invariant culture, so 1.5 is never
            // written as 1,5 under a different server culture.
            if (value is JValue { Value: IFormattable number } jValue &&
                value.Type is JTokenType.Integer or JTokenType.Float)
            {
                // Round-trip format for doubles.
                if (jValue.Value is double real)
                {
                    // "R" keeps enough digits for the text to parse back to the same double.
                    return real.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                }

                return number.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
            }

            // Strings come back raw without quotes, booleans as True or False, and nested objects
            // or arrays as JSON text.
            return value.ToString();
        }

        internal static (string Sql, List<string> Values) BuildStoreInsert(string tableName, JObject row, DateTime utcNow)
        {
            List<string> columns = new List<string>();
            List<string> values = new List<string>();

            // The table name is spliced into the SQL text, so only names matching SafeTableName
            // get that far.
            if (!string.IsNullOrEmpty(tableName) && !SafeTableName.IsMatch(tableName))
            {
                throw new StoreRowRejectedException($"STORE IN table name '{tableName}' is not a valid identifier.");
            }

            foreach (JProperty property in row.Properties())
            {
                // Column names are spliced unquoted into the column list, so each must match
                // SafeColumnName; values never touch the SQL text.
                if (property.Name.Length > 0 && !SafeColumnName.IsMatch(property.Name))
                {
                    throw new StoreRowRejectedException(
                        $"STORE IN column name '{property.Name}' for table '{tableName}' is not a valid identifier.");
                }

                columns.Add(property.Name);
                values.Add(FormatValue(property.Value));
            }

            // JObject's key lookup is exact, so only a property named exactly timestamp suppresses
            // the generated column.
            if (!row.ContainsKey("timestamp"))
            {
                columns.Add("timestamp");
                // Round-trip ISO 8601 text with fractional seconds and a Z suffix, since
                // DateTime.UtcNow has UTC kind.
                values.Add(utcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            }

            string placeholders = string.Join(", ", values.ConvertAll(_ => "?"));
            // Example: table t and row {"a":1,"b":"x"} give INSERT INTO t (a, b, timestamp) VALUES
            // (?, ?, ?) with values 1, x and the UTC time text.
            string sql = $"INSERT INTO {tableName} ({string.Join(", ", columns)}) VALUES ({placeholders})";
            return (sql, values);
        }

        /// <summary>
        /// Logs and rethrows but leaves Status untouched; callers such as ExecuteEventAsync record
        /// the error themselves.
        /// </summary>
        public async Task<string> QueryAsync(string query)
        {
            try
            {
                return await RunQueryAsync(query);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowflakeClient", "QueryAsync",
                    $"Error querying Snowflake for route '{Name}': {ex.Message}");
                throw;
            }
        }

        // The single-statement query step, overridable so tests run without a warehouse.
        internal virtual async Task<string> RunQueryAsync(string query)
        {
            using SnowflakeDbConnection conn = CreateConnection();
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandTimeout = _config.QueryTimeout;
            cmd.CommandText = query;
            using DbDataReader reader = await cmd.ExecuteReaderAsync();

            JArray results = new JArray();
            while (await reader.ReadAsync())
            {
                JObject obj = new JObject();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // A repeated column name in the result overwrites the earlier value in the row
                    // object.
                    obj[reader.GetName(i)] = JToken.FromObject(reader.GetValue(i));
                }

                results.Add(obj);
            }

            Status.RecordSuccess();
            // Compact JSON array with one object per row; no rows gives [].
            return results.ToString(Formatting.None);
        }

        /// <summary>
        /// Never throws: failures are recorded in Status and returned as the message, and success
        /// needs a working connection plus one SELECT 1 round trip.
        /// </summary>
        public async Task<(bool Success, string Message)> TestConnectionAsync()
        {
            try
            {
                using SnowflakeDbConnection conn = CreateConnection();
                DbCommand cmd = conn.CreateCommand();
                cmd.CommandTimeout = _config.QueryTimeout;
                cmd.CommandText = "SELECT 1";
                await cmd.ExecuteScalarAsync();
                Status.RecordSuccess();
                return (true, "Snowflake connection successful.");
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Builds a SnowflakeConfig from a route, reading CONNECTION_STRING and the
        /// structured fields (WAREHOUSE, DATABASE, SCHEMA, ROLE, etc.) from the
        /// SNOWFLAKE_CONFIG section.
        /// </summary>
        public static SnowflakeConfig GetSnowflakeConfig(RouteProvider route)
        {
            // First SNOWFLAKE_CONFIG section, matched case-insensitively.
            RouteConfig config = route.Configs.Find(c => c.ConfigType.Equals("SNOWFLAKE_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (config == null)
            {
                throw new Exception($"SNOWFLAKE_CONFIG section is required for Snowflake connector '{route.Name}'.");
            }

            string connectionString = RouteHandler.GetResolvedSetting(config.Settings, "CONNECTION_STRING", null);
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new Exception($"'CONNECTION_STRING' is required in SNOWFLAKE_CONFIG for connector '{route.Name}'.");
            }

            // Fallbacks: a non-integer QUERY_TIMEOUT gives 60, a negative or non-integer
            // MAX_RETRY_SECONDS gives 300, and a non-integer POOL_SIZE gives null; a zero or
            // negative POOL_SIZE is kept here but ignored by BuildConnectionString.
            return new SnowflakeConfig
            {
                ConnectionString = connectionString,
                Warehouse = RouteHandler.GetResolvedSetting(config.Settings, "WAREHOUSE", null),
                Database = RouteHandler.GetResolvedSetting(config.Settings, "DATABASE", null),
                Schema = RouteHandler.GetResolvedSetting(config.Settings, "SCHEMA", null),
                Role = RouteHandler.GetResolvedSetting(config.Settings, "ROLE", null),
                QueryTimeout = int.TryParse(RouteHandler.GetResolvedSetting(config.Settings, "QUERY_TIMEOUT", null), out int timeout) ? timeout : 60,
                MaxRetrySeconds = int.TryParse(RouteHandler.GetResolvedSetting(config.Settings, "MAX_RETRY_SECONDS", null), out int retrySeconds)
                    && retrySeconds >= 0 ? retrySeconds : SnowflakeConfig.DefaultMaxRetrySeconds,
                PoolSize = int.TryParse(RouteHandler.GetResolvedSetting(config.Settings, "POOL_SIZE", null), out int pool) ? pool : (int?)null
            };
        }

        /// <summary>
        /// Builds the optional Snowpipe Streaming settings from the route's SNOWPIPE_CONFIG
        /// section, or null when STORE IN should keep using plain INSERTs.
        /// </summary>
        public static SnowpipeConfig GetSnowpipeConfig(RouteProvider route)
        {
            RouteConfig config = route.Configs.Find(c => c.ConfigType.Equals("SNOWPIPE_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (config == null)
            {
                // A null result makes the constructor skip the Snowpipe client, so STORE IN uses
                // INSERTs.
                return null;
            }

            return SnowpipeConfig.FromSettings(config.Settings, RouteHandler.ResolveConfigValue);
        }

        /// <summary>
        /// Executes an event: replaces parameters in the query, runs it,
        /// publishes results to DestinationTopic (if set), and logs failures.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            // An unknown name throws before the try, so it is neither recorded in Status nor
            // logged here.
            if (!_events.TryGetValue(eventName, out DatabaseEvent dbEvent))
            {
                throw new Exception($"Event '{eventName}' not found in Snowflake connector '{Name}'");
            }

            try
            {
                string query = dbEvent.Query;

                if (parameters != null)
                {
                    // Without parameters the stored query runs exactly as registered.
                    query = SqlParameterReplacer.ReplaceParameters(query, parameters, SqlDialect.Snowflake);
                }

                string resultJson = null;

                // Statements starting with SELECT, WITH or SHOW (after any leading comments) return
                // rows. Any other statement runs as a non-query and publishes {"success":true}.
                if (ReturnsRows(query))
                {
                    // A failure here is logged by QueryAsync and then again by the catch below.
                    resultJson = await QueryAsync(query);
                }
                else
                {
                    using SnowflakeDbConnection conn = CreateConnection();
                    DbCommand cmd = conn.CreateCommand();
                    cmd.CommandTimeout = _config.QueryTimeout;
                    cmd.CommandText = query;
                    await cmd.ExecuteNonQueryAsync();
                    // Non-query statements publish {"success":true} regardless of affected row
                    // count.
                    resultJson = JsonConvert.SerializeObject(new { success = true });
                }

                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    string sourceTopic = dbEvent.SourceTopic;
                    string destinationTopic = dbEvent.DestinationTopic;

                    // The concrete topic arrives in the source_topic parameter; when absent, an
                    // empty string is mapped.
                    string actualSourceTopic = parameters != null &&
                                               parameters.TryGetValue("source_topic", out object value)
                        ? (value?.ToString() ?? "")
                        : "";

                    string mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, actualSourceTopic);
                    // PublishToTopic catches its own errors, so a failed publish still leads to
                    // RecordSuccess below.
                    await PublishToTopic(mappedTopic, resultJson);
                }

                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                if (IsTransportFailure(ex))
                {
                    Status.RecordDisconnected();
                }
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowflakeClient", "ExecuteEventAsync",
                    $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
                throw;
            }
        }

        private static bool ReturnsRows(string query)
        {
            string text = query.TrimStart();
            while (true)
            {
                if (text.StartsWith("--", StringComparison.Ordinal) || text.StartsWith("//", StringComparison.Ordinal))
                {
                    int end = text.IndexOf('\n');
                    text = end < 0 ? string.Empty : text.Substring(end + 1).TrimStart();
                }
                else if (text.StartsWith("/*", StringComparison.Ordinal))
                {
                    int end = text.IndexOf("*/", 2, StringComparison.Ordinal);
                    text = end < 0 ? string.Empty : text.Substring(end + 2).TrimStart();
                }
                else
                {
                    break;
                }
            }

            return new[] { "SELECT", "WITH", "SHOW" }
                .Any(k => text.StartsWith(k, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the live dictionary values, not a copy, so later AddEvent or RemoveEvent calls
        /// show through.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

        public async Task StartAsync()
        {
            if (_isRunning) return;

            if (_stop.IsCancellationRequested)
            {
                // A source cancelled by an earlier StopAsync would end every retry at once, so a
                // restart needs a new one.
                _stop = new CancellationTokenSource();
            }

            List<string> overridden = new List<string>();
            // Called for its overridden list and its validation; a ';' in a structural field
            // throws here, before the route is marked running.
            BuildConnectionString(_config, overridden);

            _isRunning = true;
            // No connection is opened here; the route is shown connected until an operation proves
            // otherwise.
            Status.RecordConnected();
            _snowpipe?.Start();

            if (overridden.Count > 0)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "SnowflakeClient", "StartAsync",
                    $"Route '{Name}': CONNECTION_STRING already sets {string.Join(", ", overridden)}; the SNOWFLAKE_CONFIG value is ignored");
            }

            // The key set ignores case, so Database or DATABASE in the base string also triggers
            // the warning.
            if (ConnectionStringKeys(_config.ConnectionString ?? string.Empty).Contains("database"))
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "SnowflakeClient", "StartAsync",
                    $"Route '{Name}': the Snowflake driver does not read 'database' in CONNECTION_STRING; use 'db' or WITH DATABASE");
            }

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SnowflakeClient", "StartAsync",
                _snowpipe == null
                    ? $"Started event-based Snowflake route '{Name}'"
                    : $"Started event-based Snowflake route '{Name}'; STORE IN goes through Snowpipe Streaming");
        }

        public async Task StopAsync()
        {
            if (!_isRunning) return;

            _isRunning = false;
            // Cancelling makes a StoreAsync that is waiting to retry throw and report its row
            // lost.
            _stop.Cancel();

            // Let the Snowpipe Streaming client stop before the route reports stopped.
            if (_snowpipe != null)
            {
                // Awaited so Snowpipe work ends before the route is shown as disconnected.
                await _snowpipe.StopAsync();
            }

            Status.RecordDisconnected();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SnowflakeClient", "StopAsync",
                $"Stopped event-based Snowflake route '{Name}'");
        }

        public void AddEvent(DatabaseEvent dbEvent)
        {
            // Replaces an existing event with the same name.
            _events[dbEvent.Name] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            // Removing an unknown name does nothing.
            _events.Remove(eventName);
        }

        internal virtual async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(topic, payload, "SnowflakeClient", 0);
            }
            catch (Exception ex)
            {
                // Publish errors are logged and swallowed, so ExecuteEventAsync still reports the
                // event as successful.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowflakeClient", "PublishToTopic",
                    $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }
    }
}
