using System.Text;

using TalroTix.Agents.Bus;
using TalroTix.Agents.Runtime.Middleware;
using TalroTix.Agents.Skills;

using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.Runtime;

/// <summary>Knobs the agent build varies per host.</summary>
public sealed record AgentBuildOptions
{
    /// <summary>The approval queue gated tools resolve through; left <see langword="null"/> the shared instance answers them instead.</summary>
    public AgentApprovals? Approvals { get; init; }

    /// <summary>
    /// Whether the tool loop may run one model response's tool calls concurrently
    /// (<c>ChatClientAgentOptions.AllowConcurrentInvocation</c>). Off by default; a host
    /// whose tools share a non-thread-safe resource or mutate in order leaves it off.
    /// </summary>
    public bool ConcurrentTools { get; init; }

    /// <summary>The skills named in the agent's flat list, listed in the system prompt's skill catalog.</summary>
    public IReadOnlyCollection<string>? Skills { get; init; }

    /// <summary>Text appended after the card, e.g. a configuration hint.</summary>
    public string? ExtraInstructions { get; init; }

    /// <summary>Forced output shape, e.g. JSON rather than prose.</summary>
    public ChatResponseFormat? ResponseFormat { get; init; }

    /// <summary>Context providers attached to the agent, if any.</summary>
    public IReadOnlyList<AIContextProvider>? ContextProviders { get; init; }
}

public static class AgentFactory
{
    private const int DefaultMaxOutputTokens = 4096;

    /// <summary>
    /// Builds one MAF agent from the agent mesh contract. Provider resolution is
    /// intentionally left to the existing provider/router layer, so this factory owns
    /// the MAF object shape and cross-cutting middleware rather than credentials.
    /// </summary>
    public static AIAgent Create(
        AgentProviderConfig provider,
        AgentIdentity identity,
        AgentCard card,
        string operatorPrompt,
        IReadOnlyList<AITool> tools,
        IAgentPermissionCheck permissions,
        BudgetRef budget,
        IAgentStreamPublisher publisher)
    {
        // Each agent built this way is capped at 4096 output tokens per response.
        IChatClient chatClient = ChatClientFactory.Create(provider, DefaultMaxOutputTokens);
        return Create(chatClient, identity, card, operatorPrompt, tools, permissions, budget, publisher);
    }

    public static string BuildInstructions(string operatorPrompt, AgentCard card)
        => BuildInstructions(operatorPrompt, card, null, null);

    /// <param name="card">The agent's card — its name, description, skills, tools and peers — appended after
    /// the operator prompt so the model sees what it was actually given.</param>
    /// <param name="extra">Extra instructions appended after the card.</param>
    public static string BuildInstructions(
        string operatorPrompt,
        AgentCard card,
        IReadOnlyCollection<string>? skills,
        string? extra)
    {
        ArgumentNullException.ThrowIfNull(card);

        var sb = new StringBuilder();

        // The fixed block labels mark where each part begins in one flat instructions string.
        sb.AppendLine("SYSTEM_PROMPT");
        sb.AppendLine(operatorPrompt);
        sb.AppendLine();
        sb.AppendLine("AGENT_CARD");
        sb.AppendLine($"Name: {card.Name}");
        sb.AppendLine($"Description: {card.Description}");
        // The card's own skills are listed by name only; the catalog below adds what each is for.
        sb.AppendLine($"Skills: {string.Join(", ", card.Skills.Select(skill => skill.Name))}");
        sb.AppendLine($"Tools: {string.Join(", ", card.Tools.Keys)}");
        sb.AppendLine($"Peers: {string.Join(", ", card.Peers)}");

        // The catalog as data — what each skill is for, not its body. The body
        // arrives on load_skill, so a thin model does not carry all of it.
        sb.AppendLine();
        sb.AppendLine("AVAILABLE_SKILLS");
        sb.Append(SkillCatalog.GetSkillList(skills));
        sb.AppendLine();
        sb.Append("Before writing LoT, call broker__load_skill for the card of that kind (lot-action, lot-model, lot-rule, lot-connector, lot-panel, lot-thing, lot-agent, lot-theme) and follow its instructions.");

        // An agent that may author LoT also gets the core LoT reference inline.
        if (WritesLot(card) && SkillCatalog.GetAll().TryGetValue("lot-core", out var core))
        {
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("LOT_CORE");
            sb.Append(core.Content.TrimEnd());
        }

        // Extra text always comes last, after the card, catalog and core reference, so it can
        // refine them.
        if (!string.IsNullOrWhiteSpace(extra))
        {
            sb.AppendLine();
            sb.AppendLine();
            sb.Append(extra);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Whether the card's <c>create_lot</c> grant is a grant to author one: true when
    /// the grant lists no targets or any target other than <c>read</c>, false when
    /// there is no such grant or every target is <c>read</c>.
    /// </summary>
    internal static bool WritesLot(AgentCard card)
    {
        if (!card.Tools.TryGetValue("create_lot", out var create))
            return false;

        // A grant whose value is null is treated like one with no targets, and so counts as a
        // write grant.
        var targets = create?.Targets;

        // An empty or absent target list is an unrestricted grant, so it counts as authoring.
        if (targets is not { Count: > 0 })
            return true;

        foreach (string kind in targets.Values)
        {
            if (!string.Equals(kind, "read", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    internal static AIAgent Create(
        IChatClient chatClient,
        AgentIdentity identity,
        AgentCard card,
        string operatorPrompt,
        IReadOnlyList<AITool> tools,
        IAgentPermissionCheck permissions,
        BudgetRef budget,
        IAgentStreamPublisher publisher,
        AgentBuildOptions? options = null)
    {
        options ??= new AgentBuildOptions();

        // The wrapping order matters: the token accountant sits next to the provider, the delta
        // publisher sees every streamed update above it, and approval replay is outermost, nearest
        // the agent.
        chatClient = new TokenAccountant(chatClient); // innermost
        chatClient = new StreamDeltaPublisher(chatClient, publisher, identity.AgentName);
        chatClient = new ApprovalReplayClient(chatClient);

        string instructions = BuildInstructions(operatorPrompt, card, options.Skills, options.ExtraInstructions);

        var agentOptions = new ChatClientAgentOptions
        {
            Name = identity.AgentName,
            AllowConcurrentInvocation = options.ConcurrentTools,

            // Context providers are set on the agent, which runs the model, so only it
            // can add what one contributes to the live turn.
            AIContextProviders = options.ContextProviders is { Count: > 0 } providers
                ? [.. providers]
                : null,

            ChatOptions = new ChatOptions
            {
                Instructions = instructions,
                Tools = [.. tools],
                ResponseFormat = options.ResponseFormat
            }
        };

        var agent = new ChatClientAgent(chatClient, agentOptions);

        var permissionGate = new RbacToolGate(permissions, identity);
        var scopeGate = new AgentScopeGate();

        // Without a host-supplied queue, approvals for every agent resolve through the one shared
        // instance.
        var approvalGate = new ApprovalGate(options.Approvals ?? AgentApprovals.Shared, identity.AgentName);
        var budgetGuard = new BudgetGuard(budget);
        var trace = new TraceMiddleware(publisher, identity.AgentName);

        // Middleware runs in registration order: the budget is checked first, then approval, scope
        // and permission, and trace sits innermost so it records only calls that passed every
        // gate.
        return agent
            .AsBuilder()
            .Use(budgetGuard.InvokeAsync)
            .Use(approvalGate.InvokeAsync)
            .Use(scopeGate.InvokeAsync)
            .Use(permissionGate.InvokeAsync)
            .Use(trace.InvokeAsync)
            .Build();
    }
}
