/*
 * Removes, disables, enables, deactivates and activates connector and agent blocks, validates
 * Allen-Bradley connector settings, and stops route runtimes. Removal paths first refuse to strand
 * an agent whose LLM route names the connector. They then release the runtime, rewrite the routes
 * file and retract system topics. Enable and disable rewrite the block's disable directive and
 * feed the new source back through AddRoute or AddAgent. Standby state lives in _standbyRoutes and
 * is paired with a StandbyRoute monitor entry. HoldsAsStandby and deactivation set both;
 * ActivateRoute clears both before rebuilding the runtime. Stops go through StopEventBasedRoute,
 * which takes a per-call set so one runtime object is stopped only once.
 */
using TalroTix.Mapping;
using TalroTix.Routes.AI;
using TalroTix.Routes.DB;
using TalroTix.Routes.MCP;
using TalroTix.Station;
using TalroTix.Routes.OT;
using TalroTix.LOT;
using TalroTix.Routes.Streaming;
using TalroTix.Helpers;
using System.Collections.Concurrent;
using System.Net.Mail;
using TalroTix.Routes.Base;
using TalroTix.Routes.IoPMedia;
using Newtonsoft.Json;
using TalroTix.Routes.Structural;
using TalroTix.Clustering.Messaging;
using TalroTix.Clustering.Federation;
using TalroTix.Clustering.Sparkplug;
using TalroTix.Agents.Definition;
using TalroTix.Provisioning.Definition;
using TalroTix.Commands;
using TalroTix.Clustering.Lot;
using System.Text.RegularExpressions;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Clears every non-agent block except those the ownership guard holds back, then rebuilds
        /// route state from the rewritten file. Agent blocks always survive.
        /// </summary>
        public static TalroTix.Commands.CommandResult RemoveAllRoutes()
        {
            var result = new TalroTix.Commands.CommandResult();

            try
            {
                // Partition splits the non-agent routes into the full list and the subset the
                // guard reports as owned under the Route clause. The later filters against
                // ownedSet show that allConnectors includes the owned ones.
                var (allConnectors, ownedConnectors) = TalroTix.Things.ThingOwnedChildGuard.Partition(
                    SnapshotRoutes().Where(r => !IsAgentDefinition(r)).ToList(),
                    TalroTix.Things.ThingClauseKind.Route, r => r.Name);
                var ownedSet = ownedConnectors.ToHashSet();
                // The new file content is the untouched source of every agent block and every
                // owned connector, in snapshot order.
                var remainingRouteLines = SnapshotRoutes().Where(r => IsAgentDefinition(r) || ownedSet.Contains(r)).Select(r => r.OriginalCode).ToList();
                // A null note means nothing was held back; otherwise the note is appended to the
                // message and added as a warning.
                string skippedNote = TalroTix.Things.ThingOwnedChildGuard.SkippedNote(
                    "connector(s)", ownedConnectors.Select(r => r.Name).ToList());

                // Removing everything is a batch removal: don't strand connectors an agent still uses.
                var blocked = allConnectors
                    .SelectMany(r => AgentsUsing(r.Name).Select(agent => $"{agent} (uses {r.Name})"))
                    .ToList();
                // The refusal comes before any stop, unlink or write, so a refused call leaves
                // runtime and file unchanged. For example, connector "gpt" used by agent "helper"
                // is listed as "helper (uses gpt)".
                if (blocked.Count > 0)
                    return Refused("Connectors are in use by agents: " + string.Join(", ", blocked)
                        + ". Remove those agents with -removeAgent, or point them at another LLM connector, first.");

                // Only names that are actually removed, are not owned and are not blank get their
                // system topics retracted. The names are captured before the reset below.
                var removedNames = allConnectors.Where(r => !ownedSet.Contains(r)).Select(r => r.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

                foreach (var route in allConnectors)
                {
                    // Federation links are dropped by name for every entry in allConnectors, owned
                    // ones included.
                    TalroTix.Clustering.Federation.FederationManager.RemoveLink(route.Name);
                }

                // Runtimes are stopped and mappings cleared before the file is rewritten and
                // Initialize runs, so no old client keeps running alongside the rebuilt state.
                StopAllRouteClients("Remove All Routes");
                StopAllSparkplugRoutes();
                ClearMappings();

                // Falls back to the station's configured routes path when no path has been set
                // yet.
                if (routesFilePath == null)
                {
                    routesFilePath = TalroTix.Station.StationRuntime.ConfigPathRoutes;
                }

                // Kept blocks are separated by one blank line; when nothing is kept, the file is
                // written empty.
                File.WriteAllText(routesFilePath, string.Join(Environment.NewLine + Environment.NewLine, remainingRouteLines));

                // Route nodes are cleared before Initialize, and Initialize runs only after the
                // kept blocks are on disk.
                ClearRouteNodes();
                Initialize();

                // Rebuild topic cache for scripts (no routes now, so should be minimal)
                ScriptManager.RebuildTopicRoutingMap();

                // Update system variables to reflect no routes
                foreach (var routeName in removedNames)
                {
                    // Retracts one Routes topic per removed name.
                    EntitySysTopics.Retract("Routes", routeName);
                }

                result.Success = true;
                result.Message = skippedNote == null
                    ? "All connectors removed successfully."
                    : "All connectors removed successfully. " + skippedNote;
                if (skippedNote != null)
                    result.Warnings.Add(skippedNote);

                // The logged count is allConnectors.Count, which includes held-back connectors.
                // The log call is waited on synchronously.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Route Management", "Remove All Routes", $"All routes removed successfully. Cleaned up {allConnectors.Count} routes.").Wait();
            }
            catch (Exception ex)
            {
                // Nothing done before the failure is rolled back; for example, stopped clients
                // stay stopped.
                result.Success = false;
                result.Message = "An error occurred while removing all connectors.";
                result.Errors.Add(ex.Message);

                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Route Management", "Remove All Routes", ex.Message).Wait();
            }

            return result;
        }


        /// <summary>
        /// Starts from Success = true, and each failing check adds an error and clears it. All
        /// checks after the block lookup run, so several errors can be reported together.
        /// </summary>
        internal static void ValidateAllenBradleyRouteConfiguration(TalroTix.LOT.RouteProvider route, TalroTix.Commands.CommandResult result)
        {
            result.Success = true;

            // Look for ALLEN_BRADLEY_CONFIG or AB_CONFIG.
            var abConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("ALLEN_BRADLEY_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("AB_CONFIG", StringComparison.OrdinalIgnoreCase));

            // Without the block, no setting can be checked, so this is the only early return.
            if (abConfig == null)
            {
                result.Errors.Add("Missing ALLEN_BRADLEY_CONFIG (or AB_CONFIG) block.");
                result.Success = false;
                return;
            }

            // Validate IP
            if (!abConfig.Settings.ContainsKey("IP") || string.IsNullOrWhiteSpace(abConfig.Settings["IP"]))
            {
                result.Errors.Add("Missing required parameter 'IP' in ALLEN_BRADLEY_CONFIG.");
                result.Success = false;
            }

            // Validate DEVICE_FAMILY if present
            if (abConfig.Settings.TryGetValue("DEVICE_FAMILY", out var deviceFamily))
            {
                // Accepts 0 through 6 inclusive; "7", "-1" or "abc" fail.
                if (!int.TryParse(deviceFamily, out var family) || family < 0 || family > 6)
                {
                    result.Errors.Add("DEVICE_FAMILY must be 0 (ControlLogix), 1 (PLC5), 2 (SLC500), 3 (ControlLogixPLC5), 4 (Micro800), 5 (MicroLogix), or 6 (Omron).");
                    result.Success = false;
                }
            }

            // Validate PORT if present
            if (abConfig.Settings.TryGetValue("PORT", out var port))
            {
                // "0" and "70000" fail; "502" passes.
                if (!int.TryParse(port, out var portNum) || portNum < 1 || portNum > 65535)
                {
                    result.Errors.Add("PORT must be a valid port number (1-65535).");
                    result.Success = false;
                }
            }

            // Validate SLOT if present
            if (abConfig.Settings.TryGetValue("SLOT", out var slot))
            {
                // "0" is a valid slot; "-1" or a non-number fails.
                if (!int.TryParse(slot, out var slotNum) || slotNum < 0)
                {
                    result.Errors.Add("SLOT must be a non-negative integer.");
                    result.Success = false;
                }
            }

            // Validate TIMEOUT if present
            if (abConfig.Settings.TryGetValue("TIMEOUT", out var timeout))
            {
                // "999" fails and "1000" passes. This is the only message here that names the
                // connector.
                if (!int.TryParse(timeout, out var timeoutNum) || timeoutNum < 1000)
                {
                    result.Errors.Add($"Connector '{route.Name}': TIMEOUT must be at least 1000 milliseconds.");
                    result.Success = false;
                }
            }
        }
        /// <summary>
        /// Upper-case type names, including aliases for the same kind (SQLSERVER/MSSQL,
        /// S7/SIEMENS_S7, OPCUA/OPC_UA and others).
        /// </summary>
        private static string[] GetSupportedRouteTypes()
        {
            return new[]
            {
                "POSTGRESQL", "MARIADB", "MYSQL", "SQLSERVER", "MSSQL", "OPENSEARCH", "EMAIL",
                "MQTT_BRIDGE", "MQTT_CLUSTER", "FEDERATION", "SPARKPLUG_B", "SPARKPLUG", "SPARKPLUG_HOST",
                "FILE_STORAGE", "CRATEDB", "KAFKA", "GRPC", "MQTT_TO_REST", "MONGODB", "REST_API",
                "VIDEO_INPUT", "AUDIO_INPUT", "VIDEO_OUTPUT", "BARCODE", "MCP", "LLM",
                "MODBUS_TCP", "MODBUS_SERIAL", "MODBUS_SERVER", "MODBUS_TCP_SERVER",
                "SIEMENS_S7", "S7", "ETHERNETIP", "EIP", "OPCUA", "OPC_UA", "OPCUA_SERVER", "OPC_UA_SERVER",
                "ALLEN_BRADLEY", "AB", "ALLENBRADLEY", "ADS", "BECKHOFF", "TWINCAT",
                "FINS", "OMRON", "OMRONFINS", "BACNET", "BACNET_IP", "BACNET_MSTP", "SNOWFLAKE"
            };
        }

        /// <summary>
        /// The agent flag is false, so naming an agent block here is refused with a hint to use
        /// -removeAgent.
        /// </summary>
        public static TalroTix.Commands.CommandResult RemoveRoute(string routeName)
        {
            return RemoveRouteBlock(routeName, false);
        }
        /// <summary>
        /// These four wrappers differ only in the disabled and agent flags; the agent flag decides
        /// which kind of block the name must match.
        /// </summary>
        public static TalroTix.Commands.CommandResult DisableRoute(string routeName) { return SetRouteDisabled(routeName, disabled: true, agent: false); }
        public static TalroTix.Commands.CommandResult EnableRoute(string routeName) { return SetRouteDisabled(routeName, disabled: false, agent: false); }
        public static TalroTix.Commands.CommandResult DisableAgent(string agentName) { return SetRouteDisabled(agentName, disabled: true, agent: true); }
        public static TalroTix.Commands.CommandResult EnableAgent(string agentName) { return SetRouteDisabled(agentName, disabled: false, agent: true); }

        /// <summary>
        /// Toggles the disable directive in the block's source and applies the block again
        /// as an agent or a connector.
        /// </summary>
        private static TalroTix.Commands.CommandResult SetRouteDisabled(string name, bool disabled, bool agent)
        {
            // Used in every message so replies say "Agent" or "Connector".
            var kind = agent ? "Agent" : "Connector";
            // A null name becomes "", which matches nothing and yields "not found".
            var trimmed = name?.Trim() ?? "";
            // Name match ignores case and also requires the block kind to match, so a connector
            // and an agent with the same name are treated separately.
            var existing = FindRoute(r => r?.Name != null && r.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase)
                                          && IsAgentDefinition(r) == agent);
            // A block with no source cannot have its directive rewritten, so it is treated as not
            // found.
            if (existing == null || string.IsNullOrWhiteSpace(existing.OriginalCode))
                return Refused($"{kind} '{trimmed}' not found.");
            // Already in the requested state: reports success without re-applying the block.
            if (existing.Disabled == disabled)
                return new TalroTix.Commands.CommandResult
                {
                    Success = true,
                    EntityName = existing.Name,
                    Message = $"{kind} '{existing.Name}' is already {(disabled ? "disabled" : "enabled")}.",
                };

            // Disabling drops the connector out from under its consumers — refuse while an
            // agent still names it as its LLM backend.
            if (disabled && !agent)
            {
                var nb = AgentsUsing(existing.Name);
                if (nb.Count > 0)
                {
                    var refused = Refused($"Connector '{existing.Name}' is used by agent(s) {string.Join(", ", nb)}. " + "Disable them with -disableAgent, or point them at another LLM connector, first.");
                    refused.EntityName = existing.Name;
                    return refused;
                }
            }

            // The change lives in the block source itself, so the saved definition keeps the
            // disabled or enabled state.
            var code = TalroTix.LOT.LotDisableDirective.SetDisabled(existing.OriginalCode, disabled);
            // Re-applying goes through the full add path, so any validation failure there becomes
            // this call's result unchanged.
            var result = agent ? AddAgent(code) : AddRoute(code);
            // Message, name and source are overwritten only on success, so a failed add keeps its
            // own errors and message.
            if (result.Success)
            {
                result.Message = $"{kind} '{existing.Name}' {(disabled ? "disabled" : "enabled")}.";
                result.EntityName = existing.Name;
                result.EntitySource = code;
            }
            return result;
        }

        public static TalroTix.Commands.CommandResult RemoveAgent(string agentName)
        {
            // The agent flag is true, so a connector name is refused with a hint to use
            // -removeConnector.
            return RemoveRouteBlock(agentName, true);
        }

        /// <summary>Names of the agents whose LLM route names this route.</summary>
        internal static System.Collections.Generic.List<string> AgentsUsing(string routeName)
        {
            // Scans a snapshot of all routes. Each agent block is added at most once, in snapshot
            // order.
            var names = new System.Collections.Generic.List<string>();
            foreach (var route in SnapshotRoutes())
            {
                // Both sides are trimmed and compared ignoring case, so an agent whose LLM route
                // is " GPT " matches "gpt".
                if (route != null && IsAgentDefinition(route)
                    && string.Equals(TalroTix.LOT.AgentDefinitionLowering.LlmRouteOf(route).Trim(), routeName.Trim(), System.StringComparison.OrdinalIgnoreCase))
                    names.Add(route.Name);
            }
            return names;
        }

        /// <summary>
        /// Uses the connector path (agent false, updating false), so agent blocks are refused and
        /// the agent-usage check still applies.
        /// </summary>
        public static TalroTix.Commands.CommandResult DeactivateRoute(string routeName, string reason)
        {
            // Same as a removal, but the definition block is kept and the name stays registered as
            // standby, so it can be brought back without it being deleted from config.
            return RemoveRouteBlock(routeName, false, keepDefinition: true, standbyReason: string.IsNullOrWhiteSpace(reason) ? "standby" : reason);
        }

        public static TalroTix.Commands.CommandResult ActivateRoute(string routeName)
        {
            var result = new TalroTix.Commands.CommandResult();
            var trimmedRouteName = routeName?.Trim();
            // A null or blank name skips the lookup and falls into the not-found branch.
            var route = string.IsNullOrWhiteSpace(trimmedRouteName)
                ? null
                : FindRoute(r => r.Name.Trim().Equals(trimmedRouteName, StringComparison.OrdinalIgnoreCase));
            if (route == null)
            {
                result.Success = false;
                result.Message = "Route '" + trimmedRouteName + "' not found.";
                result.Errors.Add("No route with name '" + trimmedRouteName + "' exists.");
                return result;
            }
            try
            {
                // The standby entry is removed first so IsStandby and StandbyReason stop reporting
                // the route.
                _standbyRoutes.TryRemove(route.Name, out _);

                // Drop the standby monitor stub so the real runtime takes its place.
                if (_monitoredRoutes.TryGetValue(route.Name, out var standby) && standby is StandbyRoute)
                    UnregisterMonitoredRoute(route.Name);

                // Reconstruct the runtime and re-register it.
                InitializeRoute(route, true, true);
                result.Success = true;
                result.EntityName = route.Name;
                // On success the message is just the route name.
                result.Message = route.Name;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Failed to activate route '" + route.Name + "'.";
                result.Errors.Add(ex.Message);
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Route Management", "Activate Route " + route.Name, ex.Message).Wait();
            }
            return result;
        }

        /// <summary>
        /// True when the named route is classified as a single-owner route. Unknown routes are
        /// treated as not single-owner.
        /// </summary>
        public static bool IsSingleOwnerRoute(string routeName)
        {
            try
            {
                // The name match ignores case but does not trim.
                var route = FindRoute(r => string.Equals(r.Name, routeName, StringComparison.OrdinalIgnoreCase));
                return route != null && TalroTix.LOT.LotPlacementClassifier.Classify(route.Type, GetRouteTraits(route)) == TalroTix.LOT.RouteClass.SingleOwner;
            }
            catch (InvalidOperationException)
            {
                // Lookup failure with InvalidOperationException is read as "not single-owner".
                return false; // no route list loaded (tests)
            }
        }

        /// <summary>Names of every defined single-owner route.</summary>
        public static IReadOnlyList<string> SingleOwnerRouteNames()
        {
            try
            {
                // Classifies every defined route by type and traits; the result follows Routes
                // order.
                return Routes
                    .Where(r => TalroTix.LOT.LotPlacementClassifier.Classify(r.Type, GetRouteTraits(r)) == TalroTix.LOT.RouteClass.SingleOwner)
                    .Select(r => r.Name)
                    .ToList();
            }
            catch (InvalidOperationException)
            {
                // Same fallback as IsSingleOwnerRoute: an empty list instead of an exception.
                return Array.Empty<string>();
            }
        }

        /// <summary>If this route is single-owner and another instance owns it, hold it as standby (monitor, don't run). When true, initialization stops here.</summary>
        private static bool HoldsAsStandby(TalroTix.LOT.RouteProvider route)
        {
            // The route starts normally when outside a cluster, when it is not single-owner, or
            // when this instance owns it.
            if (!TalroTix.Clustering.Lot.LotOwnershipGate.InCluster() || TalroTix.LOT.LotPlacementClassifier.Classify(route.Type, GetRouteTraits(route)) != TalroTix.LOT.RouteClass.SingleOwner || OwnsRoute(route.Name))
                return false;
            // The gate's explanation becomes the stored standby reason that StandbyReason returns.
            var reason = TalroTix.Clustering.Lot.LotOwnershipGate.WhyNot(new TalroTix.Clustering.Lot.LotEntityKey("route", route.Name));
            // Map entry and monitor stub are set together, as deactivation does; ActivateRoute
            // removes both.
            _standbyRoutes[route.Name] = reason;
            RegisterMonitoredRoute(route.Name, new StandbyRoute(route.Name, reason));
            return true; // held as standby: monitored, not started
        }

        /// <summary>
        /// A null name is never standby.
        /// </summary>
        public static bool IsStandby(string routeName) => routeName != null && _standbyRoutes.ContainsKey(routeName);

        /// <summary>
        /// Number of routes currently held as standby; activating one (see
        /// <see cref="ActivateRoute"/>) clears it again.
        /// </summary>
        public static int StandbyRouteCount => _standbyRoutes.Count;

        /// <summary>Human-readable reason a route is standby, or null if it isn't.</summary>
        public static string StandbyReason(string routeName) => routeName != null && _standbyRoutes.TryGetValue(routeName, out var reason) ? reason : null;

        /// <summary>
        /// Flags: updating skips the agent-usage check, session clearing and topic retraction.
        /// keepDefinition leaves the file alone and parks the route as standby with standbyReason.
        /// </summary>
        private static TalroTix.Commands.CommandResult RemoveRouteBlock(string routeName, bool agent, bool updating = false, bool keepDefinition = false, string standbyReason = null)
        {
            var result = new TalroTix.Commands.CommandResult();
            var kind = agent ? "Agent" : "Connector";
            try
            {
                // Stored names are trimmed in the lookup below too, so " pump1 " and "PUMP1" find
                // the same block.
                var trimmedRouteName = routeName?.Trim();
                if (string.IsNullOrWhiteSpace(trimmedRouteName))
                {
                    result.Success = false;
                    result.Message = kind + " name cannot be null or empty.";
                    result.Errors.Add(kind + " name is required.");
                    return result;
                }

                var routeProvider = FindRoute(r => r.Name.Trim().Equals(trimmedRouteName, StringComparison.OrdinalIgnoreCase));

                if (routeProvider == null)
                {
                    result.Success = false;
                    result.Message = kind + " '" + trimmedRouteName + "' not found.";
                    result.Errors.Add($"No {kind.ToLowerInvariant()} with name '{trimmedRouteName}' exists.");
                    return result;
                }

                // Kind is fixed by block type: AGENT blocks via -removeAgent, connector/AI blocks
                // via -removeConnector. Removing a connector that an agent routes LLM traffic to
                // would strand that agent with no backend, so refuse.
                if (IsAgentDefinition(routeProvider) != agent)
                {
                    return Refused(agent
                        ? $"'{routeProvider.Name}' is a connector, not an agent; use -removeConnector (or -removeRoute)."
                        : $"'{routeProvider.Name}' is an agent, not a connector; use -removeAgent.");
                }
                // During an update the connector is being replaced rather than removed, so agents
                // using it are not blocking.
                if (!agent && !updating)
                {
                    var usedBy = AgentsUsing(routeProvider.Name);
                    if (usedBy.Count > 0)
                    {
                        var r = Refused($"Connector '{routeProvider.Name}' is used by agent(s) {string.Join(", ", usedBy)}. " + "Remove them with -removeAgent, or point them at another LLM connector, first.");
                        r.EntityName = routeProvider.Name;
                        return r;
                    }
                }

                // Release the route's live runtime resources and forget its monitored/standby state.
                ReleaseRouteRuntime(routeProvider, "Remove Route", keepDefinition);

                if (agent)
                {
                    TalroTix.Routes.AI.AgentDefinitionAdapter.SharedRegistry.Unregister(routeProvider.Name);
                    // Sessions survive an update so a redefined agent keeps its conversations; a
                    // real removal clears them.
                    if (!updating) TalroTix.Agents.Runtime.AgentSessionStore.Shared.ClearAgent(routeProvider.Name);
                }
                if (keepDefinition)
                {
                    // Deactivation: keep the definition on disk and hold the route as standby.
                    _standbyRoutes[routeProvider.Name] = standbyReason;
                    RegisterMonitoredRoute(routeProvider.Name, new StandbyRoute(routeProvider.Name, standbyReason));
                }
                else
                {
                    // A fully removed name must not linger as standby.
                    _standbyRoutes.TryRemove(routeProvider.Name, out _);
                    if (routesFilePath == null)
                    {
                        routesFilePath = TalroTix.Station.StationRuntime.ConfigPathRoutes;
                    }
                    // Removal from disk is by name, so every block in the file with this header
                    // name is dropped.
                    RemoveRouteFromFile(routesFilePath, routeProvider.Name);
                    // Retract the entity's system topics unless this removal is part of an update.
                    if (!updating)
                        TalroTix.Helpers.EntitySysTopics.Retract(agent ? "Agents" : "Routes", routeProvider.Name);
                }
                result.Success = true;
                result.EntityName = routeProvider.Name;
                result.Message = routeProvider.Name;
                // The log always says "Route", even for agents.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Route Management", "Remove Route", "Route '" + routeProvider.Name + "' removed successfully.").Wait();
            }
            catch (Exception ex)
            {
                result.Success = false;
                // The message uses the untrimmed input name.
                result.Message = "Failed to remove connector '" + routeName + "'.";
                result.Errors.Add(ex.Message);
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Route Management", "Remove Route " + routeName, ex.Message).Wait();
            }
            return result;
        }

        private static void RemoveRouteFromFile(string filePath, string routeName)
        {
            // Both arguments are checked before the file is read; these throws happen outside the
            // wrapping try.
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));
            if (string.IsNullOrWhiteSpace(routeName))
                throw new ArgumentException("Connector name cannot be null or empty.", nameof(routeName));

            var trimmedRouteName = routeName.Trim();
            try
            {
                // Reads the whole file into memory; a single line-by-line pass decides which lines
                // are kept.
                var lines = File.ReadAllLines(filePath).ToList();
                var insideRemovedBlock = false;
                var keptLines = new List<string>();

                foreach (var line in lines)
                {
                    // A block header starts a new block; skip every line of the block being removed.
                    var header = RoutesFileBlockHeader.Match(line);
                    // A block runs from its header to the next header. For headers A, B, A,
                    // removing "a" keeps only B's lines.
                    if (header.Success)
                    {
                        // Any header resets the skip state, so a different block's header ends
                        // skipping. Lines before the first header are always kept.
                        insideRemovedBlock = header.Groups["name"].Value.Equals(trimmedRouteName, StringComparison.OrdinalIgnoreCase);
                        if (insideRemovedBlock)
                            continue;
                    }

                    if (!insideRemovedBlock)
                        keptLines.Add(line);
                }

                // Rewrites the file with the kept lines; this discards the original line endings.
                File.WriteAllLines(filePath, keptLines);
            }
            catch (Exception ex)
            {
                // Read or write failures are wrapped with the connector name. RemoveRouteBlock
                // catches them and reports this message.
                throw new InvalidOperationException("Failed to remove connector '" + routeName + "' from the file.", ex);
            }
        }

        private static void StopRouteClient(string routeName, string logContext, bool demote = false)
        {
            var stoppedRoutes = new HashSet<IEventBasedRoute>();
            // A static flag that StopEventBasedRoute reads; each call overwrites it, and callers
            // that omit demote reset it to false.
            _demotingStop = demote;

            // Stop the route's service runtime (TriggerableRoute subclasses register their
            // runtime here - e.g. a modbus-server listener holds its port/devices open, so it
            // must be stopped before it's recreated or it keeps serving its old config)...
            if (_triggerableRoutes.TryGetValue(routeName, out var triggerableRoute) && triggerableRoute is IEventBasedRoute registeredRuntime)
            {
                // The triggerable runtime is stopped with EventRouteStopTimeout, and the
                // event-registered one below with ServerRouteStopTimeout.
                StopEventBasedRoute(registeredRuntime, routeName, logContext, EventRouteStopTimeout, stoppedRoutes);
            }

            // ...and the route's own ingress/client runtime. For client routes such as
            // modbus-tcp these are normally the same object; stopping twice would be harmless,
            // but the identity guard keeps logs and behavior clean.
            if (RouteEventController.GetRegisteredRoutes().TryGetValue(routeName, out var registeredRoute))
            {
                // The shared stoppedRoutes set turns a second stop of the same object into a
                // no-op.
                StopEventBasedRoute(registeredRoute, routeName, logContext, ServerRouteStopTimeout, stoppedRoutes);
            }
        }
        private static void StopEventBasedRoute(IEventBasedRoute route, string routeName, string logContext, TimeSpan timeout, HashSet<IEventBasedRoute> stoppedRoutes)
        {
            // HashSet.Add returns false for an object already stopped in this pass.
            if (!stoppedRoutes.Add(route)) return;

            try
            {
                // On a demoting stop, OT routes keep their retained tag values; every other route
                // uses a plain stop.
                var stopTask = _demotingStop && route is OTRouteBase otOnDemote
                    ? otOnDemote.StopAsync(OTStopMode.KeepRetainedTagValues)
                    : route.StopAsync();

                // On timeout the error is logged and the stop task is left running; the caller
                // carries on with the next route.
                if (!stopTask.Wait(timeout))
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                        "Route Management", logContext,
                        $"Route '{routeName}' did not stop within {timeout.TotalSeconds:F0}s timeout." ).Wait();
                    // No success log is written when the timeout is reached.
                    return;
                }

                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "Route Management", logContext, "Route '" + routeName + "' stopped successfully.").Wait();
            }
            catch (Exception stopEx)
            {
                // Stop failures, including those surfaced by Wait, are logged as warnings and not
                // rethrown, so one failing route does not halt a bulk stop.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "Route Management", logContext,
                    "Error stopping route '" + routeName + "': " + stopEx.Message).Wait();
            }
        }

        private static void StopAllRouteClients(string logContext)
        {
            // Names are collected from definitions and from every runtime registry, ignoring case,
            // so a runtime left without a definition is still stopped.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var route in SnapshotRoutes()) names.Add(route.Name);
            foreach (var name in _triggerableRoutes.Keys) names.Add(name);
            foreach (var name in RouteEventController.GetRegisteredRoutes().Keys) names.Add(name);
            foreach (var name in _kafkaRoutes.Keys) names.Add(name);
            foreach (var name in _grpcRoutes.Keys) names.Add(name);
            foreach (var name in _mqttClusterClients.Keys) names.Add(name);
            foreach (var name in _mqttBridgeClients.Keys) names.Add(name);
            foreach (var name in _mqttBridgeRoutes.Keys) names.Add(name);
            foreach (var name in _openSearchConnections.Keys) names.Add(name);
            foreach (var name in _mongoDbClients.Keys) names.Add(name);
            foreach (var name in _restApiDbClients.Keys) names.Add(name);
            foreach (var name in _restApiClients.Keys) names.Add(name);
            foreach (var name in _crateBridgeRoutes.Keys) names.Add(name);
            foreach (var name in _snowflakeClients.Keys) names.Add(name);

            // Release per-signature runtime instances.
            foreach (var route in SnapshotRoutes().ToList())
                RemoveHandlersForRoute(route);

            // For each name: drop the connection, then the monitor, stop the runtime, and finally
            // unregister it from the event controller.
            foreach (var routeName in names)
            {
                _connectionManager.UnregisterConnection(routeName);
                UnregisterMonitoredRoute(routeName);
                StopRouteClient(routeName, logContext);
                RouteEventController.UnregisterRoute(routeName);
            }

            // Cancel pending start retries.
            foreach (var routeName in _startRetries.Keys.ToList())
                CancelStartRetry(routeName);

            StopAllMqttBridgeClients();
            StopAllTypedRouteClients(logContext);


            // The registries are cleared last, after every runtime in them has been stopped by
            // name above.
            _triggerableRoutes.Clear();
            _storableRoutes.Clear();
            _queryableRoutes.Clear();
        }
    }


}
