/*
 * Reports database connection health as text and sets up CRATEDB routes. GetConnectionStatus asks
 * the shared connection manager for per-connector status and formats each entry into a
 * CommandResult, turning exceptions into a failed result instead of throwing.
 * InitializeCrateDbRoute builds a handler from the route's config and registers it with
 * RouteEventController. It adds one event per mapping that has a QUERY setting, then stores the
 * handler in two shared route dictionaries and registers it for monitoring, or unregisters the
 * route and rethrows on failure. LoadRoutesFromFile passes file text to ParseRoutes.
 */
using System.Text;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Station;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        ///     Gets the current connection status of all database routes.
        /// </summary>
        /// <returns>CommandResult containing connection status information.</returns>
        public static CommandResult GetConnectionStatus()
        {
            var result = new CommandResult();
            try
            {
                var status = _connectionManager.GetConnectionStatus();
                // An empty status collection still counts as success, and the report header is
                // built only when at least one connector exists.
                if (status.Count == 0)
                {
                    result.Success = true;
                    result.Message = "No active connections found.";
                    return result;
                }

                var sb = new StringBuilder();
                sb.AppendLine("Connection Status Report:");
                sb.AppendLine("========================");

                foreach (var kvp in status)
                {
                    var connectorName = kvp.Key;
                    // Entries are read through dynamic, so each property below is bound at run
                    // time; if an entry lacks one of them, the binder throws, the catch handles
                    // it, and no partial report is returned.
                    dynamic entry = kvp.Value;

                    sb.AppendLine($"\nConnector: {connectorName}");
                    sb.AppendLine($"  Connected: {entry.IsConnected}");
                    sb.AppendLine($"  Cache Size: {entry.CacheSize}");
                    sb.AppendLine($"  Total Failures: {entry.TotalFailures}");
                    sb.AppendLine($"  Consecutive Failures: {entry.ConsecutiveFailures}");
                    sb.AppendLine($"  Successful Recoveries: {entry.SuccessfulRecoveries}");
                    sb.AppendLine($"  Average Recovery Time: {entry.AverageRecoveryTime}");
                    sb.AppendLine($"  Current Backoff: {entry.CurrentBackoff}");
                    sb.AppendLine($"  Last Successful Connection: {entry.LastSuccessfulConnection}");
                    sb.AppendLine($"  Last Health Check: {entry.LastHealthCheck}");
                }

                result.Success = true;
                result.Message = sb.ToString();
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Error retrieving connection status: {ex.Message}";
                // Message carries only the short text, while Errors gets the full exception string
                // with its stack trace.
                result.Errors.Add(ex.ToString());
            }

            return result;
        }

        private static void LoadRoutesFromFile(string filePath)
        {
            // A missing file yields empty content, so ParseRoutes still runs, just with nothing to
            // parse.
            var fileContent = File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;

            // Write empty content if file doesn't exist
            if (!File.Exists(filePath)) File.WriteAllText(filePath, fileContent);

            ParseRoutes(fileContent);
        }

        private static void InitializeCrateDbRoute(RouteProvider route)
        {
            try
            {
                var routeName = route.Name;

                // Create handler first
                var handler = new CrateDBHandler(
                    CrateDBHandler.GetCrateDbConfig(route, "CRATEDB_CONFIG"),
                    routeName);

                // Register with controller
                RouteEventController.RegisterRoute(routeName, handler);

                // Create events for each connector
                foreach (var conn in route.Mappings)
                    if (conn.Settings.ContainsKey("QUERY"))
                    {
                        // Type is Scheduled whenever an EVERY key exists, even if its resolved
                        // value is empty. For example, a mapping with QUERY and SOURCE_TOPIC but
                        // no EVERY becomes Triggered and is registered by topic, while one with
                        // neither EVERY nor SOURCE_TOPIC is added to the handler but not
                        // registered with the controller.
                        var dbEvent = new DatabaseEvent
                        {
                            Name = conn.Name,
                            ErrorHandler = conn.ErrorHandler,
                            Query = ResolveConfigValue(conn.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(conn.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(conn.Settings, "SOURCE_TOPIC", ""),
                            Type = conn.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                            Schedule = GetResolvedSetting(conn.Settings, "EVERY", "")
                        };

                        handler.AddEvent(dbEvent);

                        // Register with controller based on event type
                        if (dbEvent.Type == EventType.Scheduled)
                            RouteEventController.RegisterTimeTriggeredRoute(routeName, dbEvent.Name, dbEvent);
                        else if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
                            RouteEventController.RegisterTopicTriggeredRoute(routeName, dbEvent.Name, dbEvent);
                    }

                // Store both references
                _storableRoutes[routeName] = handler;
                // The same handler instance is kept under the route name in both dictionaries,
                // replacing any earlier entry with that name.
                _crateBridgeRoutes[routeName] = handler;

                // Setup monitoring
                RegisterMonitoredRoute(routeName, handler);

                // Wait blocks until the log write finishes, so initialization returns only after
                // the startup event is recorded.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "CrateDB Route", "Startup",
                    $"CRATEDB route '{routeName}' initialized with {handler.GetEvents().Count()} event(s).").Wait();
            }
            catch (Exception ex)
            {
                // Cleanup on initialization failure
                RouteEventController.UnregisterRoute(route.Name);

                // The route was already unregistered above, so the controller holds no handler for
                // a route that failed to start.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "CrateDB Route", $"Error initializing {route.Name}", ex.Message).Wait();
                // A bare throw passes the original exception and its stack trace up to the caller,
                // so startup code sees the real cause.
                throw;
            }
        }
    }
}
