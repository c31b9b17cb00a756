/*
 * Exposes broker commands as MCP tools. The command tools pass a command key and one argument
 * string to ExecuteCommandAsync, which resolves the caller from McpCallerContext, finds the
 * command spec, applies the config tool gate, the account permission check and the thing-owned
 * child guard, then runs the handler through LotWriteGate inside a requesting-user scope. The
 * listing tools build JSON themselves and hand it to McpPagedToolResult for paging. Config and
 * ToolGate are shared static state that the listings, GetToolList and ExecuteCommandAsync all
 * read. Calls that reach a handler or throw update ToolMetrics, when it is set, and republish it
 * on a $SYS topic.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Commands;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Users;
using Newtonsoft.Json;
using System.Collections.Generic;

using Serilog;
using ModelContextProtocol.Server;

namespace TalroTix.MCP;

/// <summary>
/// Generalized MCP tools that expose all broker commands and features.
/// These tools provide comprehensive access to the Calrorel broker functionality.
/// </summary>
[McpServerToolType]
public static class McpServerTools
{
    /// <summary>
    /// The setter below is the only place in this class that assigns ToolGate, because the gate's
    /// setter is private. Assigning null also drops the gate, which sends every gate check in this
    /// class down its unrestricted branch.
    /// </summary>
    public static McpConfiguration? Config
    {
        // Uses the C# field keyword, so the backing store comes from the compiler while the setter
        // can still update ToolGate.
        get => field;
        set
        {
            field = value;
            // Wire/clear the gate alongside the config so every path that injects config
            // gets a consistent gate.
            ToolGate = value is not null ? new McpToolGate(value) : null;
        }
    }

    /// <summary>
    /// The MCP tool gate, derived from <see cref="Config"/>.
    /// </summary>
    internal static McpToolGate? ToolGate { get; private set; }
    /// <summary>
    /// Used as a segment of the $SYS metrics topic and reported by get_broker_info. It stays
    /// McpServer unless something assigns it.
    /// </summary>
    internal static string RouteName { get; set; } = "McpServer";
    /// <summary>
    /// Per-tool counters keyed by tool or command name. While this is null, UpdateMetrics returns
    /// at once and nothing is recorded or published.
    /// </summary>
    internal static ConcurrentDictionary<string, ToolInvocationMetrics> ToolMetrics { get; set; }

    #region Route/Connect Management Tools

    [McpServerTool(Name = "get_route_template", Title = "Get Connector Template", ReadOnly = true, UseStructuredContent = true)]
    [Description("Gets the template code for a connector type, or for a REST API app by its app code (a pre-built TYPE REST_API connector for a vendor API), with parameter metadata. Templates are written DEFINE ROUTE; DEFINE CONNECTOR is a synonym.")]
    public static async Task<McpCommandToolResult> GetRouteTemplate(
        [Description("The connector type (e.g., POSTGRESQL, MONGODB, MODBUS_TCP, OPCUA, REST_API) or REST API app code (e.g., AIRTABLE, SERVICENOW, SAP_S4HANA_CLOUD)")] string routeType,
        CancellationToken cancellationToken = default)
    {
        // routeType goes through unchanged as the -routeCode argument, so identity, permission and
        // unknown-type errors all come from ExecuteCommandAsync.
        var result = await ExecuteCommandAsync("-routeCode", routeType);
        return result;
    }

    [McpServerTool(Name = "list_route_templates", Title = "List Connector Templates", ReadOnly = true, UseStructuredContent = true)]
    [Description("Lists all available connector templates and REST API apps with metadata in JSON format.")]
    public static async Task<McpPagedToolResult> ListRouteTemplates(
        [Description("Page size. Default 50, maximum 200.")] int? limit = null,
        [Description("Opaque pagination cursor from the previous page's next_cursor.")] string? cursor = null,
        [Description("concise (default) or detailed.")] string? response_format = null,
        CancellationToken cancellationToken = default)
    {
        // The whole template list is fetched with an empty argument. limit, cursor and
        // response_format are applied afterwards by FromCommand, not by the command.
        var result = await ExecuteCommandAsync("-listTemplates", "");
        return McpPagedToolResult.FromCommand(result, limit, cursor, response_format);
    }

    [McpServerTool(Name = "list_action_tools", Title = "List Action Tools", ReadOnly = true, UseStructuredContent = true)]
    [Description("Lists all defined actions that are available as individual MCP tools. Each action is exposed as action_<name>.")]
    public static Task<McpPagedToolResult> ListActionTools(
        [Description("Page size. Default 50, maximum 200.")] int? limit = null,
        [Description("Opaque pagination cursor from the previous page's next_cursor.")] string? cursor = null,
        [Description("concise (default) or detailed.")] string? response_format = null,
        CancellationToken cancellationToken = default)
    {
        // Reads the action tool info directly instead of going through ExecuteCommandAsync, so
        // this listing needs no caller identity, makes no permission check and records no metrics.
        var result = DynamicActionToolProvider.GetActionToolsInfo();
        string json = JsonConvert.SerializeObject(result, Formatting.Indented);

        return Task.FromResult(
            McpPagedToolResult.FromPayload(json, limit, cursor, response_format, isArray: true)
        );
    }

    [McpServerTool(Name = "get_panel_code", Title = "Get Panel Code", ReadOnly = true, UseStructuredContent = true)]
    [Description("Gets the LoTV source code of a deployed panel by name.")]
    public static async Task<McpCommandToolResult> GetPanelCode(
        [Description("Name of the panel to retrieve")] string panelName,
        CancellationToken cancellationToken = default)
    {
        // The panel name becomes the -panelCode argument. A missing panel is reported by whatever
        // error the handler returns.
        var result = await ExecuteCommandAsync("-panelCode", panelName);
        return result;
    }

    [McpServerTool(Name = "add_trace_log", Title = "Add Trace Log", UseStructuredContent = true)]
    [Description("Adds a trace log point for debugging. Format: level=<Level>,expires=<seconds>,messageContains=<substring>")]
    public static async Task<McpCommandToolResult> AddTraceLog(
        [Description("Trace configuration string")] string traceConfig,
        CancellationToken cancellationToken = default)
    {
        // The configuration string is passed on unparsed, so checking the level, the expiry
        // seconds and the substring is left to the -addTraceLog handler.
        var result = await ExecuteCommandAsync("-addTraceLog", traceConfig);
        return result;
    }

    #endregion

    #region Information Tools

    [McpServerTool(Name = "get_broker_info", Title = "Get Broker Info", ReadOnly = true)]
    [Description("Gets information about the Calrorel broker including version, status, and capabilities.")]
    public static Task<string> GetBrokerInfo(CancellationToken cancellationToken = default)
    {
        // Built here instead of through a broker command, so it needs no authenticated caller.
        // Version falls back to 1.0.0 when StationRuntime reports none, and Tools comes from
        // GetToolList so it follows the current gate.
        var result = new
        {
            Broker = "Calrorel MQTT Broker",
            Version = StationRuntime.Version ?? "1.0.0",
            Route = RouteName,
            Tools = GetToolList(),
            Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        };

        return Task.FromResult(JsonConvert.SerializeObject(result, Formatting.Indented));
    }

    [McpServerTool(Name = "get_available_commands", Title = "Get Available Commands", ReadOnly = true, UseStructuredContent = true)]
    [Description("Lists all available broker commands that can be executed through this MCP server.")]
    public static Task<McpPagedToolResult> GetAvailableCommands(
        [Description("Page size. Default 50, maximum 200.")] int? limit = null,
        [Description("Opaque pagination cursor from the previous page's next_cursor.")] string? cursor = null,
        [Description("concise (default) or detailed.")] string? response_format = null,
        CancellationToken cancellationToken = default)
    {
        // The command specs are restricted to the registry's MCP projection and then
        // filtered by the MCP config's tool gate.
        var mcpTokens = BrokerCommandRegistry.ForSurface(CommandSurfaces.Mcp)
                             .Select(d => d.PrimaryToken)
                             .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Keeps only the dispatcher specs whose key is also an MCP-surface primary token, compared
        // without regard to case. Where a gate exists, it then keeps only the keys the gate
        // enables. With no Config, both gate conditions short-circuit and every MCP command stays.
        var commands = LotCommandDispatcher.GetCommandSpecs()
            .Where(kvp => mcpTokens.Contains(kvp.Key))
            .Where(kvp => Config is null || ToolGate is null || ToolGate.IsCommandEnabled(kvp.Key))
            .Select(kvp => new
            {
                kvp.Key,
                CommandName = kvp.Value.CommandName,
                PermissionRequired = kvp.Value.RequiredPermission.ToString(),
                Handler = $"{kvp.Value.HandlerName}.{kvp.Value.MethodName}"
            })
            .ToList();

        // Count is taken from the whole filtered list, before limit and cursor are applied.
        var result = new { Count = commands.Count, Commands = commands };
        string json = JsonConvert.SerializeObject(result, Formatting.Indented);

        return Task.FromResult(McpPagedToolResult.FromPayload(json, limit, cursor, response_format, isArray: true));
    }
    #endregion

    #region Internal Helpers

    /// <summary>
    /// Executes a broker command and returns the result.
    /// </summary>
    internal static async Task<McpCommandToolResult> ExecuteCommandAsync(string commandKey, string argument)
    {
        // Started before any check so that every result, including the early failures built by
        // Fail, reports an elapsed time.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Identity for the whole call: the caller resolved from this connection's bearer
        // token, never anyone claimed in a tool argument. A call with no resolved identity
        // does not run.
        string? effectiveUser = McpCallerContext.Current?.UserName;
        // A whitespace-only name counts as no identity. This check runs before the try block, so a
        // rejected call records no metrics and writes no log.
        if (string.IsNullOrWhiteSpace(effectiveUser))
        {
            return Fail(stopwatch, r =>
            {
                r.Success = false;
                r.Error = "No authenticated identity for this call. MCP clients must present a bearer token.";
            });
        }

        try
        {
            var commandSpecs = LotCommandDispatcher.GetCommandSpecs();
            // The lookup uses the exact key the tool method passed. An unknown key fails before
            // the gate or the user list is consulted.
            if (!commandSpecs.TryGetValue(commandKey, out var spec))
            {
                return Fail(stopwatch, r =>
                {
                    r.Success = false;
                    r.Error = $"Unknown command: {commandKey}";
                });
            }

            // Tool gate: reject tools that aren't enabled by the MCP config.
            // Only enforced when a config is present.
            if (Config is not null && ToolGate is not null && !ToolGate.IsCommandEnabled(commandKey))
            {
                return Fail(stopwatch, r =>
                {
                    r.Success = false;
                    r.Error = "Tool is not enabled on this MCP server";
                });
            }

            // Check user permissions against the broker's account.
            var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == effectiveUser);
            // Accounts are matched with string ==, an ordinal, case-sensitive comparison, so the
            // token's user name must match the broker account exactly.
            if (user is null)
            {
                return Fail(stopwatch, r =>
                {
                    r.Success = false;
                    r.Error = $"User '{effectiveUser}' not found";
                });
            }

            // On denial the result also carries the name of the required permission, so the client
            // can see what was missing.
            if (!PermissionRules.CheckPermission(spec.RequiredPermission, user))
            {
                return Fail(stopwatch, r =>
                {
                    r.Success = false;
                    r.Error = $"Permission denied for user '{effectiveUser}' on command '{spec.CommandName}'";
                    r.RequiredPermission = spec.RequiredPermission.ToString();
                });
            }

            // Thing-owned child guard: commands on children owned by a thing are refused.
            // Checked after authentication, the config gate and the permission check, and
            // before the handler runs.
            string? ownedRefusal = Things.ThingOwnedChildGuard.Refusal(
                LotCommandDispatcher.CanonicalCommandToken(spec, commandKey), argument);
            // The guard receives the token from CanonicalCommandToken for this spec and key, along
            // with the raw argument. Any non-null string it returns becomes the error unchanged.
            if (ownedRefusal is not null)
            {
                return Fail(stopwatch, r =>
                {
                    r.Success = false;
                    r.Error = ownedRefusal;
                });
            }

            // Push the resolved caller's username for the duration of the call.
            CommandResult result;
            // The using block ends the requesting-user scope as soon as the handler returns or
            // throws, before metrics and logging run.
            using (LotCommandDispatcher.UseRequestingUser(effectiveUser))
            {
                // LotWriteGate decides how the command is run for this caller and invokes
                // the handler through the supplied delegate.
                result = Clustering.Lot.LotWriteGate.Run(spec, argument, effectiveUser, () =>
                    ExecuteHandlerMethod(spec.Namespace, spec.HandlerName, spec.MethodName, argument));
            }

            // None of the early-return failures above get here, so only calls that ran a handler
            // are counted and logged. These are keyed by spec.CommandName.
            stopwatch.Stop();

            // Track metrics
            UpdateMetrics(spec.CommandName, stopwatch.ElapsedMilliseconds, result.Success, result.Message);

            // A failure returned by the handler is logged at error level with a failure outcome.
            // The log text is the handler's own message.
            await Logger.LogEventAsync(
                result.Success ? Logger.Level.INF : Logger.Level.ERR,
                result.Success ? Logger.Outcome.Success : Logger.Outcome.Failure,
                "McpServerTools",
                spec.CommandName,
                $"Command executed via MCP: {result.Message}");

            // Errors and Warnings are set to null, not to empty lists, when the handler produced
            // none.
            return new McpCommandToolResult
            {
                Success = result.Success,
                Message = result.Message,
                Command = spec.CommandName,
                User = effectiveUser,
                ExecutionTimeMs = stopwatch.ElapsedMilliseconds,
                // Keep the structured errors/warnings the handler produced.
                Errors = result.Errors.Any() ? result.Errors : null,
                Warnings = result.Warnings.Any() ? result.Warnings : null,
                Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };
        }
        catch (Exception ex)
        {
            // Any exception after the identity check lands here, whether from lookup, the handler
            // or logging. Metrics are then keyed by commandKey, which can differ from the
            // spec.CommandName used on the success path, and the result carries no User.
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
    /// Fills a failure result's shared fields around an early-return of
    /// <see cref="ExecuteCommandAsync"/>.
    /// </summary>
    private static McpCommandToolResult Fail(
        System.Diagnostics.Stopwatch stopwatch,
        Action<McpCommandToolResult> configure)
    {
        // Stops the shared stopwatch first, so ExecutionTimeMs covers only the checks that ran
        // before the failure. The configure callback then sets Success, Error and any extra
        // fields; Command and User stay unset.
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
    /// Invokes a handler method via the namespace-keyed invoker core
    /// (<see cref="Commands.BrokerCommandInvoker"/>).
    /// </summary>
    internal static CommandResult ExecuteHandlerMethod(string nameSpace, string handlerName, string methodName, string argument)
        => Commands.BrokerCommandInvoker.Invoke(nameSpace, handlerName, methodName, argument);

    /// <summary>
    /// Updates tool metrics and publishes to $SYS topic for MQTT management retrieval.
    /// </summary>
    private static void UpdateMetrics(string toolName, long latencyMs, bool success, string error = "")
    {
        if (ToolMetrics is null) return;

        // The first call for a name stores a fresh record with a count of 1 and that call's
        // latency as the average. Later calls change the existing record in place.
        ToolMetrics.AddOrUpdate(
            toolName,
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
                // Running mean: the old average is scaled back to a total using the previous
                // count, the new latency is added, and the sum is divided by the new count.
                // Example: an average of 10 ms over 1 call, followed by a 20 ms call, gives (10 ×
                // 1 + 20) / 2 = 15 ms.
                existing.AverageLatencyMs = ((existing.AverageLatencyMs * (existing.InvocationCount - 1)) + latencyMs) / existing.InvocationCount;
                existing.LastInvoked = DateTime.UtcNow;
                if (success) existing.SuccessCount++;
                else
                {
                    existing.FailureCount++;
                    // LastError changes only on failure, so a later success leaves the previous
                    // error message in place.
                    existing.LastError = error;
                }
                return existing;
            });

        // Publish metrics to $SYS topic so brokers can retrieve MCP telemetry via MQTT.
        try
        {
            // Reads the stored record back so the payload shows the totals after this update.
            var metrics = ToolMetrics[toolName];
            // SuccessRate is a percentage: 3 successes out of 4 invocations gives 75. The
            // zero-count branch returns 0 instead of dividing by zero.
            var metricsPayload = JsonConvert.SerializeObject(new
            {
                ToolName = toolName,
                InvocationCount = metrics.InvocationCount,
                SuccessCount = metrics.SuccessCount,
                FailureCount = metrics.FailureCount,
                SuccessRate = metrics.InvocationCount > 0 ? metrics.SuccessCount * 100d / metrics.InvocationCount : 0d,
                AverageLatencyMs = Math.Round(metrics.AverageLatencyMs, 2),
                LastInvoked = metrics.LastInvoked.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            }, Formatting.Indented);

            // The topic is built from RouteName and the tool name, so each tool gets its own
            // metrics topic under the route. Any exception from serializing or publishing is
            // swallowed below.
            StationRuntime.SendPublishOfTopic(
                $"$SYS/Calrorel/Routes/{RouteName}/Tools/{toolName}/Metrics",
                metricsPayload,
                "McpServerTools",
                0,
                true);
        }
        catch { /* Non-critical: metrics publish failure shouldn't break tool execution */ }
    }

    /// <summary>
    /// With no gate, the list is the registry's MCP descriptors that RegistryToolProvider does not
    /// skip, plus the hand-written tool names, joined without de-duplication. With a gate, it is
    /// built from the same tool factories used for this config.
    /// </summary>
    private static string[] GetToolList()
    {
        // Count only the tools the MCP server actually registers, filtered through the
        // same gate, so get_broker_info does not advertise tools ExecuteCommandAsync refuses.
        if (Config is null || ToolGate is null)
        {
            // Unrestricted serve (no allowlist): list everything the registry exposes.
            var registryNames = Commands.BrokerCommandRegistry.ForSurface(Commands.CommandSurfaces.Mcp)
                .Where(d => !RegistryToolProvider.ShouldSkipDescriptor(d))
                .Select(d => d.ToolName);
            return registryNames.Concat(RegistryToolProvider.HandWrittenToolNames).ToArray();
        }

        // A case-insensitive set, so a name produced by more than one source is listed only once.
        var gated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Hand-written tools for this config.
        foreach (var tool in McpToolGate.CreateHandWrittenTools(ToolGate))
            gated.Add(tool.ProtocolTool.Name);

        // Registry command descriptors.
        foreach (var tool in RegistryToolProvider.BuildTools(Config))
            gated.Add(tool.ProtocolTool.Name);

        // Config-defined action tools.
        foreach (var tool in DynamicActionToolProvider.CreateActionTools(Config))
            gated.Add(tool.ProtocolTool.Name);

        return gated.ToArray();
    }

    #endregion
}
