using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Agents;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;
using TalroTix.Agents.Runtime;
using TalroTix.Agents.Runtime.Middleware;
using TalroTix.Agents.ToolSurface;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using TalroTix.Agents.ToolSurface.BrokerTools;

namespace TalroTix.Routes.AI;

/// <summary>
/// A TYPE=AGENT route: the agent's definition comes from the route, while its running registration
/// lives in the shared <see cref="AgentRegistry"/>.
///
/// <para>The route is reached in two ways: as an <see cref="ITriggerableRoute"/> through rule bindings,
/// and through its declared events for the agent's own topics - task requests on
/// <c>calrorel/agent/{Name}/task/{taskId}/request</c>, session asks on
/// <c>{InteractionTopic}/{session}/ask</c>, and the matching /cancel topics. Each request becomes a root
/// envelope queued on the shared dispatcher; cancels reach the dispatcher's cancel hook.</para>
///
/// <para>Registration resolves the agent's LLM connector route, builds its tool surface and delegation
/// tools, and re-registers when that connector's configuration changes.</para>
/// </summary>
public sealed class AgentDefinitionAdapter : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute
{
    /// <summary>
    /// Event names declared by this route for its topics.
    /// </summary>
    internal const string TaskRequestEventName = "_task_request";
    internal const string SessionAskEventName = "_session_ask";
    internal const string SessionCancelEventName = "_session_cancel";
    internal const string TaskCancelEventName = "_task_cancel";

    /// <summary>Used when the definition has no system prompt.</summary>
    private const string DefaultSystemPrompt = "You are a helpful autonomous agent.";

    /// <summary>
    /// The process-wide registry, runner, dispatcher and transport shared by all agent routes.
    /// </summary>
    internal static readonly AgentRegistry SharedRegistry = new();
    /// <summary>
    /// A 40-second cap on each model call applies to every hosted agent, since they all share this
    /// runner.
    /// </summary>
    private static readonly RegistryAgentRunner SharedRunner = new(SharedRegistry, log: null, modelCallTimeoutSeconds: 40);
    /// <summary>
    /// The dispatcher's limiter is the one the transport below uses, so delegated runs count
    /// against the same per-agent limits.
    /// </summary>
    internal static readonly AgentDispatcher SharedDispatcher = new(SharedRunner, identityGuard: null, securityLog: null, pricingFor: SharedRegistry.PricingFor);

    /// <summary>
    /// In-process transport on the shared registry and dispatcher, used for delegation between hosted agents.
    /// </summary>
    private static readonly LocalAgentTransport SharedTransport = new(
        SharedRunner,
        SharedRegistry.IsRegistered,
        SharedDispatcher.Limiter,
        pricingFor: SharedRegistry.PricingFor);

    private readonly AgentRegistry _registry;
    private readonly AgentDispatcher _dispatcher;
    private readonly IAgentTransport _transport;
    private readonly Func<string, string?> _callerPrincipal;
    private readonly BrokerDelegationCheck _delegationCheck = new();
    private bool _isRunning;
    private bool _boundToLlm;
    /// <summary>
    /// Ordinal keys: event names must match exactly when dispatched.
    /// </summary>
    private readonly ConcurrentDictionary<string, DatabaseEvent> _events = new(StringComparer.Ordinal);
    private readonly object _lifecycleLock = new();

    /// <summary>
    /// The constructor argument is passed to RouteStatus as given.
    /// </summary>
    public RouteStatus Status { get; } = new(20);

    /// <summary>Production wiring: the shared registry, dispatcher and transport.</summary>
    public AgentDefinitionAdapter(RouteProvider route)
        : this(route, SharedRegistry, SharedDispatcher, SharedTransport)
    {
    }

    /// <summary>
    /// Registry, dispatcher and transport are injectable. callerPrincipal maps a client id to its
    /// authenticated user; when null, the session lookup is used.
    /// </summary>
    internal AgentDefinitionAdapter(
        RouteProvider route,
        AgentRegistry registry,
        AgentDispatcher dispatcher,
        IAgentTransport transport,
        Func<string, string?>? callerPrincipal = null)
    {
        ArgumentNullException.ThrowIfNull(route);
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _callerPrincipal = callerPrincipal ?? SessionPrincipal;
        Definition = AgentDefinition.FromRoute(route);
        Name = Definition.Name;
    }

    public string Name { get; }

    /// <summary>Definition snapshotted at construction.</summary>
    public AgentDefinition Definition { get; }

    /// <summary>True between a successful registration and StopAsync.</summary>
    internal bool IsRunning => _isRunning;

    /// <summary>
    /// The topic filter this agent subscribes for task requests.
    /// </summary>
    public static string TaskRequestTopic(string agentName)
        => AgentTopics.Request(agentName, "+");

    public Task StartAsync()
    {
        lock (_lifecycleLock)
        {
            // Repeated starts are no-ops, so the LLM handler is not subscribed twice and the agent
            // is not registered twice.
            if (_isRunning)
            {
                return Task.CompletedTask;
            }
            // Load working memory before the agent becomes invokable.
            LoadWorkingMemory();
            // Re-register when the LLM connector's configuration changes.
            if (!_boundToLlm)
            {
                // The handler is subscribed even if registration below fails. A later connector
                // change can then bring the agent up.
                LlmRoute.ConfigChanged += OnLlmConfigChanged;
                _boundToLlm = true;
            }
            // Does not throw. A failed start leaves _isRunning false and records the error in
            // Status.
            RegisterOrReportError("Start");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads the shared working memory once per process; a failure leaves agents without it.
    /// </summary>
    private static void LoadWorkingMemory()
    {
        if (AgentSessionStore.Shared.IsLoaded)
        {
            return;
        }
        try
        {
            AgentSessionStore.Shared.EnsureLoaded(StationRuntime.ConfigPathAgentMemory);
        }
        catch (Exception e)
        {
            Serilog.Log.Warning(e, "Agent working memory could not be loaded; agents start without it");
        }
    }

    public Task StopAsync()
    {
        lock (_lifecycleLock)
        {
            // Unsubscribe before marking stopped, so a config change arriving later cannot
            // re-register a stopped agent.
            if (_boundToLlm)
            {
                LlmRoute.ConfigChanged -= OnLlmConfigChanged;
                _boundToLlm = false;
            }
            MarkStopped();
        }
        // Outside the lock: cancelling in-flight work must not hold the lifecycle lock.
        _dispatcher.CancelAgent(Name);
        return Task.CompletedTask;
    }

    /// <summary>
    /// ITriggerableRoute: invocation from a rule binding. Requires the agent to be running.
    /// </summary>
    public Task TriggerAsync(string topic, string payload, string mappingName)
        => TriggerCoreAsync(topic, payload, mappingName, clientId: null);

    /// <summary>
    /// Shared entry point for rule triggers and topic events. clientId is the publishing
    /// connection; the agent's own /request publishes are ignored.
    /// </summary>
    internal Task TriggerCoreAsync(string topic, string payload, string mappingName, string? clientId)
    {
        // Reads the flag without the lock. A trigger racing a stop may still enqueue one task.
        if (!_isRunning)
        {
            throw new InvalidOperationException($"Agent '{Name}' is not running.");
        }
        // The agent's own stream publisher echoes /request frames onto the bus. Without this
        // check, each task would be queued a second time.
        if (IsOwnBusRequestPublish(Name, topic, clientId))
        {
            return Task.CompletedTask;
        }

        // A session ask uses its session id as the task id. A later /cancel on that session
        // therefore reaches the running task.
        var taskId = ResolveTaskId(topic);
        var ask = AgentAskPayload.Parse(payload);
        var definition = Definition;
        var deadlineUtc = DateTime.UtcNow.Add(definition.TaskTimeout);

        var rootEnvelope = AgentEnvelope.Root(
            agentName: Name,
            taskId: taskId,
            reason: string.IsNullOrEmpty(topic) ? "route:" + Name : "topic:" + topic,
            principal: ResolvePrincipal(clientId),
            budget: BudgetRef.ForTree(definition.MaxTokens, deadlineUtc),
            deadlineUtc: deadlineUtc,
            payload: ask.Text,
            maxHops: definition.MaxChainDepth,
            sessionId: ResolveSessionId(topic, ask),
            parts: ask.Parts) with { ReadOnly = ask.ReadOnly };

        // The return value is ignored, so a full queue drops the request silently from this
        // caller's view.
        _dispatcher.TryEnqueue(Name, rootEnvelope, ResolveReplyTopic(topic, taskId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Dispatch entry for the events this route declares. Context parameters (source_topic, payload,
    /// client_id) are read from the parameters; cancel events go to <see cref="CancelAsync"/>.
    /// </summary>
    public Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
    {
        // Only declared events dispatch. An event removed with RemoveEvent throws here even if its
        // topic still arrives.
        if (!_events.ContainsKey(eventName))
        {
            throw new KeyNotFoundException($"Event '{eventName}' is not registered.");
        }
        if (string.Equals(eventName, SessionCancelEventName, StringComparison.Ordinal) ||
            string.Equals(eventName, TaskCancelEventName, StringComparison.Ordinal))
        {
            return CancelAsync(
                ReadParameter(parameters, "source_topic"),
                ReadParameter(parameters, "client_id"));
        }
        return TriggerCoreAsync(
            ReadParameter(parameters, "source_topic"),
            ReadParameter(parameters, "payload"),
            eventName,
            ReadParameter(parameters, "client_id"));
    }

    public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

    public void AddEvent(DatabaseEvent dbEvent)
    {
        ArgumentNullException.ThrowIfNull(dbEvent);
        _events[dbEvent.Name] = dbEvent;
    }

    public void RemoveEvent(string eventName)
        => _events.TryRemove(eventName, out _);

    /// <summary>The TaskId from <c>calrorel/agent/{Name}/task/{taskId}/request</c>, else the session id, else a new one.</summary>
    internal string ResolveTaskId(string topic)
    {
        // Task-request topics are tried first, so a topic matching both patterns is treated as a
        // task request.
        if (TryReadTaskId(topic, out var taskId, "/request"))
        {
            return taskId;
        }
        // A session ask uses its session id as the task id.
        if (TryReadSession(topic, out var session, "/ask"))
        {
            return session;
        }
        // A rule trigger or an unrecognised topic gets a new random id.
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// The task addressed by a /cancel topic: the task id of a task cancel, or the session id of a
    /// session cancel. Null when the topic addresses neither.
    /// </summary>
    internal string? ResolveCancelTaskId(string topic)
    {
        if (TryReadTaskId(topic, out var taskId, "/cancel"))
        {
            return taskId;
        }
        return TryReadSession(topic, out var session, "/cancel")
            ? session
            : null;
    }

    /// <summary>
    /// The session id: from the interaction topic, or from the payload of a task request.
    /// </summary>
    internal string? ResolveSessionId(string topic, AgentAskPayload ask)
    {
        if (TryReadSession(topic, out var session, "/ask"))
        {
            return session;
        }
        // The payload's session id is honoured only on task-request topics. A rule trigger cannot
        // choose a session through its payload.
        if (TryReadTaskId(topic, out _, "/request") && !string.IsNullOrWhiteSpace(ask.SessionId))
        {
            return ask.SessionId;
        }
        return null;
    }

    /// <summary>
    /// The envelope principal: the caller's authenticated user when resolvable, else the
    /// definition's DefaultUser.
    /// </summary>
    internal string ResolvePrincipal(string? clientId)
    {
        if (!string.IsNullOrEmpty(clientId))
        {
            var resolved = _callerPrincipal(clientId);
            // An empty or null lookup falls back to DefaultUser rather than running with no
            // principal.
            if (resolved is { Length: > 0 })
            {
                return resolved;
            }
        }
        return Definition.DefaultUser;
    }

    /// <summary>
    /// Production resolver: the user name of the session bound to the client id, or null.
    /// </summary>
    private static string? SessionPrincipal(string clientId)
        => ScriptManager.ResolvePrincipalByClientId?.Invoke(clientId)?.UserName;

    /// <summary>The reply topic for a session ask; null otherwise.</summary>
    internal string? ResolveReplyTopic(string topic, string taskId)
    {
        if (TryReadSession(topic, out var session, "/ask"))
        {
            // For example, with InteractionTopic "x/chat" and session "s1", replies go to
            // "x/chat/s1/response".
            return Definition.InteractionTopic + "/" + session + "/response";
        }
        return null;
    }

    /// <summary>
    /// True for a /request publish made by the agent's own stream publisher connection
    /// (<see cref="MqttAgentStreamPublisher.ClientIdFor"/>).
    /// </summary>
    internal static bool IsOwnBusRequestPublish(string agentName, string topic, string? clientId)
        => !string.IsNullOrEmpty(clientId) &&
           string.Equals(clientId, MqttAgentStreamPublisher.ClientIdFor(agentName), StringComparison.Ordinal) &&
           TryReadTaskId(topic, out _, "/request");

    /// <summary>
    /// Parses <c>.../task/{taskId}{leaf}</c> topics.
    /// </summary>
    internal static bool TryReadTaskId(string topic, out string taskId, string leaf = "/request")
    {
        taskId = string.Empty;
        if (string.IsNullOrEmpty(topic))
        {
            return false;
        }
        // Uses the first "/task/" in the topic. Everything from there up to the leaf, slashes
        // included, becomes the task id.
        var marker = topic.IndexOf("/task/", StringComparison.Ordinal);
        if (marker < 0 || !topic.EndsWith(leaf, StringComparison.Ordinal))
        {
            return false;
        }
        var start = marker + "/task/".Length;
        // For example, "a/task/42/request": start 7, length 16 - 7 - 8 = 1, giving "4"... the
        // length counts chars after "/task/", so "42" has length 2 in "a/task/42/request" (17
        // chars): 17 - 7 - 8 = 2.
        var length = topic.Length - start - leaf.Length;
        // Zero or negative length means no id segment, as in ".../task//request" or overlapping
        // markers.
        if (length <= 0)
        {
            return false;
        }
        taskId = topic.Substring(start, length);
        return true;
    }

    /// <summary>
    /// The operator prompt with the guardrails appended.
    /// </summary>
    internal static string BuildOperatorPrompt(AgentDefinition definition)
    {
        var prompt = string.IsNullOrWhiteSpace(definition.SystemPrompt) ? DefaultSystemPrompt : definition.SystemPrompt;
        return string.IsNullOrWhiteSpace(definition.Guardrails)
            ? prompt
            : prompt + "\n\nGUARDRAILS\n" + definition.Guardrails;
    }

    /// <summary>
    /// Builds and registers the agent: resolves the LLM connector, the tool surface, the agent card,
    /// the operator prompt and a fallback budget, then sets the dispatcher limits.
    /// </summary>
    private void Register()
    {
        var definition = Definition;
        var llmRoute = ResolveLlmRoute();
        var routeConfig = llmRoute.Config;
        var provider = routeConfig.Provider;
        var identity = AgentIdentity.Create(Name, definition.DefaultUser);
        var publisher = new MqttAgentStreamPublisher(Name);
        var toolSurface = BuildToolSurface();
        var card = AgentCard.From(definition, routeConfig, "online");
        var operatorPrompt = BuildOperatorPrompt(definition);
        var permissions = new BrokerPermissionCheck(documents: null);
        var chatClient = WithRouteDefaults(llmRoute.ChatClient, routeConfig);
        // The fallback budget is dated at registration, so its deadline is fixed when the agent is
        // built, not per task.
        var fallbackBudget = new BudgetRef(definition.MaxTokens, definition.MaxIterations, DateTime.UtcNow.Add(definition.TaskTimeout));
        var registration = new AgentRegistration(
            Name,
            identity,
            provider,
            card,
            definition,
            build: peers => AgentFactory.Create(
                chatClient,
                identity,
                card,
                operatorPrompt,
                toolSurface.Tools.Concat(DelegationToolsFor(peers)).ToArray(),
                permissions,
                fallbackBudget,
                publisher),
            pricing: new AgentPricing(routeConfig.PriceInput, routeConfig.PriceOutput));

        // Limits are set before TryRegister. A duplicate registration still overwrites this
        // agent's limits before throwing.
        _dispatcher.Limiter.SetLimit(Name, definition.MaxInFlight);
        _dispatcher.Limiter.SetQueue(Name, definition.QueueSize, definition.QueueTimeout);
        if (!_registry.TryRegister(registration))
        {
            throw new InvalidOperationException($"Agent '{Name}' is already registered.");
        }
    }

    /// <summary>
    /// The tool surface from the definition's tool list, with broker tools bound to this agent.
    /// </summary>
    internal AgentToolSurface BuildToolSurface()
        => AgentToolSurface.Build(Definition.Tools, Definition.DefaultUser, documents: null, brokerServices: new BrokerToolServices(Name));

    /// <summary>
    /// Delegation tools for the given peers, sent through the transport and checked by the delegation guard.
    /// </summary>
    internal IReadOnlyList<AITool> DelegationToolsFor(IReadOnlyCollection<AgentCard>? peers)
        => DelegationTools.Build(
            Name,
            peers,
            _transport,
            _delegationCheck,
            _registry.IsRegistered);

    /// <summary>The running LLM connector route named by the definition.</summary>
    private LlmRoute ResolveLlmRoute()
    {
        var routeName = Definition.LlmRoute;
        // A connector that exists but is stopped counts as unavailable. The agent then fails to
        // register and stays stopped until the next config change.
        if (RouteHandler.TryGetLlmRoute(routeName, out var route) && route != null && route.IsRunning)
        {
            return route;
        }
        throw new InvalidOperationException(
            $"Agent '{Name}' uses LLM connector '{routeName}', which is not a running TYPE LLM connector.");
    }

    /// <summary>
    /// Applies the connector's temperature and max tokens as defaults where the options leave them unset.
    /// </summary>
    private static IChatClient WithRouteDefaults(IChatClient routeClient, LlmRouteConfig config)
        => routeClient.AsBuilder().ConfigureOptions(options =>
        {
            // ??= keeps values set per request; the connector values fill only unset fields.
            options.Temperature ??= config.Temperature is { } temperature ? (float)temperature : null;
            options.MaxOutputTokens ??= config.MaxTokens;
        }).Build();

    /// <summary>
    /// Re-registers the agent when its LLM connector's configuration changes; if the new build
    /// fails, the agent stays stopped.
    /// </summary>
    private void OnLlmConfigChanged(string llmRouteName)
    {
        // Case-insensitive, so a definition naming the connector in different case still rebuilds.
        if (!string.Equals(llmRouteName, Definition.LlmRoute, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        lock (_lifecycleLock)
        {
            // Checked under the lock: an event raised during or after StopAsync must not revive
            // the agent.
            if (!_boundToLlm)
            {
                return;
            }
            if (_isRunning)
            {
                // Unregister first so that TryRegister below does not reject the rebuild as a
                // duplicate.
                MarkStopped();
            }
            RegisterOrReportError("Rebuild");
        }
    }

    /// <summary>
    /// Failures are recorded in the status and logged, never propagated. Lock holders only.
    /// </summary>
    private void RegisterOrReportError(string context)
    {
        try
        {
            Register();
            _isRunning = true;
            Status.RecordConnected();
        }
        catch (Exception e)
        {
            Status.RecordError(e);
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Agent", $"{context} of {Name}", e.Message);
            // The error card is published even when the connector is missing; its provider config
            // is then null.
            ReportError(e.Message);
        }
    }

    /// <summary>Reports the agent's error state to the registry with an error card.</summary>
    private void ReportError(string reason)
    {
        LlmRouteConfig? provider = RouteHandler.TryGetLlmRoute(Definition.LlmRoute, out var route) ? route!.Config : null;
        try
        {
            _registry.ReportError(Name, AgentCard.From(Definition, provider, "error"), reason);
        }
        catch (Exception e)
        {
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Agent", $"Error status of {Name}", e.Message);
        }
    }

    /// <summary>Marks the agent stopped in the registry and the status. Lock holders only.</summary>
    private void MarkStopped()
    {
        // Always called, even when not running, so the registry clears any error-state entry.
        _registry.MarkStopped(Name);
        if (!_isRunning)
        {
            return;
        }
        _isRunning = false;
        Status.RecordDisconnected();
    }

    /// <summary>
    /// Cancels the task or session addressed by a /cancel topic; no-op when the topic addresses neither.
    /// </summary>
    private Task CancelAsync(string? topic, string? clientId)
    {
        var taskId = ResolveCancelTaskId(topic);
        if (taskId == null)
        {
            return Task.CompletedTask;
        }
        _dispatcher.Cancel(Name, taskId, ResolvePrincipal(clientId));
        return Task.CompletedTask;
    }

    /// <summary>The session segment of <c>{InteractionTopic}/{session}{leaf}</c>.</summary>
    private bool TryReadSession(string? topic, out string session, string leaf = "/ask")
    {
        session = string.Empty;
        var baseTopic = Definition.InteractionTopic;
        if (string.IsNullOrEmpty(baseTopic) || string.IsNullOrEmpty(topic))
        {
            return false;
        }
        var marker = baseTopic + "/";
        // Ordinal prefix match: the interaction topic is case-sensitive, unlike connector names.
        if (!topic.StartsWith(marker, StringComparison.Ordinal) ||
            !topic.EndsWith(leaf, StringComparison.Ordinal))
        {
            return false;
        }
        // Counts characters between "{base}/" and the leaf. A topic that is only "{base}/ask"
        // gives zero and is rejected.
        var length = topic.Length - marker.Length - leaf.Length;
        if (length <= 0)
        {
            return false;
        }
        session = topic.Substring(marker.Length, length);
        return true;
    }

    private static string ReadParameter(Dictionary<string, object>? parameters, string key)
    {
        // Missing keys and null values both become "", so topic parsers see an empty topic rather
        // than null.
        var value = parameters?.TryGetValue(key, out var found) == true ? found : null;
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
