/*
 * Turns an AGENT call on a named agent into either one dispatched turn or the clearing of a stored
 * conversation session, and returns the outcome as a string. CallAsync first asks the registry for
 * the agent's status, then picks the handler by method name, ignoring case. Execute builds a root
 * envelope from the agent's registered definition, publishes it on the request topic and awaits
 * the dispatcher. Failures come back as a JSON object with success false, while an unsupported
 * method name throws. Arguments are read as invariant-culture strings, and a blank value counts as
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Agents;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Runtime;
using TalroTix.Agents.Runtime.Middleware;
using Serilog;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// Implements <c>AGENT =&gt;agent:[who]/METHOD</c> at the call-routing layer. This file is
    /// adapter code: it translates call arguments into envelopes, submits them to the shared
    /// dispatcher, and serializes results.
    /// <para>
    /// Methods: <c>execute</c> (drive one turn) and <c>clear_history</c>.
    /// Unknown methods <em>throw</em>.
    /// </para>
    /// </summary>
    internal sealed class AgentCalls
    {
        /// <summary>
        /// Equals the leading text of the message thrown for unsupported methods.
        /// </summary>
        internal const string UnknownMethodMessagePrefix = "Unknown AGENT method";
        /// <summary>
        /// Used only by clear_history when no session_id is given; execute passes a null session id
        /// instead.
        /// </summary>
        private const string DefaultSessionId = "default";

        private readonly AgentRegistry registry;
        private readonly AgentDispatcher dispatcher;
        private readonly AgentSessionStore sessions;
        private readonly AgentTaskPublisher publisher;

        /// <summary>Shared instance over the shared registry/dispatcher/stores.</summary>
        public static AgentCalls Shared { get; } = new AgentCalls(
            AgentDefinitionAdapter.SharedRegistry,
            AgentDefinitionAdapter.SharedDispatcher,
            AgentSessionStore.Shared);

        public AgentCalls(AgentRegistry registry, AgentDispatcher dispatcher, AgentSessionStore sessions, AgentTaskPublisher taskPublisher = null)
        {
            this.registry = registry;
            this.dispatcher = dispatcher;
            this.sessions = sessions;
            // Falls back to AgentTaskPublisher.Default when no publisher is injected.
            this.publisher = taskPublisher ?? AgentTaskPublisher.Default;
        }

        public async Task<string> CallAsync(string agentName, string method,
            IReadOnlyDictionary<string, object> arguments, string actionName,
            CancellationToken cancellationToken = default)
        {
            // A null status means the agent is not defined at all. A defined agent can still lack
            // a registration, and each handler checks for that itself.
            string status = registry.StatusOf(agentName);
            if (status == null)
            {
                return Rejected(agentName, arguments, "unknown_agent", $"Agent '{agentName}' is not defined.");
            }

            switch (method.ToLowerInvariant())
            {
                case "execute":
                    return await ExecuteAsync(agentName, status, arguments, actionName, cancellationToken).ConfigureAwait(false);
                case "clear_history":
                    return ClearHistory(agentName, status, arguments);
                default:
                    throw new ArgumentException($"Unknown AGENT method '{method}'. Supported: execute, clear_history");
            }
        }

        private async Task<string> ExecuteAsync(string agentName, string status,
            IReadOnlyDictionary<string, object> arguments, string actionName, CancellationToken cancellationToken)
        {
            // A defined but unregistered agent is rejected here and published as a rejected
            // request, unlike ClearHistory, which only returns the failure.
            if (!registry.TryGet(agentName, out AgentRegistration registration))
            {
                var (notRunningCode, notRunningMessage) = NotRunning(agentName, status);
                return Rejected(agentName, arguments, notRunningCode, notRunningMessage);
            }

            var definition = registration.Definition;
            // The same deadline feeds both the tree budget and the envelope. For example, a
            // 30-second TaskTimeout gives both a limit 30 seconds from now.
            DateTime deadline = DateTime.UtcNow.Add(definition.TaskTimeout);
            var envelope = AgentEnvelope.Root(
                agentName,
                taskId: Guid.NewGuid().ToString("N"),
                causationId: "action:" + (string.IsNullOrEmpty(actionName) ? "unknown" : actionName),
                user: definition.DefaultUser,
                budget: BudgetRef.ForTree(definition.MaxTokens, deadline),
                deadline: deadline,
                task: Argument(arguments, "task") ?? string.Empty,
                maxChainDepth: definition.MaxChainDepth,
                sessionId: Argument(arguments, "session_id"));

            // The request is published before queue_timeout is parsed, so a malformed
            // queue_timeout still leaves a published request behind the thrown exception.
            publisher.Raw(agentName, AgentTopics.Request(agentName, envelope.TaskId), envelope.Payload);

            TimeSpan? queueTimeout = null;
            string queueTimeoutText = Argument(arguments, "queue_timeout");
            if (queueTimeoutText != null)
            {
                // Writing !(seconds >= 0) rejects NaN as well as negative values, because every
                // comparison with NaN is false. "2.5" gives 2.5 seconds, while "-1" and "NaN"
                // throw.
                if (!double.TryParse(queueTimeoutText, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) || !(seconds >= 0))
                {
                    throw new ArgumentException($"queue_timeout must be a number of seconds, got '{queueTimeoutText}'.");
                }
                queueTimeout = TimeSpan.FromSeconds(seconds);
            }

            // When no queue_timeout was given, null is passed through.
            AgentRunResult result = await dispatcher.RunAsync(agentName, envelope, cancellationToken, queueTimeout).ConfigureAwait(false);
            // On success the caller gets the agent's raw text, not JSON. On failure the
            // dispatcher's own status is carried into the failure object.
            return result.Success ? (result.Text ?? string.Empty) : Failure(result.Code, result.Message, result.Status);
        }

        private string ClearHistory(string agentName, string status, IReadOnlyDictionary<string, object> arguments)
        {
            if (!registry.TryGet(agentName, out AgentRegistration registration))
            {
                var (notRunningCode, notRunningMessage) = NotRunning(agentName, status);
                return Failure(notRunningCode, notRunningMessage);
            }

            string sessionId = Argument(arguments, "session_id") ?? DefaultSessionId;
            // The session is keyed by agent, the definition's default user and the session id.
            sessions.Clear(agentName, registration.Definition.DefaultUser, sessionId);
            return JsonSerializer.Serialize(new
            {
                success = true,
                agent_name = agentName,
                session_id = sessionId,
                message = "conversation_history_cleared",
                cleared_at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
            });
        }

        private (string Code, string Message) NotRunning(string agentName, string status)
        {
            // The registry supplies the code and message, and it is given this text as the message
            // to use.
            return registry.NotRegisteredFailure(agentName, $"Agent '{agentName}' is not running (status: {status}).");
        }

        /// <summary>
        /// Rejected calls are still published on the agent's request topic, followed by a
        /// "rejected" status, so a rejected call stays visible as its own tracked request.
        /// </summary>
        private string Rejected(string agentName, IReadOnlyDictionary<string, object> arguments, string code, string message)
        {
            // The fresh id is used only for this rejection's request and status messages.
            string taskId = Guid.NewGuid().ToString("N");
            // Publish errors are logged at debug level and swallowed, so the caller still receives
            // the failure JSON.
            try
            {
                publisher.Raw(agentName, AgentTopics.Request(agentName, taskId), Argument(arguments, "task") ?? string.Empty);
                publisher.Status(agentName, taskId, "rejected", code, message);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not publish the rejected call to {Agent}", agentName);
            }
            return Failure(code, message);
        }

        /// <summary>Builds the <c>{"success":false,...}</c> failure shape.</summary>
        private static string Failure(string code, string message, string status = "rejected")
        {
            // The status defaults to "rejected". Dispatcher failures pass their own status
            // instead.
            return JsonSerializer.Serialize(new { success = false, status, error = code, message });
        }

        private static string Argument(IReadOnlyDictionary<string, object> arguments, string key)
        {
            // A null dictionary, a missing key and a null value all count as absent.
            if (arguments == null || !arguments.TryGetValue(key, out object value) || value == null)
            {
                return null;
            }
            // A double 2.5 becomes "2.5" regardless of the current culture. Whitespace-only text
            // becomes null, so a blank task falls back to the empty string.
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
    }
}
