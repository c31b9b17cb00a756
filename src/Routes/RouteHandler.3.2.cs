/*
 * Gives access to the route registries, sends payloads to storage through OpenSearch clients or
 * the connection manager, formats a connection status report, loads route definitions from a file
 * and sets up CrateDB routes. InitializeCrateDbRoute builds a CrateDB handler from a provider's
 * mappings and registers it with the event controller, the storable and bridge registries and
 * monitoring. TryGetStorableRoute and TryGetQueryableRoute only find routes that have already been
 * placed in the shared static dictionaries, so they must run after initialization.
 */
using System.Buffers;
using System.Text;
using TalroTix.Routes.DB;
using TalroTix.Routes.Base;
using TalroTix.Routes.API;
using TalroTix.Routes.API.Providers;
using TalroTix.Station;
using TalroTix.Commands;
using TalroTix.Definitions;
using TalroTix.LOT;
using System.Data.Common;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Text.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MQTTnet.Server;
using TalroTix.Routes.DB.Drivers;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// An unknown connectionName stores nothing and returns an already completed task.
        /// Otherwise Store runs on the thread pool, so any exception it throws surfaces through the
        /// returned task and not at the call.
        /// </summary>
        public static Task StoreDataInOpenSearchAsync(string connectionName, string indexName, string payload)
        {
            if (_openSearchConnections.TryGetValue(connectionName, out var client))
            {
                return Task.Run(() => client.Store(indexName, payload, null));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// When routeName is absent this returns false and route holds the default value; CrateDB
        /// routes appear here once InitializeCrateDbRoute has registered them under their route
        /// name.
        /// </summary>
        public static bool TryGetStorableRoute(string routeName, out IStorableRoute route)
        {
            return _storableRoutes.TryGetValue(routeName, out route);
        }

        public static bool TryGetQueryableRoute(string routeName, out IQueryableRoute route)
        {
            return _queryableRoutes.TryGetValue(routeName, out route);
        }

        /// <summary>
        /// The result is whatever the connection manager's SendData reports for this route name,
        /// passed through unchanged.
        /// </summary>
        public static async Task<bool> StoreDataViaConnectionManager(string routeName, object data)
        {
            return await _connectionManager.SendData(routeName, data);
        }

        /// <summary>
        /// Exceptions from the connection manager or from formatting are caught and turned into a
        /// failed result.
        /// </summary>
        public static CommandResult GetConnectionStatus()
        {
            var result = new CommandResult();
            
            try
            {
                var status = _connectionManager.GetConnectionStatus();
                // An empty status map counts as success and gets a short message instead of the
                // report header.
                if (status.Count == 0)
                {
                    result.Success = true;
                    result.Message = "No active connections found.";
                    return result;
                }

                var statusText = new StringBuilder();
                statusText.AppendLine("Connection Status Report:");
                statusText.AppendLine("========================");
                
                foreach (var kvp in status)
                {
                    var connectorName = kvp.Key;
                    var info = kvp.Value;
                    
                    statusText.AppendLine($"\nConnector: {connectorName}");
                    // Each field is read by reflection on the value's runtime type, so a missing
                    // property gives null and prints as blank instead of throwing.
                    statusText.AppendLine($"  Connected: {info.GetType().GetProperty("IsConnected")?.GetValue(info)}");
                    statusText.AppendLine($"  Cache Size: {info.GetType().GetProperty("CacheSize")?.GetValue(info)}");
                    statusText.AppendLine($"  Total Failures: {info.GetType().GetProperty("TotalFailures")?.GetValue(info)}");
                    statusText.AppendLine($"  Consecutive Failures: {info.GetType().GetProperty("ConsecutiveFailures")?.GetValue(info)}");
                    statusText.AppendLine($"  Successful Recoveries: {info.GetType().GetProperty("SuccessfulRecoveries")?.GetValue(info)}");
                    statusText.AppendLine($"  Average Recovery Time: {info.GetType().GetProperty("AverageRecoveryTime")?.GetValue(info)}");
                    statusText.AppendLine($"  Current Backoff: {info.GetType().GetProperty("CurrentBackoff")?.GetValue(info)}");
                    statusText.AppendLine($"  Last Successful Connection: {info.GetType().GetProperty("LastSuccessfulConnection")?.GetValue(info)}");
                    statusText.AppendLine($"  Last Health Check: {info.GetType().GetProperty("LastHealthCheck")?.GetValue(info)}");
                }
                
                result.Success = true;
                result.Message = statusText.ToString();
            }
            catch (Exception ex)
            {
                // On failure the message carries only ex.Message, while Errors keeps the full
                // exception text including the stack trace.
                result.Success = false;
                result.Message = $"Error retrieving connection status: {ex.Message}";
                result.Errors.Add(ex.ToString());
            }

            return result;
        }

        private static void LoadRoutesFromFile(string filePath)
        {
            // A missing file is treated as empty content, so ParseRoutes receives an empty string
            // and the file is created empty for later loads.
            var content = File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;
            
            // If the file doesn't exist, create it with an empty content
            if (!File.Exists(filePath))
            {
                File.WriteAllText(filePath, content);
            }
            
            ParseRoutes(content);
        }



        private static void InitializeCrateDbRoute(RouteProvider route)
        {
            try
            {
                var handler = new CrateDBHandler(CrateDBHandler.GetCrateDbConfig(route, "CRATEDB_CONFIG"), route.Name);
                RouteEventController.RegisterRoute(route.Name, handler);

                foreach (var mapping in route.Mappings)
                {
                    // Only mappings with a QUERY setting become events; all other mappings are
                    // skipped.
                    if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        // Type depends only on whether an EVERY key is present, so a mapping with
                        // both EVERY and SOURCE_TOPIC becomes a time event and its source topic is
                        // not used for registration.
                        var dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Time : EventType.Topic,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        handler.AddEvent(dbEvent);
                        
                        // Register with event controller based on event type
                        if (dbEvent.Type == EventType.Time)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                        }
                        else if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                        }
                    }
                }

                // Register with base route system
                _storableRoutes[route.Name] = handler;
                // The same handler instance is shared by the storable registry, the CrateDB bridge
                // registry and monitoring under one route name.
                _crateBridgeRoutes[route.Name] = handler;
                RegisterMonitoredRoute(route.Name, handler);

                // Wait blocks until the startup log entry is written; the event count comes from
                // the handler after all mappings were added.
                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "CrateDB Route",
                    "Startup",
                    $"CRATEDB route '{route.Name}' initialized with {handler.GetEvents().Count()} event(s).").Wait();
            }
            catch (Exception ex)
            {
                // The controller registration is removed before the log entry and the rethrow, so
                // the caller still sees the original exception.
                RouteEventController.UnregisterRoute(route.Name);
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "CrateDB Route",
                    $"Error initializing {route.Name}",
                    ex.Message).Wait();
                throw;
            }
        }
    }
}
