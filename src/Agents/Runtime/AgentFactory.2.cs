using TalroTix.Agents.Bus;
using TalroTix.Agents.Runtime.Middleware;
using TalroTix.Agents.Skills;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.Runtime;

/// <summary>
/// Builds the broker's agents and composes their system instructions.
/// </summary>
public static class AgentFactory
{
	/// <summary>
	/// The output token ceiling handed to the provider's chat client.
	/// </summary>
	private const int DefaultMaxOutputTokens = 4096;

	/// <summary>
	/// Builds the configured provider's chat client and hands it to
	/// <see cref="Create(IChatClient, AgentIdentity, AgentCard, string, IReadOnlyList{AITool}, IAgentPermissionCheck, BudgetRef, IAgentStreamPublisher)"/>.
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
		=> Create(
			ChatClientFactory.Create(provider, DefaultMaxOutputTokens),
			identity, card, operatorPrompt, tools, permissions, budget, publisher);

	/// <summary>
	/// The structured system message: operator prompt first, then a render of the agent
	/// card, then the list of available skills.
	/// </summary>
	public static string BuildInstructions(string operatorPrompt, AgentCard card)
	{
		// Only the card is checked; a null operator prompt simply produces an empty line under
		// SYSTEM_PROMPT.
		ArgumentNullException.ThrowIfNull(card);
		var sb = new System.Text.StringBuilder();
		sb.AppendLine("SYSTEM_PROMPT");
		sb.AppendLine(operatorPrompt);
		sb.AppendLine();
		sb.AppendLine("AGENT_CARD");
		sb.AppendLine($"Name: {card.Name}");
		sb.AppendLine($"Description: {card.Description}");
		sb.AppendLine($"Skills: {string.Join(", ", card.Skills.Select(skill => skill.Name))}");
		sb.AppendLine($"Tools: {string.Join(", ", card.Tools.Keys)}");
		sb.AppendLine($"Peers: {string.Join(", ", card.Peers)}");
		sb.AppendLine();
		sb.AppendLine("AVAILABLE_SKILLS");
		// GetSkillList ends every entry with a newline, so Append is used here to avoid an extra
		// blank line.
		sb.Append(SkillCatalog.GetSkillList());
		sb.AppendLine();
		sb.Append("Before writing LoT, call broker__load_skill for the relevant skill and follow its instructions.");
		return sb.ToString();
	}

	/// <summary>
	/// Builds the agent around <paramref name="chatClient"/>. The chat client is wrapped in
	/// token accounting and stream-delta publishing; function calls pass, in order, through
	/// BudgetGuard, AgentScopeGate, RbacToolGate and TraceMiddleware.
	/// </summary>
	internal static AIAgent Create(
		IChatClient chatClient,
		AgentIdentity identity,
		AgentCard card,
		string operatorPrompt,
		IReadOnlyList<AITool> tools,
		IAgentPermissionCheck permissions,
		BudgetRef budget,
		IAgentStreamPublisher publisher)
	{
		// The wrappers are applied from the inside out, so StreamDeltaPublisher is the outermost
		// layer and sees each call before TokenAccountant does.
		chatClient = new TokenAccountant(chatClient);
		chatClient = new StreamDeltaPublisher(chatClient, publisher, identity.AgentName);
		string instructions = BuildInstructions(operatorPrompt, card);
		// The function middlewares run in the order they are registered, so the budget is checked
		// before scope, RBAC and tracing, and a refused call is never traced as executed.
		return new ChatClientAgent(chatClient, instructions, identity.AgentName, tools: [.. tools])
			.AsBuilder()
			.Use(new BudgetGuard(budget).InvokeAsync)
			.Use(new AgentScopeGate().InvokeAsync)
			.Use(new RbacToolGate(permissions, identity).InvokeAsync)
			.Use(new TraceMiddleware(publisher, identity.AgentName).InvokeAsync)
			.Build();
	}
}
