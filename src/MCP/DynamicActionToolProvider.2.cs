using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Users;
using ModelContextProtocol.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.MCP
{
    /// <summary>
    /// Creates MCP (Model Context Protocol) tools from broker actions.
    ///
    /// Every broker action that is not a route event and has a name becomes a callable
    /// tool. The tool list is built from the current action snapshot on each call.
    /// </summary>
    public static class DynamicActionToolProvider
    {
        /// <summary>
        /// Creates MCP tools from broker actions.
        ///
        /// When a configuration is given and not all tools are enabled, only actions whose
        /// tool name is enabled by the tool gate are exposed. CALLABLE actions list their
        /// declared INPUT parameters in the tool description.
        /// </summary>
        public static IEnumerable<McpServerTool> CreateActionTools(McpConfiguration? config = null)
        {
            var tools = new List<McpServerTool>();

            // The gate is built once per call and reused for every action; with no configuration
            // every named action is exposed.
            var gate = config != null ? new McpToolGate(config) : null;

            // A null snapshot yields an empty list, so the method returns no tools instead of
            // throwing.
            var actions = ActionHandler.SnapshotActions()?
                .Where(a => !a.IsRouteEvent && !string.IsNullOrEmpty(a.Name))
                .ToList() ?? new List<ActionNode>();

            foreach (var action in actions)
            {
                // One action that fails to become a tool is logged and skipped, so it cannot hide
                // the remaining actions.
                try
                {
                    var tool = CreateToolForAction(action);
                    if (tool == null) continue;

                    // not all tools enabled → an action is visible only when the gate enables it
                    if (config != null && !config.EnableAllTools)
                    {
                        // The gate sees the sanitized tool name, not the raw action name, so
                        // enable lists must use the "action_..." form.
                        if (gate != null && !gate.IsEnabled(tool.ProtocolTool.Name)) continue;
                    }

                    tools.Add(tool);
                }
                catch (Exception ex)
                {
                    // The log call is not awaited because this loop is synchronous; logging
                    // failures do not stop tool creation.
                    _ = Logger.LogEventAsync(
                        Logger.Level.Warning, Logger.Outcome.Fail,
                        "DynamicActionToolProvider",
                        $"CreateActionTools",
                        $"Failed to create tool for action '{action.Name}': {ex.Message}");
                }
            }

            return tools;
        }

        /// <summary>
        /// Creates a tool for one broker action. Returns null for actions without a name.
        /// </summary>
        private static McpServerTool? CreateToolForAction(ActionNode action)
        {
            if (string.IsNullOrEmpty(action.Name)) return null;

            // Two actions whose names differ only in case or punctuation map to the same tool
            // name, for example "Pump-1" and "pump 1" both become "action_pump_1".
            var toolName = SanitizeToolName($"action_{action.Name}");
            var description = !string.IsNullOrEmpty(action.Description)
                ? action.Description
                : $"Executes the '{action.Name}' action";

            // List the declared INPUTs of callable actions in the description.
            if (action.IsCallable && action.Inputs.Any())
            {
                // An input with no declared type is listed as STRING.
                var paramList = action.Inputs
                    .Select(p => $"- {p.Name} ({p.Type ?? "STRING"})")
                    .ToList();

                description += $"\n\nParameters (JSON object):\n{string.Join("\n", paramList)}";
            }

            // The name is copied into a local so the handler closure captures the action name
            // rather than the ActionNode itself.
            var actionName = action.Name;
            Func<string, Task<McpActionToolResult>> handler = (payload) =>
                ExecuteActionAsync(actionName, payload);

            var opts = new McpServerToolCreateOptions
            {
                Name = toolName,
                Title = $"Action: {action.Name}",
                Description = description,
                // Structured, schema'd result: the agent gets a machine-readable
                // {success, action, message, data, error, timestamp} instead of parsing text.
                UseStructuredContent = true,
                OutputSchema = McpJsonSchema.ActionResult
            };

            // The tool calls the action by name, so a later rename or removal of the action leaves
            // this tool running a command that may no longer resolve.
            return McpJsonSchema.Advertise(McpServerTool.Create(handler, opts));
        }

        /// <summary>
        /// Runs a broker action on behalf of the authenticated caller. Returns a STRUCTURED
        /// result ({success, action, message, data, error, timestamp}) instead of concatenated
        /// text. <paramref name="payload"/> (optional) is appended to the action name.
        /// </summary>
        internal static async Task<McpActionToolResult> ExecuteActionAsync(
            string actionName, string? payload)
        {
            try
            {
                // RUN permission for the authenticated caller BEFORE we run. Without this gate
                // any MCP client could execute broker actions as if it were a tenant admin.
                var deny = TryDenyActionRun(actionName);
                // The permission check runs before the command is built or run, so a denied caller
                // never reaches ActionHandler.
                if (deny != null) return deny;

                // The payload is joined to the action name with one space and passed as a single
                // command string, so an empty or null payload runs the bare action name.
                var fullCommand = string.IsNullOrEmpty(payload)
                    ? actionName
                    : $"{actionName} {payload}";

                var result = ActionHandler.RunAction(fullCommand);

                // ActionHandler returns a JSON envelope ({success, message, ...}) whose
                // `message` field is where the action's actual answer lives. Flatten it:
                // promote `message` to the human text and keep the rest as `data`.
                var (humanMessage, data) = FlattenCommandMessage(result.Message);

                await Logger.LogEventAsync(
                    Logger.Level.Information, Logger.Outcome.Success,
                    "DynamicActionToolProvider",
                    $"ExecuteAction_{actionName}",
                    $"Action executed via MCP: {humanMessage}");

                return new McpActionToolResult
                {
                    Success = result.Success,
                    Action = actionName,
                    Message = humanMessage,
                    Data = ToStructuredData(data),
                    Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error, Logger.Outcome.Fail,
                    "DynamicActionToolProvider",
                    $"ExecuteAction_{actionName}",
                    $"Error executing action: {ex.Message}");

                // The exception message goes into Error while Message stays null, which is the
                // reverse of the permission-denied result.
                return new McpActionToolResult
                {
                    Success = false,
                    Action = actionName,
                    Error = ex.Message,
                    Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };
            }
        }

        /// <summary>
        /// Enforces ActionManagementRun for the caller captured from the bearer token (set by
        /// <see cref="McpAuthMiddleware"/>). Returns a failure result to short-circuit, or null
        /// to allow. Deny-by-default: no caller, unknown user, or denied → refused.
        /// </summary>
        private static McpActionToolResult? TryDenyActionRun(string actionName)
        {
            // The caller is read from the ambient request context set by the middleware; a call
            // made outside that middleware has no caller and is refused.
            var caller = McpCallerContext.Current;
            if (caller == null)
                return ActionPermissionDenied(actionName, "Permission denied: no authenticated identity for this call.");

            var mqttUser = MQTTUsers.GetUserByUsername(caller.UserName);
            if (mqttUser == null)
                return ActionPermissionDenied(actionName, $"Permission denied: user '{caller.UserName}' not found.");

            if (!PermissionRules.CheckPermission(OperationType.ActionManagementRun, mqttUser))
                return ActionPermissionDenied(actionName,
                    $"Permission denied for user '{caller.UserName}' on action '{actionName}'.");

            return null;
        }

        /// <summary>
        /// A denial puts its reason in Message and leaves Error null.
        /// </summary>
        private static McpActionToolResult ActionPermissionDenied(string actionName, string message) =>
            new McpActionToolResult
            {
                Success = false,
                Action = actionName,
                Message = message,
                Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

        /// <summary>
        /// Re-encodes the action's structured result into a plain object graph so the MCP
        /// serializer emits it as the tool's machine-readable (structured) result.
        /// </summary>
        private static object? ToStructuredData(object? data)
        {
            // a JToken is converted to a System.Text.Json element; anything else passes through
            if (data is not JToken jt)
                return data;
            // The token goes through compact text and is parsed again, because System.Text.Json
            // cannot serialize a Newtonsoft JToken as plain JSON.
            using var jsonDoc = System.Text.Json.JsonDocument.Parse(jt.ToString(Formatting.None));
            // Clone is required because the JsonDocument is disposed when the method returns.
            return jsonDoc.RootElement.Clone();
        }

        /// <summary>
        /// ActionHandler wraps every run result as {"success":..,"message":..,"commandSource":..,
        /// "timestamp":..}. For an action, "message" carries the real human answer/error and any
        /// of its JSON outputs ride alongside in the envelope. Promote message to the top level
        /// and keep the rest as structured data; if the raw string isn't that JSON envelope, it
        /// IS the answer. Applies symmetrically to success and failure.
        /// </summary>
        internal static (string humanMessage, object? data) FlattenCommandMessage(string? raw)
        {
            // Null, empty or whitespace-only input gives an empty message and no data.
            if (string.IsNullOrWhiteSpace(raw)) return ("", null);
            var trimmed = raw!.TrimStart();
            // Only text that starts with '{' after leading whitespace is parsed; any other text,
            // JSON arrays included, is returned unchanged as the message.
            if (trimmed.Length == 0 || trimmed[0] != '{')
                return (raw, null);                                   // plain-text message

            try
            {
                var env = JObject.Parse(raw!);
                var msgToken = env["message"];
                // If "message" is missing or is not a string, the whole raw envelope becomes the
                // human message and the remaining fields are still returned as data.
                var humanMessage = (msgToken != null && msgToken.Type == JTokenType.String)
                    ? msgToken.Value<string>() ?? raw
                    : raw;

                env.Remove("message");
                // Data is null when "message" was the only field, so an envelope of only
                // {"message":"ok"} gives ("ok", null).
                object? data = env.HasValues ? env : null;

                return (humanMessage, data);
            }
            catch (JsonException)
            {
                // Malformed JSON that starts with '{' falls back to plain text instead of failing
                // the tool call.
                return (raw, null);                                   // looked like JSON, isn't
            }
        }

        private static string SanitizeToolName(string name)
        {
            // Every character that is not a letter or digit becomes '_', and char.IsLetterOrDigit
            // also keeps non-ASCII letters.
            var sanitized = new string(name.Select(c =>
                char.IsLetterOrDigit(c) ? c : '_').ToArray());
            return sanitized.ToLowerInvariant();
        }

        /// <summary>Action list for Manager UI and /mcp/info.</summary>
        public static object GetActionToolsInfo()
        {
            // This uses the same filter as CreateActionTools but applies no tool gate, so it lists
            // actions that may not be exposed as tools.
            var actions = ActionHandler.SnapshotActions()?
                .Where(a => !a.IsRouteEvent && !string.IsNullOrEmpty(a.Name))
                .ToList() ?? new List<ActionNode>();

            return new
            {
                count = actions.Count,
                tools = actions.Select(a => new
                {
                    name = a.Name,
                    toolName = SanitizeToolName($"action_{a.Name}"),
                    description = a.Description ?? $"Executes the '{a.Name}' action",
                    isCallable = a.IsCallable,
                    disabled = a.Disabled,
                    parameters = a.IsCallable
                        ? a.Inputs.Select(p => new { name = p.Name, type = p.Type }).ToList()
                        : null,
                    outputs = a.IsCallable && a.Outputs.Any() ? a.Outputs : null,
                    triggerType = a.TriggerType.ToString()
                }).ToList()
            };
        }
    }
}
