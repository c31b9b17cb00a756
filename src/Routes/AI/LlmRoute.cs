/*
 * Runs prompts through a chat client that can be rebuilt, and returns each outcome as a JSON
 * string instead of throwing. Prompts arrive from triggers, stored payloads or named events, and
 * each path funnels into GenerateAsync. Triggers and stored payloads also publish the JSON result
 * to a topic. StartAsync and StopAsync bracket the route's life: start subscribes to secret and
 * environment changes, and stop unsubscribes, drops all conversation histories and invalidates the
 * client. Per-session histories are shared across calls, and each history list is locked while it
 * is copied or changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using Newtonsoft.Json;
using TalroTix.Agents.Runtime;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.AI;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Logger = TalroTix.Station.Logger;

namespace TalroTix.Routes.AI
{
    public sealed class LlmRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
    {
        /// <summary>
        /// When no factory is given, the constructor builds one from the configured provider and
        /// MaxTokens.
        /// </summary>
        private readonly Func<IChatClient> _clientFactory;
        /// <summary>
        /// Lets StartAsync and StopAsync skip repeat calls, so the environment handlers are added
        /// and removed only once.
        /// </summary>
        private bool _isRunning;

        // All calls go through the ReloadableChatClient so the API key can be
        // rotated without rebuilding the route; invalidated on lifecycle change
        // and on credential change.
        private readonly ReloadableChatClient _client;

        /// <summary>
        /// Events keyed by name with case-sensitive matching; TriggerAsync also reads this map to
        /// resolve a mapping's destination topic.
        /// </summary>
        private readonly ConcurrentDictionary<string, DatabaseEvent> _events =
            new ConcurrentDictionary<string, DatabaseEvent>(StringComparer.Ordinal);

        /// <summary>
        /// One message list per session id; the list object itself is the lock for reads and writes
        /// of that session.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<ChatMessage>> _conversationHistories =
            new ConcurrentDictionary<string, List<ChatMessage>>(StringComparer.Ordinal);

        /// <summary>
        /// An even cap, so trimming removes whole user/assistant pairs and keeps at most 25 turns.
        /// </summary>
        private const int MaxHistoryMessages = 50;

        /// <summary>Lifecycle and call accounting surfaced by ROUTE STATUS.</summary>
        public RouteStatus Status { get; } = new RouteStatus(20);

        public LlmRoute(
            LlmRouteConfig config,
            string name,
            Func<IChatClient> clientFactory = null)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            _clientFactory = clientFactory
                             ?? (() => ChatClientFactory.Create(config.Provider, config.MaxTokens));
            _client = new ReloadableChatClient(_clientFactory);
        }

        /// <summary>
        /// Builds the same "SECRET:name" form that ApiKeySetting uses; for a secret named KEY1 it
        /// compares "SECRET:KEY1".
        /// </summary>
        private void OnSecretChanged(string name) => InvalidateIfKeyUses($"SECRET:{name}");

        private void OnEnvChanged(string name) => InvalidateIfKeyUses($"ENV:{name}");

        /// <summary>
        /// Changes to settings the API key does not reference are ignored, and the comparison
        /// ignores case; the log call is not awaited.
        /// </summary>
        private void InvalidateIfKeyUses(string reference)
        {
            if (!string.Equals(Config.Provider.ApiKeySetting, reference, StringComparison.OrdinalIgnoreCase))
                return;
            _client.Invalidate();
            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                nameof(LlmRoute),
                "ApiKey",
                $"LLM route '{Name}': {reference} changed, provider client will be rebuilt on next call.");
        }

        public string Name { get; }

        public LlmRouteConfig Config { get; }

        internal IChatClient ChatClient => _client;

        public bool IsRunning => _isRunning;

        /// <summary>
        /// Fires with the route name when this route starts or stops, so
        /// subscribers can reload instead of holding a set-once cached LLM client.
        /// </summary>
        public static event Action<string> ConfigChanged;

        /// <summary>
        /// Repeat calls on a running route return at once, so handlers are never subscribed twice.
        /// </summary>
        public Task StartAsync()
        {
            if (_isRunning) return Task.CompletedTask;

            _isRunning = true;
            Status.RecordConnected();
            EnvManager.SecretChanged += OnSecretChanged;
            EnvManager.EnvChanged += OnEnvChanged;

            // Only a warning is logged; MCP routes have no effect on how the route runs.
            if (Config.McpRoutes.Count > 0)
            {
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    nameof(LlmRoute),
                    nameof(StartAsync),
                    $"Route '{Name}' sets MCP_ROUTES but TYPE LLM does not carry tool use in this release — the setting is ignored. Agents get tools through ADD TOOL.");
            }

            // Subscribers are told before the start log is written, so they can pick up the route
            // at once.
            ConfigChanged?.Invoke(Name);

            return Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                nameof(LlmRoute),
                nameof(StartAsync),
                $"LLM route '{Name}' started with provider '{Config.Provider.Provider}' " +
                $"model '{Config.Provider.Model}'.");
        }

        public Task StopAsync()
        {
            if (!_isRunning) return Task.CompletedTask;

            // StopAsync also discards every session history, so a restarted route begins all
            // conversations empty.
            _isRunning = false;
            Status.RecordDisconnected();
            EnvManager.SecretChanged -= OnSecretChanged;
            EnvManager.EnvChanged -= OnEnvChanged;
            _conversationHistories.Clear();
            _client.Invalidate();

            ConfigChanged?.Invoke(Name);

            return Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                nameof(LlmRoute),
                nameof(StopAsync),
                $"LLM route '{Name}' stopped.");
        }

        /// <summary>
        /// Generates a response from the configured backend.
        /// </summary>
        /// <param name="prompt">User prompt.</param>
        /// <param name="systemPrompt">System prompt (overrides config).</param>
        /// <param name="sessionId">Conversation id.</param>
        /// <param name="useHistory">When true, prior turns are sent and the new
        /// pair is appended to the per-session history.</param>
        /// <param name="ct">Cancellation token.</param>
        public async Task<string> GenerateAsync(
            string prompt,
            string systemPrompt,
            string sessionId,
            bool useHistory,
            CancellationToken ct)
        {
            // GenerateAsync does not check IsRunning; it calls the client whether or not the route
            // is started.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var messages = new List<ChatMessage>();

                // The history is copied under its lock, so a concurrent save cannot change the
                // list while it is being read; later saves do not affect this request.
                if (useHistory && _conversationHistories.TryGetValue(sessionId, out var history))
                {
                    lock (history)
                    {
                        messages.AddRange(history);
                    }
                }

                // The new prompt goes after the earlier turns but is not saved yet; it enters the
                // history only after a successful reply, so a failed call leaves the history as it
                // was.
                messages.Add(new ChatMessage(ChatRole.User, prompt));

                // A null or empty argument falls back to the configured system prompt.
                var effectiveSystemPrompt = string.IsNullOrEmpty(systemPrompt)
                    ? Config.SystemPrompt
                    : systemPrompt;

                // A null Temperature stays null, so the provider keeps its own default; otherwise
                // the double is narrowed to float.
                var options = new ChatOptions
                {
                    Temperature = Config.Temperature is null ? null : (float)Config.Temperature.Value,
                    MaxOutputTokens = Config.MaxTokens
                };
                // Instructions are left unset when neither prompt has text.
                if (!string.IsNullOrEmpty(effectiveSystemPrompt))
                {
                    options.Instructions = effectiveSystemPrompt;
                }

                // ToChatResponseAsync drives the stream to completion and rebuilds
                // the complete response, so every backend is consumed as a stream.
                var response =
                    await _client.GetStreamingResponseAsync(messages, options, ct)
                                 .ToChatResponseAsync(ct).ConfigureAwait(false);

                // A reply with no text is recorded and returned as an empty string.
                var responseText = response.Text ?? string.Empty;
                var historyMessageCount = 0;

                if (useHistory)
                {
                    var userChatMessage = new ChatMessage(ChatRole.User, prompt);
                    var assistantChatMessage = new ChatMessage(ChatRole.Assistant, responseText);
                    // The count is the history size after trimming, so it never exceeds 50.
                    historyMessageCount = SaveConversationHistory(sessionId, userChatMessage, assistantChatMessage);
                }

                stopwatch.Stop();
                Status.RecordSuccess();

                // The success shape includes sessionId and history details; the timestamp is UTC
                // with milliseconds.
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    model = Config.Provider.Model,
                    route = Name,
                    sessionId,
                    prompt,
                    response = responseText,
                    historyEnabled = useHistory,
                    historyMessageCount,
                    durationMs = stopwatch.ElapsedMilliseconds,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, becomes a success=false JSON result, so
                // callers get a string and no thrown error.
                stopwatch.Stop();
                Status.RecordError(ex);
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    nameof(LlmRoute),
                    nameof(GenerateAsync),
                    $"Error generating response for route '{Name}': {ex.Message}")
                    .ConfigureAwait(false);

                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    model = Config.Provider.Model,
                    route = Name,
                    prompt,
                    error = ex.Message,
                    durationMs = stopwatch.ElapsedMilliseconds,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
        }

        /// <summary>
        /// The next call for this session with history on starts from an empty conversation.
        /// </summary>
        public void ClearHistory(string sessionId)
        {
            _conversationHistories.TryRemove(sessionId, out _);
        }

        // ITriggerableRoute
        /// <summary>
        /// Prompt via mapping: generates the response and publishes it to the
        /// registered destination topic (default '&lt;route&gt;/llm/response').
        /// The 'chat' mapping enables history by default. A JSON payload may carry
        /// 'prompt' and 'use_history'; a non-JSON payload is the prompt itself.
        /// </summary>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            // A null payload becomes the empty string, and that is used as the prompt.
            payload = payload ?? "";
            var prompt = payload;
            // "chat" turns history on by default. A JSON object without use_history keeps
            // that default.
            var useHistory = string.Equals(mappingName, "chat", StringComparison.OrdinalIgnoreCase);
            try
            {
                // A plain-text payload such as hello throws JsonException and stays the prompt; a
                // payload that deserializes to null keeps the defaults.
                var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                if (data != null)
                {
                    // A JSON object without prompt sends its own JSON text as the prompt.
                    prompt = data.GetValueOrDefault("prompt", payload)?.ToString() ?? payload;
                    // A bool true or the string "true" in any case turns history on; any other
                    // value, such as 1 or "yes", turns it off.
                    useHistory = data.GetValueOrDefault("use_history", useHistory)
                                     ?.ToString()?.ToLowerInvariant() == "true";
                }
            }
            catch (JsonException)
            {
                // Not JSON — the raw payload is the prompt.
            }

            // Every trigger uses the "default" session, so all chat triggers share one history.
            var result = await GenerateAsync(prompt, null, "default", useHistory, CancellationToken.None)
                               .ConfigureAwait(false);
            // Uses the destination registered for this mapping, or falls back to the route's
            // response topic.
            var destination = AiTriggerSupport.DestinationTopic(_events, mappingName)
                              ?? $"{Name}/llm/response";
            StationRuntime.SendPublishOfTopic(destination, result ?? "", nameof(LlmRoute), 0, false);
        }

        // IStorableRoute: the routed payload is the prompt; the generated
        // response goes out on the route's own topic.
        public void Store(
            string targetName,
            string payload,
            Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            // The task is discarded, so Store returns before the reply is generated or published.
            _ = StoreAsync(targetName, payload, fields);
        }

        public async Task StoreAsync(
            string targetName,
            string payload,
            Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            // Only a targetName of exactly "chat" turns history on; this check is case-sensitive,
            // unlike the one in TriggerAsync.
            var result = await GenerateAsync(payload, null, "default", targetName == "chat", CancellationToken.None)
                               .ConfigureAwait(false);
            // Always publishes to the route's own response topic; a mapping destination is not
            // looked up here.
            StationRuntime.SendPublishOfTopic($"{Name}/llm/response", result, "LlmRoute", 0, false);
        }

        // IEventBasedRoute
        public Task ExecuteEventAsync(
            string eventName,
            Dictionary<string, object> parameters = null)
        {
            // An unknown event name does nothing and completes at once.
            if (!_events.TryGetValue(eventName, out var dbEvent))
                return Task.CompletedTask;

            // A prompt parameter overrides the event's Query; a missing or null prompt value falls
            // back to the Query.
            var prompt = parameters?.GetValueOrDefault("prompt", dbEvent.Query)?.ToString()
                         ?? dbEvent.Query;

            // Runs without history, and the JSON result is not published anywhere.
            return GenerateAsync(prompt, null, "default", false, CancellationToken.None);
        }

        /// <summary>
        /// Returns the live values of the concurrent map, not a copy.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

        public void AddEvent(DatabaseEvent dbEvent)
        {
            // Adding an event with an existing name replaces the earlier one.
            _events[dbEvent.Name] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            _events.TryRemove(eventName, out _);
        }

        private int SaveConversationHistory(
            string sessionId,
            ChatMessage userMessage,
            ChatMessage assistantMessage)
        {
            // GetOrAdd creates the list on the first save for a session, and the same list is then
            // reused.
            var history = _conversationHistories.GetOrAdd(
                sessionId,
                _ => new List<ChatMessage>());

            lock (history)
            {
                history.Add(userMessage);
                history.Add(assistantMessage);

                // Oldest messages go first; for example, 50 stored plus 2 new makes 52, so the 2
                // oldest are removed, leaving 50.
                if (history.Count > MaxHistoryMessages)
                {
                    var removeCount = history.Count - MaxHistoryMessages;
                    history.RemoveRange(0, removeCount);
                }

                // The count is read inside the lock, so it matches the list this save left.
                return history.Count;
            }
        }
    }
}
