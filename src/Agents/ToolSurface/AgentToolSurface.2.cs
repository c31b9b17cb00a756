using System.ComponentModel;
using System.Text.Json;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;
using TalroTix.Agents.Skills;
using TalroTix.Agents.ToolSurface.BrokerTools;
using TalroTix.Capabilities;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.ToolSurface;

/// <summary>
/// The tools an agent task may call, built from its frozen grants.
/// </summary>
/// <remarks>
/// <para>
/// Build the surface once per task and pass the same <see cref="Tools"/> to every model
/// invocation and every retry. There is no mutable surface on this class and none must be
/// added: a grant introduced after a task started is not this task's authority.
/// </para>
/// </remarks>
public sealed class AgentToolSurface
{
    /// <summary>The additional-properties key carrying a tool's command token.</summary>
    public const string CommandTokenKey = "calrorel.command_token";

    /// <summary>The additional-properties key carrying a tool's command token per target.</summary>
    public const string CommandTokenByTargetKey = "calrorel.command_token_by_target";

    /// <summary>The additional-properties key carrying a delegation tool's target agent.</summary>
    public const string DelegationTargetKey = "calrorel.delegation_target";

    /// <summary>
    /// The additional-properties key marking a surface tool served directly by the
    /// invocation loop rather than proxied to the broker.
    /// </summary>
    public const string LocalToolKey = "calrorel.local_tool";

    /// <summary>The additional-properties key marking a tool whose access is checked against the ACL.</summary>
    public const string AclCheckedToolKey = "calrorel.acl_checked";

    private AgentToolSurface(IReadOnlyList<AITool> tools)
    {
        Tools = tools;
    }

    /// <summary>The tools, in merged grant order, with the skill loader last.</summary>
    public IReadOnlyList<AITool> Tools { get; }

    /// <summary>
    /// Build the surface an agent of <paramref name="principal"/> may use from
    /// <paramref name="grants"/>.
    /// </summary>
    /// <remarks>
    /// Grants are merged per scope first; a live grant naming a tool this slice does
    /// not implement is refused rather than faked.
    /// </remarks>
    public static AgentToolSurface Build(
        IReadOnlyList<AgentToolGrant> grants,
        string principal,
        IBrokerCommandExecutor? executor = null,
        BrokerToolServices? services = null)
    {
        ArgumentNullException.ThrowIfNull(grants);
        ArgumentException.ThrowIfNullOrWhiteSpace(principal);
        // Defaults are built per call; passing nothing gives a fresh executor and services for
        // this surface alone.
        executor ??= new DispatcherBrokerCommandExecutor(false);
        services ??= new BrokerToolServices((string?)null);
        List<AITool> surface = [];
        // Merging first means one scope yields at most one tool, so duplicate grants for the same
        // scope never produce duplicate tools.
        foreach (AgentToolScope scope in AgentToolScope.Merge(grants))
        {
            AgentToolGrant? grant = scope.LiveGrant();
            // A scope with no live grant contributes nothing rather than failing the whole build.
            if (grant is null)
            {
                continue;
            }

            // An unknown tool name throws instead of being skipped, so a grant can never silently
            // vanish from the surface.
            AIFunction tool = grant.Tool switch
            {
                "read_mqtt" => ReadMqttTool.Create(grant, principal, services),
                "write_mqtt" => WriteMqttTool.Create(grant, principal, services),
                "read_lot" => ReadLotTool.Create(grant, principal, executor),
                "create_lot" => CreateLotTool.Create(grant, principal, executor),
                "execute_routes" => ExecuteRoutesTool.Create(grant, principal, services),
                "execute_actions" => ExecuteActionsTool.Create(grant, principal, executor),
                _ => throw new ArgumentException($"'{grant.Tool}' is not a broker tool this slice implements."),
            };
            surface.Add(tool);
        }

        // The skill loader is always appended last, even when no grant is live, so the list is
        // never empty.
        surface.Add(CreateLoadSkillTool());
        return new AgentToolSurface(surface);
    }

    /// <summary>The additional-properties key carrying a tool's live grant.</summary>
    public const string ToolGrantKey = "calrorel.tool_grant";

    /// <summary>The additional-properties key carrying a tool's declared scope argument.</summary>
    public const string ScopeArgumentKey = "calrorel.scope_argument";

    /// <summary>
    /// Create a broker tool whose live grant and scope argument travel with it as provenance.
    /// </summary>
    internal static AIFunction CreateFunction(
        Delegate handler,
        string tool,
        string description,
        AgentToolGrant live,
        string scopeArgument,
        string propertyKey,
        object? propertyValue)
    {
        // Grant and scope argument ride in the additional properties so whoever inspects a call
        // can recheck it against the grant that produced the tool.
        return AIFunctionFactory.Create(
            handler,
            new AIFunctionFactoryOptions
            {
                Name = AgentNames.BrokerTool(tool),
                Description = description,
                AdditionalProperties = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    [ToolGrantKey] = live,
                    [ScopeArgumentKey] = scopeArgument,
                    [propertyKey] = propertyValue,
                },
            });
    }

    /// <summary>Serve the skill catalogue, one skill at a time rather than in bulk.</summary>
    private static AIFunction CreateLoadSkillTool()
    {
        // A null name is turned into an empty string before reaching the catalogue, so the loader
        // never receives null.
        return AIFunctionFactory.Create(
            ([Description("Skill name, as listed in AVAILABLE_SKILLS.")] string name) =>
                SkillCatalog.LoadSkill(name ?? string.Empty),
            new AIFunctionFactoryOptions
            {
                Name = AgentNames.BrokerTool("load_skill"),
                Description = "Load the full instructions for one skill. Call this before writing LoT of that kind.",
                AdditionalProperties = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    [LocalToolKey] = true,
                },
            });
    }

    /// <summary>
    /// The principal an invocation's tools act for — the agent's when none is current.
    /// </summary>
    internal static string RunPrincipal(string fallback)
    {
        // Falls back only when no envelope is current; an envelope always wins over the configured
        // user.
        return AgentRunScope.Current?.Principal ?? fallback;
    }

    /// <summary>
    /// The principals whose grants authorise a call — the run's own first, then the
    /// agent's configured user.
    /// </summary>
    internal static IReadOnlyList<string> Principals(string agentUser)
    {
        // When the run principal equals the agent user, one entry is returned, so a caller never
        // checks the same principal twice.
        string runPrincipal = RunPrincipal(agentUser);
        return string.Equals(runPrincipal, agentUser, StringComparison.Ordinal)
            ? [runPrincipal]
            : [runPrincipal, agentUser];
    }

    /// <summary>
    /// A structured refusal, in the same shape a broker command reports failure in.
    /// </summary>
    internal static string Refusal(string code, string message)
    {
        return $"{code}: {message}";
    }

    /// <summary>A plain success/message outcome, with no command behind it.</summary>
    internal static string Outcome(bool success, string message)
    {
        return System.Text.Json.JsonSerializer.Serialize(new { success, message });
    }

    /// <summary>
    /// The text a retained value holds, whatever JSON kind the model wrote it as.
    /// </summary>
    /// <remarks>
    /// A payload placeholder is replaced with its value's raw JSON text, so taking
    /// <see cref="JsonElement.GetRawText"/> for a string quotes it — and a quoted
    /// placeholder retains the quote marks themselves.
    /// </remarks>
    internal static string? TextOf(JsonElement? value)
    {
        // A string yields its unquoted value, so "abc" becomes abc, while a number 42 or an object
        // comes back as its raw JSON text.
        return value is null ? null : value.Value.ValueKind switch
        {
            JsonValueKind.String => value.Value.GetString(),
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            _ => value.Value.GetRawText(),
        };
    }

    /// <summary>Run one token and flatten the result to a tool-sized record.</summary>
    internal static CommandResultView RunCommand(
        IBrokerCommandExecutor executor,
        string token,
        string? argument,
        string principal)
    {
        // The catch is broad on purpose: any failure becomes a result with Success false and the
        // exception message in Errors.
        try
        {
            var result = executor.Execute(token, argument, principal);
            return new CommandResultView(
                result.Success,
                result.Message,
                result.Errors,
                result.Warnings);
        }
        catch (Exception exception)
        {
            // A command's handler might throw: a tool call must end as a result,
            // never as an escaping exception.
            return new CommandResultView(false, $"Command '{token}' failed: {exception.Message}", new[] { exception.Message }, null);
        }
    }

    /// <summary>Serialize a command outcome the way the model is shown one.</summary>
    internal static string Serialize(CommandResultView result)
    {
        // Only these four fields are shown to the model, in this order.
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            result.Success,
            result.Message,
            result.Errors,
            result.Warnings,
        });
    }

    /// <summary>
    /// The broker command token behind each field of a LoT-write grant.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> CreateLotCommandTokens =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["action"] = "-addAction",
            ["model"] = "-addModel",
            ["route"] = "-addRoute",
            ["rule"] = "-addRule",
            ["panel"] = "-addPanel",
            ["agent"] = "-addAgent",
        };
}

/// <summary>A command outcome, flattened to what a tool reports.</summary>
internal sealed record CommandResultView(
    bool Success,
    string Message,
    IReadOnlyList<string>? Errors,
    IReadOnlyList<string>? Warnings);
