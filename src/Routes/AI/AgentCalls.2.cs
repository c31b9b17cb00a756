/*
 * Routes AGENT calls for a named agent either to a dispatched run or to a reset of session
 * history, and returns the agent's text or a JSON result. CallAsync first asks the registry for
 * the agent's status, then branches on the method. The execute path builds a root envelope from
 * the agent's definition, publishes a request frame and awaits the dispatcher. Rejected handles
 * refusals: it publishes a request frame and a "rejected" status, then returns failure JSON.
 * Failure and Argument are helpers that both paths share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Agents;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;
using TalroTix.Agents.Runtime;
using TalroTix.Agents.Runtime.Middleware;
using Serilog;

namespace TalroTix.Routes.AI;

/// <summary>
/// Implementation of the AGENT method family: execute runs the named agent on a task;
/// clear_history resets that agent's working memory for a session.
/// </summary>
internal sealed class AgentCalls
{
    /// <summary>
    /// Process-wide instance built from the adapter's shared registry and dispatcher and the shared
    /// session store, with the default publisher.
    /// </summary>
    public static AgentCalls Shared { get; } = new(
        AgentDefinitionAdapter.SharedRegistry,
        AgentDefinitionAdapter.SharedDispatcher,
        AgentSessionStore.Shared);

    /// <summary>
    /// Leading text of the message thrown for an unsupported method.
    /// </summary>
    internal const string UnknownMethodMessagePrefix = "Unknown AGENT method";

    /// <summary>Session used when clear_history names none.</summary>
    private const string DefaultSessionId = "default";

    private readonly AgentRegistry registry;
    private readonly AgentDispatcher dispatcher;
    private readonly AgentSessionStore sessions;
    private readonly AgentTaskPublisher publisher;

    public AgentCalls(
        AgentRegistry registry,
        AgentDispatcher dispatcher,
        AgentSessionStore sessions,
        AgentTaskPublisher? taskPublisher = null)
    {
        this.registry = registry;
        this.dispatcher = dispatcher;
        this.sessions = sessions;
        // When no publisher is passed, the default one is used, so the field is never left
        // unassigned.
        publisher = taskPublisher ?? AgentTaskPublisher.Default;
    }

    /// <summary>
    /// Executes the named method against the given agent. Failures travel inside the returned JSON as
    /// { success: false, status, code, message }; only an unsupported method throws.
    /// </summary>
    public async Task<string> CallAsync(
        string agentName,
        string method,
        IReadOnlyDictionary<string, object>? arguments,
        string? actionName,
        CancellationToken cancellationToken = default)
    {
        // A null status means the registry does not know the agent. A non-null status can still
        // belong to an agent that TryGet does not find, and each method handles that case below.
        var status = registry.StatusOf(agentName);
        if (status is null)
        {
            return Rejected(agentName, arguments, "unknown_agent", $"Agent '{agentName}' is not defined.");
        }
        // The method is lower-cased with the invariant culture, so "Execute" and "EXECUTE" both
        // reach the execute branch.
        switch (method.ToLowerInvariant())
        {
            case "execute":
                return await ExecuteAsync(agentName, status, arguments, actionName, cancellationToken).ConfigureAwait(false);
            case "clear_history":
                if (!registry.TryGet(agentName, out var definingRegistration))
                {
                    var (code, message) = registry.NotRegisteredFailure(agentName, $"Agent '{agentName}' is not running (status: {status}).");
                    // Unlike Rejected, this path returns the failure without publishing anything
                    // to the agent's topics.
                    return Failure(code, message, "rejected");
                }
                var defaultUser = definingRegistration!.Definition.DefaultUser;
                // A missing or blank session_id clears the "default" session.
                var sessionId = Argument(arguments, "session_id") ?? DefaultSessionId;
                sessions.Clear(agentName, defaultUser, sessionId);
                // The timestamp is UTC with milliseconds and a literal Z suffix.
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    agent = agentName,
                    sessionId,
                    status = "conversation_history_cleared",
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
                });
            default:
                throw new ArgumentException($"Unknown AGENT method '{method}'. Supported: execute, clear_history");
        }
    }

    private async Task<string> ExecuteAsync(
        string agentName,
        string status,
        IReadOnlyDictionary<string, object>? arguments,
        string? actionName,
        CancellationToken cancellationToken)
    {
        if (!registry.TryGet(agentName, out var definingRegistration))
        {
            var (code, message) = registry.NotRegisteredFailure(agentName, $"Agent '{agentName}' is not running (status: {status}).");
            return Rejected(agentName, arguments, code, message);
        }
        var definition = definingRegistration!.Definition;
        // The deadline is computed once and used both for the budget tree and for the envelope's
        // own deadline.
        var deadlineUtc = DateTime.UtcNow.Add(definition.TaskTimeout);
        // Calls run under the agent's default user.
        var principal = definition.DefaultUser;
        // The "N" format gives 32 hex digits with no hyphens.
        var taskId = Guid.NewGuid().ToString("N");
        // The origin is "action:" followed by the action name, or "action:unknown" when the name
        // is null or empty.
        var envelope = AgentEnvelope.Root(
            agentName: agentName,
            taskId: taskId,
            origin: "action:" + (string.IsNullOrEmpty(actionName) ? "unknown" : actionName),
            principal: principal,
            budget: BudgetRef.ForTree(definition.MaxTokens, deadlineUtc),
            deadlineUtc: deadlineUtc,
            payload: Argument(arguments, "task") ?? string.Empty,
            maxHops: definition.MaxChainDepth,
            sessionId: Argument(arguments, "session_id"));

        // Stream framing - task open, before the run.
        publisher.Raw(agentName, AgentTopics.Request(agentName, envelope.TaskId), envelope.Payload);

        // Optional queue_timeout argument (seconds, fractional ok): admission cap,
        // independent of the run deadline.
        TimeSpan? queueTimeout = null;
        var queueTimeoutArg = Argument(arguments, "queue_timeout");
        if (queueTimeoutArg is not null)
        {
            // Because NaN fails every comparison, !(seconds >= 0) rejects NaN as well as
            // negatives. For example, "1.5" gives 1.5 seconds, while "-1" or "abc" throws. The
            // exception comes after the request frame has already been published.
            if (!double.TryParse(queueTimeoutArg, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || !(seconds >= 0))
            {
                throw new ArgumentException($"queue_timeout must be a number of seconds, got '{queueTimeoutArg}'.");
            }
            queueTimeout = TimeSpan.FromSeconds(seconds);
        }

        var outcome = await dispatcher.RunAsync(agentName, envelope, cancellationToken, queueTimeout).ConfigureAwait(false);
        // On success the agent's raw text is returned rather than JSON, and null text becomes an
        // empty string. Failures keep the dispatcher's own status.
        return outcome.Success
            ? outcome.Text ?? string.Empty
            : Failure(outcome.Code, outcome.Message, outcome.Status);
    }

    /// <summary>
    /// A refused call still leaves a trace on the agent's topics: the /request frame and a
    /// "rejected" status are published before the failure is returned.
    /// </summary>
    private string Rejected(string agentName, IReadOnlyDictionary<string, object>? arguments, string code, string message)
    {
        // No envelope exists on refusal, so a separate task id is generated just to label the
        // published frames.
        var taskId = Guid.NewGuid().ToString("N");
        try
        {
            publisher.Raw(agentName, AgentTopics.Request(agentName, taskId), Argument(arguments, "task") ?? string.Empty);
            publisher.Status(agentName, taskId, "rejected", code, message);
        }
        catch (Exception ex)
        {
            // Publish errors are logged at debug level and swallowed, so the caller still receives
            // the failure JSON.
            Log.Debug(ex, "Could not publish the rejected call to {Agent}", agentName);
        }
        return Failure(code, message, "rejected");
    }

    /// <summary>
    /// Code and message may be null, and they serialize as JSON nulls.
    /// </summary>
    private static string Failure(string? code, string? message, string status = "rejected")
        => JsonSerializer.Serialize(new { success = false, status, code, message });

    /// <summary>Action parameters arrive as objects; blank values count as absent.</summary>
    private static string? Argument(IReadOnlyDictionary<string, object>? arguments, string key)
    {
        if (arguments is null || !arguments.TryGetValue(key, out var value))
        {
            return null;
        }
        // Values are converted with the invariant culture, so a double 2.5 becomes "2.5".
        // Whitespace-only text then counts as absent.
        var text = Convert.ToString(value, CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
