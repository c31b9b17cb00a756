using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Agents;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;
using TalroTix.Agents.Runtime;
using TalroTix.Agents.Runtime.Middleware;
using TalroTix.Agents.Skills;
using TalroTix.Agents.ToolSurface;
using TalroTix.Agents.ToolSurface.BrokerTools;
using TalroTix.Rules;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Microsoft.Extensions.AI;
using Microsoft.Agents.AI;
using AgentSessionStore = TalroTix.Agents.Runtime.AgentSessionStore;
using Serilog;

namespace TalroTix.Routes.AI;

/// <summary>
/// A declarative <c>TYPE AGENT</c> route: registers the agent, answers task and session requests
/// published on MQTT, and handles cancel and approval-decision events.
/// </summary>
public sealed partial class AgentDefinitionAdapter : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute
{
    /// <summary>Event names the adapter handles: task requests, session asks, cancels and approval
    /// decisions.</summary>
    internal const string TaskRequestEventName = "_task_request";
    internal const string SessionAskEventName = "_session_ask";
    internal const string SessionCancelEventName = "_session_cancel";
    internal const string TaskCancelEventName = "_task_cancel";
    internal const string ApprovalDecisionEventName = "_task_approval_decision";

    private const string DefaultSystemPrompt = "You are a helpful autonomous agent.";

    // Production shares one registry, dispatcher and transport; tests pass their own.
    internal static readonly AgentRegistry SharedRegistry = new AgentRegistry();
    private static readonly RegistryAgentRunner SharedRunner = new RegistryAgentRunner(SharedRegistry);
    internal static readonly AgentDispatcher SharedDispatcher = new AgentDispatcher(
        SharedRunner,
        pricing: SharedRegistry.PricingFor,
        metrics: AgentMetrics.Shared);
    private static readonly LocalAgentTransport SharedTransport = new LocalAgentTransport(
        SharedRunner,
        SharedRegistry.IsRegistered,
        SharedDispatcher.Limiter,
        pricing: SharedRegistry.PricingFor,
        metrics: AgentMetrics.Shared,
        missingConnectorOf: SharedRegistry.MissingConnectorOf);

    /// <summary>
    /// The static constructor wires the shared metrics, limiter and skill store together once per
    /// process, before any adapter uses them.
    /// </summary>
    static AgentDefinitionAdapter()
    {
        AgentMetrics.Shared.InFlight = SharedDispatcher.InFlight;
        SharedDispatcher.Limiter.Released = AgentMetrics.Shared.Touch;
        AgentMetrics.Shared.PendingApprovals = AgentApprovals.Shared.PendingCount;
        BrokerSkillStore.Shared.AgentSkills = RouteHandler.AgentSkillReferences;
    }

    /// <summary>Republishes every skill topic.</summary>
    internal static void SkillReferencesChanged()
    {
        try
        {
            BrokerSkillStore.Shared.PublishAll();
        }
        catch (Exception error)
        {
            Log.Warning(error, "Skill topics could not be republished");
        }
    }

    private readonly AgentRegistry _registry;
    private readonly AgentDispatcher _dispatcher;
    private readonly IAgentTransport _transport;
    private readonly BrokerDelegationCheck _delegationCheck = new BrokerDelegationCheck();
    private readonly Func<string, string> _callerPrincipal;
    private readonly AgentApprovals _approvals;
    private readonly Func<string, OperationType, string, bool> _approverMay;
    private readonly Func<string, string, bool> _approverCommand;
    private readonly ConcurrentDictionary<string, DatabaseEvent> _events = new ConcurrentDictionary<string, DatabaseEvent>(StringComparer.Ordinal);
    private readonly object _lifecycleLock = new object();
    private readonly bool _disabled;

    private bool _isRunning;
    private bool _boundToLlm;

    public AgentDefinitionAdapter(RouteProvider route)
        : this(route, registry: SharedRegistry, dispatcher: SharedDispatcher, transport: SharedTransport)
    {
    }

    internal AgentDefinitionAdapter(
        RouteProvider route,
        AgentRegistry registry,
        AgentDispatcher dispatcher,
        IAgentTransport transport,
        Func<string, string> callerPrincipal = null,
        AgentApprovals approvals = null,
        Func<string, OperationType, string, bool> topicPermission = null,
        Func<string, string, bool> commandPermission = null)
    {
        if (route is null)
        {
            throw new ArgumentNullException(nameof(route));
        }

        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _callerPrincipal = callerPrincipal ?? SessionPrincipal;
        _approvals = approvals ?? AgentApprovals.Shared;
        _approverMay = topicPermission ?? new BrokerToolServices().TopicPermission;
        _approverCommand = commandPermission ?? CommandPermitted;
        Definition = AgentDefinition.FromRoute(route);
        Name = Definition.Name;
        _disabled = route.Disabled;
    }

    public string Name { get; }
    public AgentDefinition Definition { get; }
    public RouteStatus Status { get; } = new RouteStatus(20);

    internal bool IsRunning => _isRunning;
    internal bool IsDisabled => _disabled;

    /// <summary>The task-request topic filter of an agent, with a single-level wildcard for the task id.</summary>
    public static string TaskRequestTopic(string agentName) => AgentTopics.Request(agentName, "+");

    public Task StartAsync()
    {
        lock (_lifecycleLock)
        {
            if (_isRunning || _disabled)
            {
                return Task.CompletedTask;
            }

            LoadWorkingMemory();
            LoadSkills();

            // The flag keeps the handler from being subscribed twice when StartAsync runs again
            // after a failed registration, since a failed start leaves _isRunning false.
            if (!_boundToLlm)
            {
                LlmRoute.ConfigChanged += OnLlmConfigChanged;
                _boundToLlm = true;
            }

            // The handler stays bound even when registration fails, so a connector that starts
            // later triggers another attempt through OnLlmConfigChanged.
            RegisterOrReportError("Start");
        }

        return Task.CompletedTask;
    }

    /// <summary>Loads working memory once, before the first agent registers.</summary>
    private static void LoadWorkingMemory()
    {
        if (AgentSessionStore.Shared.IsLoaded)
        {
            // Already loaded, by an earlier agent or a test.
            return;
        }

        try
        {
            AgentSessionStore.Shared.EnsureLoaded(StationRuntime.ConfigPathAgentMemory);
        }
        catch (Exception error)
        {
            Log.Warning(error, "Agent working memory could not be loaded; agents start without it");
        }
    }

    /// <summary>Loads the stored agent skills.</summary>
    private static void LoadSkills()
    {
        try
        {
            BrokerSkillStore.Shared.EnsureLoaded();
        }
        catch (Exception error)
        {
            Log.Warning(error, "Stored agent skills could not be loaded; agents start without them");
        }
    }

    public Task StopAsync()
    {
        lock (_lifecycleLock)
        {
            if (_boundToLlm)
            {
                LlmRoute.ConfigChanged -= OnLlmConfigChanged;
                _boundToLlm = false;
            }

            MarkStopped();
        }

        // Outside the lifecycle lock: cancels the agent's queued and running turns.
        _dispatcher.CancelAgent(Name);
        return Task.CompletedTask;
    }

    public Task TriggerAsync(string topic, string payload, string mappingName)
    {
        return TriggerCoreAsync(topic, payload, mappingName, clientId: null);
    }

    /// <summary>
    /// Starts one turn. The work is queued on the dispatcher so MQTT is never blocked, and the caller
    /// is answered on the reply topic when it finishes.
    /// </summary>
    internal Task TriggerCoreAsync(string topic, string payload, string mappingName, string clientId)
    {
        // The agent's own request publication echoed back to it must not start a second turn.
        // A stopped agent still answers a request with its rejection.
        if (IsOwnBusRequestPublish(Name, topic, clientId))
        {
            return Task.CompletedTask;
        }

        if (!_isRunning)
        {
            return RejectNotRunning(topic);
        }

        var taskId = ResolveTaskId(topic);
        var ask = AgentAskPayload.Parse(payload);
        var definition = Definition;
        // One deadline is computed here and shared by the token budget and the envelope, so the
        // whole delegation tree stops together.
        var deadline = DateTime.UtcNow.Add(definition.TaskTimeout);
        var root = AgentEnvelope.Root(
            Name,
            taskId,
            string.IsNullOrEmpty(topic) ? "route:" + Name : "topic:" + topic,
            ResolvePrincipal(clientId),
            BudgetRef.ForTree(definition.MaxTokens, deadline),
            deadline,
            ask.Text,
            definition.MaxChainDepth,
            ResolveSessionId(topic, ask),
            ask.Parts) with { ReadOnly = ask.ReadOnly };
        _dispatcher.TryEnqueue(Name, root, ResolveReplyTopic(topic, taskId), ResolveSessionTaskTopic(topic));
        return Task.CompletedTask;
    }

    private Task RejectNotRunning(string topic)
    {
        // A disabled agent never registers, so the registry is not asked about its connector.
        var missingConnector = _disabled ? null : _registry.MissingConnectorOf(Name);
        var (code, text) = _disabled
            ? ("agent_disabled", "Agent '" + Name + "' is disabled.")
            : missingConnector is null
                ? ("agent_disabled", "Agent '" + Name + "' is not running.")
                : ("connector_missing", AgentRegistry.ConnectorMissingMessage(Name, missingConnector));

        // Not a task or session request: there is nothing to answer, so the caller gets the error.
        if (!TryReadTaskId(topic, out _) && !TryReadSession(topic, out _))
        {
            throw new InvalidOperationException(text);
        }

        // A session ask has no task id in its topic, so a fresh id is generated just so the
        // rejection can be recorded; the reply still goes to the session's response topic.
        var taskId = ResolveTaskId(topic);
        _dispatcher.Reject(Name, taskId, code, text, ResolveReplyTopic(topic, taskId));
        return Task.CompletedTask;
    }

    /// <summary>Handles a registered event: an approval decision, a cancel, or a new turn.</summary>
    public Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
    {
        // Only registered events are handled; an unknown name throws rather than being ignored.
        if (!_events.ContainsKey(eventName))
        {
            throw new KeyNotFoundException($"Event '{eventName}' is not registered.");
        }

        if (string.Equals(eventName, ApprovalDecisionEventName, StringComparison.Ordinal))
        {
            Decide(
                ReadParameter(parameters, "source_topic"),
                ReadParameter(parameters, "payload"),
                ReadParameter(parameters, "client_id"));
            return Task.CompletedTask;
        }

        if (string.Equals(eventName, SessionCancelEventName, StringComparison.Ordinal)
            || string.Equals(eventName, TaskCancelEventName, StringComparison.Ordinal))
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
        if (dbEvent is null)
        {
            throw new ArgumentNullException(nameof(dbEvent));
        }

        // Adding an event with the same name replaces the earlier one.
        _events[dbEvent.Name] = dbEvent;
    }

    public void RemoveEvent(string eventName)
    {
        _events.TryRemove(eventName, out _);
    }

    internal static string ResolveTaskId(string topic)
    {
        return TryReadTaskId(topic, out var taskId) ? taskId : Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// The task a cancel addresses: a task id in the topic cancels that run directly; a session in the
    /// topic cancels whatever that session's in-flight turn owns on this agent. Null when a session
    /// cancel finds nothing in flight.
    /// </summary>
    internal string ResolveCancelTaskId(string topic)
    {
        if (TryReadTaskId(topic, out var taskId, "/cancel"))
        {
            return taskId;
        }

        // Null means a session cancel found nothing in flight, and CancelAsync then does nothing.
        return TryReadSession(topic, out var session, "/cancel") ? _dispatcher.SessionTask(Name, session) : null;
    }

    internal string ResolveSessionId(string topic, AgentAskPayload ask)
    {
        if (TryReadSession(topic, out var session))
        {
            return session;
        }

        // A task request may name the caller's session in its payload.
        return TryReadTaskId(topic, out _) && !string.IsNullOrWhiteSpace(ask.SessionId) ? ask.SessionId : null;
    }

    /// <summary>
    /// The calling MQTT session's resolved principal, falling back to the definition default when the
    /// session is unknown or carries no principal.
    /// </summary>
    internal string ResolvePrincipal(string clientId)
    {
        if (!string.IsNullOrEmpty(clientId))
        {
            var principal = _callerPrincipal(clientId);
            // An empty principal string counts as unknown, the same as null, and falls back to the
            // definition's default user.
            if (principal is { Length: > 0 })
            {
                return principal;
            }
        }

        return Definition.DefaultUser;
    }

    /// <summary>Whether the approver may use a command token.</summary>
    private static bool CommandPermitted(string principal, string token)
    {
        return new BrokerPermissionCheck().IsCommandAllowed(principal, token, out _);
    }

    /// <summary>Production map from a broker MQTT session to its RBAC principal.</summary>
    private static string SessionPrincipal(string clientId)
    {
        return ScriptManager.ResolvePrincipalByClientId?.Invoke(clientId)?.UserName;
    }

    internal string ResolveReplyTopic(string topic, string taskId)
    {
        // Only session asks get a reply topic; a task request returns null here, and taskId does
        // not enter into it.
        return TryReadSession(topic, out var session) ? Definition.InteractionTopic + "/" + session + "/response" : null;
    }

    /// <summary>The session-task publication topic for a session ask, otherwise null.</summary>
    internal string ResolveSessionTaskTopic(string topic)
    {
        return TryReadSession(topic, out var session) ? Definition.InteractionTopic + "/" + session + "/task" : null;
    }

    /// <summary>
    /// True when a task request was published by the agent's own MQTT client: the broker also delivers
    /// a publisher's own messages, and such an echo must not start a second turn.
    /// </summary>
    internal static bool IsOwnBusRequestPublish(string agentName, string topic, string clientId)
    {
        // Only task-request topics are checked, so the agent's own client may still publish
        // session asks that start turns.
        return !string.IsNullOrEmpty(clientId)
            && string.Equals(clientId, MqttAgentStreamPublisher.ClientIdFor(agentName), StringComparison.Ordinal)
            && TryReadTaskId(topic, out _);
    }

    internal static bool TryReadTaskId(string topic, out string taskId, string leaf = "/request")
    {
        taskId = string.Empty;
        if (string.IsNullOrEmpty(topic))
        {
            return false;
        }

        // The first "/task/" in the topic marks where the id begins, so an id that itself contains
        // "/task/" is read from that first marker up to the leaf.
        var marker = topic.IndexOf("/task/", StringComparison.Ordinal);
        if (marker < 0 || !topic.EndsWith(leaf, StringComparison.Ordinal))
        {
            return false;
        }

        var start = marker + "/task/".Length;
        // With the default leaf, "a/task//request" gives length zero and "a/task/request" ends
        // before the marker does, so both are rejected here rather than passed to Substring with
        // an empty or negative length.
        var length = topic.Length - start - leaf.Length;
        if (length <= 0)
        {
            return false;
        }

        taskId = topic.Substring(start, length);
        return true;
    }

    /// <summary>The operator system prompt: the definition's prompt or the default, with any
    /// guardrails appended.</summary>
    internal static string BuildOperatorPrompt(AgentDefinition definition)
    {
        var guardrails = definition.Guardrails;
        // A whitespace-only system prompt is replaced by the default, and the guardrails are
        // appended after a blank line under a heading.
        var prompt = string.IsNullOrWhiteSpace(definition.SystemPrompt) ? DefaultSystemPrompt : definition.SystemPrompt;
        if (!string.IsNullOrWhiteSpace(guardrails))
        {
            prompt += "\n\nGUARDRAILS\n" + guardrails;
        }

        return prompt;
    }

    /// <summary>The tool set the agent's definition grants.</summary>
    internal AgentToolSurface BuildToolSurface()
    {
        var services = new BrokerToolServices(Name);
        return AgentToolSurface.Build(Definition.EffectiveTools, Definition.DefaultUser, executor: null, services, Definition.Skills);
    }

    /// <summary>The delegation tools for the given peer agents, checked against the agent's grants;
    /// in handoff mode they transfer the turn.</summary>
    internal IReadOnlyList<AITool> DelegationToolsFor(IReadOnlyCollection<AgentCard> peers)
    {
        return DelegationTools.Build(
            Name,
            peers,
            _transport,
            _delegationCheck,
            _registry.IsRegistered,
            handoff: string.Equals(Definition.CollabMode, "handoff", StringComparison.Ordinal),
            senderMemoryKey: WorkingMemoryKey(),
            missingConnectorOf: _registry.MissingConnectorOf);
    }

    /// <summary>The key a turn's working-memory scope derives from: the agent's own working store,
    /// or its shared-memory pool. 'none' agents have no memory key at all.</summary>
    internal string WorkingMemoryKey()
    {
        // Any memory mode other than "none", including a null definition, falls through to the
        // shared pool key when a pool is named, otherwise to the agent name.
        return Definition?.Memory switch
        {
            "none" => null,
            _ => Definition?.SharedMemoryStore is { } pool ? RegistryAgentRunner.SharedMemoryKey(pool) : Name
        };
    }

    /// <summary>The long-term memory tools and the context provider that recalls from the agent's
    /// store; none when the agent has no long-term store.</summary>
    private IReadOnlyList<AITool> BuildMemory(IAgentStreamPublisher publisher, out IReadOnlyList<AIContextProvider> contextProviders)
    {
        contextProviders = null;
        var storeKey = AgentLongTermMemory.StoreKey(Name, Definition.LongTermMemory);
        // A null store key means the agent has no long-term store, and contextProviders stays
        // null.
        if (storeKey is null)
        {
            return Array.Empty<AITool>();
        }

        var store = AgentLongTermMemory.Shared;
        contextProviders = new[] { new LongTermMemoryContextProvider(store, storeKey) };
        return MemoryTools.Build(Name, storeKey, store, publisher);
    }

    /// <summary>
    /// How structured output is enforced for a provider: a schema-constrained response on openai,
    /// an instruction in the prompt elsewhere.
    /// </summary>
    internal static string OutputEnforcementFor(AgentProviderConfig provider)
    {
        // The provider name match ignores case, so "OpenAI" also gets schema enforcement.
        return string.Equals(provider.Provider, "openai", StringComparison.OrdinalIgnoreCase)
            ? "schema"
            : "prompt";
    }

    /// <summary>
    /// The current stored version of a skill, or null when the skill is not stored.
    /// </summary>
    private static int? StoredSkillVersion(string skill)
    {
        return BrokerSkillStore.Shared.TryGet(skill, out var stored) ? stored.Current.Version : null;
    }

    /// <summary>
    /// The llm-connector route an agent routes through. A missing connector route - absent, stopped,
    /// or not TYPE LLM - is reported rather than defaulted.
    /// </summary>
    private LlmRoute ResolveLlmRoute()
    {
        var connector = Definition.LlmRoute;
        // A connector that is registered but not running counts as missing, the same as an absent
        // one.
        if (RouteHandler.TryGetLlmRoute(connector, out var route) && route is { IsRunning: true })
        {
            return route;
        }

        throw new AgentConnectorMissingException(
            connector,
            $"Agent '{Name}' uses LLM connector '{connector}', which is not a running TYPE LLM connector.");
    }

    /// <summary>
    /// The connector's temperature and token limit become defaults of the chat client, used where a
    /// turn's options leave them unset.
    /// </summary>
    internal static IChatClient WithRouteDefaults(IChatClient routeClient, LlmRouteConfig config)
    {
        return routeClient.AsBuilder()
            .ConfigureOptions(options =>
            {
                // Only unset options are filled, so values a turn sets always win over the
                // connector's defaults.
                if (options.Temperature is null)
                {
                    options.Temperature = config.Temperature is { } temperature ? (float)temperature : null;
                }

                if (options.MaxOutputTokens is null)
                {
                    var maxTokens = config.MaxTokens;
                    options.MaxOutputTokens = maxTokens;
                }
            })
            .Build();
    }

    /// <summary>
    /// The connector behind the agent's route was rebuilt. A running agent is stopped then
    /// registered again, so it adopts the new client.
    /// </summary>
    private void OnLlmConfigChanged(string llmRouteName)
    {
        if (!string.Equals(llmRouteName, Definition.LlmRoute, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The route name is compared before the lock is taken, so events about other connectors
        // cost nothing; inside the lock, an agent that was stopped in the meantime has unbound and
        // is left alone.
        lock (_lifecycleLock)
        {
            if (!_boundToLlm)
            {
                return;
            }

            // A running agent is marked stopped first so the registry drops the old client before
            // registration builds a new one; a failed earlier start simply retries here.
            if (_isRunning)
            {
                MarkStopped();
            }

            // A stopped or disabled agent is not registered by this path, because it unbound from
            // the event when it stopped, and a disabled agent never bound to it.
            RegisterOrReportError("Rebuild");
        }
    }

    /// <summary>
    /// Registers the agent and marks it running. A failure is recorded in the route status, logged
    /// and reported to the registry.
    /// </summary>
    private void RegisterOrReportError(string context)
    {
        try
        {
            Register();
            // The running flag and the connected status are set only after Register returns, so a
            // throwing registration leaves the agent not running and reported as an error.
            _isRunning = true;
            Status.RecordConnected();

            // An agent without skills publishes nothing.
            if (Definition.Skills.Count > 0)
            {
                SkillReferencesChanged();
            }
        }
        catch (Exception error)
        {
            Status.RecordError(error);
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Agent", context + " of " + Name, error.Message);
            // Only a missing-connector failure carries a connector name; any other error is
            // reported with null.
            ReportError(error.Message, (error as AgentConnectorMissingException)?.Connector);
        }
    }

    private void ReportError(string reason, string missingConnector)
    {
        // The connector's settings, when it exists, go on the error card.
        LlmRouteConfig config = RouteHandler.TryGetLlmRoute(Definition.LlmRoute, out var llmRoute) ? llmRoute.Config : null;

        try
        {
            _registry.ReportError(Name, AgentCard.From(Definition, config, status: "error"), reason, missingConnector);
        }
        catch (Exception error)
        {
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Agent", "Error status of " + Name, error.Message);
        }
    }

    private void MarkStopped()
    {
        // The registry is told the agent stopped even when it was never running, which clears an
        // error card left by a failed registration.
        _registry.MarkStopped(Name);
        if (!_isRunning)
        {
            return;
        }

        _isRunning = false;
        Status.RecordDisconnected();
    }

    /// <summary>
    /// Cancel from the task category (topic carries a task id: cancels that task directly) or from the
    /// session category (resolves the session's owning in-flight turn and cancels that). A session
    /// cancel that finds nothing in flight is a silent no-op.
    /// </summary>
    private Task CancelAsync(string topic, string clientId)
    {
        var taskId = ResolveCancelTaskId(topic);
        if (taskId is null)
        {
            return Task.CompletedTask;
        }

        _dispatcher.Cancel(Name, taskId, ResolvePrincipal(clientId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// An operator's decision on a suspended approval, from a task topic ending in
    /// /approval/decision. The approver must hold PublishSys on that topic. Decisions that are
    /// ignored are logged here.
    /// </summary>
    internal AgentApprovalDecideOutcome? Decide(string topic, string payload, string clientId)
    {
        if (!TryReadTaskId(topic, out var taskId, "/approval/decision"))
        {
            return null;
        }

        // An approval must come from an MQTT session that resolves to a principal; there is no
        // fallback to the default user here, unlike in ResolvePrincipal.
        var approver = string.IsNullOrEmpty(clientId) ? null : _callerPrincipal(clientId);
        if (string.IsNullOrEmpty(approver))
        {
            Log.Warning("Agent {Agent}: approval decision for task {TaskId} ignored, it came from no MQTT session", Name, taskId);
            return null;
        }

        // The approver needs PublishSys on the decision topic itself, checked before the payload
        // is parsed.
        if (!_approverMay(approver, OperationType.PublishSys, topic))
        {
            Log.Warning("Agent {Agent}: approval decision for task {TaskId} from {Approver} ignored, no PublishSys on {Topic}", Name, taskId, approver, topic);
            return null;
        }

        if (!TryParseDecision(payload, out var approvalId, out var approved, out var reason))
        {
            Log.Warning("Agent {Agent}: approval decision for task {TaskId} ignored, the payload is not {{approvalId, approved, reason?}}", Name, taskId);
            return null;
        }

        // ApproverMay lets the approvals store check the approver against each requirement of the
        // approval.
        var outcome = _approvals.Decide(Name, taskId, approvalId, approved, reason, approver, ApproverMay);
        if (outcome != AgentApprovalDecideOutcome.Dispatched)
        {
            Log.Warning("Agent {Agent}: approval {ApprovalId} decision from {Approver} ignored ({Outcome})", Name, approvalId, approver, outcome);
        }

        return outcome;
    }

    /// <summary>
    /// A command requirement needs the approver's permission for that command token; a topic
    /// requirement needs the approver's own right for that operation on the topic.
    /// </summary>
    private bool ApproverMay(string approver, AgentApprovalRequirement requirement)
    {
        if (requirement.CommandToken is { } token)
        {
            return _approverCommand(approver, token);
        }

        // A requirement with neither a command token nor both an operation and a topic is refused.
        return requirement is { Operation: { } operation, Topic: { } topic } && _approverMay(approver, operation, topic);
    }

    internal static bool TryParseDecision(string payload, out string approvalId, out bool approved, out string reason)
    {
        approvalId = string.Empty;
        approved = false;
        reason = null;
        try
        {
            // A null payload is treated like malformed JSON; ReadParameter supplies an empty
            // string for a missing parameter, which also fails here.
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("approvalId", out var idElement)
                || idElement.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("approved", out var approvedElement)
                || (approvedElement.ValueKind != JsonValueKind.True
                    && approvedElement.ValueKind != JsonValueKind.False))
            {
                return false;
            }

            approvalId = idElement.GetString() ?? string.Empty;
            approved = approvedElement.GetBoolean();
            if (root.TryGetProperty("reason", out var reasonElement) && reasonElement.ValueKind == JsonValueKind.String)
            {
                reason = reasonElement.GetString();
            }

            // A present but empty approvalId fails the parse, even though the JSON shape was
            // valid.
            return approvalId.Length > 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private bool TryReadSession(string topic, out string session, string leaf = "/ask")
    {
        session = string.Empty;
        var root = Definition.InteractionTopic;
        if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(topic))
        {
            return false;
        }

        var rootPrefix = root + "/";
        if (!topic.StartsWith(rootPrefix, StringComparison.Ordinal) || !topic.EndsWith(leaf, StringComparison.Ordinal))
        {
            return false;
        }

        // A topic equal to the root plus the leaf, such as "root//ask", leaves no session segment
        // and is refused; a session may itself contain slashes, because everything between the
        // prefix and the leaf is taken.
        var length = topic.Length - rootPrefix.Length - leaf.Length;
        if (length <= 0)
        {
            return false;
        }

        session = topic.Substring(rootPrefix.Length, length);
        return true;
    }

    private static string ReadParameter(Dictionary<string, object> parameters, string key)
    {
        return parameters is not null && parameters.TryGetValue(key, out var value)
            ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
            : string.Empty;
    }
}
