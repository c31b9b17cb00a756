using System.Text;
using System.Text.Json;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Serilog;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;

namespace TalroTix.Agents.Runtime
{
    public sealed class RegistryAgentRunner : IAgentRunner
    {
        AgentRegistry _registry;
        int _maxHistoryMessages;

        //
        // The number of history messages kept when a session is saved.
        //
        public const int DefaultMaxHistoryMessages = 40;

        //
        // The default estimated token size a saved history is trimmed to.
        //
        public const int DefaultMaxHistoryTokens = 12000;

        //
        // Sessions are kept in a store keyed by memory key, principal and session id.
        //
        readonly AgentSessionStore _sessions;
        public RegistryAgentRunner(AgentRegistry registry, AgentSessionStore? sessions = null,
                                   int maxHistoryMessages = DefaultMaxHistoryMessages)
        {
            _registry = registry;
            _maxHistoryMessages = maxHistoryMessages;
            _sessions = sessions ?? AgentSessionStore.Shared;
        }

        //
        // Runs a turn and reports to the registry whether the model could be reached.
        //
        public async Task<string> RunAsync(
            string agentName,
            AgentEnvelope envelope,
            CancellationToken cancellationToken)
        {
            try
            {
                // The model counts as reachable only when the whole turn completes. Other failures
                // leave the reachability report unchanged.
                var answer = await RunCoreAsync(agentName, envelope, cancellationToken)
                    .ConfigureAwait(false);

                _registry.ReportLlmReachable(agentName);
                return answer;
            }
            catch (Ollama.LlmProviderException exception)
                  when (exception.Code == "llm_unreachable")
            {
                //
                // Only a connection that could not be made marks the model unreachable.
                //
                _registry.ReportLlmUnreachable(agentName, exception.Message);
                throw;
            }
            catch (Exception exception) when (
                exception is AgentSuspendedException or AgentHandoffException
                or AgentOutputException or AgentTruncatedException or AgentEmptyResponseException)
            {
                //
                // Each of these follows a turn the model answered, so the model was reachable.
                //
                _registry.ReportLlmReachable(agentName);
                throw;
            }
        }

        async Task<string> RunCoreAsync(
            string agentName,
            AgentEnvelope envelope,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(envelope);

            // Both the agent and its registration must exist under the same name, otherwise the
            // agent is treated as unknown.
            if (!_registry.TryGetAgent(agentName, out var agent)
                || !_registry.TryGet(agentName, out var registration))
                throw new UnknownAgentException(agentName);

            var approvals = AgentRunScope.Approvals;

            //
            // sessionId is null when the agent keeps no memory or the envelope names no session;
            // the turn then runs without a stored history and nothing is saved.
            //
            var sessionId = UsesMemory(registration, envelope) ? envelope.SessionId : null;
            var memoryKey = MemoryKey(registration, agentName, envelope);

            AgentSession? session;
            IEnumerable<ChatMessage> input;
            // A resume state means this run continues an approval. The envelope's session id and
            // stored memory are not consulted to obtain the session.
            if (approvals?.ResumeState is { } state)
            {
                //
                // An approval is a continuation, not a new request: the suspended session is
                // resumed and the turn adds no new user message.
                //
                session = await agent.DeserializeSessionAsync(state, null, cancellationToken).ConfigureAwait(false);

                // Replay is set before the run starts, so the deferred calls are available when
                // the agent continues.
                approvals.SetReplay(PrepareResume(session, approvals.ResumeCalls));
                input = Array.Empty<ChatMessage>();
            }
            else
            {
                //
                // Without memory a session is still needed when the run may suspend or its
                // output may have to be asked for again.
                //
                if (sessionId is not null)
                    session = await ResumeAsync(agent, memoryKey, envelope.Principal, sessionId, cancellationToken)
                        .ConfigureAwait(false);
                else if (approvals is { CanSuspend: true } || registration.Output is not null)
                    session = await agent.CreateSessionAsync(cancellationToken).ConfigureAwait(false);
                else
                    session = null;

                // The envelope becomes the single new user message. Stored history comes from the
                // session, not from the input.
                input = new[] { UserMessage(envelope) };
            }

            var answer = new StringBuilder();
            var iterations = 0;
            var toolEngaged = false; // a tool call counts as a response even without text
            ChatFinishReason? termination = null;
            while (true)
            {
                // This is reset on every round, so a finish reason from a rejected answer cannot
                // mark the retry as truncated.
                termination = null;
                await foreach (var update in agent.RunStreamingAsync(input, session, cancellationToken: cancellationToken)
                                   .ConfigureAwait(false))
                {
                    answer.Append(update.Text);
                    if (update.FinishReason is { } reason)
                        termination = reason;

                    if (HasToolCall(update.Contents))
                        toolEngaged = true;
                }

                // A stream can end without throwing once the token is cancelled. This check keeps
                // a cancelled turn from being validated, saved or returned.
                cancellationToken.ThrowIfCancellationRequested();

                // Pausing is read from the approval scope after the stream ends, because the run
                // records handoffs and deferred calls there.
                var paused = approvals?.Handoff is not null || approvals?.Deferred.Count > 0;

                //
                // A turn cut off at the output limit is reported rather than returned as an answer.
                // A turn that pauses for a handoff or deferred calls is not checked.
                //
                if (!paused && termination == ChatFinishReason.Length)
                    throw new AgentTruncatedException(
                        TruncatedMessage(registration.Definition.LlmRoute, answer.Length));

                if (registration.Output is { } output && !paused)
                {
                    var problem = output.Validate(answer.ToString(), out var problems);
                    if (problem is not null)
                    {
                        answer.Clear().Append(problem);
                    }
                    else
                    {
                        var budget = registration.Definition.MaxIterations;
                        // With a usage tracker in scope, the iteration budget is shared through
                        // it. Otherwise only this turn's local counter is checked.
                        var canRetry = AgentRunScope.Usage is { } usage
                            ? usage.TryBeginIteration(budget)
                            : ++iterations <= budget;
                        // A retry sends only the correction message, so it needs a session that
                        // carries the rejected answer. Without one there is nothing to retry
                        // against.
                        if (!canRetry || session is null)
                            throw new AgentOutputException(
                                $"No answer was a valid instance of {output.ModelName} within MAX_ITERATIONS: {string.Join(" ", problems)}");

                        // The session already holds the rejected answer, so the next round's input
                        // is only the correction. The answer buffer and finish reason start over.
                        input = new[] { OutputRetryMessage(output, problems) };
                        answer.Clear();
                        termination = null;
                        continue;
                    }
                }

                break;
            }

            // A handoff is checked before a suspension, so a turn with both is raised as a
            // handoff.
            if (approvals?.Handoff is { } handoff)
            {
                //
                // A pause crosses a boundary, so unlike a completed turn it is saved before the
                // handoff is raised.
                //
                if (sessionId is not null && session is not null)
                    await SaveAsync(agent, registration, memoryKey, envelope.Principal, sessionId, session)
                        .ConfigureAwait(false);
                throw new AgentHandoffException(handoff, answer.ToString());
            }

            if (approvals is { CanSuspend: true } && session is not null && approvals.Deferred.Count > 0)
            {
                //
                // The session is serialised without the turn's token, so a cancellation after
                // the run cannot lose the suspension.
                //
                var suspendedState = await agent.SerializeSessionAsync(session, null, CancellationToken.None).ConfigureAwait(false);
                // Clone detaches the serialized state from its source JSON document, so it stays
                // usable after the document is released.
                throw new AgentSuspendedException(suspendedState.Clone(), approvals.Deferred, answer.ToString());
            }

            //
            // A fresh turn that neither answered nor called a tool must not look like an agent
            // that had nothing to say.
            //
            if (approvals?.ResumeState is null && !toolEngaged && IsBlank(answer))
                throw new AgentEmptyResponseException(
                    $"The model finished without an answer and without calling a tool. If it is a " +
                    $"reasoning model, raise MAX_TOKENS on the LLM connector '{registration.Definition.LlmRoute}'.");

            if (sessionId is not null && session is not null)
            {
                //
                // Every function call and result of the run is already in the session history.
                //
                await SaveAsync(agent, registration, memoryKey, envelope.Principal, sessionId, session)
                    .ConfigureAwait(false);
            }

            return answer.ToString();
        }

        //
        // Loads a stored session, or creates a fresh one when none is stored or it cannot be read.
        // The agent whose limits apply is the one the current run scope names, falling back to the
        // memory key.
        //
        async Task<AgentSession> ResumeAsync(AIAgent agent, string memoryKey, string principal, string sessionId,
                                             CancellationToken cancellationToken)
        {
            // Limits come from the agent at the end of the current scope's path, so a shared
            // memory key is trimmed by the running agent's limit.
            var task = AgentRunScope.Current?.Path[^1] ?? memoryKey;

            // A session is found only when memory key, principal and session id all match.
            if (_sessions.TryGet(memoryKey, principal, sessionId, out var state))
            {
                try
                {
                    var resumed = await agent.DeserializeSessionAsync(state, null, cancellationToken).ConfigureAwait(false);

                    //
                    // A stored session written under a larger limit still arrives whole;
                    // MAX_HISTORY_TOKENS bounds what this turn is offered.
                    //
                    if (_registry.TryGet(task, out var registration))
                        TrimHistoryTokens(resumed, registration.Definition.MaxHistoryTokens);

                    return resumed;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    //
                    // A stored session this revision can no longer read must not wedge the agent:
                    // the turn still runs, it merely has no working memory. Forgetting the key means
                    // the next save replaces the unreadable value instead of this lookup failing on
                    // it again.
                    //
                    Log.Warning(exception, "Agent {Agent} could not resume session {SessionId}; starting it fresh",
                        task, sessionId);
                    // Clearing happens only after a read failure other than cancellation. A
                    // cancelled resume leaves the stored value in place.
                    _sessions.Clear(memoryKey, principal, sessionId);
                }
            }

            return await agent.CreateSessionAsync(cancellationToken).ConfigureAwait(false);
        }

        internal static string TruncatedMessage(string llmRoute, int answerLength)
        {
            // The length is in characters of streamed text. Zero means the limit was spent before
            // any text, which is given its own message.
            if (answerLength != 0)
                return "The model reached its output limit (MAX_TOKENS) mid-answer; the " +
                       $"{answerLength} characters it wrote are incomplete and were not returned. " +
                       $"Raise MAX_TOKENS on the LLM connector '{llmRoute}'.";

            return "The model reached its output limit (MAX_TOKENS) before writing any answer; " +
                   "a reasoning model can spend the whole limit on thinking. Raise MAX_TOKENS on the " +
                   $"LLM connector '{llmRoute}'.";
        }

        static bool HasToolCall(IList<AIContent> contents)
        {
            foreach (var content in contents)
                if (content is FunctionCallContent)
                    return true;

            return false;
        }

        static bool IsBlank(StringBuilder text)
        {
            // Chunks are checked in place, so the whole answer is never copied into a string.
            foreach (var chunk in text.GetChunks())
                if (!chunk.Span.IsWhiteSpace())
                    return false;

            return true;
        }

        //
        // An agent keeps its memory under its own name unless it declares a shared store, in
        // which case every agent naming that store reads and writes the same memory.
        //
        internal static string MemoryKey(AgentRegistration registration, string agentName)
        {
            var store = registration.Definition.SharedMemoryStore;
            return store is null ? agentName : SharedMemoryKey(store);
        }

        /// <summary>
        /// A memory handle on the envelope takes precedence over both the agent's own name and its
        /// shared store.
        /// </summary>
        internal static string MemoryKey(AgentRegistration registration, string agentName, AgentEnvelope envelope)
            => envelope.MemoryHandle ?? MemoryKey(registration, agentName);

        /// <summary>
        /// The "shared:" prefix keeps a store name from colliding with an agent name used as a key.
        /// </summary>
        internal static string SharedMemoryKey(string store) => "shared:" + store;

        //
        // Prepares a suspended session for its resume. The last assistant message that holds one
        // of the deferred calls opened the suspension; its calls that were not answered later are
        // returned for replay, and they and their results are struck from the history from that
        // message onward.
        //
        internal static IReadOnlyList<AgentDeferredCall> PrepareResume(
            AgentSession session, IReadOnlyList<AgentDeferredCall> deferred)
        {
            ArgumentNullException.ThrowIfNull(session);
            ArgumentNullException.ThrowIfNull(deferred);

            // Without an in-memory history nothing can be struck, so the deferred calls are
            // replayed as given.
            if (!session.TryGetInMemoryChatHistory(out var history) || history is null)
                return deferred;

            var deferredById = new Dictionary<string, AgentDeferredCall>(StringComparer.Ordinal);
            foreach (var call in deferred)
                deferredById[call.CallId] = call;

            // The opening message is the last assistant message holding any deferred call id.
            // Earlier messages with the same ids are left alone, and ids are compared ordinally.
            var opening = history.FindLastIndex(message =>
                message.Role == ChatRole.Assistant
                && message.Contents.Any(content => content is FunctionCallContent call
                    && deferredById.ContainsKey(call.CallId)));

            // No assistant message holds a deferred call, so the history is left untouched.
            if (opening < 0)
                return deferred;

            //
            // Results recorded after the opening message, for calls that are not deferred.
            //
            var answered = new HashSet<string>(StringComparer.Ordinal);
            // Only results after the opening message count, and results for deferred ids are never
            // counted. A deferred call is therefore always replayed, even if a result for it was
            // recorded.
            for (var index = opening + 1; index < history.Count; index++)
                foreach (var content in history[index].Contents)
                    if (content is FunctionResultContent result && !deferredById.ContainsKey(result.CallId))
                        answered.Add(result.CallId);

            //
            // The opening message's unanswered calls, in recorded order; a deferred call keeps what
            // was recorded for it.
            //
            var replay = new List<AgentDeferredCall>();
            var replayIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var content in history[opening].Contents)
            {
                if (content is FunctionCallContent call
                    && !answered.Contains(call.CallId))
                {
                    replayIds.Add(call.CallId);
                    // A deferred call keeps its recorded entry. Any other unanswered call from the
                    // opening message is rebuilt from the recorded call, with its arguments copied
                    // into a fresh ordinal dictionary (empty when the call had none) and null in
                    // the last position. Replay order follows the opening message's contents.
                    replay.Add(deferredById.TryGetValue(call.CallId, out var recorded)
                        ? recorded
                        : new AgentDeferredCall(
                            call.CallId,
                            call.Name,
                            new Dictionary<string, object?>(call.Arguments ?? new Dictionary<string, object?>(),
                                                            StringComparer.Ordinal),
                            null));
                }
            }

            var cleaned = new List<ChatMessage>(history.Count);
            for (var index = 0; index < history.Count; index++)
            {
                var message = history[index];

                if (index < opening)
                {
                    cleaned.Add(message);
                    continue;
                }

                // From the opening message onward, every call and result for a replayed id is
                // removed, so the replay can add them back without duplicates. A message left with
                // no contents is dropped entirely.
                var contents = message.Contents
                    .Where(content => content switch
                    {
                        FunctionCallContent call => !replayIds.Contains(call.CallId),
                        FunctionResultContent result => !replayIds.Contains(result.CallId),
                        _ => true
                    })
                    .ToList();

                if (contents.Count > 0)
                {
                    // This replaces the contents of the message instance that is already in the
                    // history.
                    message.Contents = contents;
                    cleaned.Add(message);
                }
            }

            session.SetInMemoryChatHistory(cleaned);
            return replay;
        }

        internal static ChatMessage OutputRetryMessage(AgentOutputSchema output, IReadOnlyList<string> problems)
            => new ChatMessage(ChatRole.User,
                $"Your answer is not a valid instance of {output.ModelName}: {string.Join(" ", problems)} " +
                "Answer again with only the JSON object.");

        internal static ChatMessage UserMessage(AgentEnvelope envelope)
        {
            // With no parts, the message is plain text.
            if (envelope.Parts.Count == 0)
                return new ChatMessage(ChatRole.User, envelope.Payload);

            // The payload text comes first, followed by one data item per part in envelope order.
            var contents = new List<AIContent>(envelope.Parts.Count + 1) { new TextContent(envelope.Payload) };
            foreach (var part in envelope.Parts)
                contents.Add(new DataContent(part.Data, part.MediaType) { Name = part.Name });

            return new ChatMessage(ChatRole.User, contents);
        }

        /// <summary>
        /// Memory is off only for the exact, case-sensitive value "none". An empty or missing
        /// session id also turns memory off.
        /// </summary>
        static bool UsesMemory(AgentRegistration registration, AgentEnvelope envelope)
            => !string.IsNullOrEmpty(envelope.SessionId)
               && !string.Equals(registration.Definition.Memory, "none", StringComparison.Ordinal);

        async Task SaveAsync(
            AIAgent agent,
            AgentRegistration registration,
            string memoryKey,
            string principal,
            string sessionId,
            AgentSession session)
        {
            var agentName = registration.Name;
            try
            {
                //
                // Bound the history before it becomes the stored point of resume.
                //
                TrimHistory(session, _maxHistoryMessages);

                // Attachments are replaced after the count trim and before the token trim. The
                // token trim therefore measures the short notes, not the attachments.
                ReplaceAttachmentsWithNotes(session);

                TrimHistoryTokens(session, registration.Definition.MaxHistoryTokens);

                // The trimmed session is what gets stored, so the next resume starts from the
                // bounded history.
                var element = await agent.SerializeSessionAsync(session).ConfigureAwait(false);

                // The check runs against the registration captured for this turn. A re-registered
                // agent does not keep memory written under its earlier definition.
                _sessions.Put(memoryKey, principal, sessionId, element,
                    //
                    // Kept only while the agent is still registered as it was when the turn ran.
                    //
                    () => _registry.TryGet(agentName, out var current) && ReferenceEquals(current, registration));
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Agent {Agent} could not keep working memory for session {SessionId}",
                    agentName, sessionId);
            }
        }


        //
        // The session is stored whole, tools and host services are re-supplied on resume.
        // Cutting at a user boundary keeps a tool call together with its result, which a
        // provider rejects when the pair is split.
        //
        internal static void TrimHistory(AgentSession session, int maxMessages)
        {
            if (!session.TryGetInMemoryChatHistory(out var history) || history is null
                || history.Count <= maxMessages)
                return;

            // Example: 50 messages with a limit of 40 start the cut at index 10, then move forward
            // to the first user message. With no user message at or after that point, the history
            // is emptied.
            var cut = history.Count - maxMessages;
            while (cut < history.Count && history[cut].Role != ChatRole.User)
                cut++;

            session.SetInMemoryChatHistory(cut < history.Count
                ? history.GetRange(cut, history.Count - cut)
                : new List<ChatMessage>());
        }

        //
        // Token-bound the history before it is offered to the model.
        //
        // Cut at a user boundary like the count trim above, so a tool call and its results
        // are never split. The newest user message is always kept: a turn needs to see what
        // it was asked, and a single oversized result must not empty the history entirely.
        //
        internal static void TrimHistoryTokens(AgentSession session, int maxTokens)
        {
            // A limit of zero or below turns token trimming off.
            if (maxTokens <= 0
                || !session.TryGetInMemoryChatHistory(out var history) || history is null
                || history.Count == 0)
                return;

            var estimates = new int[history.Count];
            // The total is summed as a long, so many large estimates cannot overflow.
            long total = 0;
            for (var index = 0; index < history.Count; index++)
            {
                estimates[index] = EstimateTokens(history[index]);
                total += estimates[index];
            }

            if (total <= maxTokens)
                return;

            // If there is no user message, lastUser is -1 and nothing is cut.
            var lastUser = history.FindLastIndex(message => message.Role == ChatRole.User);
            var cut = 0;
            // Example: estimates 10, 30, 20, 5, 40 for roles user, assistant, tool, user,
            // assistant, with a limit of 60 (total 105). Dropping index 0 leaves 95. The loop then
            // skips to the user message at index 3, leaving 45, so the history becomes indexes 3
            // and 4.
            while (total > maxTokens && cut < lastUser)
            {
                total -= estimates[cut];
                cut++;

                //
                // Advance to the next user turn rather than stopping mid-exchange, so the
                // tool calls keep the history they were made against.
                //
                while (cut < lastUser && history[cut].Role != ChatRole.User)
                {
                    total -= estimates[cut];
                    cut++;
                }
            }

            // Cutting stops at the last user message, so it and everything after it stay even when
            // they alone exceed the limit.
            if (cut > 0)
                session.SetInMemoryChatHistory(history.GetRange(cut, history.Count - cut));
        }

        //
        // Attachments are not kept in a saved conversation; each is replaced by a short note
        // naming its media type.
        //
        internal static void ReplaceAttachmentsWithNotes(AgentSession session)
        {
            if (!session.TryGetInMemoryChatHistory(out var history) || history is null)
                return;

            foreach (var message in history)
                for (var index = 0; index < message.Contents.Count; index++)
                    if (message.Contents[index] is DataContent part)
                        message.Contents[index] = new TextContent(
                            $"\n[{part.MediaType} attachment, not kept in this conversation]");
        }

        //
        // A character estimate, not a tokenizer: roughly four characters a token, with tool
        // arguments and results weighed in full.
        //
        internal static int EstimateTokens(ChatMessage message)
        {
            long length = 0;
            foreach (var content in message.Contents)
                length += content switch
                {
                    TextContent text => text.Text?.Length ?? 0,
                    FunctionCallContent call => (call.Name?.Length ?? 0) +
                        (call.Arguments is null ? 0 : JsonSerializer.Serialize(call.Arguments).Length),
                    FunctionResultContent result => result.Result?.ToString()?.Length ?? 0,
                    _ => 16
                };

            // Example: 100 characters of text estimate to 100 / 4 + 4 = 29 tokens. Any other
            // content kind counts as 16 characters. The result is clamped to int.MaxValue.
            return (int)Math.Min(int.MaxValue, length / 4 + 4);
        }
    }
}
