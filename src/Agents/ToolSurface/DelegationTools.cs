using System.ComponentModel;
using TalroTix.Agents.Bus;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.ToolSurface;

/// <summary>
/// The tools an agent gets for every peer it may delegate to: one that asks
/// the peer and waits, and one that hands the conversation to it and ends this
/// task. Targets come from the agent card at deploy time, so the
/// model never sees a name it could be talked into spelling differently.
/// </summary>
public static class DelegationTools
{
    /// <summary>
    /// One tool per peer: ask-and-wait by default, or a hand-off when
    /// <paramref name="handoff"/> is set. The agent itself and names the bus
    /// cannot carry are skipped.
    /// </summary>
    public static IReadOnlyList<AITool> Build(
        string selfAgent,
        IReadOnlyCollection<AgentCard> peers,
        IAgentTransport transport,
        IAgentDelegationCheck authorization,
        Func<string, bool> isRegistered,
        bool handoff = false,
        string? senderMemoryKey = null,
        Func<string, string?>? missingConnectorOf = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(selfAgent);
        ArgumentNullException.ThrowIfNull(peers);
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(authorization);
        ArgumentNullException.ThrowIfNull(isRegistered);

        // Returns null when the target can be used, or a ready tool result that explains why it
        // cannot.
        string? Unavailable(string target)
        {
            if (!isRegistered(target))
            {
                // A peer whose connector is gone is a real failure with a fix,
                // so say which one instead of pretending the name is unknown.
                var connector = missingConnectorOf?.Invoke(target);
                return connector is null
                    ? $"unknown_agent: no agent named '{target}' is registered."
                    : "connector_missing: " + AgentRegistry.ConnectorMissingMessage(target, connector);
            }
            return null;
        }

        var tools = new List<AITool>();
        foreach (var peer in peers)
        {
            // Never offer delegation to yourself or to a name the bus could
            // not carry: the settings file is checked at this point, but a
            // peer registered directly must not be able to smuggle one in.
            if (string.Equals(peer.Name, selfAgent, StringComparison.Ordinal)
                || !AgentNames.IsValidAgentName(peer.Name))
                continue;
            // Each peer gets one tool of a single kind, so one Build call never mixes asking and
            // hand-off tools.
            tools.Add(handoff
                ? CreateHandoffTool(peer, authorization, Unavailable, senderMemoryKey)
                : CreateTool(peer, transport, authorization, Unavailable));
        }
        return tools;
    }

    private static AIFunction CreateHandoffTool(
        AgentCard peer,
        IAgentDelegationCheck authorization,
        Func<string, string?> unavailable,
        string? memoryHandle)
    {
        // Captured rather than read from the card later: a card can vanish
        // while the agent is between runs, and the tool must not silently
        // change what it points at.
        var target = peer.Name;
        string HandOff(
            [Description("What the other agent needs to know to take over, in a sentence or two.")] string message)
            => DelegationTools.HandOff(target, message, authorization, unavailable, memoryHandle);

        var options = new AIFunctionFactoryOptions
        {
            Name = AgentNames.HandoffTool(target),
            Description = $"Hand the conversation over to the '{target}' agent: {peer.Description} " +
                          "It answers the user directly and you stop. Use it when the request belongs to that agent.",
            AdditionalProperties = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["calrorel.delegation_target"] = target
            }
        };
        return AIFunctionFactory.Create(HandOff, options);
    }

    private static string HandOff(
        string target,
        string message,
        IAgentDelegationCheck authorization,
        Func<string, string?> unavailable,
        string? memoryHandle)
    {
        var parent = AgentRunScope.Current;
        var approvals = AgentRunScope.Approvals;
        // CanSuspend is what lets this run end early with the hand-off pending, so without it the
        // hand-off is refused.
        if (parent is null || approvals is null || !approvals.CanSuspend)
        {
            // Only a task this agent owns, with approvals that can suspend,
            // can be handed off; a delegated call cannot.
            return Refused("agent_failed",
                "A handoff is only possible from a task this agent owns, not inside a delegated call.");
        }

        // The three questions a called agent answers, asked once more up
        // here: existence keeps a handoff from outliving the peer it named,
        // authorization is this layer's word rather than the consumer's,
        // and the guard is the hop budget.
        var guard = AgentGuards.CheckDelegation(parent, target);
        if (guard is not null)
            return Refused(guard.Code, guard.Message);
        var unknown = unavailable(target);
        if (unknown is not null)
            return unknown;

        // The hand-off carries what the other agent could not see: who is
        // speaking and why. With shared memory only the hand-off line is
        // sent; otherwise the original question goes along with it.
        var from = parent.Path[^1];
        // The run's own memory handle takes precedence over the one captured at build time.
        memoryHandle = parent.MemoryHandle ?? memoryHandle;
        // Memory is shared only when there is both a handle and a session; without a session the
        // full original payload is resent.
        var sharesMemory = memoryHandle is not null && !string.IsNullOrEmpty(parent.SessionId);
        var handedOff = sharesMemory
            ? $"[Handed over by {from}] {message}"
            : $"{parent.Payload}\n\n[Handed over by {from}] {message}";

        var envelope = parent.ForHandoff(
            target, handedOff, sharesMemory ? memoryHandle : null);
        // The envelope is built first because authorization is checked against its TaskId.
        if (!authorization.MayDelegate(parent.Principal, target, envelope.TaskId, out var reason))
            return "unauthorized: " + (reason ?? $"not authorized to hand off to '{target}'");

        // The hand-off is the tool's whole effect, and only once per run.
        if (!approvals.TryHandOff(new AgentHandoff(target, envelope)))
            return Refused("agent_failed", "This task was already handed off.");

        // Stop the model loop on this agent's side: the other agent owns the
        // conversation from here, and its turn is what the user gets.
        var context = FunctionInvokingChatClient.CurrentContext;
        // Without this flag the model loop would carry on and answer after the other agent had
        // taken over.
        if (context is not null)
            context.Terminate = true;
        return System.Text.Json.JsonSerializer.Serialize(new { delegated = true, target });
    }

    private static AIFunction CreateTool(
        AgentCard peer,
        IAgentTransport transport,
        IAgentDelegationCheck authorization,
        Func<string, string?> unavailable)
    {
        // Captured rather than read from the card later: a card can vanish
        // while the agent is between runs, and the tool must not silently
        // start pointing at a different agent.
        var target = peer.Name;
        Task<string> AskAsync(
            [Description("The question or instruction to hand to the other agent.")] string question,
            CancellationToken cancellationToken)
            => DelegationTools.AskAsync(target, question, transport, authorization, unavailable, cancellationToken);

        var options = new AIFunctionFactoryOptions
        {
            Name = AgentNames.DelegationTool(target),
            Description = $"Ask the '{target}' agent: {peer.Description} " +
                          "Use it when the task is outside your own tools or skills.",
            // Metadata for the loop driver: a delegation reaches
            // another agent, so its shape is known and checkable.
            AdditionalProperties = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["calrorel.delegation_target"] = target
            }
        };

        return AIFunctionFactory.Create(AskAsync, options);
    }

    private static async Task<string> AskAsync(
        string target,
        string question,
        IAgentTransport transport,
        IAgentDelegationCheck authorization,
        Func<string, string?> unavailable,
        CancellationToken cancellationToken)
    {
        var parent = AgentRunScope.Current;
        if (parent is null)
        {
            // Normally unreachable: the loop driver only invokes delegation
            // tools while it is running inside an agent task.
            return Refused("agent_failed", "Delegation is only available inside a running agent task.");
        }

        // Depth and path are the same question everywhere a task can be
        // started: the child's own guard check enforces the same
        // limits when its envelope arrives, so a delegation that passes here
        // is accepted there too.
        var guard = AgentGuards.CheckDelegation(parent, target);
        if (guard is not null)
            return Refused(guard.Code, guard.Message);

        // Deploy-time information can go stale: an agent removed after the
        // last deploy must not still be reachable through a published bus.
        var unknown = unavailable(target);
        if (unknown is not null)
            return unknown;

        // The child envelope is derived from the caller's, with no timeout
        // of its own.
        var envelope = parent.ForDelegation(target, question, null);

        if (!authorization.MayDelegate(parent.Principal, target, envelope.TaskId, out var reason))
            return "unauthorized: " + (reason ?? $"not authorized to delegate to '{target}'");

        var response = await transport.SendAsync(target, envelope, cancellationToken).ConfigureAwait(false);
        // A failed response without its own code falls back to "agent_failed", so every refusal
        // starts with a code.
        return response.Success
            ? System.Text.Json.JsonSerializer.Serialize(new { ok = true, agent = target, result = response.Text })
            : Refused(response.FailureCode ?? "agent_failed", response.Text);
    }

    /// <summary>
    /// Shared shape of a soft failure: the code leads, so the model can tell
    /// a bad request from a missing agent from a peer that failed.
    /// </summary>
    private static string Refused(string code, string message) => $"{code}: {message}";
}
