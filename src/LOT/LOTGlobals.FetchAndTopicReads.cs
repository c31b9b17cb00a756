using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.Claims;
using System.Text.Json;
using TalroTix.Routes.DB;
using TalroTix.Routes.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Station;
using TalroTix.Models;
using Confluent.Kafka;
using System.IO.Ports;
using System.Reflection.Emit;
using System.Resources;
using System.Globalization;
using Microsoft.Win32;
using static TalroTix.LOT.LOTGlobals;
using TalroTix.Clustering.Lot;
using TalroTix.Routes;

namespace TalroTix.LOT {
    public partial class LOTGlobals {

        /// <summary>
        /// Fetches data from a database route using route type instead of specific client type
        /// </summary>
        /// <param name="routeName">Name of the database route</param>
        /// <param name="tableName">Name of the table to fetch from</param>
        /// <param name="whereClause">WHERE clause to filter data</param>
        /// <param name="columns">Columns to select (default "*")</param>
        /// <param name="orderBy">ORDER BY clause (optional)</param>
        /// <param name="limit">LIMIT clause (optional)</param>
        /// <returns>JSON string with the fetched data</returns>
        public async Task<string> FetchDataByRouteAsync(string routeName, string tableName, string whereClause = "", string columns = "*", string orderBy = "", string limit = "")
        {
            // The refusal check runs before the route type is resolved. A refused route is logged
            // and then thrown, not turned into an empty result like the other failures.
            string refusal = TalroTix.Clustering.Lot.LotRouteCallRouter.FetchRefusal(routeName);
            if (refusal != null)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FetchDataByRoute", refusal, "Route: " + routeName + ", Table: " + tableName);
                throw new InvalidOperationException(refusal);
            }

            string routeName_cleaned = RouteHandler.GetRouteType(routeName);

            // Handle different route types
            if (routeName_cleaned.Equals("OPENSEARCH", StringComparison.OrdinalIgnoreCase))
            {
                if (RouteHandler.TryGetStorableRoute(routeName, out var route) && route is OpenSearchClient osClient)
                {
                    // Create query dictionary
                    Dictionary<string, object> queryParams = new Dictionary<string, object>();
                    if (!string.IsNullOrEmpty(whereClause)) queryParams["query"] = whereClause;
                    if (!string.IsNullOrEmpty(orderBy)) queryParams["sort"] = orderBy;
                    // The limit string goes through int.Parse, so a non-numeric limit throws
                    // FormatException. This async method has no catch, so that exception reaches
                    // the caller.
                    if (!string.IsNullOrEmpty(limit)) queryParams["size"] = int.Parse(limit);

                    // Convert to JSON string
                    string queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
                    return await osClient.QueryAsync(tableName, queryJson);
                }
            }
            else if (routeName_cleaned.Equals("FILE_STORAGE", StringComparison.OrdinalIgnoreCase))
            {
                if (RouteHandler.TryGetStorableRoute(routeName, out var route) && route is FileStorageClient fsClient)
                {
                    // Create query dictionary
                    Dictionary<string, object> queryParams = new Dictionary<string, object>();
                    if (!string.IsNullOrEmpty(whereClause)) queryParams["where"] = whereClause;
                    if (!string.IsNullOrEmpty(columns)) queryParams["columns"] = columns;
                    if (!string.IsNullOrEmpty(orderBy)) queryParams["orderBy"] = orderBy;
                    if (!string.IsNullOrEmpty(limit)) queryParams["limit"] = int.Parse(limit);

                    // Convert to JSON string
                    string queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
                    Newtonsoft.Json.Linq.JArray result = await fsClient.QueryData(tableName, queryJson);
                    return result.ToString();
                }
            }
            else if (routeName_cleaned.Equals("MONGODB", StringComparison.OrdinalIgnoreCase))
            {
                if (RouteHandler.TryGetStorableRoute(routeName, out var route) && route is MongoDBClient mongoClient)
                {
                    // Create query dictionary
                    Dictionary<string, object> queryParams = new Dictionary<string, object>();
                    if (!string.IsNullOrEmpty(whereClause)) queryParams["filter"] = whereClause;
                    if (!string.IsNullOrEmpty(columns)) queryParams["projection"] = columns;
                    if (!string.IsNullOrEmpty(orderBy)) queryParams["sort"] = orderBy;
                    if (!string.IsNullOrEmpty(limit)) queryParams["limit"] = int.Parse(limit);

                    // Convert to JSON string
                    string queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
                    return await mongoClient.QueryAsync(tableName, queryJson);
                }
            }
            else if (routeName_cleaned.Equals("POSTGRESQL", StringComparison.OrdinalIgnoreCase) ||
                     routeName_cleaned.Equals("MARIADB", StringComparison.OrdinalIgnoreCase) ||
                     routeName_cleaned.Equals("MYSQL", StringComparison.OrdinalIgnoreCase) ||
                     routeName_cleaned.Equals("SQLSERVER", StringComparison.OrdinalIgnoreCase) ||
                     routeName_cleaned.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
            {
                if (RouteHandler.TryGetStorableRoute(routeName, out var route) && route is SQLClient sqlClient)
                {
                    // Parse columns if provided
                    List<string> columnList = null;
                    // An empty columns value or "*" passes a null column list, which selects every
                    // column. For any other value, each comma-separated name is trimmed, so "a, b"
                    // becomes ["a", "b"].
                    if (!string.IsNullOrEmpty(columns) && columns != "*")
                    {
                        columnList = columns.Split(',').Select(c => c.Trim()).ToList();
                    }

                    return await sqlClient.QueryAsync(tableName, whereClause, columnList);
                }
            }
            else if (routeName_cleaned.Equals("REST_API", StringComparison.OrdinalIgnoreCase))
            {
                if (RouteHandler.TryGetQueryableRoute(routeName, out var route) && route is RESTApiClient apiClient)
                {
                    // Create query dictionary
                    Dictionary<string, object> queryParams = new Dictionary<string, object>();
                    // For REST routes the parameters are reused with different meanings:
                    // whereClause becomes the endpoint and columns becomes the Accept header
                    // value.
                    if (!string.IsNullOrEmpty(whereClause)) queryParams["endpoint"] = whereClause;
                    if (!string.IsNullOrEmpty(columns)) queryParams["headers"] = new Dictionary<string, string> { { "Accept", columns } };
                    if (!string.IsNullOrEmpty(orderBy)) queryParams["sort"] = orderBy;
                    if (!string.IsNullOrEmpty(limit)) queryParams["limit"] = int.Parse(limit);

                    // Convert to JSON string
                    string queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
                    return await apiClient.QueryAsync(tableName, queryJson);
                }
            }
            else
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "FetchDataByRoute",
                    "Unsupported route type for fetching: " + routeName_cleaned, 
                    "Route: " + routeName + ", Table: " + tableName + ", Model: " + GetCallingModelInfo(routeName));
            }

            // A route whose type matched but whose client is not of the expected class also falls
            // through to here, with no log entry.
            return "[]"; // Return empty array as default
        }
        // Synchronous version for easier use in GoSub scripts
        public string FetchDataByRoute(string routeName, string tableName, string whereClause = "")
        {
            try
            {
                // Determine the route type
                string routeType = TalroTix.Routes.RouteHandler.GetRouteType(routeName);
                
                if (string.IsNullOrEmpty(routeType))
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "FetchDataByRoute", 
                        "Route '" + routeName + "' not found", "Route: " + routeName + ", Table: " + tableName);
                    return "[]";
                }

                // Handle different route types
                if (routeType.Equals("POSTGRESQL", StringComparison.OrdinalIgnoreCase) ||
                    routeType.Equals("MARIADB", StringComparison.OrdinalIgnoreCase) ||
                    routeType.Equals("MYSQL", StringComparison.OrdinalIgnoreCase) ||
                    routeType.Equals("SQLSERVER", StringComparison.OrdinalIgnoreCase) ||
                    routeType.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
                {
                    if (TalroTix.Routes.RouteHandler.TryGetStorableRoute(routeName, out var route) && route is TalroTix.Routes.DB.SQLClient sqlClient)
                    {
                        // Execute synchronously
                        var task = sqlClient.QueryAsync(tableName, whereClause, null);
                        // Blocking waits are bounded by the action deadline. The catch below
                        // excludes LotActionTimeoutException, so a timeout escapes instead of
                        // being turned into "[]".
                        WaitWithinDeadline(task, $"a query on route '{routeName}'");
                        return task.Result;
                    }
                }
                else if (routeType.Equals("FILE_STORAGE", StringComparison.OrdinalIgnoreCase))
                {
                    if (TalroTix.Routes.RouteHandler.TryGetStorableRoute(routeName, out var route) && route is TalroTix.Routes.DB.FileStorageClient fileClient)
                    {
                        Dictionary<string, object> queryParams = new Dictionary<string, object>();
                        // The synchronous file storage and MongoDB paths send the where clause
                        // under the "filter" key and pass no columns, ordering or limit.
                        if (!string.IsNullOrEmpty(whereClause)) queryParams["filter"] = whereClause;

                        string queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
                        var task = fileClient.QueryData(tableName, queryJson);
                        WaitWithinDeadline(task, $"a query on route '{routeName}'");
                        return task.Result.ToString();
                    }
                }
                else if (routeType.Equals("MONGODB", StringComparison.OrdinalIgnoreCase))
                {
                    if (TalroTix.Routes.RouteHandler.TryGetStorableRoute(routeName, out var route) && route is TalroTix.Routes.DB.MongoDBClient mongoClient)
                    {
                        Dictionary<string, object> queryParams = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(whereClause)) queryParams["filter"] = whereClause;
                        
                        string queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
                        var task = mongoClient.QueryAsync(tableName, queryJson);
                        WaitWithinDeadline(task, $"a query on route '{routeName}'");
                        return task.Result;
                    }
                }
                else
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "FetchDataByRoute", 
                        "Unsupported route type for fetching: " + routeType, 
                        "Route: " + routeName + ", Table: " + tableName + ", Model: " + GetCallingModelInfo(routeName));
                }

                return "[]"; // Return empty array as default
            }
            catch (Exception ex) when (ex is not LotActionTimeoutException)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FetchDataByRoute",
                    "Error in synchronous fetch: " + ex.Message, "Route: " + routeName + ", Table: " + tableName);
                return "[]"; // Return empty array on error
            }
        }

        /// <summary>
        /// Fetches data from a database route with a dynamic WHERE clause that evaluates at query time
        /// This enables dynamic WHERE clauses from topics, including wildcard topics
        /// </summary>
        /// <param name="routeName">Name of the database route</param>
        /// <param name="tableName">Name of the table to fetch from</param>
        /// <param name="whereClauseBuilder">Function that builds the WHERE clause dynamically at query time</param>
        /// <returns>JSON string with the fetched data</returns>
        public string FetchDataByRouteWithDynamicWhere(string routeName, string tableName, Func<string> whereClauseBuilder)
        {
            try
            {
                // Build the WHERE clause dynamically at query time (not registration time)
                string whereClause = whereClauseBuilder();
                
                // Use the existing FetchDataByRoute method with the dynamically built WHERE clause
                return FetchDataByRoute(routeName, tableName, whereClause);
            }
            catch (Exception ex) when (ex is not LotActionTimeoutException)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FetchDataByRouteWithDynamicWhere", 
                    "Error building dynamic WHERE clause: " + ex.Message, 
                    "Route: " + routeName + ", Table: " + tableName);
                return "[]"; // Return empty array on error
            }
        }

        /// <summary>
        /// Converts a .NET value to its database SQL literal, for inlining into a WHERE clause.
        /// </summary>
        public string SqlLiteral(object value)
        {
            return ModelWhereSql.Literal(value);
        }

        public Dictionary<string, object> GetModelData(string modelName, string routeName, string whereClause = "")
        {
            // GetModelDataAsync stays plain async — only the public entry point waits for completion.
            Task<Dictionary<string, object>> task = GetModelDataAsync(modelName, routeName, whereClause);
            // Only this synchronous entry point blocks, and it blocks within the action deadline.
            // The async method underneath stays free of blocking waits.
            WaitWithinDeadline(task, $"GET MODEL {modelName} from route '{routeName}'");
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Fetches data for a MODEL from a database route
        /// </summary>
        /// <param name="modelName">Name of the MODEL</param>
        /// <param name="routeName">Name of the database route</param>
        /// <param name="whereClause">WHERE clause to filter data</param>
        public async Task<Dictionary<string, object>> GetModelDataAsync(string modelName, string routeName, string whereClause = "")
        {
            try
            {
                // Find the MODEL definition
                var model = ModelHandler.FindModel(m => m.Name == modelName);
                if (model == null)
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "GetModelData", 
                        "Model '" + modelName + "' not found", "");
                    return new Dictionary<string, object>();
                }

                // Fetch data from the route using the route name directly
                string dataJson = await FetchDataByRouteAsync(routeName, modelName, whereClause);
                
                // Both an empty string and "[]" mean no rows, and both yield an empty dictionary
                // instead of defaults.
                if (string.IsNullOrEmpty(dataJson) || dataJson == "[]")
                {
                    return new Dictionary<string, object>();
                }

                // Parse the JSON data
                var dataArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dataJson);
                if (dataArray == null || !dataArray.Any())
                {
                    return new Dictionary<string, object>();
                }

                // Convert first row to dictionary
                var result = new Dictionary<string, object>();
                // Only the first row is used, and its keys are filtered to the model's fields. A
                // field missing from the row gets the default value for its declared type, so the
                // result always has exactly the model's keys once a row exists.
                foreach (var field in model.Fields)
                {
                    if (dataArray[0].ContainsKey(field.Key))
                    {
                        result[field.Key] = dataArray[0][field.Key];
                    }
                    else
                    {
                        result[field.Key] = GetDefaultValueForType(field.Value.SpecificType.Type);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "GetModelData", 
                    "Error fetching model data: " + ex.Message, 
                    "Model: " + modelName + ", Route: " + routeName);
                return new Dictionary<string, object>();
            }
        }



        /// <summary>
        /// Gets the default value for a specific type
        /// </summary>
        private object GetDefaultValueForType(ExpressionVarHolder.KeywordType type)
        {
            switch (type)
            {
                case ExpressionVarHolder.KeywordType.INT:
                    return 0;
                case ExpressionVarHolder.KeywordType.DOUBLE:
                    return 0.0;
                case ExpressionVarHolder.KeywordType.BOOL:
                    return false;
                case ExpressionVarHolder.KeywordType.STRING:
                    return "";
                case ExpressionVarHolder.KeywordType.ARRAY:
                    return new object[0];
                case ExpressionVarHolder.KeywordType.OBJECT:
                    return new Dictionary<string, object>();
                case ExpressionVarHolder.KeywordType.TIME_STRING:
                    return "";
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    return 0.0;
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                    return 0.0;
                default:
                    // Types not listed here default to null.
                    return null;
            }
        }

        /// <summary>
        /// Registers model fetch functions for a specific MODEL
        /// </summary>
        /// <param name="modelName">Name of the MODEL</param>
        /// <param name="fetchFunctions">Dictionary of function names to their async fetch functions</param>
        public void RegisterModelFetchFunctions(string modelName, Dictionary<string, Func<string, Task<string>>> fetchFunctions)
        {
            // Registering again under the same model name replaces its whole function set and does
            // not merge the two.
            lock (_modelFetchFunctions)
            {
                _modelFetchFunctions[modelName] = fetchFunctions;
            }
        }

        /// <summary>
        /// Gets a specific model fetch function by model name and route name
        /// </summary>
        /// <param name="modelName">Name of the MODEL</param>
        /// <param name="routeName">Name of the route</param>
        /// <returns>The fetch function or null if not found</returns>
        public Func<string, Task<string>> GetModelFetchFunction(string modelName, string routeName)
        {
            lock (_modelFetchFunctions)
            {
                if (_modelFetchFunctions.TryGetValue(modelName, out var functions))
                {
                    // Try to find a function that matches the route name first
                    string functionName = "Fetch_" + modelName + "_" + routeName;
                    // An exact "Fetch_<model>_<route>" name is preferred. Otherwise an arbitrary
                    // registered function is returned, because dictionary value order is not
                    // guaranteed.
                    if (functions.TryGetValue(functionName, out var function))
                    {
                        return function;
                    }
                    
                    // If no exact match, return the first available function for this model
                    return functions.Values.FirstOrDefault();
                }
            }
            return null;
        }

        /// <summary>
        /// Gets all available model fetch functions for a specific model
        /// </summary>
        /// <param name="modelName">Name of the MODEL</param>
        /// <returns>Dictionary of available fetch functions</returns>
        public Dictionary<string, Func<string, Task<string>>> GetModelFetchFunctions(string modelName)
        {
            lock (_modelFetchFunctions)
            {
                // This returns the stored dictionary itself, not a copy, so a caller who changes
                // it changes the registry outside the lock.
                return _modelFetchFunctions.TryGetValue(modelName, out var functions) ? functions : new Dictionary<string, Func<string, Task<string>>>();
            }
        }

        /// <summary>
        /// Gets all available model fetch functions across all models
        /// </summary>
        /// <returns>List of all available function names in format "ModelName.FunctionName"</returns>
        public List<string> GetAvailableModelFetchFunctions()
        {
            lock (_modelFetchFunctions)
            {
                var allFunctions = new List<string>();
                foreach (var model in _modelFetchFunctions)
                {
                    foreach (var function in model.Value)
                    {
                        allFunctions.Add($"{model.Key}.{function.Key}");
                    }
                }
                return allFunctions;
            }
        }

        /// <summary>
        /// Queries JSON/JSONL files stored in file storage with advanced filtering
        /// </summary>
        /// <param name="routeName">Name of the file storage route</param>
        /// <param name="tableName">Base filename without extension</param>
        /// <param name="query">JSON-formatted query filter string. Example: "{'filter': {'status': 'active'}}" or empty string for all data</param>
        /// <returns>JSON string of the query results, or empty JSON object "{}" if the route is missing or on error</returns>
        public async Task<string> QueryFileStorage(string routeName, string tableName, string query = "")
        {
            try
            {
                // Get the file storage route
                if (!TalroTix.Routes.RouteHandler.TryGetStorableRoute(routeName, out var route))
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "QueryFileStorage", "Route not found: " + routeName);
                    // Every failure here returns "{}", an object, while a success returns an
                    // array.
                    return "{}";
                }

                var fsClient = route as TalroTix.Routes.DB.FileStorageClient;
                if (fsClient != null)
                {
                    // Query the file storage
                    Newtonsoft.Json.Linq.JArray results = await fsClient.QueryData(tableName, query);
                    
                    // Convert to JSON string
                    return results.ToString();
                }
                else
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "QueryFileStorage", "Route is not a file storage route: " + routeName);
                    return "{}";
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "QueryFileStorage", "Error querying file storage: " + ex.Message);
                return "{}";
            }
        }

        // Per-topic aggregates (SUM/AVG/MIN/MAX/COUNT OF TOPIC): reduce over the latest payload of every topic
        // matching a wildcard filter, up to LIMIT topics (capped by LotRuntime.AggregateTopicLimitMax).
        // A non-numeric payload is NOT counted; an empty/no-match result yields null.

        internal static string RequireAggregateFilter(string op, object filterObj)
        {
            if (filterObj == null)
                throw new ArgumentException($"{op} OF TOPIC: the topic filter is NULL");

            // A non-string filter is converted with the invariant culture, so a number becomes its
            // invariant text form before validation.
            string filter = filterObj as string ?? Convert.ToString(filterObj, CultureInfo.InvariantCulture) ?? "";

            string validationError = MqttTopicFilter.Validate(filter);
            if (validationError != null)
                throw new ArgumentException($"{op} OF TOPIC '{filter}' is not a valid MQTT topic filter: {validationError}");

            // Indexing the first character relies on Validate having returned an error for an
            // empty filter.
            if (filter[0] == '$')
                throw new ArgumentException($"{op} OF TOPIC '{filter}': a filter that starts with '$' is not allowed (system topics are never aggregated)");

            return filter;
        }

        internal int ResolveAggregateLimit(string op, string filter, object limitObj)
        {
            // A null LIMIT means 500. A double is accepted only when it is whole and at least 1,
            // so 3.0 is valid and 2.5 is rejected. Other numeric types, such as decimal or float,
            // fall to the error arm.
            long limit = limitObj switch
            {
                null => AggregateTopicLimitDefault,
                int i => i,
                long l => l,
                double d when d == Math.Floor(d) && d >= 1 && d <= long.MaxValue => (long)d,
                _ => throw new InvalidOperationException($"{op} OF TOPIC '{filter}': LIMIT must be a positive integer, got '{Convert.ToString(limitObj, CultureInfo.InvariantCulture)}'")
            };

            // This catches zero and negative int or long values. Negative doubles are already
            // rejected in the switch above.
            if (limit < 1)
                throw new InvalidOperationException($"{op} OF TOPIC '{filter}': LIMIT must be a positive integer, got {limit}");

            // A snapshotted maximum below 1 is treated as unset, and the cap becomes 10000.
            int cap = AggregateTopicLimitMaxSnapshotted >= 1 ? AggregateTopicLimitMaxSnapshotted : 10000;
            if (limit > cap)
                throw new InvalidOperationException($"{op} OF TOPIC '{filter}' LIMIT {limit} exceeds the broker maximum of {cap} (LotRuntime.AggregateTopicLimitMax)");

            // The cast cannot overflow because limit has already been checked to be no greater
            // than cap, which is an int.
            return (int)limit;
        }

        internal static bool TryParseAggregateNumber(string payload, out double value)
        {
            value = 0;

            if (string.IsNullOrWhiteSpace(payload))
                return false;

            // The payload is trimmed and parsed with the invariant culture, so "3.5" parses but
            // "3,5" does not. Thousands separators are not allowed under NumberStyles.Float.
            if (!double.TryParse(payload.AsSpan().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return false;

            // NaN and infinity are rejected so that a single such payload cannot poison Sum, Min
            // or Max. The out value is reset to 0 to match the other failure paths.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                value = 0;
                return false;
            }

            return true;
        }

        internal TopicAggregateStats EvaluateTopicAggregate(string op, object filterObj, object limitObj)
        {
            string filter = RequireAggregateFilter(op, filterObj);
            int limit = ResolveAggregateLimit(op, filter, limitObj);
            ScriptManager.EnsureAggregateFilterRegistered(filter);

            Dictionary<string, string> queued = null;
            // The queued payloads are copied under the lock so that the matching and parsing below
            // run without holding it. Only the payload strings are kept, not the queued messages
            // themselves.
            lock (_lock)
            {
                if (_latestByTopic.Count > 0)
                {
                    queued = new Dictionary<string, string>(_latestByTopic.Count, StringComparer.Ordinal);
                    foreach (var kv in _latestByTopic)
                        queued[kv.Key] = kv.Value.Payload;
                }
            }

            // Both key sets are captured once, so the dedup test on the queued topics compares
            // against the same keys the two passes walked.
            var cacheKeys = ScriptManager.TopicAggregateKeyIndex.Snapshot;
            var retainedKeys = MQTT.RetainedTopicIndex.KeySnapshot;

            var stats = new TopicAggregateStats();
            int topics = 0;
            Action timeoutCheck = CheckActionDeadline;

            // Each match consumes one slot of the LIMIT whether or not its payload parses as a
            // number, so COUNT can be lower than the number of topics visited. For example, with
            // LIMIT 3 and matching topics holding "5", "abc" and "7", all three slots are used and
            // COUNT is 2.
            TopicKeyIndex.ForEachMatch(cacheKeys, filter, t =>
            {
                if (topics++ >= limit) return false;
                if (ScriptManager.TryGetTopicPayload(t, out string payload) && TryParseAggregateNumber(payload, out double v))
                    stats.Add(v);
                return true;
            }, timeoutCheck);

            // The retained pass shares the same topics counter as the cache pass, so the LIMIT
            // covers both sources together. A topic present in both the cache index and the
            // retained index is counted only by the cache pass and takes one slot.
            TopicKeyIndex.ForEachMatch(retainedKeys, filter, t =>
            {
                if (cacheKeys.Contains(t)) return true;
                if (topics++ >= limit) return false;
                if (MQTT.RetainedTopicIndex.TryGetPayload(t, out string payload) && TryParseAggregateNumber(payload, out double v))
                    stats.Add(v);
                return true;
            }, timeoutCheck);

            // Queued in-flight messages not yet cached / retained.
            if (queued != null)
            {
                // Topics already known to either key snapshot are skipped here, so an in-flight
                // payload never counts twice for a topic the earlier passes could visit. '$'
                // topics are skipped to match the rule in RequireAggregateFilter.
                foreach (string t in queued.Keys)
                {
                    if (t.Length == 0 || t[0] == '$' || !MqttTopicFilter.Matches(filter, t) ||
                        cacheKeys.Contains(t) || retainedKeys.Contains(t)) continue;
                    // The limit is checked only after the filter and the dedup tests, so topics
                    // that don't match never use up a slot.
                    if (topics++ >= limit) break;
                    if (TryParseAggregateNumber(queued[t], out double v))
                        stats.Add(v);
                }
            }

            return stats;
        }

        public object AggregateTopicSum(object filterObj, object limitObj)
        {
            var s = EvaluateTopicAggregate("SUM", filterObj, limitObj);
            // Sum, Avg, Min and Max return null when no numeric payload was found, which keeps "no
            // data" distinct from a real 0. Count returns 0 in that case instead.
            return s.Count == 0 ? null : s.Sum;
        }

        public object AggregateTopicAvg(object filterObj, object limitObj)
        {
            var s = EvaluateTopicAggregate("AVG", filterObj, limitObj);
            // The average is taken over numeric payloads only. For example, payloads 2, 4 and "x"
            // give 6 / 2 = 3.
            return s.Count == 0 ? null : s.Sum / s.Count;
        }

        public object AggregateTopicMin(object filterObj, object limitObj)
        {
            var s = EvaluateTopicAggregate("MIN", filterObj, limitObj);
            return s.Count == 0 ? null : s.Min;
        }

        public object AggregateTopicMax(object filterObj, object limitObj)
        {
            var s = EvaluateTopicAggregate("MAX", filterObj, limitObj);
            return s.Count == 0 ? null : s.Max;
        }

        public int AggregateTopicCount(object filterObj, object limitObj)
        {
            return EvaluateTopicAggregate("COUNT", filterObj, limitObj).Count;
        }

        /// <summary>
        /// Fetches the latest incoming payload for a topic without persistence,
        /// then falls back to the last known payload retained in memory.
        /// </summary>
        public string GetTopicPayload(string topic, bool silent = false)
        {
            if (string.IsNullOrWhiteSpace(topic))
            {
                return null;
            }

            // 1) Latest in memory from current publish
            QueuedMessage m;
            // The in-flight message for the current publish takes priority over every cached
            // source.
            lock (_lock)
            {
                _latestByTopic.TryGetValue(topic, out m);
            }

            if (m != null)
            {
                return m.Payload;
            }

            // 2) If the placeholder was trigged with explicit payload
            if (TriggeredPayload != null && topic == TriggeredTopic)
            {
                return TriggeredPayload;
            }

            // 3) Last-known cache from prior retained/non-retained deliveries
            if (ScriptManager.TryGetTopicPayload(topic, out string cached))
                return cached;

            // 3.5) The broker's retained-topic index answers "the retained message on this exact topic"
            if (TalroTix.MQTT.RetainedTopicIndex.TryGetPayload(topic, out string retained))
                return retained;

            // 4) Check if topic is in allowed topics before dynamic registration
            if (string.Equals(this.Script, "CheckPermission", StringComparison.Ordinal))
            {
                return null;
            }

            bool isTopicAllowed = ScriptManager.IsTopicAllowed(topic);

            if (!isTopicAllowed)
            {
                if (!silent)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success,
                                  "GetTopicPayload - Dynamic Registration",
                                  "Topic '" + topic + "' pattern not subscribed. Adding to allowed topics for future messages.",
                                  "Topic will be subscribed now");
                }

                // Use AsSpan() to avoid string allocation for dynamic registration
                ScriptManager.AddAllowedTopic(topic.AsSpan());
                return null;
            }
            else
            {
                if (!silent)
                {
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Fail,
                                  "GetTopicPayload",
                                  "Topic '" + topic + "' is subscribed but no data received yet.",
                                  "Topic subscribed but empty");
                }
                return null;
            }
        }

        // LOT style
        public string TryGetTopicPayload(string topic, string defaultValue = null, bool silent = true)
        {
            if (string.IsNullOrWhiteSpace(topic))
            {
                // The result is never null: the order of preference is the payload, then
                // defaultValue, then an empty string.
                return defaultValue ?? string.Empty;
            }

            string val = GetTopicPayload(topic, silent);
            return val ?? defaultValue ?? string.Empty;
        }

        public bool GetTopicPayloadAsBoolean(string topic)
        {
            // This goes through the silent, defaulting path, so a missing topic is passed to
            // ConvertToBool as an empty string.
            string val = TryGetTopicPayload(topic);
            return ConvertToBool(val);
        }

        public bool GetTopicPayloadAsRequiredBoolean(string topic)
        {
            if (string.IsNullOrWhiteSpace(topic))
                throw new ArgumentException("NOT requires a topic name.");

            // Unlike the lenient variant, a missing topic throws here instead of defaulting to
            // false.
            string val = GetTopicPayload(topic, true);
            if (val == null) throw new ArgumentNullException(nameof(topic), $"NOT on missing topic '{topic}'.");
            return ParseBoolForNot(val);
        }

        public bool RequireBoolForNot(object value) => ParseBoolForNot(value);
        public bool RequireBoolForNotJson(object value) => ParseBoolForNot(value);
    }
}
