/*
 * Holds the static tools an MCP server exposes for the broker and the one path that runs broker
 * commands for them. Most command tools forward a command key and argument to ExecuteCommandAsync,
 * which checks the caller's identity, the command spec, the per-tool gate, the user and its
 * permission, and the owned-child guard before running the handler through LotWriteGate. Calls
 * that get as far as running the command are timed, logged, counted in ToolMetrics and published
 * as retained per-tool metrics. Config and ToolGate are set together, and when Config is null,
 * command filtering is off in listing, execution and the advertised tool list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Diagnostics;
using Newtonsoft.Json;
using TalroTix.MQTT;
using TalroTix.Station;
using TalroTix.Users;
using TalroTix.Commands;
using TalroTix.Rules;
using TalroTix.Clustering.Lot;
using TalroTix.Things;

namespace TalroTix.MCP
{
    [McpServerToolType]
    public static class McpServerTools
    {
        private static McpConfiguration? _config = null;
        public static McpConfiguration? Config
        {
            // ToolGate has a private setter and is assigned only here, so it is rebuilt from each
            // new Config, and assigning null to Config removes the gate as well.
            get => _config; set
            {
                _config = value;
                ToolGate = value != null ? new McpToolGate(value) : null;
            }
        }

        internal static McpToolGate? ToolGate { get; private set; }
        /// <summary>
        /// UpdateMetrics does nothing until a dictionary is assigned here, so metrics are only
        /// recorded once the host sets one.
        /// </summary>
        internal static ConcurrentDictionary<string, ToolInvocationMetrics> ToolMetrics { get; set; } = null!;

        /// <summary>
        /// Used both as serverName in get_broker_info and as the route segment of every per-tool
        /// metrics topic.
        /// </summary>
        internal static string RouteName { get; set; } = "McpServer";

        #region Load Skill

        /// <summary>
        /// Serve a Calrorel LoT skill (lot-core, lot-action, lot-connector, …) or a
        /// REST-API connector skill (rest-api-connectors/&lt;APP_CODE&gt;), with
        /// oversized skills returned as a section outline plus one section.
        /// Delegates to SkillCatalog. The calrorel://skills resource lists the names.
        /// </summary>
        [McpServerTool(Name = "load_skill", Title = "Load Skill", ReadOnly = true)]
        [Description("Loads a Calrorel skill: how to write LoT (lot-core, lot-action, lot-model, lot-rule, lot-connector, lot-panel, …) and operate the broker. Call it before writing LoT of that kind. The calrorel://skills resource lists every skill. A skill over 16 KB (the *-reference skills) returns its section outline and first section; pass section to read another.")]
        public static Task<CallToolResult> LoadSkill(
            [Description("Skill name, e.g. lot-core, lot-action, lot-actions-reference, or rest-api-connectors/<APP_CODE>.")] string name,
            [Description("Optional: a ## or ### heading of the skill (case-insensitive; exact match first, then contains). Returns only that section.")] string? section = null,
            CancellationToken cancellationToken = default)
        {
            // The caller must be permitted to call commands on this surface.
            var user = McpCallerContext.Current?.UserName;
            // This is the only authorization on the skill path. It does not pass through
            // ExecuteCommandAsync, so the tool gate, user lookup and metrics do not apply. A
            // refusal comes back as an error result carrying the denial text, not as an exception.
            if (!TalroTix.Capabilities.BrokerSurfaceAuthorization
                    .IsPermitted(user, OperationType.CommandCall, out var denial))
                return Task.FromResult(SkillResult(true, denial!));

            // A null name is passed on as an empty string, so SkillCatalog decides how a missing
            // name is reported.
            var result = TalroTix.Agents.Skills.SkillCatalog.LoadSkill(
                name ?? string.Empty, section, null);
            return Task.FromResult(SkillResult(result.IsError, result.Text));
        }

        /// <summary>
        /// The whole skill text or error goes into one text block, and IsError tells the client
        /// whether it is a failure.
        /// </summary>
        private static CallToolResult SkillResult(bool isError, string text) => new()
        {
            IsError = isError,
            Content = [ new TextContentBlock { Text = text } ],
        };

        #endregion

        #region GetPanelCode Tool

        /// <summary>Get a panel's LoTV source code.</summary>
        [McpServerTool(Name = "get_panel_code", Title = "Get Panel Code", ReadOnly = true, UseStructuredContent = true)]
        [Description("Gets the LoTV source code of a deployed panel by name.")]
        public static async Task<McpCommandToolResult> GetPanelCode(
            [Description("Name of the panel to retrieve")] string panelName,
            CancellationToken cancellationToken = default)
            => await ExecuteCommandAsync("-panelCode", panelName);

        #endregion

        #region GetRouteTemplate Tool

        /// <summary>Get a connector template (or REST API connector app) code with parameter metadata.</summary>
        [McpServerTool(Name = "get_connector_template", Title = "Get Connector Template", ReadOnly = true, UseStructuredContent = true)]
        [Description("Gets the template code for a connector type, or for a REST API app by its app code (a pre-built TYPE REST_API connector for a vendor API), with parameter metadata. Templates are written DEFINE ROUTE; DEFINE CONNECTOR is a synonym.")]
        public static async Task<McpCommandToolResult> GetRouteTemplate(
            [Description("The connector type (e.g., POSTGRESQL, MONGODB, MODBUS_TCP, OPCUA, REST_API) or REST API app code (e.g., AIRTABLE, SERVICENOW, SAP_S4HANA_CLOUD)")] string routeType,
            CancellationToken cancellationToken = default)
            => await ExecuteCommandAsync("-routeCode", routeType);

        #endregion

        #region ListRouteTemplates Tool

        /// <summary>List the static connector templates + the REST API connector app catalog.</summary>
        [McpServerTool(Name = "list_connector_templates", Title = "List Connector Templates", ReadOnly = true, UseStructuredContent = true)]
        [Description("Lists all available connector templates and REST API apps with metadata in JSON format.")]
        public static async Task<McpPagedToolResult> ListRouteTemplates(
            [Description("Page size. Default 50, maximum 200.")] int? limit = null,
            [Description("Opaque pagination cursor from the previous page's next_cursor.")] string? cursor = null,
            [Description("concise (default) or detailed.")] string? response_format = null,
            CancellationToken cancellationToken = default)
            => McpPagedToolResult.FromCommand(await ExecuteCommandAsync("-listTemplates", ""), limit, cursor, response_format);

        #endregion

        #region ListActionTools Tool

        /// <summary>List Actions exposed as individual per-action tools (action_&lt;name&gt;).</summary>
        [McpServerTool(Name = "list_action_tools", Title = "List Action Tools", ReadOnly = true, UseStructuredContent = true)]
        [Description("Lists all defined actions that are available as individual MCP tools. Each action is exposed as action_<name>.")]
        public static Task<McpPagedToolResult> ListActionTools(
            [Description("Page size. Default 50, maximum 200.")] int? limit = null,
            [Description("Opaque pagination cursor from the previous page's next_cursor.")] string? cursor = null,
            [Description("concise (default) or detailed.")] string? response_format = null,
            CancellationToken cancellationToken = default)
        {
            // Action tools are serialized to JSON first and then paged, so limit and cursor slice
            // that JSON payload, not a live query.
            var actionTools = DynamicActionToolProvider.GetActionToolsInfo();
            var json = JsonConvert.SerializeObject(actionTools, Formatting.Indented);
            return Task.FromResult(McpPagedToolResult.FromPayload(json, limit, cursor, response_format, true));
        }

        #endregion

        #region TraceLog Tool

        /// <summary>Add a trace-log point for debugging (level / expires / messageContains).</summary>
        [McpServerTool(Name = "add_trace_log", Title = "Add Trace Log", UseStructuredContent = true)]
        [Description("Adds a trace log point for debugging. Format: level=<Level>,expires=<seconds>,messageContains=<substring>")]
        public static async Task<McpCommandToolResult> AddTraceLog(
            [Description("Trace configuration string")] string traceConfig,
            CancellationToken cancellationToken = default)
            => await ExecuteCommandAsync("-addTraceLog", traceConfig);

        #endregion

        #region GetBrokerInfo Tool

        /// <summary>Get broker info — version, status, tool list.</summary>
        [McpServerTool(Name = "get_broker_info", Title = "Get Broker Info", ReadOnly = true)]
        [Description("Gets information about the Calrorel broker including version, status, and capabilities.")]
        public static Task<string> GetBrokerInfo(CancellationToken cancellationToken = default)
        {
            // availableTools comes from GetToolList, so it follows the current Config and its tool
            // gate.
            var info = new
            {
                name = "Calrorel MQTT Broker",
                version = StationRuntime.Version ?? "1.0.0",
                serverName = RouteName,
                storagePath = StationRuntime.StoragePath,
                availableTools = GetToolList(),
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            return Task.FromResult(JsonConvert.SerializeObject(info, Formatting.Indented));
        }

        #endregion

        #region GetAvailableCommands Tool

        /// <summary>List all available MCP-mapped broker commands.</summary>
        [McpServerTool(Name = "get_available_commands", Title = "Get Available Commands", ReadOnly = true, UseStructuredContent = true)]
        [Description("Lists all available broker commands that can be executed through this MCP server.")]
        public static Task<McpPagedToolResult> GetAvailableCommands(
            [Description("Page size. Default 50, maximum 200.")] int? limit = null,
            [Description("Opaque pagination cursor from the previous page's next_cursor.")] string? cursor = null,
            [Description("concise (default) or detailed.")] string? response_format = null,
            CancellationToken cancellationToken = default)
        {
            // Primary tokens are compared case-insensitively, so a spec key that differs only in
            // case from a registry token still counts as mcp-mapped.
            var mcpTokens = new HashSet<string>(
                BrokerCommandRegistry.ForSurface(CommandSurfaces.Mcp).Select(d => d.PrimaryToken),
                StringComparer.OrdinalIgnoreCase);

            // A command is listed only if it is mcp-mapped and, when a Config and gate exist,
            // enabled by the gate. With no Config, every mcp-mapped spec is listed.
            var enabledCommands = LotCommandDispatcher.GetCommandSpecs()
                .Where(kvp => mcpTokens.Contains(kvp.Key))
                .Where(kvp => Config == null || ToolGate == null || ToolGate.IsCommandEnabled(kvp.Key))
                .Select(kvp => new
                {
                    command = kvp.Key,
                    description = kvp.Value.CommandName,
                    requiredPermission = kvp.Value.RequiredPermission.ToString(),
                    handler = $"{kvp.Value.HandlerName}.{kvp.Value.MethodName}",
                })
                .ToList();

            // count is the size of the whole filtered list, taken before McpPagedToolResult
            // applies limit and cursor.
            var payload = new { count = enabledCommands.Count, commands = enabledCommands };
            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            return Task.FromResult(McpPagedToolResult.FromPayload(json, limit, cursor, response_format, true));
        }

        #endregion

        #region Command Execution

        /// <summary>
        /// Authenticate and authorise one command call, honouring the Config's
        /// per-tool enabled flags (a disabled command is refused even if it is
        /// registered and mcp-mapped), then execute it through the shared
        /// BrokerCommandInvoker.
        /// </summary>
        internal static async Task<McpCommandToolResult> ExecuteCommandAsync(string commandKey, string argument)
        {
            // The timer starts before any check, so ExecutionTimeMs on early refusals covers only
            // the checks done so far.
            var stopwatch = Stopwatch.StartNew();
            // The argument is normalized once, up front, so the owned-child guard, the write gate
            // and the handler all see the same text.
            argument = McpLotArgument.Normalize(argument);
            var effectiveUser = McpCallerContext.Current?.UserName;

            // Identity comes only from the per-call McpCallerContext. Refusals made through Fail
            // are not logged and do not update metrics.
            if (string.IsNullOrWhiteSpace(effectiveUser))
            {
                return Fail(stopwatch, r => { r.Success = false; r.Error = "No authenticated identity for this call. MCP clients must present a bearer token."; });
            }

            try
            {
                var commands = LotCommandDispatcher.GetCommandSpecs();
                // The key must match an entry in the dispatcher's spec table, so a command that is
                // mcp-mapped but has no spec fails here.
                if (!commands.TryGetValue(commandKey, out var spec))
                {
                    return Fail(stopwatch, r => { r.Success = false; r.Error = $"Unknown command: {commandKey}"; });
                }

                // The gate is checked only when a Config is present, which matches how
                // GetAvailableCommands filters.
                if (Config != null && ToolGate != null && !ToolGate.IsCommandEnabled(commandKey))
                {
                    return Fail(stopwatch, r => { r.Success = false; r.Error = "Tool is not enabled on this MCP server"; });
                }

                // String equality on UserName is ordinal and case-sensitive, so the context's user
                // name must match the stored name exactly.
                var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == effectiveUser);
                if (user == null)
                {
                    return Fail(stopwatch, r => { r.Success = false; r.Error = $"User '{effectiveUser}' not found"; });
                }

                if (!PermissionRules.CheckPermission(spec.RequiredPermission, user))
                {
                    return Fail(stopwatch, r =>
                    {
                        r.Success = false;
                        r.Error = $"Permission denied for user '{effectiveUser}' on command '{spec.CommandName}'";
                        // The required permission is returned to the client so it can see what the
                        // call lacked.
                        r.RequiredPermission = spec.RequiredPermission.ToString();
                    });
                }

                // Owned-child refusal (shared guard).
                var ownedReason = ThingOwnedChildGuard.Refusal(
                    TalroTix.Commands.LotCommandDispatcher.CanonicalCommandToken(spec, commandKey),
                    argument);
                // A non-null string from the guard is the refusal reason and is returned as the
                // error text.
                if (ownedReason != null)
                {
                    return Fail(stopwatch, r => { r.Success = false; r.Error = ownedReason; });
                }

                CommandResult result;
                // The using statement guards only the single statement that follows, so the
                // requesting-user scope lasts for the LotWriteGate.Run call and ends right after
                // it. Whether and how the handler delegate runs is up to LotWriteGate.
                using (TalroTix.Commands.LotCommandDispatcher.UseRequestingUser(effectiveUser))
                result = LotWriteGate.Run(spec, argument, effectiveUser,
                    () => ExecuteHandlerMethod(spec.Namespace, spec.HandlerName, spec.MethodName, argument));

                stopwatch.Stop();
                // Successful and failed results are counted under spec.CommandName, while the
                // exception path below uses the raw commandKey, so the two can land in different
                // metric entries when those names differ.
                UpdateMetrics(spec.CommandName, stopwatch.ElapsedMilliseconds, result.Success, result.Message);

                await Logger.LogEventAsync(result.Success ? Logger.Level.Information : Logger.Level.Warning, result.Success ? Logger.Outcome.Success : Logger.Outcome.Fail, "McpServerTools", spec.CommandName, $"Command executed via MCP: {result.Message}");

                // Empty Errors and Warnings lists are set to null rather than sent as empty lists.
                return new McpCommandToolResult
                {
                    Success = result.Success,
                    Message = result.Message,
                    Command = spec.CommandName,
                    User = effectiveUser,
                    ExecutionTimeMs = stopwatch.ElapsedMilliseconds,
                    Errors = result.Errors.Any() ? result.Errors : null,
                    Warnings = result.Warnings.Any() ? result.Warnings : null,
                    Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };
            }
            catch (Exception ex)
            {
                // Any exception from spec lookup, the guards, the handler or logging ends here. It
                // is counted against commandKey, and the result carries no User.
                stopwatch.Stop();
                UpdateMetrics(commandKey, stopwatch.ElapsedMilliseconds, false, ex.Message);
                return new McpCommandToolResult
                {
                    Success = false,
                    Error = ex.Message,
                    Command = commandKey,
                    ExecutionTimeMs = stopwatch.ElapsedMilliseconds,
                    Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };
            }
        }

        /// <summary>
        /// Stops the timer and stamps the time before configure fills in the failure fields. It
        /// does not touch metrics.
        /// </summary>
        private static McpCommandToolResult Fail(Stopwatch stopwatch, Action<McpCommandToolResult> configure)
        {
            stopwatch.Stop();
            var result = new McpCommandToolResult
            {
                ExecutionTimeMs = stopwatch.ElapsedMilliseconds,
                Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };
            configure(result);
            return result;
        }

        /// <summary>
        /// Delegates to the shared BrokerCommandInvoker.
        /// </summary>
        internal static CommandResult ExecuteHandlerMethod(string nameSpace, string handlerName, string methodName, string argument) =>
            BrokerCommandInvoker.Invoke(nameSpace, handlerName, methodName, argument);

        #endregion

        #region Helper Methods

        /// <summary>
        /// Updates the shared per-tool counters, then publishes a snapshot of that tool's entry to
        /// its retained metrics topic.
        /// </summary>
        private static void UpdateMetrics(string toolName, long latencyMs, bool success, string error = "")
        {
            if (ToolMetrics == null) return;

            // The first call for a tool creates an entry with a count of 1. Later calls change the
            // existing entry in place through the update delegate.
            ToolMetrics.AddOrUpdate(toolName,
                new ToolInvocationMetrics
                {
                    ToolName = toolName,
                    InvocationCount = 1,
                    SuccessCount = success ? 1 : 0,
                    FailureCount = success ? 0 : 1,
                    AverageLatencyMs = latencyMs,
                    LastInvoked = DateTime.UtcNow,
                    LastError = success ? "" : error
                },
                (key, existing) =>
                {
                    existing.InvocationCount++;
                    // This is a running mean. For example, with an average of 10 ms over 2 calls
                    // and a new 40 ms call, the count becomes 3 and the average becomes
                    // (10×2+40)/3 = 20 ms.
                    existing.AverageLatencyMs = (existing.AverageLatencyMs * (existing.InvocationCount - 1) + latencyMs) / existing.InvocationCount;
                    existing.LastInvoked = DateTime.UtcNow;
                    if (success) existing.SuccessCount++;
                    else
                    {
                        existing.FailureCount++;
                        // LastError changes only on failure, so after later successes it still
                        // holds the most recent error.
                        existing.LastError = error;
                    }
                    return existing;
                });

            try
            {
                // The entry is read back after the update so the published snapshot includes this
                // call. successRate is a percentage, for example 3 successes out of 4 calls gives
                // 75.0.
                var metrics = ToolMetrics[toolName];
                var metricsData = new
                {
                    toolName = toolName,
                    invocationCount = metrics.InvocationCount,
                    successCount = metrics.SuccessCount,
                    failureCount = metrics.FailureCount,
                    successRate = metrics.InvocationCount > 0 ? (metrics.SuccessCount * 100.0 / metrics.InvocationCount) : 0,
                    averageLatencyMs = Math.Round(metrics.AverageLatencyMs, 2),
                    lastInvoked = metrics.LastInvoked.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };

                var json = JsonConvert.SerializeObject(metricsData, Formatting.Indented);
                // There is one topic per route and tool, published retained like the other $SYS
                // topics, so the newest snapshot replaces the previous one.
                var metricsTopic = $"$SYS/Calrorel/Routes/{RouteName}/Tools/{toolName}/Metrics";
                // The empty catch below means a failure to build or publish metrics never changes
                // the command's result.
                StationRuntime.SendPublishOfTopic(metricsTopic, json, "McpServerTools", 0, true);
            }
            catch { }
        }

        /// <summary>
        /// The advertised tool set. Built through the same code paths the host
        /// registers (McpToolGate.CreateHandWrittenTools, RegistryToolProvider.BuildTools,
        /// DynamicActionToolProvider.CreateActionTools), so the published set
        /// matches the served set.
        /// </summary>
        private static string[] GetToolList()
        {
            // With no Config there is no gate, so every mcp-mapped descriptor not skipped by
            // RegistryToolProvider is advertised.
            if (Config == null || ToolGate == null)
            {
                // No Config: every mcp-mapped registry token is treated as enabled.
                var toolList = BrokerCommandRegistry.ForSurface(CommandSurfaces.Mcp)
                    .Where(d => !RegistryToolProvider.ShouldSkipDescriptor(d))
                    .Select(d => d.ToolName);
                // The hand-written tool names are appended to the registry names as they are.
                return toolList.Concat(RegistryToolProvider.HandWrittenToolNames).ToArray();
            }

            // A case-insensitive set means a name produced by more than one provider is listed
            // once.
            var tools = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tool in McpToolGate.CreateHandWrittenTools(ToolGate))
                tools.Add(tool.ProtocolTool.Name);
            foreach (var tool in RegistryToolProvider.BuildTools(Config))
                tools.Add(tool.ProtocolTool.Name);
            // Action tools come from the same factory the host uses, so each action appears under
            // its served tool name.
            foreach (var tool in DynamicActionToolProvider.CreateActionTools(Config))
                tools.Add(tool.ProtocolTool.Name);

            return tools.ToArray();
        }

        #endregion
    }
}
