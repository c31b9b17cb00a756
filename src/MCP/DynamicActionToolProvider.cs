using System.Text.Json;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Users;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModelContextProtocol.Server;

namespace TalroTix.MCP
{
    /// <summary>
    /// Provides dynamic MCP tools for LoT actions defined in the broker.
    /// Each LoT action (DEFINE ACTION) is exposed as a separate MCP tool.
    /// </summary>
    public static class DynamicActionToolProvider
    {
        /// <summary>
        /// Gets all MCP tools for registered LoT actions.
        /// </summary>
        /// <param name="config">MCP configuration for filtering tools.</param>
        /// <returns>Enumerable of MCP action tools that can be added to a server.</returns>
        public static System.Collections.Generic.IEnumerable<McpServerTool> CreateActionTools(McpConfiguration config = null)
        {
            // Tools pass the whitelist only through the gate, which exists only when a config is
            // given; a null config exposes every action.
            var tools = new System.Collections.Generic.List<McpServerTool>();
            var toolGate = config != null ? new McpToolGate(config) : null;
            
            // Get all actions from ActionHandler (same source as -runAction command)
            var actions = ActionHandler.SnapshotActions()
                .Where(a => !a.IsRouteEvent && !string.IsNullOrEmpty(a.Name))
                .ToList() ?? new System.Collections.Generic.List<ActionNode>();
            
            // One bad action is logged and skipped rather than aborting the whole list, so the
            // remaining tools are still registered.
            foreach (var action in actions)
            {
                try
                {
                    var tool = CreateToolForAction(action);
                    if (tool == null)
                        continue;
                    
                    // Check whitelist if not enabling all tools
                    if (config != null && !config.EnableAllTools && toolGate != null)
                    {
                        // The gate is checked against the sanitized tool name, not the raw action
                        // name, so whitelist entries must use the "action_..." lowercase form.
                        if (!toolGate.IsEnabled(tool.ProtocolTool.Name))
                        {
                            // Skip tools not in whitelist
                            continue;
                        }
                    }
                    
                    tools.Add(tool);
                }
                catch (Exception ex)
                {
                    // Log warning but continue processing other actions
                    _ = Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        "DynamicActionToolProvider",
                        "CreateActionTools",
                        $"Failed to create tool for action '{action.Name}': {ex.Message}");
                }
            }
            
            return tools;
        }
        
        /// <summary>
        /// Creates an MCP tool for a specific action.
        /// </summary>
        private static McpServerTool CreateToolForAction(ActionNode action)
        {
            // Skip actions that don't have a name
            if (string.IsNullOrEmpty(action.Name))
                return null;
            
            // Create a unique tool name based on the action name
            var toolName = SanitizeToolName($"action_{action.Name}");
            
            // Create description from action metadata or generate one
            var description = !string.IsNullOrEmpty(action.Description)
                ? action.Description
                : $"Executes the '{action.Name}' action";
            
            // Add parameter information to description if available
            if (action.IsCallable && action.Inputs.Any())
            {
                // A missing parameter type is shown as STRING, so callers see a type for every
                // input.
                var paramList = action.Inputs
                    .Select(p => $"- {p.Name} ({p.Type ?? "STRING"})")
                    .ToList();
                description += "\n\nParameters (JSON object):\n" + string.Join("\n", paramList);
            }
            
            // The tool handler returns a structured action result.
            var actionName = action.Name;
            // The action name is captured by value here, so each tool's handler keeps its own
            // target even though the loop variable changes.
            Func<string, Task<McpActionToolResult>> handler = async (string payload) =>
            {
                return await ExecuteActionAsync(actionName, payload);
            };

            // The output schema must match McpActionToolResult, because UseStructuredContent makes
            // the SDK return the result object as structured content.
            return McpJsonSchema.Advertise(McpServerTool.Create(handler, new McpServerToolCreateOptions
            {
                Name = toolName,
                Title = $"Action: {action.Name}",
                Description = description,
                UseStructuredContent = true,
                OutputSchema = McpJsonSchema.ActionResult,
            }));
        }
        
        /// <summary>
        /// Executes a LoT action and returns the result.
        /// </summary>
        /// <param name="actionName">The action name.</param>
        /// <param name="payload">Optional JSON payload for action parameters.</param>
        internal static async Task<McpActionToolResult> ExecuteActionAsync(string actionName, string payload)
        {
            // Any exception becomes a failed result with Success false, so a tool call never
            // surfaces a raw exception to the MCP client.
            try
            {
                // Check action execution permissions - this is a security-critical operation!
                var denied = TryDenyActionRun(actionName);
                // The permission check runs before the command is built or run, so a denied caller
                // never reaches ActionHandler.
                if (denied != null)
                {
                    return denied;
                }

                // Build the command string: <actionName> <payload>
                var command = string.IsNullOrEmpty(payload)
                    ? actionName
                    : $"{actionName} {payload}";

                // Execute via ActionHandler (same as CLI -runAction)
                var result = ActionHandler.RunAction(command);

                // Flatten the broker command envelope so callers see the action's own
                // output at the top level instead of under a doubly-encoded "message".
                var (humanMessage, data) = FlattenCommandMessage(result.Message);

                // The log records the flattened message rather than the raw envelope, keeping log
                // lines readable.
                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "DynamicActionToolProvider",
                    $"ExecuteAction_{actionName}",
                    $"Action executed via MCP: {humanMessage}");

                return new McpActionToolResult
                {
                    Success = result.Success,
                    Action = actionName,
                    Message = humanMessage,
                    // Hand the JSON payload through as structured data, not as a JSON
                    // string nested inside JSON.
                    Data = ToStructuredData(data),
                    Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                };
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "DynamicActionToolProvider",
                    $"ExecuteAction_{actionName}",
                    $"Error executing action: {ex.Message}");

                // On failure the text goes in Error and Message stays null, whereas a permission
                // denial fills Message instead; callers should read both fields.
                return new McpActionToolResult
                {
                    Success = false,
                    Action = actionName,
                    Error = ex.Message,
                    Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                };
            }
        }
        
        /// <summary>
        /// Security boundary - returns an error result if the current MCP caller
        /// may not run this action. Returns null when the run is permitted.
        /// </summary>
        /// <remarks>
        /// Authentication has already happened in McpAuthMiddleware (the caller identity
        /// rides in on McpCallerContext). This re-checks the LoT permission rules to
        /// decide whether this user may run actions.
        /// </remarks>
        private static McpActionToolResult TryDenyActionRun(string actionName)
        {
            // Authentication already happened in the middleware, so a missing caller here means
            // the call arrived outside an authenticated request.
            var caller = McpCallerContext.Current;
            if (caller == null)
            {
                return ActionPermissionDenied(actionName, "Permission denied: no authenticated identity for this call.");
            }

            // The user is looked up again on each call, so a user deleted after their token was
            // issued is refused.
            var user = MQTTUsers.GetUserByUsername(caller.UserName);
            if (user == null)
            {
                return ActionPermissionDenied(actionName, $"Permission denied: user '{caller.UserName}' not found.");
            }

            // The permission checked is generic action-run; the action name does not affect the
            // decision, only the wording of the denial.
            if (!PermissionRules.CheckPermission(OperationType.ActionManagementRun, user))
            {
                return ActionPermissionDenied(actionName, $"Permission denied for user '{caller.UserName}' on action '{actionName}'.");
            }

            return null;
        }

        private static McpActionToolResult ActionPermissionDenied(string actionName, string message) => new()
        {
            Success = false,
            Action = actionName,
            Message = message,
            Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        };

        /// <summary>
        /// Converts action output into a structured MCP <c>structuredContent</c> value.
        /// </summary>
        /// <remarks>
        /// Action data arrives as a Json.NET token. Parsing it into a <see cref="JsonElement"/>
        /// makes it an object the SDK can emit as structured content instead of escaped text.
        /// Any other value is passed through unchanged.
        /// </remarks>
        /// <param name="data">Command data - a broker Json.NET token, or any other object.</param>
        private static object ToStructuredData(object data)
        {
            // The broker serializes action data with Json.NET, so it is a JToken.
            if (!(data is JToken token))
            {
                // Non-JToken data, including null from FlattenCommandMessage, passes through
                // unchanged.
                return data;
            }

            // Re-parse to System.Text.Json: the SDK cannot handle Newtonsoft.Json.Linq types,
            // while System.Text.Json.JsonElement is supported.
            using var document = JsonDocument.Parse(token.ToString(Formatting.None));
            // Clone is needed because the JsonDocument is disposed when the method returns; the
            // cloned element outlives it.
            return document.RootElement.Clone();
        }

        /// <summary>
        /// Splits a broker command message into a human-readable summary and a structured
        /// data payload, so the payload reaches the caller as structured data rather than
        /// a JSON string smuggled inside another JSON envelope.
        /// </summary>
        /// <remarks>
        /// The broker wraps command output in a JSON envelope whose <c>message</c> field holds
        /// the action's own output as a string; this unwraps that envelope once.
        /// </remarks>
        /// <returns>
        /// <c>message</c> is the text under <c>message</c> when it is a string, otherwise the raw
        /// text; <c>data</c> is the remaining envelope fields, or <c>null</c> when none remain
        /// or the text is not a JSON object.
        /// </returns>
        internal static (string message, object data) FlattenCommandMessage(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return ("", null);
            }

            // Only a JSON object envelope qualifies; anything else is plain text already.
            var trimmed = raw.TrimStart();
            // Only text whose first non-space character is '{' is treated as an envelope, so
            // arrays and scalars stay plain text.
            if (trimmed.Length == 0 || trimmed[0] != '{')
            {
                return (raw, null);
            }

            try
            {
                // The untrimmed raw text is parsed; JObject.Parse tolerates leading whitespace.
                var envelope = JObject.Parse(raw);
                var inner = envelope["message"];

                // Pull the action's own output out from under "message" when it is a string;
                // otherwise keep the raw text.
                var action = inner == null || inner.Type != JTokenType.String
                    ? raw
                    : inner.Value<string>() ?? raw;

                // Removing "message" leaves the other envelope fields. For example,
                // {"message":"ok","rows":3} yields ("ok", {"rows":3}), and {"message":"ok"} yields
                // ("ok", null).
                envelope.Remove("message");
                var data = envelope.HasValues ? (object)envelope : null;

                return (action, data);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // Looked like JSON but did not parse - keep the caller's text intact.
                return (raw, null);
            }
        }
        
        /// <summary>
        /// Sanitizes an action name to be a valid MCP tool name.
        /// </summary>
        private static string SanitizeToolName(string name)
        {
            // MCP tool names should be alphanumeric with underscores
            var sanitized = new string(name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            // Different names can collide after sanitizing: "A-b" and "a b" both become
            // "action_a_b".
            return sanitized.ToLowerInvariant();
        }
        
        /// <summary>
        /// Gets information about available action tools.
        /// Used for MCP server capability discovery.
        /// </summary>
        public static object GetActionToolsInfo()
        {
            // This uses the same filter as CreateActionTools but ignores any whitelist, so the
            // count can exceed the tools actually registered.
            var actions = ActionHandler.SnapshotActions().Where(a => !a.IsRouteEvent && !string.IsNullOrEmpty(a.Name)).ToList() ?? new System.Collections.Generic.List<ActionNode>();
            
            return new
            {
                count = actions.Count,
                actions = actions.Select(a => new
                {
                    name = a.Name,
                    toolName = SanitizeToolName($"action_{a.Name}"),
                    description = a.Description ?? $"Executes the '{a.Name}' action",
                    callable = a.IsCallable,
                    disabled = a.Disabled,
                    parameters = a.IsCallable ? a.Inputs.Select(p => new { name = p.Name, type = p.Type }).ToList() : null,
                    returnValues = a.IsCallable && a.Outputs.Any() ? a.Outputs : null,
                    triggerType = a.TriggerType.ToString(),
                }).ToList()
            };
        }
    }
    
    /// <summary>
    /// Result structure for action execution via MCP.
    /// </summary>
    public sealed class McpActionToolResult
    {
        [System.Text.Json.Serialization.JsonPropertyName("success")]
        public bool Success { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string Message { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public object Data { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("error")]
        public string Error { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("action")]
        public string Action { get; set; } = "";
        
        [System.Text.Json.Serialization.JsonPropertyName("timestamp")]
        public string Timestamp { get; set; } = "";
    }
}
