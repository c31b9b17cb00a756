using System.ComponentModel;
using System.Text.Json;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;
using TalroTix.Agents.Skills;
using TalroTix.Agents.ToolSurface.BrokerTools;
using TalroTix.Capabilities;
using TalroTix.Routes.AI;
using TalroTix.Rules;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.ToolSurface;

/// <summary>
/// Turns an agent's tool grants into the function tools a chat cycle sends to the model.
/// </summary>
public sealed class AgentToolSurface
{
    /// <summary>
    /// Property key under which a command token resolves on a broker tool function. An agent
    /// principal must never reach the console's ambient-scope commands, so a broker tool
    /// names one of these tokens and the executor passes the agent explicitly.
    /// </summary>
    public const string CommandTokenKey = "calrorel.command_token";

    /// <summary>
    /// Property key holding a per-target command token map, keyed by the tool's primary
    /// scope value. Lets one tool name a distinct command token for each target, where
    /// <see cref="CommandTokenKey"/> resolves a single token regardless of target.
    /// </summary>
    public const string CommandTokenByTargetKey = "calrorel.command_token_by_target";

    /// <summary>
    /// Property key naming the explicit target agent of a delegation function, so
    /// admission matches the grant's declared target rather than a generic send check.
    /// </summary>
    public const string DelegationTargetKey = "calrorel.delegation_target";

    /// <summary>
    /// Property key for a tool provided by this class rather than by the remote MCP
    /// server. Those tools are deliberately not ACL-checked.
    /// </summary>
    public const string LocalToolKey = "calrorel.local_tool";

    /// <summary>
    /// Property key marking a function whose scope has already been checked by the broker's own
    /// ACL. Present on every host broker tool, asserting the check is active and has not fallen
    /// back to open behaviour. A remote MCP function never receives it, so approval uses the
    /// fixed caller conservatively rather than borrowing an unproven broker check.
    /// </summary>
    public const string AclCheckedToolKey = "calrorel.acl_checked";

    /// <summary>
    /// Property key under which a broker tool function carries the <see cref="AgentToolGrant"/>
    /// that produced it, so the admission pipeline reads the call's live ACL admission (and
    /// thereby applies revocation) rather than a surface snapshot.
    /// </summary>
    public const string ToolGrantKey = "calrorel.tool_grant";

    /// <summary>
    /// Property key naming the call argument carrying a broker tool's ACL scope value, so
    /// the admission pipeline reads it without per-tool argument mapping. Absent when the
    /// tool has no scope argument, in which case admission falls back to the tool name.
    /// </summary>
    public const string ScopeArgumentKey = "calrorel.scope_argument";

    /// <summary>
    /// Property key carrying the <see cref="AgentToolScope"/> that a broker tool function was
    /// built for, so admission checks the call against exactly the target the model was shown.
    /// </summary>
    public const string ToolScopeKey = "calrorel.tool_scope";

    /// <summary>
    /// Property key carrying the <see cref="AgentScopeValue"/> resolved for a call whose arguments
    /// were shaped by an MCP schema. The value is not an argument the adapter can length-count,
    /// so the count it represents travels beside it rather than being reconstructed there.
    /// </summary>
    public const string ScopeValueKey = "calrorel.scope_value";

    /// <summary>
    /// Property key the capability field copies from the granting tool, so a grant gathered
    /// from a finalized tool set still reads as the read-only loading surface it was minted
    /// as. Absent on a grant that was never read-only.
    /// </summary>
    public const string ReadOnlyCallKey = "calrorel.read_only_call";

    private AgentToolSurface(IReadOnlyList<AITool> tools)
    {
        Tools = tools;
    }

    /// <summary>
    /// The function tools to pass as this agent's chat options.
    /// </summary>
    public IReadOnlyList<AITool> Tools { get; }

    /// <summary>
    /// Builds an agent's tool surface: host broker tools for brokered grants, remote MCP tools for
    /// MCP grants, and the skill loader. Every function is wrapped with the scope it was built for.
    /// </summary>
    public static AgentToolSurface Build(
        IReadOnlyList<AgentToolGrant> grants,
        string principal,
        IBrokerCommandExecutor? executor = null,
        BrokerToolServices? services = null,
        IReadOnlyCollection<string>? skills = null)
    {
        ArgumentNullException.ThrowIfNull(grants);
        ArgumentException.ThrowIfNullOrWhiteSpace(principal);

        executor ??= new DispatcherBrokerCommandExecutor();
        services ??= new BrokerToolServices();

        List<AITool> tools = [];

        // Grants are merged into scopes first, so two grants for the same tool yield one function
        // per merged scope, not duplicates.
        foreach (AgentToolScope scope in AgentToolScope.Merge(grants))
        {
            // An MCP scope can expand to many remote functions; each is wrapped with the same
            // scope.
            if (scope.Tool == "mcp")
            {
                foreach (AIFunction remote in McpTool.Create(scope, principal, services))
                {
                    tools.Add(new ScopedFunction(remote, scope));
                }

                continue;
            }

            // Brokered tools are built from the merged scope turned back into a grant.
            AgentToolGrant grant = scope.AsGrant();

            AIFunction function = grant.Tool switch
            {
                "read_mqtt" => ReadMqttTool.Create(grant, principal, services),
                "write_mqtt" => WriteMqttTool.Create(grant, principal, services),
                "read_lot" => ReadLotTool.Create(grant, principal, executor),
                "create_lot" => CreateLotTool.Create(grant, principal, executor),
                "execute_routes" => ExecuteRoutesTool.Create(grant, principal, services),
                "execute_actions" => ExecuteActionsTool.Create(grant, principal, executor),
                "query_connector" => QueryConnectorTool.Create(grant, principal, services),
                _ => throw new ArgumentException($"'{grant.Tool}' is not a broker tool this broker implements.")
            };

            tools.Add(new ScopedFunction(function, scope));
        }

        // Always present: an agent whose briefing lists no skills still sees how to fetch one.
        tools.Add(CreateLoadSkillTool(skills));

        return new AgentToolSurface(tools);
    }

    internal static AIFunction CreateFunction(
        Delegate handler,
        string tool,
        string description,
        AgentToolGrant live,
        string scopeArgument,
        string propertyKey,
        object propertyValue)
    {
        // The caller's propertyKey is written last, so a key equal to ToolGrantKey or
        // ScopeArgumentKey would replace that entry.
        return AIFunctionFactory.Create(handler, new AIFunctionFactoryOptions
        {
            Name = AgentNames.BrokerTool(tool),
            Description = description,
            AdditionalProperties = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [ToolGrantKey] = live,
                [ScopeArgumentKey] = scopeArgument,
                [propertyKey] = propertyValue
            }
        });
    }

    /// <summary>
    /// Outside a run scope, or with no principal on it, the given fallback is used.
    /// </summary>
    internal static string RunPrincipal(string fallback) =>
        AgentRunScope.Current?.Principal ?? fallback;

    /// <summary>
    /// The principals a run is brokered under, most-specific first: the caller when there is one,
    /// then the agent user every registered agent shares.
    /// </summary>
    internal static IReadOnlyList<string> Principals(string agentUser)
    {
        string principal = RunPrincipal(agentUser);

        // Ordinal match: when the caller is the agent user itself the list holds it once, not
        // twice.
        return string.Equals(principal, agentUser, StringComparison.Ordinal)
            ? [agentUser]
            : [principal, agentUser];
    }

    internal static AgentApprovalRequirement? ApprovalRequirementOf(
        IReadOnlyDictionary<string, object?>? properties,
        string? value)
    {
        if (properties is null)
        {
            return null;
        }

        // One fixed command: the matched scope selects nothing the command acts on.
        if (properties.TryGetValue(CommandTokenKey, out object? token)
            && token is string operatorToken
            && !string.IsNullOrWhiteSpace(operatorToken))
        {
            return AgentApprovalRequirement.Command(operatorToken);
        }

        // A command per target: only a target named in the map requires approval.
        if (properties.TryGetValue(CommandTokenByTargetKey, out object? byTarget)
            && byTarget is IReadOnlyDictionary<string, string> targetTokens)
        {
            // A null value or a target missing from the map needs no approval; a non-string map
            // type skips this rule entirely.
            return value is not null && targetTokens.TryGetValue(value, out string? targetToken)
                ? AgentApprovalRequirement.Command(targetToken)
                : null;
        }

        // An ACL-checked broker tool requires approval of the topic operation its call stands for.
        if (properties.ContainsKey(AclCheckedToolKey)
            && value is not null
            && properties.TryGetValue(ToolGrantKey, out object? grantValue)
            && grantValue is AgentToolGrant live)
        {
            // Reached only for functions marked ACL-checked with a live grant and a value; other
            // tools fall through to null.
            switch (live.Tool)
            {
                // Topics under "$SYS/" need the stronger PublishSys approval; every other topic
                // needs plain Publish.
                case "write_mqtt" when !value.StartsWith("$SYS/", StringComparison.Ordinal):
                    return AgentApprovalRequirement.TopicOperation(OperationType.Publish, value);
                case "write_mqtt":
                    return AgentApprovalRequirement.TopicOperation(OperationType.PublishSys, value);
                // An MCP value that does not split into server and tool gets no requirement here.
                case "mcp" when McpToolNames.TrySplit(value, out string server, out string tool):
                    return AgentApprovalRequirement.TopicOperation(
                        OperationType.PublishSys,
                        McpToolNames.CallTopic(server, tool));
                // The dot must have text on both sides: "line.start" splits to "line" and "start",
                // while ".x", "x." or "x" match no case.
                case "execute_routes" when value.LastIndexOf('.') is > 0 and var dot
                    && dot < value.Length - 1:
                    return AgentApprovalRequirement.TopicOperation(
                        OperationType.PublishSys,
                        AgentTopics.RouteEventTrigger(value[..dot], value[(dot + 1)..]));
            }
        }

        return null;
    }

    internal static string Refusal(string code, string message)
    {
        return $"{code}: {message}";
    }

    internal static string Outcome(bool success, string message) =>
        JsonSerializer.Serialize(new { success, message });

    internal static string? TextOf(JsonElement? value) =>
        value switch
        {
            null => null,
            { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null } => null,
            { ValueKind: JsonValueKind.String } element => element.GetString(),
            { } element => element.GetRawText()
        };

    /// <summary>
    /// Runs one command and folds every outcome, including a thrown exception, into a
    /// structured view.
    /// </summary>
    internal static CommandResultView RunCommand(
        IBrokerCommandExecutor executor,
        string token,
        string argument,
        string principal)
    {
        try
        {
            var result = executor.Execute(token, argument, principal);

            return new CommandResultView(result.Success, result.Message, result.Errors, result.Warnings);
        }
        catch (Exception exception)
        {
            // Any exception becomes a failed view whose message names the token, so a tool call
            // never throws back into the model turn.
            return new CommandResultView(false, $"Command '{token}' failed: {exception.Message}", [exception.Message], null);
        }
    }

    internal static string Serialize(CommandResultView result) =>
        JsonSerializer.Serialize(new { result.Success, result.Message, result.Errors, result.Warnings });

    private static AIFunction CreateLoadSkillTool(IReadOnlyCollection<string>? skills)
    {
        // A null skill list still builds the tool; loading then checks against an empty attached
        // set.
        IReadOnlyCollection<string> attached = skills ?? Array.Empty<string>();
        string toolName = AgentNames.BrokerTool("load_skill");

        return AIFunctionFactory.Create(
            ([Description("Skill name, as listed in AVAILABLE_SKILLS.")] string name,
             [Description("Optional: a ## or ### heading of the skill. Returns only that section.")] string? section = null) =>
                SkillCatalog.LoadSkill(name ?? string.Empty, section, attached, null, toolName).Text,
            new AIFunctionFactoryOptions
            {
                Name = toolName,
                Description = "Load the instructions for one skill. Call this before writing LoT of that kind. "
                    + "A skill over 16 KB returns its outline and first section; "
                    + "pass section to read another one.",
                AdditionalProperties = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    [LocalToolKey] = true
                }
            });
    }

    // One fixed command per createable kind. Kind names map one-to-one, so the agent names
    // what is authored instead of guessing tokens.
    public static readonly IReadOnlyDictionary<string, string> CreateLotCommandTokens =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["action"] = "-addAction",
            ["model"] = "-addModel",
            ["route"] = "-addRoute",
            ["rule"] = "-addRule",
            ["panel"] = "-addPanel",
            ["agent"] = "-addAgent",
            ["skill"] = "-addSkill"
        };

    private sealed class ScopedFunction(AIFunction inner, AgentToolScope scope) : DelegatingAIFunction(inner)
    {
        /// <summary>
        /// Built once at construction; the inner function's properties are copied so adding the
        /// scope never changes the inner dictionary.
        /// </summary>
        private readonly IReadOnlyDictionary<string, object?> _properties = CopyProperties(inner, scope);

        public override IReadOnlyDictionary<string, object?> AdditionalProperties => _properties;

        private static IReadOnlyDictionary<string, object?> CopyProperties(AIFunction inner, AgentToolScope scope)
        {
            Dictionary<string, object?> properties = new(StringComparer.Ordinal);
            foreach ((string key, object? value) in inner.AdditionalProperties)
            {
                properties[key] = value;
            }

            // Set after the copy, so the wrapper's scope replaces any tool scope the inner
            // function already carried.
            properties[ToolScopeKey] = scope;
            return properties;
        }
    }
}
