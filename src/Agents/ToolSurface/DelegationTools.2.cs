/*
 * Builds one delegation tool per peer agent and runs the checks each call must pass before a
 * question reaches that peer. The agent itself and peers with invalid names get no tool. When the
 * model calls a tool, AskAsync takes the caller's envelope from AgentRunScope, so a call made
 * outside a pushed run scope is refused. The checks then run in order: the envelope guard, the
 * target's registration, and authorization of the derived delegation message. Only after all of
 * them does the question go out through the transport. Refusals come back as "code: message"
 * strings, and a success comes back as a JSON object holding the answer.
 */
using System.ComponentModel;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.ToolSurface;

/// <summary>
/// Builds the agent-to-agent tools an agent is offered and runs their guards.
/// </summary>
public static class DelegationTools
{
    /// <summary>One tool per registered peer, in the peers' own order.</summary>
    public static IReadOnlyList<AITool> Build(
        string selfAgent,
        IReadOnlyCollection<AgentCard> peers,
        IAgentTransport transport,
        IAgentDelegationCheck authorization,
        Func<string, bool> isRegistered)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(selfAgent);
        ArgumentNullException.ThrowIfNull(peers);
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(authorization);
        ArgumentNullException.ThrowIfNull(isRegistered);

        List<AITool> tools = [];
        foreach (AgentCard peer in peers)
        {
            // The comparison is ordinal, so a peer whose name differs from selfAgent only in case
            // still gets a tool.
            if (string.Equals(peer.Name, selfAgent, StringComparison.Ordinal)
                || !AgentNames.IsValidAgentName(peer.Name))
            {
                continue;
            }

            tools.Add(CreateTool(peer, transport, authorization, isRegistered));
        }

        return tools;
    }

    private static AIFunction CreateTool(
        AgentCard peer,
        IAgentTransport transport,
        IAgentDelegationCheck authorization,
        Func<string, bool> isRegistered)
    {
        // Each closure captures its own target local, so every tool asks only the peer it was
        // built for.
        string target = peer.Name;
        Func<string, CancellationToken, Task<string>> call =
            ([Description("The question or instruction to hand to the other agent.")] string question, CancellationToken cancellationToken) =>
                AskAsync(target, question, transport, authorization, isRegistered, cancellationToken);

        return AIFunctionFactory.Create(
            call,
            new AIFunctionFactoryOptions
            {
                Name = AgentNames.DelegationTool(target),
                Description = $"Ask the '{target}' agent: {peer.Description} " +
                              "Use it when the task is outside your own tools or skills.",
                AdditionalProperties = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    [AgentToolSurface.DelegationTargetKey] = target,
                },
            });
    }

    private static async Task<string> AskAsync(
        string target,
        string question,
        IAgentTransport transport,
        IAgentDelegationCheck authorization,
        Func<string, bool> isRegistered,
        CancellationToken cancellationToken)
    {
        // The caller comes from the ambient run scope, never from a tool argument, so the model
        // cannot choose which task or principal delegates.
        AgentEnvelope? caller = AgentRunScope.Current;
        if (caller is null)
        {
            return Refused("agent_failed", "Delegation is only available inside a running agent task.");
        }

        AgentGuardFailure? failure = AgentGuards.CheckDelegation(caller, target);
        if (failure is not null)
        {
            return Refused(failure.Code, failure.Message);
        }

        if (!isRegistered(target))
        {
            return $"unknown_agent: no agent named '{target}' is registered.";
        }

        // The delegation message is built before authorization because MayDelegate is checked
        // against its TaskId.
        AgentEnvelope message = caller.ForDelegation(target, question);
        if (!authorization.MayDelegate(caller.Principal, target, message.TaskId, out string? why))
        {
            // 'unauthorized' is a distinct code, not a message a model may choose to ignore.
            return $"unauthorized: {why ?? $"not authorized to delegate to '{target}'"}";
        }

        AgentTransportResult outcome = await transport.SendAsync(target, message, cancellationToken).ConfigureAwait(false);
        // A failed send without a FailureCode is reported as agent_failed, carrying the
        // transport's text as the message.
        return outcome.Success
            ? System.Text.Json.JsonSerializer.Serialize(new { answered = true, agent = target, answer = outcome.Text })
            : Refused(outcome.FailureCode ?? "agent_failed", outcome.Text);
    }

    /// <summary>
    /// This produces the same "code: message" shape as AgentToolSurface.Refusal, so delegation and
    /// broker refusals read alike.
    /// </summary>
    private static string Refused(string code, string message)
    {
        return $"{code}: {message}";
    }
}
