/*
 * Builds gRPC and OpenSearch routes from route configuration and offers lookups and store helpers
 * over the route registries that this partial class shares. The gRPC path checks the whole
 * configuration before it builds a client. It then registers the client with the event controller
 * and the triggerable, monitored and gRPC maps, wires each mapping as a scheduled or
 * topic-triggered event, and connects, with a background retry if the first connection fails. The
 * OpenSearch path registers the client first and turns only mappings that have a QUERY setting
 * into events. GetRouteType and the store helpers read those shared dictionaries, so they see only
 * routes that were initialized successfully.
 */
using System.Text.Json;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.Streaming;
using TalroTix.Station;
using MQTTnet.Packets;
using Npgsql;
using static TalroTix.Program;
using String = System.String;
using LOT = TalroTix.LOT;
using static TalroTix.Station.Logger;
using Newtonsoft.Json;
using System.Text.Json.Serialization;
using System.Linq;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Works in two phases: the first try block resolves the config, checks outbound auth and
        /// confirms that every mapping resolves to a call, so a bad mapping fails before anything
        /// is registered.
        /// </summary>
        private static void InitializeGrpcRoute(LOT.RouteProvider route)
        {
            GrpcRouteConfig config;
            try
            {
                config = GrpcRouteClient.GetGrpcConfig(route);
                config.OutboundAuth.Validate(route.Name ?? "", "GRPC_CONFIG");

                foreach (var mapping in route.Mappings ?? new List<LOT.RouteMapping>())
                {
                    var resolved = GrpcRouteClient.ResolveEventCall(
                        config,
                        mapping.Settings,
                        mapping.Name);
                    GrpcRouteClient.RequireResolvedCall(mapping.Name ?? "", resolved);
                }
            }
            catch (Exception ex)
            {
                // Blocking on async work wraps failures in AggregateException, so the inner
                // message is logged to show the real cause.
                var msg = ex is AggregateException ag && ag.InnerException != null ? ag.InnerException.Message : ex.Message;
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "gRPC Route", $"Error initializing {route.Name}", msg).Wait();
                throw; // re-throw to let caller handle/terminate
            }

            // The client is built only after every mapping has passed the checks in the first
            // phase.
            var client = new GrpcRouteClient(config, route.Name, null);

            try
            {
                // Register route and set up event triggers
                RouteEventController.RegisterRoute(route.Name, client);
                // The client goes into the triggerable map before its events are configured, so it
                // is reachable as soon as registration starts.
                _triggerableRoutes[route.Name] = client;
                RegisterMonitoredRoute(route.Name, client);

                // Configure events
                foreach (var trigger in route.Mappings ?? new List<LOT.RouteMapping>())
                {
                    // Type depends only on whether the EVERY key exists, not on its value.
                    // Parameters keeps a copy of every raw setting alongside the resolved fields.
                    var evt = new DatabaseEvent
                    {
                        Name = trigger.Name,
                        ErrorHandler = trigger.ErrorHandler,
                        Query = GetResolvedSetting(trigger.Settings, "QUERY", ""),
                        SourceTopic = GetResolvedSetting(trigger.Settings, "SOURCE_TOPIC", ""),
                        DestinationTopic = GetResolvedSetting(trigger.Settings, "DESTINATION_TOPIC", ""),
                        Type = trigger.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                        Schedule = GetResolvedSetting(trigger.Settings, "EVERY", ""),
                        Parameters = new Dictionary<string, string>(trigger.Settings)
                    };

                    // Both topics are required for every gRPC event, scheduled ones included. The
                    // exception reaches the outer catch, which logs it and rethrows.
                    if (string.IsNullOrWhiteSpace(evt.SourceTopic) || string.IsNullOrWhiteSpace(evt.DestinationTopic))
                    {
                        throw new Exception($"EVENT '{evt.Name}' requires SOURCE_TOPIC and DESTINATION_TOPIC.");
                    }

                    client.AddEvent(evt);

                    if (evt.Type == EventType.Scheduled)
                    {
                        RouteEventController.RegisterTimeTriggeredRoute(route.Name, evt.Name, evt);
                    }
                    else
                    {
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, evt.Name, evt);
                    }
                }

                // The route enters the gRPC map only after all of its events were added and
                // registered.
                _grpcRoutes[route.Name] = client;

                try
                {
                    // A failed first connection does not fail initialization. The warning is
                    // logged, and the client's start and stop delegates are handed to
                    // ScheduleStartRetry for background retries.
                    client.StartAsync().Wait();
                }
                catch (Exception connectEx)
                {
                    var connectMsg = connectEx is AggregateException agg && agg.InnerException != null
                        ? agg.InnerException.Message
                        : connectEx.Message;
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "gRPC Route", "Initial connection failed",
                        $"Route '{route.Name}' initial gRPC connection failed, retrying in the background: {connectMsg}").Wait();
                    ScheduleStartRetry(route.Name, client.StartAsync, client.StopAsync, "gRPC Route");
                }

                // This success entry is written whether the connection succeeded or was left to
                // the background retry.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "gRPC Route", "Startup", $"GRPC route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                // This outer catch logs ex.Message as it is, without unwrapping an
                // AggregateException the way the first catch does.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "gRPC Route", $"Error initializing {route.Name}", ex.Message).Wait();
                throw; // re-throw to let caller handle/terminate
            }
        }

        /// <summary>
        /// Registers the client with the event controller before any events, then adds it to the
        /// OpenSearch, storable and monitored maps only if every mapping was accepted.
        /// </summary>
        private static void InitializeOpenSearchConnection(LOT.RouteProvider route)
        {
            try
            {
                var config = OpenSearchClient.GetOpenSearchConfig(route);
                var client = new OpenSearchClient(config, route.Name);

                // Register route first
                RouteEventController.RegisterRoute(route.Name, client);

                // Configure events and scheduled triggers
                foreach (var trigger in route.Mappings)
                {
                    // Mappings without a QUERY key produce no event and are skipped without any
                    // message.
                    if (trigger.Settings.ContainsKey("QUERY"))
                    {
                        var evt = new DatabaseEvent
                        {
                            Name = trigger.Name,
                            ErrorHandler = trigger.ErrorHandler,
                            Query = ResolveConfigValue(trigger.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(trigger.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(trigger.Settings, "SOURCE_TOPIC", ""),
                            Type = trigger.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                            Schedule = GetResolvedSetting(trigger.Settings, "EVERY", "")
                        };

                        // A scheduled event must have a non-empty EVERY value and a destination
                        // topic. For example, EVERY present but empty makes the event Scheduled
                        // and then throws here.
                        if (evt.Type == EventType.Scheduled)
                        {
                            // Validate scheduled event configuration
                            if (string.IsNullOrEmpty(evt.Schedule))
                            {
                                throw new Exception($"Scheduled event '{evt.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(evt.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{evt.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        client.AddEvent(evt);

                        // Register event handlers
                        if (evt.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, evt.Name, evt);
                        }
                        else if (!string.IsNullOrEmpty(evt.SourceTopic))
                        {
                            // A triggered event with no SOURCE_TOPIC is still added to the client,
                            // but no topic trigger is registered for it.
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, evt.Name, evt);
                        }
                    }
                }

                // Being in both maps means GetRouteType reports OPENSEARCH and TryGetStorableRoute
                // also returns this client.
                _openSearchConnections[route.Name] = client;
                _storableRoutes[route.Name] = client;
                RegisterMonitoredRoute(route.Name, client);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpenSearch Route", $"Error initializing {route.Name}", ex.Message).Wait();
                throw; // Re-throw to let caller handle/terminate
            }
        }

        /// <summary>
        /// Checks the dedicated maps first, in a fixed order, and then falls back to the concrete
        /// type of a storable route. A storable route of any other type, or an unknown name, yields
        /// "UNKNOWN".
        /// </summary>
        public static string GetRouteType(string routeName)
        {
            if (_openSearchConnections.ContainsKey(routeName))
                return "OPENSEARCH";
            if (_mongoDbClients.ContainsKey(routeName))
                return "MONGODB";
            if (_restApiDbClients.ContainsKey(routeName))
                return "REST_API";
            if (_snowflakeClients.ContainsKey(routeName))
                return "SNOWFLAKE";
            if (_storableRoutes.TryGetValue(routeName, out var storableRoute))
            {
                if (storableRoute is CrateDBHandler)
                    return "CRATEDB";
                else if (storableRoute is FileStorageClient)
                    return "FILE_STORAGE";
                else if (storableRoute is SQLClient)
                {
                    // Try to determine the specific database type from SQL config
                    var trimmedRouteName = routeName?.Trim();
                    // Finds the route's configuration with a trimmed, case-insensitive name match,
                    // so " Orders " and "orders" both find a route named "Orders".
                    var sqlConfig = SQLClient.GetSQLConfig(FindRoute(r => r.Name.Trim().Equals(trimmedRouteName, StringComparison.OrdinalIgnoreCase)));
                    // For example, a DatabaseType of "postgres" returns "POSTGRES". A missing
                    // config or database type returns "SQL_DB".
                    return sqlConfig?.DatabaseType?.ToUpper() ?? "SQL_DB";
                }
            }
            return "UNKNOWN";
        }

        /// <summary>
        /// Blocks the caller. A missing connector shows up here as an AggregateException from Wait.
        /// </summary>
        public static void StoreDataInOpenSearch(string connectionName, string indexName, string payload) =>
            StoreDataInOpenSearchAsync(connectionName, indexName, payload).Wait();

        /// <summary>
        /// An unknown connector does not throw synchronously. The error comes back as a faulted
        /// task, which callers see when they await it.
        /// </summary>
        public static Task StoreDataInOpenSearchAsync(string connectionName, string indexName, string payload)
        {
            if (_openSearchConnections.TryGetValue(connectionName, out var client))
                return client.StoreAsync(indexName, payload, null);

            return Task.FromException(new InvalidOperationException($"OpenSearch connector '{connectionName}' not found."));
        }

        /// <summary>
        /// Plain lookup in the shared storable map. It returns false for routes whose
        /// initialization failed before they were added.
        /// </summary>
        public static bool TryGetStorableRoute(string routeName, out IStorableRoute route)
        {
            return _storableRoutes.TryGetValue(routeName, out route);
        }

        /// <summary>
        /// Looks only in the queryable map, which none of the initializers here fill.
        /// </summary>
        public static bool TryGetQueryableRoute(string routeName, out IQueryableRoute route)
        {
            return _queryableRoutes.TryGetValue(routeName, out route);
        }

        /// <summary>
        /// Delegates the send to the shared connection manager and returns its result unchanged.
        /// </summary>
        public static async Task<bool> StoreDataViaConnectionManager(string routeName, object data)
        {
            return await _connectionManager.SendData(routeName, data);
        }
    }
}
