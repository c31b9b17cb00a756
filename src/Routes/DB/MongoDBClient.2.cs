/*
 * Stores JSON payloads as MongoDB documents, runs JSON-described find queries, and runs named
 * database events either on demand or on timers, publishing their results to station topics. The
 * constructor only checks the settings and builds a client. The first store, query or insert pings
 * the server under a lock, and every later one pings again and rebuilds the client if the ping
 * fails. Store, test and connection paths all report into the shared Status object. Timers exist
 * only for events registered with AddEvent before StartAsync runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using TalroTix.LOT;
using TalroTix.LOT.ModelProvider;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Station;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// Holds the two settings the route needs. GetMongoConfig fills it, and ValidateConfiguration
    /// rejects it when either value is blank.
    /// </summary>
    public class MongoConfig
    {
        public string ConnectionString { get; set; }
        public string Database { get; set; }
    }

    /// <summary>
    /// One instance per configured route; Name is used only in log text, and all database work goes
    /// through the _database field current at the time of the call.
    /// </summary>
    public class MongoDBClient : IStorableRoute, IEventBasedRoute, IMonitoredRoute
    {
        /// <summary>
        /// Both _database and _client are replaced together when EnsureConnectionAsync reconnects,
        /// and every operation reads _database afresh, so later calls use the new client.
        /// </summary>
        private IMongoDatabase _database;
        private MongoClient _client;
        private readonly MongoConfig _config;
        private bool _isRunning = false;
        /// <summary>
        /// Becomes true only after the first ping succeeds. If that ping fails it stays false, so
        /// the next call tries the first connection again.
        /// </summary>
        private bool _connectionInitialized = false;
        /// <summary>
        /// Keyed by event name; adding an event with an existing name replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new Dictionary<string, DatabaseEvent>();
        /// <summary>
        /// Keyed by event name like _events. StartAsync fills it, and StopAsync or RemoveEvent
        /// disposes its timers.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _scheduledTimers = new ConcurrentDictionary<string, Timer>();
        /// <summary>
        /// Serialises only the first-connection check in EnsureConnectionAsync; reconnects run
        /// outside it.
        /// </summary>
        private readonly object _connectionLock = new object();

        public RouteStatus Status { get; } = new RouteStatus(20);
        public string Name { get; }

        /// <summary>
        /// No database command is run here; the first round trip happens in EnsureConnectionAsync
        /// on the first store, query or insert.
        /// </summary>
        public MongoDBClient(MongoConfig config, string routeName)
        {
            Name = routeName;
            _config = config;

            try
            {
                // Throws ArgumentException for a blank connection string or database name; the
                // catch below logs it and rethrows, so the route is not created.
                ValidateConfiguration(config);
                
                // The 5-second connect and server-selection timeouts make an unreachable server
                // fail quickly. The reconnect path in EnsureConnectionAsync repeats these
                // settings, so change both places together.
                var settings = MongoClientSettings.FromConnectionString(config.ConnectionString);
                settings.ConnectTimeout = TimeSpan.FromSeconds(5);
                settings.ServerSelectionTimeout = TimeSpan.FromSeconds(5);
                settings.SocketTimeout = TimeSpan.FromSeconds(10);
                settings.RetryWrites = true;
                settings.MaxConnectionPoolSize = 10;
                settings.MinConnectionPoolSize = 1;

                _client = new MongoClient(settings);
                _database = _client.GetDatabase(config.Database);
                
                // A constructor cannot await, so the log call is waited on synchronously.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "MongoDBClient", "Constructor", $"MongoDB route '{Name}' configured. Connection will be established on first use.").Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MongoDBClient", "Constructor", $"Failed to configure MongoDB route '{Name}': {ex.Message}").Wait();
                throw;
            }
        }

        /// <summary>
        /// Only the two blank checks are fatal. A connection string that the driver cannot parse is
        /// merely logged as a warning, and the error surfaces later when a client is built. Name is
        /// already set when this runs, so it appears in the log text.
        /// </summary>
        private void ValidateConfiguration(MongoConfig config)
        {
            if (string.IsNullOrWhiteSpace(config.ConnectionString))
            {
                throw new ArgumentException("MongoDB connection string cannot be empty");
            }

            if (string.IsNullOrWhiteSpace(config.Database))
            {
                throw new ArgumentException("MongoDB database name cannot be empty");
            }

            // Check connection string format
            try
            {
                var mongoUrl = new MongoUrl(config.ConnectionString);
                var server = mongoUrl.Server;
                
                // Warn if port looks wrong
                if (server.Port != 27017)
                {
                    // Not an error - user might use custom port or Docker
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "MongoDBClient", "ValidateConfiguration", 
                        $"Route '{Name}' is using non-standard MongoDB port {server.Port} (default is 27017). " +
                        $"Host: {server.Host}, Database: {config.Database}").Wait();
                }
                else
                {
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "MongoDBClient", "ValidateConfiguration", 
                        $"Route '{Name}' configuration validated. Host: {server.Host}:{server.Port}, Database: {config.Database}").Wait();
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MongoDBClient", "ValidateConfiguration", 
                    $"Could not parse connection string for route '{Name}': {ex.Message}").Wait();
                // Not fatal
            }
        }

        /// <summary>
        /// Blocks the caller until the insert finishes. GetResult rethrows the original exception
        /// rather than wrapping it in an AggregateException.
        /// </summary>
        public void Store(string collectionName, string payload, Dictionary<string, ModelField> fields)
        {
            StoreAsync(collectionName, payload, fields).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The payload must parse as a BSON document. Any failure, whether from connecting, parsing
        /// or inserting, is recorded in Status as an error plus a disconnect, then rethrown.
        /// </summary>
        public async Task StoreAsync(string collectionName, string payload, Dictionary<string, ModelField> fields)
        {
            try
            {
                // Ensure connection before attempting to store
                await EnsureConnectionAsync();
                
                var collection = _database.GetCollection<BsonDocument>(collectionName);
                var document = BsonDocument.Parse(payload);

                // No need to add timestamp if it's already in fields
                bool hasTimestamp = document.Contains("timestamp") || (fields != null && fields.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase)));
                // Skips the automatic stamp when the payload already has a "timestamp" key
                // (case-sensitive) or the field map names one in any casing. For example, a field
                // "Timestamp" with no such key in the payload adds no timestamp.
                if (!hasTimestamp)
                {
                    document.Add("timestamp", DateTime.UtcNow);
                }

                // For a BsonDocument without an _id, the driver generates one before sending the
                // insert.
                await collection.InsertOneAsync(document);
                Status.RecordSuccess();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "MongoDBClient", "StoreAsync", $"Successfully stored document in collection '{collectionName}' for route '{Name}'");
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                // This runs for every failure, so a malformed payload also marks the route
                // disconnected.
                Status.RecordDisconnected();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MongoDBClient", "StoreAsync", $"Error storing data in MongoDB for route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Tests connection to MongoDB with a ping command
        /// </summary>
        public async Task TestConnectionAsync()
        {
            // Sends a ping on whatever _database currently holds. Success only logs; callers
            // decide whether to record the route as connected. Failure wraps the friendly text
            // around the original exception.
            try
            {
                // Attempt to ping the database
                await _database.RunCommandAsync((Command<BsonDocument>)"{ping: 1}");
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "MongoDBClient", "TestConnectionAsync", $"MongoDB connection test successful for route '{Name}'");
            }
            catch (Exception ex)
            {
                // IsConnectedAsync calls this for every health check, so each failed check marks
                // the route disconnected and logs an error.
                Status.RecordDisconnected();
                string detailedError = GetFriendlyErrorMessage(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MongoDBClient", "TestConnectionAsync", $"MongoDB connection test failed for route '{Name}': {detailedError}");
                throw new Exception(detailedError, ex);
            }
        }

        /// <summary>
        /// Converts technical MongoDB error messages into friendly, actionable error messages
        /// </summary>
        private string GetFriendlyErrorMessage(Exception ex)
        {
            // Matches substrings in the full exception text in a fixed order, and the first match
            // wins. A timeout whose inner text also mentions "SocketException" therefore gets the
            // hostname message, because that check runs first.
            try
            {
                var mongoUrl = new MongoUrl(_config.ConnectionString);
                var server = mongoUrl.Server;
                string serverInfo = $"{server.Host}:{server.Port}";
                string databaseInfo = _config.Database;

                // ToString includes inner exceptions, so driver errors wrapped by other exceptions
                // are still matched.
                string errorText = ex.ToString();

                // Check for network/hostname errors
                if (errorText.Contains("No such host is known") || errorText.Contains("SocketException") || errorText.Contains("Name or service not known"))
                {
                    return $"Cannot resolve hostname '{server.Host}'. " +
                           $"✗ Hostname '{server.Host}' does not exist or is unreachable. " +
                           $"✓ Check: Is the hostname correct? Is DNS configured? Can you ping '{server.Host}'? " +
                           $"Connection: {serverInfo}, Database: {databaseInfo}";
                }

                // Check for refused connections
                if (errorText.Contains("Connection refused") || errorText.Contains("actively refused"))
                {
                    return $"Connection refused to {serverInfo}. " +
                           $"✗ MongoDB server is not running or not accepting connections on port {server.Port}. " +
                           $"✓ Check: Is MongoDB running? Is it listening on port {server.Port}? Check firewall settings. " +
                           $"Database: {databaseInfo}";
                }

                // Check for timeout errors
                if (errorText.Contains("timeout") || errorText.Contains("Timeout"))
                {
                    // Both casings are checked because the match is case-sensitive.
                    return $"Connection timeout to {serverInfo}. " +
                           $"✗ Cannot reach MongoDB server within timeout period. " +
                           $"✓ Check: Is MongoDB running? Network connectivity? Firewall blocking port {server.Port}? " +
                           $"Database: {databaseInfo}";
                }

                // Check for authentication errors
                if (errorText.Contains("Authentication failed") || errorText.Contains("auth failed"))
                {
                    return $"Authentication failed for {serverInfo}. " +
                           $"✗ Invalid username or password. " +
                           $"✓ Check: Verify credentials in connection string. User has access to database '{databaseInfo}'? " +
                           $"Connection: {serverInfo}";
                }

                // Check for wrong port - commonly 'size of the message is invalid' indicates HTTP or other protocol instead of MongoDB
                if (errorText.Contains("size of the message is invalid") || errorText.Contains("FormatException"))
                {
                    // Any FormatException anywhere in the exception text lands in this branch, not
                    // only protocol mismatches.
                    return $"Invalid response from {serverInfo}. " +
                           $"✗ Port {server.Port} is not a MongoDB server (wrong service or protocol). " +
                           $"✓ Check: Is something else running on port {server.Port}? MongoDB default port is 27017. " +
                           $"Database: {databaseInfo}";
                }

                // Check for network connectivity issues
                if (errorText.Contains("Network is unreachable") || errorText.Contains("No route to host"))
                {
                    return $"Network unreachable to {serverInfo}. " +
                           $"✗ Cannot reach host '{server.Host}' on the network. " +
                           $"✓ Check: Network connectivity, routing, VPN connection. " +
                           $"Database: {databaseInfo}";
                }

                // Generic fallback with full server info
                return $"Connection failed to {serverInfo}, Database: {databaseInfo}. " +
                       $"Error: {ex.Message}. " +
                       $"✓ Check: MongoDB is running, hostname/port are correct, network connectivity is available.";
            }
            catch
            {
                // If parsing the connection string fails too, return generic message
                return ex.Message;
            }
        }

        /// <summary>
        /// Turns a ping into a bool. Failures still have the side effects of TestConnectionAsync: a
        /// disconnect is recorded and an error is logged.
        /// </summary>
        public async Task<bool> IsConnectedAsync()
        {
            try
            {
                await TestConnectionAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ensures database connection is established. Creates hot reconnection capability.
        /// </summary>
        private async Task EnsureConnectionAsync()
        {
            // First time connection
            if (!_connectionInitialized)
            {
                // Awaiting is not allowed inside a lock, so the first ping blocks synchronously
                // here. Concurrent first callers wait, and the second check lets only one of them
                // ping.
                lock (_connectionLock)
                {
                    if (!_connectionInitialized)
                    {
                        try
                        {
                            // Test initial connection synchronously inside the lock
                            TestConnectionAsync().GetAwaiter().GetResult();
                            // The flag is set only after a successful ping, so a failure below
                            // leaves the first-connection path to run again on the next call.
                            _connectionInitialized = true;
                            Status.RecordConnected();
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "MongoDBClient", "EnsureConnectionAsync", $"Successfully established first connection to MongoDB for route '{Name}'").Wait();
                        }
                        catch (Exception ex)
                        {
                            string friendlyError = GetFriendlyErrorMessage(ex);
                            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MongoDBClient", "EnsureConnectionAsync", $"Failed to establish first connection to MongoDB for route '{Name}'. {friendlyError}").Wait();
                            // Wraps the friendly text and keeps the original exception as the
                            // inner one.
                            throw new Exception($"MongoDB connection failed for route '{Name}': {friendlyError}", ex);
                        }
                    }
                }
            }

            // Check if connection is still alive (hot reconnection)
            bool isConnected = await IsConnectedAsync();
            // Runs on every call, including the first, so the first call pings twice and each
            // later call adds one ping before its real work.
            if (!isConnected)
            {
                // The route is marked reconnecting before a new client is tried, and becomes
                // connected or disconnected depending on the outcome below.
                Status.RecordReconnecting();
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MongoDBClient", "EnsureConnectionAsync", $"MongoDB connection lost for route '{Name}'. Attempting to reconnect...");
                
                try
                {
                    // Recreate MongoDB client for reconnection
                    var settings = MongoClientSettings.FromConnectionString(_config.ConnectionString);
                    settings.ConnectTimeout = TimeSpan.FromSeconds(5);
                    settings.ServerSelectionTimeout = TimeSpan.FromSeconds(5);
                    settings.SocketTimeout = TimeSpan.FromSeconds(10);
                    settings.RetryWrites = true;
                    settings.MaxConnectionPoolSize = 10;
                    settings.MinConnectionPoolSize = 1;

                    // The new client replaces the field outright; any operation that already read
                    // the old _database keeps using it.
                    _client = new MongoClient(settings);
                    _database = _client.GetDatabase(_config.Database);

                    // Test the new connection
                    await TestConnectionAsync();
                    Status.RecordConnected();
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "MongoDBClient", "EnsureConnectionAsync", $"Successfully reconnected to MongoDB for route '{Name}'");
                }
                catch (Exception ex)
                {
                    Status.RecordDisconnected();
                    string friendlyError = GetFriendlyErrorMessage(ex);
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MongoDBClient", "EnsureConnectionAsync", $"Failed to reconnect to MongoDB for route '{Name}'. {friendlyError}");
                    // Rethrows the original exception, so callers see the driver or ping error
                    // rather than the friendly text.
                    throw;
                }
            }
        }

        /// <summary>
        /// Expects a JSON object with optional "filter", "projection", "sort" and "limit" fields.
        /// Every failure, including a failed connection, is logged and returned as "[]", so callers
        /// cannot tell an error from an empty result.
        /// </summary>
        public async Task<string> QueryAsync(string collectionName, string queryJson)
        {
            try
            {
                // Ensure connection before attempting to query
                await EnsureConnectionAsync();
                
                var collection = _database.GetCollection<BsonDocument>(collectionName);
                var query = JsonConvert.DeserializeObject<JObject>(queryJson);

                // Build the filter from the "filter" field
                var filter = new BsonDocument();
                // The filter value's JSON text is parsed as BSON. A missing or empty filter leaves
                // an empty document, which matches every document.
                if (query.ContainsKey("filter") && !string.IsNullOrEmpty(query["filter"].ToString()))
                {
                    filter = BsonDocument.Parse(query["filter"].ToString());
                }

                // Handle projection (field selection)
                var projection = new BsonDocument();
                if (query.ContainsKey("projection") && !string.IsNullOrEmpty(query["projection"].ToString()))
                {
                    // Parse projection string like "temperature,device_id"
                    var fields = query["projection"].ToString().Split(',');
                    foreach (var field in fields)
                    {
                        projection[field.Trim()] = 1; // 1 = include field
                    }
                }

                // Handle sorting
                var sort = new BsonDocument();
                if (query.ContainsKey("sort") && !string.IsNullOrEmpty(query["sort"].ToString()))
                {
                    // Parse sort string like "timestamp desc"
                    var sortString = query["sort"].ToString();
                    // Only the first two space-separated words are used. For example, "timestamp
                    // desc" becomes {timestamp: -1}. A single word such as "timestamp" sets no
                    // sort, and any direction other than "desc" sorts ascending.
                    var parts = sortString.Split(' ');
                    if (parts.Length >= 2)
                    {
                        var field = parts[0];
                        var direction = parts[1].ToLower() == "desc" ? -1 : 1;
                        sort[field] = direction;
                    }
                }

                // Handle limit
                int limit = 0; // 0 means no limit
                // A limit that is not an integer is ignored. Zero or a negative number also means
                // no limit, because only values above zero are applied below.
                if (query.ContainsKey("limit") && int.TryParse(query["limit"].ToString(), out int limitValue))
                {
                    limit = limitValue;
                }

                // Build and execute the query
                var findFluent = collection.Find(filter);

                if (projection.ElementCount > 0)
                {
                    findFluent = findFluent.Project(projection);
                }

                if (sort.ElementCount > 0)
                {
                    findFluent = findFluent.Sort(sort);
                }

                if (limit > 0)
                {
                    findFluent = findFluent.Limit(limit);
                }

                // Loads every matching document into memory before building the array.
                var results = await findFluent.ToListAsync();

                // Convert results to a JSON array
                var resultsArray = new JArray();
                foreach (var doc in results)
                {
                    // ToJson writes relaxed extended JSON, so values such as ObjectId or
                    // dates stay valid JSON for this parse.
                    resultsArray.Add(JsonConvert.DeserializeObject<JObject>(doc.ToJson(new JsonWriterSettings { OutputMode = JsonOutputMode.RelaxedExtendedJson })));
                }

                // Serialises to a JSON array string, one object per document, in the order the
                // cursor returned them.
                return JsonConvert.SerializeObject(resultsArray);
            }
            catch (Exception ex)
            {
                // Logs the full exception text as an extra argument alongside the short message.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MongoDB Query", "Failure", $"Error querying MongoDB for route '{Name}': {ex.Message}", ex.ToString());
                return "[]"; // Return empty array on error
            }
        }

        /// <summary>
        /// Uses the first config section whose type is MONGODB_CONFIG, ignoring case. Both settings
        /// are read through RouteHandler.GetResolvedSetting and must come back non-empty, otherwise
        /// an exception names the route.
        /// </summary>
        public static MongoConfig GetMongoConfig(RouteProvider route)
        {
            var conf = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MONGODB_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (conf == null)
            {
                throw new Exception($"MONGODB_CONFIG section is required for MongoDB connector '{route.Name}'.");
            }

            string connectionString = RouteHandler.GetResolvedSetting(conf.Settings, "CONNECTION_STRING");
            string database = RouteHandler.GetResolvedSetting(conf.Settings, "DATABASE");

            if (string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(database))
            {
                throw new Exception($"'CONNECTION_STRING' and 'DATABASE' are required in MONGODB_CONFIG for connector '{route.Name}'.");
            }

            return new MongoConfig
            {
                ConnectionString = connectionString,
                Database = database
            };
        }

        // IEventBasedRoute implementation
        public async System.Threading.Tasks.Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            // An unknown event name throws before anything is logged.
            if (!_events.TryGetValue(eventName, out var dbEvent))
            {
                throw new Exception($"Event '{eventName}' not found in MongoDB connector '{Name}'");
            }

            try
            {
                string query = dbEvent.Query;

                // Replace template parameters (e.g., {source_topic}) - keep original values for MongoDB
                if (parameters != null)
                {
                    // Parameters are substituted into the template text before the branch below is
                    // chosen, so substituted values can affect which branch runs.
                    query = ParameterReplacer.ReplaceParameters(query, parameters, true, false);
                }

                // Check if this is an insert operation with JSON structure
                if (query.Contains("collection:") && query.Contains("document:"))
                {
                    // This is an insert operation: {collection: health_events, document: {device_id: FAULTY_DEVICE, ...}}
                    string insertedData = await ExecuteInsertOperationAsync(query);
                    
                    // If destination topic is configured, publish the inserted data to that topic
                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        string sourceTopic = dbEvent.SourceTopic;
                        string destinationTopic = dbEvent.DestinationTopic;
                        // The wildcard mapping uses the "source_topic" parameter, or an empty
                        // string when it is missing or null, as it always is for timer-triggered
                        // runs.
                        string mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, parameters?.TryGetValue("source_topic", out var topicValue) == true ? topicValue?.ToString() ?? "" : "");
                        
                        await PublishToTopic(mappedTopic, insertedData);
                    }
                }
                else
                {
                    // This is a traditional query operation
                    string queryResult = await QueryAsync(JsonConvert.DeserializeObject<JObject>(query)?["collection"]?.ToString(), query);
                    
                    // If destination topic is configured, publish results to that topic
                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        // The result here comes from QueryAsync, which returns "[]" on any
                        // failure, so a failed query still publishes an empty array when a
                        // destination topic is set.
                        string sourceTopic = dbEvent.SourceTopic;
                        string destinationTopic = dbEvent.DestinationTopic;
                        string mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, parameters?.TryGetValue("source_topic", out var topicValue) == true ? topicValue?.ToString() ?? "" : "");
                        
                        await PublishToTopic(mappedTopic, queryResult);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the failure and rethrows; the timer callbacks in StartAsync rely on this
                // log entry.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MongoDBClient", "ExecuteEventAsync", $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns a live view of the event dictionary, not a snapshot.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        public async System.Threading.Tasks.Task StartAsync()
        {
            // A second call does nothing. Scheduled events added after the first call get no timer
            // until StopAsync and StartAsync run again.
            if (_isRunning) return;
            
            _isRunning = true;
            
            // Start scheduled events for periodic execution
            foreach (var kvp in _events)
            {
                var eventName = kvp.Key;
                var dbEvent = kvp.Value;
                
                // Only scheduled events with a schedule text get a timer. A schedule that parses
                // to zero or less is skipped without logging.
                if (dbEvent.Type == EventType.Scheduled && !string.IsNullOrEmpty(dbEvent.Schedule))
                {
                    int intervalSeconds = ParseScheduleToSeconds(dbEvent.Schedule);
                    if (intervalSeconds > 0)
                    {
                        // The timer fires immediately and then every interval. The async callback
                        // returns to the timer at its first await, so a run slower than the
                        // interval can overlap the next one.
                        var timer = new Timer(async _ =>
                        {
                            try
                            {
                                // Timer runs pass no parameters, so the template is used without
                                // substitution.
                                await ExecuteEventAsync(eventName);
                            }
                            catch (Exception)
                            {
                                // Already logged by ExecuteEventAsync; keep the timer alive
                            }
                        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(intervalSeconds));
                        
                        _scheduledTimers[eventName] = timer;
                    }
                }
            }
            
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "MongoDBClient", "StartAsync", $"Started event-based MongoDB route '{Name}'");
        }

        public async System.Threading.Tasks.Task StopAsync()
        {
            if (!_isRunning) return;
            
            _isRunning = false;
            
            // Stop all scheduled timers
            foreach (var timer in _scheduledTimers.Values)
            {
                // Disposing a timer stops future ticks, but a callback that is already running
                // continues to completion.
                timer?.Dispose();
            }
            _scheduledTimers.Clear();
            
            // Marks the route disconnected even though the client itself is left in place.
            Status.RecordDisconnected();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "MongoDBClient", "StopAsync", $"Stopped event-based MongoDB route '{Name}'");
        }

        /// <summary>
        /// Only registers the event. A scheduled event needs StartAsync to run after this call to
        /// get a timer.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            _events[dbEvent.Name] = dbEvent;
        }

        /// <summary>
        /// The timer is disposed only when the event was actually registered.
        /// </summary>
        public void RemoveEvent(string eventName)
        {
            if (_events.Remove(eventName))
            {
                if (_scheduledTimers.TryRemove(eventName, out var timer))
                {
                    timer?.Dispose();
                }
            }
        }

        private async Task<string> ExecuteInsertOperationAsync(string query)
        {
            try
            {
                // Convert clean JSON to proper JSON if using new CLEAN: format
                string processedQuery = query;
                // Only templates with the "CLEAN:" prefix are converted; any other text goes
                // straight to Json.NET and must parse as a JSON object.
                if (query.StartsWith("CLEAN:"))
                {
                    processedQuery = ParameterReplacer.ConvertCleanJsonToProperJson(query);
                }

                // Parse the processed JSON
                var queryObj = JsonConvert.DeserializeObject<JObject>(processedQuery);
                
                // Both keys are required. Parsing and this check happen before the connection
                // check, so a malformed template fails without a ping.
                if (!queryObj.ContainsKey("collection") || !queryObj.ContainsKey("document"))
                {
                    throw new Exception("Insert operation must contain 'collection' and 'document' fields");
                }

                string collectionName = queryObj["collection"].ToString();
                var documentToInsert = queryObj["document"];

                // Ensure connection before attempting to insert
                await EnsureConnectionAsync();
                
                var collection = _database.GetCollection<BsonDocument>(collectionName);
                // The document value's JSON text becomes the BSON document. The timestamp check is
                // case-sensitive and, unlike StoreAsync, consults no field map.
                var doc = BsonDocument.Parse(documentToInsert.ToString());

                // Add timestamp if not present
                if (!doc.Contains("timestamp"))
                {
                    doc.Add("timestamp", DateTime.UtcNow);
                }

                // Insert the document
                await collection.InsertOneAsync(doc);

                // Return a summary of the insert as JSON
                string result = JsonConvert.SerializeObject(new
                {
                    success = true,
                    collection = collectionName,
                    inserted_id = doc.GetValue("_id", null)?.ToString(),
                    timestamp = doc.GetValue("timestamp", null)?.ToString()
                });
                
                // Returns a small JSON summary with the driver-assigned _id and the stored
                // timestamp as strings; the insert is not counted in Status.
                return result;
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MongoDBClient", "ExecuteInsertOperationAsync", $"Error executing insert operation in route '{Name}': {ex.Message}");
                throw;
            }
        }

        private async System.Threading.Tasks.Task PublishToTopic(string topic, string payload)
        {
            try
            {
                // Sent synchronously; any exception is logged below and not rethrown, so a publish
                // failure does not fail the event.
                StationRuntime.SendPublishOfTopic(topic, payload, "MongoDBClient", 0, false);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MongoDBClient", "PublishToTopic", $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts "&lt;integer&gt; &lt;unit&gt;" with singular or plural seconds, minutes, hours
        /// or days. For example, "5 minutes" gives 300 and "2 hours" gives 7200, while "90s", "1.5
        /// hours" or "2 weeks" give 0, which StartAsync treats as no schedule.
        /// </summary>
        private int ParseScheduleToSeconds(string schedule)
        {
            if (string.IsNullOrWhiteSpace(schedule))
            {
                return 0;
            }

            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                return 0;
            }

            if (!int.TryParse(parts[0], out int value))
            {
                return 0;
            }

            return parts[1].ToLowerInvariant() switch
            {
                "second" or "seconds" => value,
                "minute" or "minutes" => value * 60,
                "hour" or "hours" => value * 3600,
                "days" or "day" => value * 86400,
                _ => 0
            };
        }
    }
}
