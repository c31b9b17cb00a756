/*
 * Routes trigger calls to transport or event-based routes and builds file storage, MongoDB,
 * Snowflake, REST API and global REST API connectors from their RouteProvider settings. It also
 * forwards model data to SQL and MongoDB connections and checks action capacity before a route is
 * added. Each initializer builds a client from the route's config and registers it with
 * RouteEventController. It then turns each mapping that has a QUERY setting (or, for the REST
 * variants, a METHOD setting) into a DatabaseEvent, and finally records the client in shared
 * static dictionaries keyed by route name. Trigger and StoreFromModelAsync later look connections
 * up in those dictionaries. Failure handling differs by route type: file storage, REST API and
 * global REST API initialization rethrow, while MongoDB and the second phase of Snowflake only
 * log.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text.Json;
using System.Threading.Tasks;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.Structural;
using TalroTix.Station;
using Coravel;
using System.Text.Json.Nodes;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Looks in _triggerableRoutes before _storableRoutes, so a name held in both, as REST API
        /// routes are, goes down the transport path and never reaches ExecuteEventAsync. Because
        /// the method is async void, callers cannot await it or observe its exceptions, so every
        /// failure inside is caught and logged here instead.
        /// </summary>
        public static async void Trigger(string connectionName, string mappingName, dynamic payload)
        {
            try
            {
                // Check if it is a transport route first
                if (_triggerableRoutes.TryGetValue(connectionName, out var triggerableRoute))
                {
                    // The dynamic payload is converted implicitly to string, and null passes
                    // through as null. A payload of any other runtime type makes this conversion
                    // throw at run time, and the catch below logs that as a failed trigger.
                    string payloadStr = payload;
                    await triggerableRoute.TriggerAsync("", payloadStr, mappingName);
                    // Returning here keeps a transport route from also being looked up as a
                    // storable route.
                    return;
                }

                // Check if it is a database route
                if (_storableRoutes.TryGetValue(connectionName, out var storableRoute))
                {
                    // A storable route that does not implement IEventBasedRoute is skipped and
                    // falls through to the "Trigger not found" warning, even though its name was
                    // found.
                    if (storableRoute is IEventBasedRoute eventBasedRoute)
                    {
                        // A null payload yields an empty dictionary. A dictionary payload has its
                        // top-level entries copied into a new dictionary. Any other value is
                        // wrapped under the single key "value", so a payload of 42 becomes {
                        // "value": 42 }.
                        Dictionary<string, object> dataDict = new Dictionary<string, object>();

                        if (payload != null)
                        {
                            if (payload is IDictionary<string, object> dict)
                            {
                                dataDict = new Dictionary<string, object>(dict);
                            }
                            else
                            {
                                dataDict["value"] = payload;
                            }
                        }

                        await eventBasedRoute.ExecuteEventAsync(mappingName, dataDict);
                        return;
                    }
                }

                // Reached when no route matched the name, or when a storable route matched but is
                // not event based.
                await Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "Route Trigger",
                    "Trigger not found",
                    $"No triggerable route found for connection '{connectionName}'."
                );
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace is not included.
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "Route Trigger",
                    "Trigger execution failed",
                    $"Error triggering route '{connectionName}': {ex.Message}"
                );
            }
        }

        /// <summary>
        /// Builds a FileStorageClient and registers it with RouteEventController before any mapping
        /// is read. It then adds one DatabaseEvent per mapping that has a QUERY setting; mappings
        /// without QUERY are ignored.
        /// </summary>
        private static void InitializeFileStorageRoute(RouteProvider route)
        {
            try
            {
                FileStorageConfig fileConfig = FileStorageClient.GetFileStorageConfig(route);
                FileStorageClient fileStorageClient = new FileStorageClient(fileConfig, route.Name);
                RouteEventController.RegisterRoute(route.Name, fileStorageClient);

                foreach (var mapping in route.Mappings)
                {
                    if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        // Type depends on whether the EVERY key exists, not on its value. A
                        // mapping whose EVERY resolves to an empty string still becomes Scheduled
                        // and then fails the schedule check below.
                        var fileEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY")
                                ? EventType.Scheduled
                                : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        // A throw here ends the whole route setup, not just this mapping. The
                        // catch rethrows, and the mappings after this one are never added.
                        if (fileEvent.Type == EventType.Scheduled)
                        {
                            if (string.IsNullOrEmpty(fileEvent.Schedule))
                            {
                                throw new Exception(
                                    $"Scheduled event '{fileEvent.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(fileEvent.DestinationTopic))
                            {
                                throw new Exception(
                                    $"Scheduled event '{fileEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        fileStorageClient.AddEvent(fileEvent);

                        // Scheduled events are registered with the time trigger. Triggered events
                        // are bound to a topic only when SOURCE_TOPIC is non-empty; otherwise they
                        // are only added to the client.
                        if (fileEvent.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, fileEvent.Name, fileEvent);
                        }
                        else if (!string.IsNullOrEmpty(fileEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, fileEvent.Name, fileEvent);
                        }
                    }
                }

                // _storableRoutes is assigned only after every mapping has succeeded, so Trigger
                // and StoreFromModelAsync cannot find a route whose setup threw. Controller
                // registrations made before the throw remain in place.
                _storableRoutes[route.Name] = fileStorageClient;
                RegisterMonitoredRoute(route.Name, fileStorageClient);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "RouteInit",
                    $"Failed to initialize FileStorage route '{route.Name}'",
                    ex.Message
                );
                // The original exception is kept as InnerException, and the caller of the
                // initializer receives the failure. Unlike MongoDB initialization, errors here are
                // not swallowed.
                throw new Exception($"Failed to initialize FileStorage connector: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Blocks on StoreFromModelAsync. Because Task.Wait is used, an exception from the send
        /// reaches the caller wrapped in an AggregateException.
        /// </summary>
        public static void StoreFromModel(string connectionName, string tableName, string payload, Dictionary<string, ModelProvider.ModelField> fields)
        {
            StoreFromModelAsync(connectionName, tableName, payload, fields).Wait();
        }

        /// <summary>
        /// Data is sent only for SQLClient and MongoDBClient routes, both through
        /// _connectionManager.SendData keyed by connection name. An unknown name, or any other
        /// storable route type, gets a completed task and the payload is not sent anywhere.
        /// </summary>
        public static Task StoreFromModelAsync(string connectionName, string tableName, string payload, Dictionary<string, ModelProvider.ModelField> fields)
        {
            if (_storableRoutes.TryGetValue(connectionName, out var storableRoute))
            {
                if (storableRoute is SQLClient)
                {
                    var sqlData = new SQLData
                    {
                        TableName = tableName,
                        Payload = payload,
                        Fields = fields
                    };
                    return _connectionManager.SendData(connectionName, sqlData);
                }
                else if (storableRoute is MongoDBClient)
                {
                    // MongoDB routes are given the same SQLData shape as SQL routes. SendData is
                    // keyed by the connection name, and InitializeMongoDbRoute registers a
                    // MongoConnectionHandler under that name.
                    var mongoData = new SQLData
                    {
                        TableName = tableName,
                        Payload = payload,
                        Fields = fields
                    };
                    return _connectionManager.SendData(connectionName, mongoData);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles mappings the same way as the file storage initializer. In addition, it records
        /// the client in _mongoDbClients and registers a MongoConnectionHandler with
        /// _connectionManager. Failures are logged and the method returns normally, so the route is
        /// absent from the dictionaries when setup throws before they are assigned.
        /// </summary>
        private static void InitializeMongoDbRoute(RouteProvider route)
        {
            try
            {
                MongoConfig mongoConfig = MongoDBClient.GetMongoConfig(route);
                MongoDBClient mongoClient = new MongoDBClient(mongoConfig, route.Name);

                RouteEventController.RegisterRoute(route.Name, mongoClient);

                foreach (var mapping in route.Mappings)
                {
                    if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        var mongoEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY")
                                ? EventType.Scheduled
                                : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        if (mongoEvent.Type == EventType.Scheduled)
                        {
                            if (string.IsNullOrEmpty(mongoEvent.Schedule))
                            {
                                throw new Exception(
                                    $"Scheduled event '{mongoEvent.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(mongoEvent.DestinationTopic))
                            {
                                throw new Exception(
                                    $"Scheduled event '{mongoEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        mongoClient.AddEvent(mongoEvent);

                        if (mongoEvent.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, mongoEvent.Name, mongoEvent);
                        }
                        else if (!string.IsNullOrEmpty(mongoEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, mongoEvent.Name, mongoEvent);
                        }
                    }
                }

                // Both dictionaries are assigned after all mappings are validated, so a throw in
                // the loop leaves the name out of _storableRoutes and _mongoDbClients.
                _storableRoutes[route.Name] = mongoClient;
                _mongoDbClients[route.Name] = mongoClient;

                // This registration is what lets StoreFromModelAsync deliver data to this route,
                // because SendData is called with the same route name.
                var mongoHandler = new MongoConnectionHandler(mongoClient);
                _connectionManager.RegisterConnection(route.Name, mongoHandler);

                RegisterMonitoredRoute(route.Name, mongoClient);

                // No StartAsync call is made for MongoDB, unlike the Snowflake and REST
                // initializers. Wait blocks until the log write completes.
                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    $"MongoDB Route",
                    $"Startup",
                    $"MongoDB route '{route.Name}' registered for database '{mongoConfig.Database}'. Connection will be established automatically."
                ).Wait();
            }
            catch (Exception ex)
            {
                // Log the error but don't crash the entire route handler
                // This allows other routes to initialize even if this one fails
                string errorMessage = $"Failed to initialize MongoDB connector '{route.Name}'. " +
                    $"The connector will not be available until the issue is resolved. " +
                    $"Common causes: MongoDB server is not running, incorrect connection details, or network issues. " +
                    $"Error: {ex.Message}";

                // Wait makes sure the error entry is written before the method returns to the
                // caller that is initializing routes.
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    $"MongoDB Route",
                    $"Error initializing {route.Name}",
                    errorMessage
                ).Wait();
            }
        }

        /// <summary>
        /// Runs in two phases. First, configuration is read and checked; failures there are logged
        /// and rethrown. Second, the client is constructed, events are registered and the client is
        /// started; failures there are only logged.
        /// </summary>
        private static void InitializeSnowflakeRoute(RouteProvider route)
        {
            // Declared outside the first try so the second phase can use them. Both are definitely
            // assigned afterwards, because the first phase either assigns both or rethrows.
            SnowflakeConfig snowflakeConfig;
            SnowpipeConfig snowpipeConfig;
            try
            {
                snowflakeConfig = SnowflakeClient.GetSnowflakeConfig(route);
                // The returned string is discarded, so this call matters only for any exception it
                // raises inside the first phase.
                SnowflakeClient.BuildConnectionString(snowflakeConfig, null);

                snowpipeConfig = SnowflakeClient.GetSnowpipeConfig(route);
                // When GetSnowpipeConfig returns null, Resolve and the private-key check are
                // skipped, and null is passed on to the SnowflakeClient constructor.
                if (snowpipeConfig != null)
                {
                    SnowpipeStreamingClient.Resolve(snowpipeConfig, snowflakeConfig);
                    SnowpipeStreamingClient.ValidatePrivateKey(snowflakeConfig);
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "Snowflake Route",
                    $"Error initializing {route.Name}",
                    ex.Message
                ).Wait();
                // A bare throw rethrows the same exception with its original stack trace.
                throw;
            }

            try
            {
                // From here on, failures are logged but not rethrown, so route initialization
                // continues for other routes.
                SnowflakeClient snowflakeClient = new SnowflakeClient(snowflakeConfig, route.Name, snowpipeConfig);

                RouteEventController.RegisterRoute(route.Name, snowflakeClient);

                foreach (var mapping in route.Mappings)
                {
                    if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        var snowflakeEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY")
                                ? EventType.Scheduled
                                : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        // A throw in this check lands in the second catch. That catch only logs,
                        // so the Snowflake route is skipped without stopping its caller.
                        if (snowflakeEvent.Type == EventType.Scheduled)
                        {
                            if (string.IsNullOrEmpty(snowflakeEvent.Schedule))
                            {
                                throw new Exception(
                                    $"Scheduled event '{snowflakeEvent.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(snowflakeEvent.DestinationTopic))
                            {
                                throw new Exception(
                                    $"Scheduled event '{snowflakeEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        snowflakeClient.AddEvent(snowflakeEvent);

                        if (snowflakeEvent.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, snowflakeEvent.Name, snowflakeEvent);
                        }
                        else if (!string.IsNullOrEmpty(snowflakeEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, snowflakeEvent.Name, snowflakeEvent);
                        }
                    }
                }

                // Both dictionaries and monitoring are set up before StartAsync. If starting
                // fails, the catch logs it, but the client stays registered and monitored.
                _storableRoutes[route.Name] = snowflakeClient;
                _snowflakeClients[route.Name] = snowflakeClient;

                RegisterMonitoredRoute(route.Name, snowflakeClient);

                // Wait blocks the initializing thread until the client has finished starting, or
                // until it throws.
                snowflakeClient.StartAsync().Wait();

                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "Snowflake Route",
                    "Startup",
                    $"Snowflake route '{route.Name}' initialized successfully."
                ).Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "Snowflake Route",
                    $"Error initializing {route.Name}",
                    ex.Message
                ).Wait();
            }
        }

        /// <summary>
        /// Adds the client to _storableRoutes, _queryableRoutes and _restApiDbClients before
        /// reading mappings, but adds it to _triggerableRoutes only after every mapping has
        /// succeeded. Any failure is logged and rethrown.
        /// </summary>
        private static void InitializeRestApiRoute(RouteProvider route)
        {
            try
            {
                RESTApiConfig restConfig = RESTApiClient.GetRESTApiConfig(route);
                RESTApiClient restClient = new RESTApiClient(restConfig, route.Name);

                RouteEventController.RegisterRoute(route.Name, restClient);

                _storableRoutes[route.Name] = restClient;
                _queryableRoutes[route.Name] = restClient;
                _restApiDbClients[route.Name] = restClient;

                foreach (var mapping in route.Mappings)
                {
                    // A METHOD key, in upper or lower case, takes precedence over QUERY. A mapping
                    // with both becomes a REST call event with no Query set.
                    if (mapping.Settings.ContainsKey("METHOD") || mapping.Settings.ContainsKey("method"))
                    {
                        // Parameters is a new copy of the mapping settings as stored, including
                        // METHOD and every other key. Those values do not go through
                        // ResolveConfigValue, unlike the topic and schedule fields, which are read
                        // through GetResolvedSetting.
                        var restEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY")
                                ? EventType.Scheduled
                                : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", ""),
                            Parameters = new Dictionary<string, string>(mapping.Settings)
                        };

                        // Scheduled REST call events need the same EVERY and DESTINATION_TOPIC
                        // values as the query events, and a missing one aborts the route.
                        if (restEvent.Type == EventType.Scheduled)
                        {
                            if (string.IsNullOrEmpty(restEvent.Schedule))
                            {
                                throw new Exception(
                                    $"Scheduled event '{restEvent.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(restEvent.DestinationTopic))
                            {
                                throw new Exception(
                                    $"Scheduled event '{restEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        restClient.AddEvent(restEvent);

                        if (restEvent.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, restEvent.Name, restEvent);
                        }
                        else if (!string.IsNullOrEmpty(restEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, restEvent.Name, restEvent);
                        }
                    }
                    else if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        // A mapping with QUERY but no METHOD key is built the same way as in the
                        // database initializers: the query is resolved and Parameters is left
                        // unset.
                        var dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY")
                                ? EventType.Scheduled
                                : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        if (dbEvent.Type == EventType.Scheduled)
                        {
                            if (string.IsNullOrEmpty(dbEvent.Schedule))
                            {
                                throw new Exception(
                                    $"Scheduled event '{dbEvent.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(dbEvent.DestinationTopic))
                            {
                                throw new Exception(
                                    $"Scheduled event '{dbEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        restClient.AddEvent(dbEvent);

                        if (dbEvent.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                        }
                        else if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                        }
                    }
                }

                // Added last, so Trigger can reach this client only once all mappings are
                // registered. Because Trigger checks _triggerableRoutes first, payloads for this
                // name go to TriggerAsync rather than to the event-based path.
                _triggerableRoutes[route.Name] = restClient;

                RegisterMonitoredRoute(route.Name, restClient);

                // The client is started only after it is registered and monitored. A start failure
                // is logged and rethrown, but the dictionary entries stay.
                restClient.StartAsync().Wait();

                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "RESTApiClient",
                    "Startup",
                    $"REST API route '{route.Name}' initialized successfully. Base URL: {restConfig.BaseUrl}"
                ).Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "RESTApiClient",
                    $"Error initializing {route.Name}",
                    ex.Message
                ).Wait();
                // Unlike the Snowflake second phase, a failure here propagates to the caller.
                throw;
            }
        }

        /// <summary>
        /// Can be called again for a route name that is already running. An existing
        /// GlobalRestApiRoute under that name is stopped first, and a new instance built from the
        /// current config then replaces it.
        /// </summary>
        private static void InitializeGlobalRestApiRoute(RouteProvider route)
        {
            try
            {
                // Check if this is a hot reload - stop existing route first
                if (_triggerableRoutes.TryGetValue(route.Name, out ITriggerableRoute? existingRoute))
                {
                    // Only a GlobalRestApiRoute is stopped. Any other ITriggerableRoute under the
                    // same name is not stopped and is overwritten in _triggerableRoutes below.
                    if (existingRoute is GlobalRestApiRoute globalRoute)
                    {
                        try
                        {
                            globalRoute.StopAsync().Wait();
                        }
                        catch
                        {
                            // Ignore errors during hot reload cleanup
                        }
                    }
                }

                // The old instance has already been stopped at this point, so if reading the
                // config or building the route throws, the name has no running route.
                RestApiConfig restConfig = GlobalRestApiRoute.GetRestApiConfig(route);
                GlobalRestApiRoute globalRestApiRoute = new GlobalRestApiRoute(restConfig, route.Name);

                RouteEventController.RegisterRoute(route.Name, globalRestApiRoute);

                // Process mappings
                foreach (var mapping in route.Mappings)
                {
                    // Same METHOD-over-QUERY rule as InitializeRestApiRoute, with the same raw
                    // copy of settings into Parameters.
                    if (mapping.Settings.ContainsKey("METHOD") || mapping.Settings.ContainsKey("method"))
                    {
                        var restEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY")
                                ? EventType.Scheduled
                                : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", ""),
                            Parameters = new Dictionary<string, string>(mapping.Settings)
                        };

                        if (restEvent.Type == EventType.Scheduled)
                        {
                            if (string.IsNullOrEmpty(restEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{restEvent.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(restEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{restEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        globalRestApiRoute.AddEvent(restEvent);

                        if (restEvent.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, restEvent.Name, restEvent);
                        }
                        else if (!string.IsNullOrEmpty(restEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, restEvent.Name, restEvent);
                        }
                    }
                    else if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        var dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY")
                                ? EventType.Scheduled
                                : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        // As in the other initializers, a scheduled query event without EVERY or
                        // DESTINATION_TOPIC aborts the whole route.
                        if (dbEvent.Type == EventType.Scheduled)
                        {
                            if (string.IsNullOrEmpty(dbEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{dbEvent.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(dbEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{dbEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        globalRestApiRoute.AddEvent(dbEvent);

                        if (dbEvent.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                        }
                        else if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                        }
                    }
                }

                // The indexer overwrites any previous entry, including the instance stopped above.
                // This route is not added to _storableRoutes or _queryableRoutes, so
                // StoreFromModelAsync never reaches it.
                _triggerableRoutes[route.Name] = globalRestApiRoute;

                RegisterMonitoredRoute(route.Name, globalRestApiRoute);

                // Start the route (this will start both client and server if enabled)
                globalRestApiRoute.StartAsync().Wait();

                // The log reports EnableServer, EnableClient and ServerPort from the config that
                // was just applied.
                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "GlobalRestApiRoute",
                    "Startup",
                    $"Global REST API route '{route.Name}' initialized successfully. " +
                    $"Server enabled: {restConfig.EnableServer}, Client enabled: {restConfig.EnableClient}, Port: {restConfig.ServerPort}"
                ).Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "GlobalRestApiRoute",
                    $"Error initializing {route.Name}",
                    ex.Message
                ).Wait();
                // Rethrown with its original stack trace after logging, so the caller sees the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Validates that there's enough action capacity to add events for this route.
        /// Add operations are tier-bound, but must not be blocked by historical action history.
        /// When <paramref name="replaced"/> is supplied (a hot-reload), its events are backed out of
        /// the requirement because that route is being subtracted to make room for the new one.
        /// Otherwise calculates the required slots and checks if adding would exceed the remaining limit.
        /// On failure, populates the result with ROUTE_ACTION_LIMIT_EXCEEDED error and UPGRADE_REQUIRED warning.
        /// </summary>
        /// <param name="route">The route to validate</param>
        /// <param name="result">Command result to populate on failure</param>
        /// <param name="replaced">When hot-reloading, the stored route being replaced (null for a new route)</param>
        /// <returns>True if there's enough capacity, false otherwise</returns>
        internal static bool ValidateRouteEventCapacity(RouteProvider route, CommandResult result, RouteProvider? replaced = null)
        {
            int requiredSlots = CountRouteEvents(route);
            // Only the net increase is checked. A new route with 5 events replacing one with 3
            // gives toAdd 2, and CanAddRouteEvents(2) decides. Replacing a route with 7 events
            // gives -2, which returns true without asking the controller.
            int toAdd = requiredSlots - (replaced == null ? 0 : CountRouteEvents(replaced));
            // A route that adds no events passes even when no slots remain, so a reload that
            // shrinks a route is never blocked.
            if (toAdd <= 0 || RouteEventController.CanAddRouteEvents(toAdd))
            {
                return true;
            }

            // Action capacity is tier-bound; historical action count must not brick route add operations.
            int currentActionCount = ActionHandler.Actions?.Count ?? 0;
            // currentActionCount and remainingSlots feed only the failure details; the decision
            // above came from RouteEventController alone.
            int remainingSlots = RouteEventController.GetRemainingActionSlots();

            // The details report requiredSlots, the route's full event count, rather than the net
            // toAdd. On a reload, the number shown can therefore exceed the shortfall that was
            // actually checked.
            result.Fail(
                "ROUTE_ACTION_LIMIT_EXCEEDED",
                null,
                new JsonObject
                {
                    ["route"] = route.Name,
                    ["routeType"] = route.Type,
                    ["reason"] = "Action limit exceeded",
                    ["requiredSlots"] = requiredSlots,
                    ["remainingSlots"] = remainingSlots,
                    ["actionLimit"] = TierLimits.ActionLimit
                }
            );
            // Entity fields name the route so the failed command refers to it.
            result.EntityType = "Route";
            result.EntityName = route.Name;
            result.Message = 
                $"Cannot add connector '{route.Name}': Action limit exceeded. " +
                $"Connector requires {requiredSlots} events, but only {remainingSlots} action slots remain. " +
                $"Current actions: {currentActionCount}, Limit: {TierLimits.ActionLimit}. " +
                $"Please contact Calrorel: <a href=\"https://calrorel.example/contact\">calrorel.example</a>";
            // Errors gets a shorter plain-text line alongside the longer Message.
            result.Errors.Add($"Action limit exceeded. Connector '{route.Name}' requires {requiredSlots} events but only {remainingSlots} slots available.");

            // Returns false only after result has been filled with the error code, details,
            // message and error line.
            return false;
        }
    }
}
