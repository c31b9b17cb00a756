using System.Text;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TalroTix.Agents;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Runtime;
using TalroTix.Agents.Runtime.Middleware;
using TalroTix.Agents.Definition;

namespace TalroTix.MCP
{
    /// <summary>
    /// Built-in MCP tools — one typed <c>agent__&lt;agent&gt;__ask</c> tool per declared LoT agent.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An MCP server provides functions, so an agent is exposed as an ordinary tool the calling
    /// runtime chooses to invoke. The returned value is the agent's response, and the target
    /// agent is addressed by the tool's name, with <c>text</c> and <c>session_id</c> as real
    /// JSON Schema properties. The principal remains request metadata.
    /// </para>
    /// <para>
    /// Every listing and every call is checked with <see cref="IAgentDelegationCheck.MayDelegate"/>,
    /// so an MCP client cannot reach an agent its caller may not delegate to.
    /// See <see cref="BrokerDelegationCheck"/>.
    /// </para>
    /// </remarks>
    internal sealed class McpAgentTools
    {
        private readonly AgentRegistry _registry;
        private readonly AgentDispatcher _dispatcher;
        private readonly IAgentDelegationCheck _delegation;
        private readonly Func<McpCaller?> _caller;
        private readonly Func<McpCaller, string> _tokenName;

        public McpAgentTools(
            AgentRegistry registry,
            AgentDispatcher dispatcher,
            IAgentDelegationCheck delegation,
            Func<McpCaller?> caller,
            Func<McpCaller, string> tokenName)
        {
            _registry = registry;
            _dispatcher = dispatcher;
            _delegation = delegation;
            _caller = caller;
            _tokenName = tokenName;
        }

        /// <summary>One schema serves every agent tool - the addressing is the tool's NAME.</summary>
        private static readonly JsonElement InputSchema = JsonDocument.Parse("""
            {
              "type": "object",
              "properties": {
                "text": { "type": "string", "description": "The question or instruction for the agent." },
                "session_id": { "type": "string", "description": "Optional: continue this conversation with the agent." }
              },
              "required": ["text"]
            }
            """).RootElement.Clone();

        /// <summary>The instance wired to the broker's shared agent registry and dispatcher.</summary>
        public static McpAgentTools Shared { get; } = new McpAgentTools(
            Routes.AI.AgentDefinitionAdapter.SharedRegistry,
            Routes.AI.AgentDefinitionAdapter.SharedDispatcher,
            new BrokerDelegationCheck(),
            () => McpCallerContext.Current,
            TokenNameOf);

        /// <summary>
        /// No caller means no identity, so list nothing.
        /// </summary>
        public IReadOnlyList<Tool> List()
        {
            // The caller is resolved per listing, so each request sees only the tools its own
            // identity may delegate to.
            var caller = _caller();
            if (caller is null)
            {
                return Array.Empty<Tool>();
            }

            var tools = new List<Tool>();

            // Cards are sorted ordinally so the tool list order stays stable across listings.
            foreach (var card in _registry.Cards.OrderBy(c => c.Name, StringComparer.Ordinal))
            {
                // An agent that is not online cannot be asked, so do not advertise it - a lister
                // must not offer a tool that answers with "down".
                if (card.Status != "online" || !_delegation.MayDelegate(caller.UserName, card.Name, "+", out _))
                {
                    // "+" stands in for the task id during listing; a real task id is only created
                    // at call time.
                    continue;
                }

                tools.Add(new Tool
                {
                    Name = AgentNames.DelegationTool(card.Name),
                    Description = string.IsNullOrWhiteSpace(card.Description)
                        ? $"Ask the '{card.Name}' agent."
                        : card.Description,
                    InputSchema = InputSchema,
                    Annotations = new ToolAnnotations
                    {
                        // An insight agent cannot change anything; an action agent can.
                        ReadOnlyHint = card.Mode == "insight",
                        DestructiveHint = false,
                        OpenWorldHint = false,
                    },
                });
            }

            return tools;
        }

        /// <summary>
        /// Dispatches an agent tool call. Returns <c>null</c> for a name that is not
        /// one of ours so the caller can move on to the next contributor.
        /// </summary>
        public async Task<CallToolResult?> CallAsync(
            string toolName, IDictionary<string, JsonElement>? arguments, CancellationToken cancellationToken)
        {
            // A null return means "not an agent tool", which lets the dispatcher try other tool
            // contributors; any other outcome returns a result.
            if (!TryReadAgentName(toolName, out var agentName))
            {
                return null;
            }

            var caller = _caller();
            if (caller is null)
            {
                return Result(Failure("unauthorized", "No authenticated MCP caller."));
            }

            // Registration is checked before permission, so an unknown agent yields the registry's
            // own failure code rather than "unauthorized".
            if (!_registry.TryGet(agentName, out var registration))
            {
                var (denial, detail) = _registry.NotRegisteredFailure(
                    agentName, $"No agent named '{agentName}' is running.");
                return Result(Failure(denial, detail));
            }

            // The task id is created before the delegation check, so a denial is checked against
            // the same id the task would have carried.
            var taskId = Guid.NewGuid().ToString("N");

            if (!_delegation.MayDelegate(caller.UserName, agentName, taskId, out var why))
            {
                return Result(Failure("unauthorized", why ?? $"Not authorized to ask '{agentName}'."));
            }

            var text = Argument(arguments, "text");
            if (string.IsNullOrWhiteSpace(text))
            {
                return Result(Failure("agent_failed", "The 'text' argument is required."));
            }

            var definition = registration.Definition;
            // The budget and the envelope share one deadline, computed once from the agent's
            // TaskTimeout.
            var taskDeadline = DateTime.UtcNow.Add(definition.TaskTimeout);
            var envelope = AgentEnvelope.Root(
                agentName: agentName,
                taskId: taskId,
                origin: $"mcp:{_tokenName(caller)}",
                principal: caller.UserName,
                budget: BudgetRef.ForTree(definition.MaxTokens, taskDeadline),
                deadlineUtc: taskDeadline,
                payload: text,
                maxHops: definition.MaxChainDepth,
                sessionId: Argument(arguments, "session_id"));

            var result = await _dispatcher.RunAsync(agentName, envelope, cancellationToken).ConfigureAwait(false);

            // Only a successful run sets IsError false; rejections and failed runs are both
            // reported as error results.
            return result.Success
                ? Result(JsonSerializer.Serialize(new { ok = true, agent = agentName, taskId, text = result.Text ?? string.Empty }), false)
                : Result(JsonSerializer.Serialize(new
                {
                    ok = false,
                    agent = agentName,
                    taskId,
                    status = result.Status,
                    code = result.Code,
                    message = result.Message,
                }));
        }

        /// <summary>
        /// The agent a tool name asks - <c>agent__pilot__ask</c> -> <c>pilot</c>. Addressed by the
        /// tool's NAME because MCP tool arguments are one flat JSON Schema object.
        /// </summary>
        internal static bool TryReadAgentName(string? toolName, out string agentName)
        {
            agentName = string.Empty;
            if (string.IsNullOrEmpty(toolName)
                || !toolName.StartsWith("agent__", StringComparison.Ordinal)
                || !toolName.EndsWith("__ask", StringComparison.Ordinal))
            {
                return false;
            }

            // The prefix and suffix checks can overlap on short names, such as "agent__ask", so a
            // length of zero or less is rejected here.
            var length = toolName.Length
                - "agent__".Length
                - "__ask".Length;
            if (length <= 0)
            {
                return false;
            }

            agentName = toolName.Substring("agent__".Length, length);
            // The extracted name must still pass the agent-name rule; a well-formed prefix and
            // suffix alone is not enough.
            return AgentNames.IsValidAgentName(agentName);
        }

        /// <summary>
        /// The token's human name, for the audit trail. Falls back to the id - the name is a
        /// convenience, never an identifier, and a deleted token must not break the call.
        /// </summary>
        private static string TokenNameOf(McpCaller current) =>
            McpTokenStore.List(current.UserName).FirstOrDefault(t => t.Id == current.TokenId)?.Name
            ?? current.TokenId;

        /// <summary>
        /// <see langword="null"/> rather than a default for a missing or non-string argument,
        /// because "the caller left <c>session_id</c> out" and "the caller said <c>session_id</c>
        /// is the empty string" are different requests.
        /// </summary>
        private static string? Argument(IDictionary<string, JsonElement>? arguments, string key)
        {
            if (arguments == null
                || !arguments.TryGetValue(key, out var value)
                || value.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // A JSON string value always yields a non-null string here, so the empty string is
            // kept as a distinct value from null.
            return value.GetString();
        }

        private static string Failure(string code, string message) =>
            JsonSerializer.Serialize(new { ok = false, status = "rejected", code, message });

        private static CallToolResult Result(string payload, bool isError = true) => new()
        {
            Content = [new TextContentBlock { Text = payload }],
            IsError = isError,
        };
    }
}
