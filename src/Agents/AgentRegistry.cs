using Microsoft.Agents.AI;
using TalroTix.Agents.Bus;
using TalroTix.Station;
using System.Collections.Concurrent;
using System.Text.Json;

namespace TalroTix.Agents;

/// <summary>The live set of bus agents the WeaveAgent reconciler builds.</summary>
/// <remarks>Each built into its renderer-composed pipeline by the builder given at registration, its
/// approval surface included, so a rebuild never reshapes it. Sole writer of
/// <c>$SYS/Calrorel/Agents/&lt;name&gt;/card</c> and <c>/status</c> at runtime.</remarks>
public sealed class AgentRegistry
{
    /// <summary>Management client id the registry publishes under.</summary>
    internal const string PublisherClientId = TalroTix.Helpers.BrokerMqttClientIds.InternalSentinel + "AgentRegistryPublisher";

    /// <summary>
    /// Status payloads are camel-cased, and a null reason or missing connector is left out of the
    /// JSON instead of being written as null.
    /// </summary>
    private static readonly JsonSerializerOptions StatusJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Receives topic, payload and retain flag. Every publish in this class passes retain true, so
    /// an empty payload clears that retained topic on the broker.
    /// </summary>
    private readonly Action<string, string, bool> _publish;
    /// <summary>
    /// Serializes every change to the lease, built-pipeline and retained-card maps. The concurrent
    /// dictionaries only make single reads from outside the lock safe.
    /// </summary>
    private readonly object _mutationLock = new();
    /// <summary>
    /// Peer cards each agent was last built with, in ordinal name order. It is a plain dictionary,
    /// so it is only touched under the mutation lock.
    /// </summary>
    private readonly Dictionary<string, AgentCard[]> _builtPeers = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, AIAgent> _agents = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _builtToolsVersions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, AgentRegistration> _registrations = new(StringComparer.Ordinal);
    /// <summary>
    /// Last card published per name, kept after the lease goes so MarkStopped, Unregister and stale
    /// clearing still see the agent.
    /// </summary>
    private readonly Dictionary<string, AgentCard> _retainedCards = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _statuses = new(StringComparer.Ordinal);
    /// <summary>Declared LLM connector behind each error:connector_missing agent - the discovery
    /// card drops connectors, so this is the operator-visible trail to what must be defined.</summary>
    private readonly ConcurrentDictionary<string, string> _missingConnectors = new(StringComparer.Ordinal);

    /// <summary>Builds a registry publishing through the agents station, as the reconciler uses in the
    /// host so discovery, leases, approval and metering ride the station path all agent chat crosses.</summary>
    public AgentRegistry()
        : this(PublishThroughStation)
    {
    }

    /// <summary>
    /// Lets the publish path be swapped, such as for a capturing delegate instead of the station
    /// send.
    /// </summary>
    internal AgentRegistry(Action<string, string, bool> publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        _publish = publish;
    }

    /// <summary>Every current registration regardless of lease, the lease owner's view.</summary>
    public IReadOnlyCollection<AgentRegistration> All => [.. _registrations.Values];

    /// <summary>The discovery cards currently on the bus.</summary>
    public IReadOnlyCollection<AgentCard> Cards
    {
        get
        {
            // A fresh list on every read. RebuildAgents takes this snapshot once, so a concurrent
            // lease change cannot alter the peer set partway through a rebuild.
            List<AgentCard> cards = new();
            cards.AddRange(_registrations.Values.Select(registration => registration.Card));
            return cards;
        }
    }

    /// <summary>Whether an agent currently has a lease.</summary>
    /// <param name="name">Agent name.</param>
    public bool IsRegistered(string name) => _registrations.ContainsKey(name);

    /// <summary>The last status this registry published for an agent, or null when never seen.</summary>
    /// <remarks>Kept per agent across <see cref="MarkStopped"/> and <see cref="ReportError"/>, so a
    /// session score row rendered after the agent's lease moved still reports what the card shows.</remarks>
    /// <param name="name">Agent name.</param>
    public string StatusOf(string name) => _statuses.TryGetValue(name, out string status) ? status : null;

    /// <summary>Declared LLM connector behind an agent's <c>error:connector_missing</c> status, or
    /// null when the agent never drew that status.</summary>
    /// <param name="name">Agent name.</param>
    public string MissingConnectorOf(string name) =>
        _missingConnectors.TryGetValue(name, out string connector) ? connector : null;

    /// <summary>A turn that arrives for an agent the registry does not hold: the failure status and
    /// message a status-aware caller returns (connector-missing agents stay declared, their definition
    /// is valid), else the unknown-agent failure.</summary>
    /// <param name="name">Agent name.</param>
    /// <param name="unknownMessage">Message for an agent that was never defined.</param>
    public (string Status, string Message) NotRegisteredFailure(string name, string unknownMessage)
    {
        string declared = MissingConnectorOf(name);
        return declared is null
            ? ("unknown_agent", unknownMessage)
            : ("connector_missing", ConnectorMissingMessage(name, declared));
    }

    /// <summary>Message for an agent whose declared LLM connector is absent.</summary>
    public static string ConnectorMissingMessage(string agent, string connector) =>
        $"Agent '{agent}' cannot run: its LLM connector '{connector}' is not defined or not running.";

    /// <summary>Takes a lease and publishes the discovery card online.</summary>
    /// <param name="registration">The lease.</param>
    /// <returns>False when another lease already holds the name.</returns>
    public bool TryRegister(AgentRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        AgentNames.EnsureValidAgentName(registration.Name);

        lock (_mutationLock)
        {
            // TryAdd makes the first lease win. A second registration under the same name returns
            // false and publishes nothing.
            if (!_registrations.TryAdd(registration.Name, registration))
            {
                return false;
            }

            try
            {
                // The rebuild runs once over the complete set: the new agent composes with every
                // currently-built peer, and every agent declaring this name rebuilds over it, leaving
                // one consistent surface.
                RebuildAgents();
                // Published only after the rebuild succeeds, so a failed build never leaves an
                // online card behind.
                PublishCardAndStatus(registration.Name, registration.Card, "online", reason: null);
                return true;
            }
            catch
            {
                // A build that throws on the new lease (a declared peer whose card is not yet here, a
                // builder that rejects its peers) takes the lease back before propagating, so its
                // topics and the per-name card map never hold a still-starting lease.
                _registrations.TryRemove(registration.Name, out _);
                // Build state is dropped by hand here rather than through TakeOffBus. This path
                // publishes no offline or error status, because the failed lease was never
                // announced.
                _agents.TryRemove(registration.Name, out _);
                _builtPeers.Remove(registration.Name);
                // Rebuilds again without the failed name, so peers that had already composed with
                // its card shrink back.
                RebuildAgents();
                throw;
            }
        }
    }

    /// <summary>The registration held under a name.</summary>
    /// <param name="name">Agent name.</param>
    /// <param name="registration">The lease when registered.</param>
    public bool TryGet(string name, out AgentRegistration registration) =>
        _registrations.TryGetValue(name, out registration);

    /// <summary>The per-token USD cycle the agent's leasing component published on its card, or
    /// <c>null</c> when the agent is not registered or published none. Read by the
    /// <c>GET /v1/agents</c> session score so its <c>cost</c> is the USD the runtime meters.</summary>
    /// <param name="name">Agent name.</param>
    public AgentPricing PricingFor(string name) =>
        _registrations.TryGetValue(name, out AgentRegistration registration) ? registration.Pricing : null;

    /// <summary>The built pipeline per this render, rebuilt when its tool set changed since the last
    /// build: <see cref="AgentRegistration.ToolsVersion"/> names such a source and is read here on every
    /// acquisition, so a device announce or retention drop reaches the next turn without waiting for a
    /// discovery event.</summary>
    public bool TryGetAgent(string name, out AIAgent agent)
    {
        // Lock-free fast path. The lock is only taken when a tools version exists and differs from
        // the built one, or no version has been recorded yet.
        if (_registrations.TryGetValue(name, out AgentRegistration registration)
            && registration.ToolsVersion is { } toolsVersion
            && (!_builtToolsVersions.TryGetValue(name, out long builtVersion) || builtVersion != toolsVersion()))
        {
            lock (_mutationLock)
            {
                // Re-read under the mutation lock: a rebuild holds it, so the version here is the
                // version the built pipeline was made from, and the rebuild below cannot race another.
                if (_registrations.TryGetValue(name, out registration)
                    && registration.ToolsVersion is { } currentToolsVersion
                    && _agents.ContainsKey(name))
                {
                    // The version is sampled before Build, matching RebuildAgents, so a change
                    // during the build forces one more rebuild on the next acquisition.
                    long currentVersion = currentToolsVersion();
                    if (!_builtToolsVersions.TryGetValue(name, out builtVersion) || builtVersion != currentVersion)
                    {
                        // Reuses the peer array from the last full rebuild, so only the tools
                        // change. The peer composition stays exactly what RebuildAgents last
                        // decided.
                        AgentCard[] peers = _builtPeers.TryGetValue(name, out AgentCard[] builtPeers) ? builtPeers : Array.Empty<AgentCard>();
                        _agents[name] = registration.Build(peers);
                        _builtToolsVersions[name] = currentVersion;
                    }
                }
            }
        }

        return _agents.TryGetValue(name, out agent);
    }

    /// <summary>Takes an agent off the bus but keeps its retained lease markers, as when its lease lapses.</summary>
    public void MarkStopped(string name)
    {
        lock (_mutationLock)
        {
            // Falls back to the retained card so an agent whose lease is already gone can still be
            // marked offline. A name that was never seen is a no-op.
            AgentCard card = _registrations.TryGetValue(name, out AgentRegistration registration)
                ? registration.Card
                : _retainedCards.GetValueOrDefault(name);
            if (card is null)
            {
                return;
            }

            // Published before TakeOffBus so the offline card is out before the peers rebuild
            // without it.
            PublishCardAndStatus(name, card, "offline", reason: null);
            TakeOffBus(name);
        }
    }

    /// <summary>Takes an agent off the bus and draws the error status a host could not start it with,
    /// such as a build failure or a missing LLM connector or skill, keeping the last discovery card so
    /// the operator sees exactly what was wrong.</summary>
    /// <param name="name">Agent name.</param>
    /// <param name="card">Discovery card the agent attempted, republished with the error status.</param>
    /// <param name="reason">Why the agent could not start.</param>
    /// <param name="missingConnector">Declared LLM connector behind an
    /// <c>error:connector_missing</c> status, kept for operators.</param>
    public void ReportError(string name, AgentCard card, string reason, string missingConnector = null)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        lock (_mutationLock)
        {
            // Runs even if the name has no lease; TakeOffBus then does nothing. The error card is
            // still published and retained.
            TakeOffBus(name);
            PublishCardAndStatus(name, card, "error", reason, missingConnector);
        }
    }

    /// <summary>Announces a registered agent unreachable when its LLM refused the last turn, keeping
    /// its lease; a no-op unless it is registered and online, so a definition error or a departure
    /// already moved the status on.</summary>
    /// <param name="name">Agent name.</param>
    /// <param name="reason">Status reason, normally the LLM's error.</param>
    public void ReportLlmUnreachable(string name, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        MoveLiveStatus(name, "online", "unreachable", reason);
    }

    /// <summary>Announces a registered unreachable agent online again after its LLM answered a turn;
    /// a no-op unless it is held unreachable by this registry.</summary>
    /// <param name="name">Agent name.</param>
    public void ReportLlmReachable(string name) =>
        MoveLiveStatus(name, "unreachable", "online", reason: null);

    /// <summary>Republishes a registered agent's card at a changed status under the registry lock, so
    /// the card and its lease cannot be spliced by a concurrent move.</summary>
    private void MoveLiveStatus(string name, string from, string to, string reason)
    {
        // Unlocked pre-check so the common case, where the status is not in the from state, never
        // contends for the lock. The check repeats under the lock.
        if (!string.Equals(StatusOf(name), from, StringComparison.Ordinal))
        {
            return;
        }

        lock (_mutationLock)
        {
            // Checked again under the lock: a ReportError or MarkStopped in between would
            // otherwise be overwritten by a stale move.
            if (string.Equals(StatusOf(name), from, StringComparison.Ordinal)
                && _registrations.TryGetValue(name, out AgentRegistration registration))
            {
                PublishCardAndStatus(name, registration.Card, to, reason);
            }
        }
    }

    /// <summary>Takes an agent off the bus by clearing its retained card, status and metrics topics,
    /// even when the lease was already gone (such as after a WeaveAgent restart).</summary>
    public void Unregister(string name)
    {
        lock (_mutationLock)
        {
            // A name with neither a lease nor a retained card is a no-op, so repeated Unregister
            // calls publish nothing.
            if (!_registrations.ContainsKey(name) && !_retainedCards.ContainsKey(name))
            {
                return;
            }

            // Empty retained payloads delete the broker's retained card, status and metrics for
            // this agent.
            _publish(AgentTopics.Card(name), string.Empty, true);
            _publish(AgentTopics.AgentStatus(name), string.Empty, true);
            _publish(AgentTopics.Metrics(name), string.Empty, true);
            _retainedCards.Remove(name);
            _statuses.TryRemove(name, out _);
            _missingConnectors.TryRemove(name, out _);
            TakeOffBus(name);
        }
    }

    /// <summary>Clears retained agent-bus lease markers that no longer have a runtime lease.</summary>
    /// <param name="retainedTopics">Retained topic names visible to the broker.</param>
    /// <param name="isDefinedAgent">Whether a discovery topic's agent name is a live
    /// configuration-defined definition, so it is announced rather than stale.</param>
    /// <returns>The number of stale markers cleared.</returns>
    public int ClearStaleRetained(IEnumerable<string> retainedTopics, Func<string, bool> isDefinedAgent = null)
    {
        ArgumentNullException.ThrowIfNull(retainedTopics);

        int cleared = 0;
        lock (_mutationLock)
        {
            foreach (string topic in retainedTopics)
            {
                // Every agent-bus topic that is not a live card or status is cleared, including
                // metrics and any other suffix.
                if (AgentTopics.IsAgentBusTopic(topic) && !IsLiveDiscoveryTopic(topic, isDefinedAgent))
                {
                    _publish(topic, string.Empty, true);
                    cleared++;
                }
            }
        }

        return cleared;
    }

    private bool IsLiveDiscoveryTopic(string topic, Func<string, bool> isDefinedAgent)
    {
        // Assumes the topic starts with the agents prefix, which IsAgentBusTopic was checked for
        // first. A shorter topic would make AsSpan throw.
        ReadOnlySpan<char> rest = topic.AsSpan("$SYS/Calrorel/Agents".Length).TrimStart('/');
        int firstSlash = rest.IndexOf('/');
        if (firstSlash < 0)
        {
            // A topic with no further segment, the bare agent level, is kept only when the
            // callback calls it a defined agent.
            return !rest.IsEmpty && isDefinedAgent is not null && isDefinedAgent(rest.ToString());
        }

        // An empty agent segment, such as a double slash, is never live.
        if (firstSlash == 0)
        {
            return false;
        }

        string agentName = rest[..firstSlash].ToString();
        ReadOnlySpan<char> suffix = rest[(firstSlash + 1)..];
        bool live = _registrations.ContainsKey(agentName)
            || _retainedCards.ContainsKey(agentName)
            || (isDefinedAgent is not null && isDefinedAgent(agentName));

        // Only the exact card and status suffixes survive. For example, name/card/x fails the
        // suffix check and is cleared.
        return live
            && (suffix.SequenceEqual("card".AsSpan()) || suffix.SequenceEqual("status".AsSpan()));
    }

    /// <summary>The registry's default publish path: a management send through the agents station, the
    /// same way agent chat and device traffic reach the base, qos 0 and retained when cleared.</summary>
    private static void PublishThroughStation(string topic, string payload, bool retain) =>
        StationRuntime.SendPublishOfTopic(topic, payload, PublisherClientId, 0, retain);

    /// <summary>Takes a registration off the bus: lease, built pipeline and its build state.</summary>
    private void TakeOffBus(string name)
    {
        // With no lease there is no build state to drop. Returning early also avoids a full
        // rebuild.
        if (!_registrations.TryRemove(name, out _))
        {
            return;
        }

        _agents.TryRemove(name, out _);
        _builtPeers.Remove(name);
        _builtToolsVersions.TryRemove(name, out _);
        // Peers derived from the departed agent shrink on every agent still built over it.
        RebuildAgents();
    }

    private void PublishCardAndStatus(string name, AgentCard card, string status, string reason, string missingConnector = null)
    {
        // The card is copied with the new status. The retained copy is what MarkStopped and
        // Unregister later republish or clear.
        AgentCard current = card with { Status = status };
        _publish(AgentTopics.Card(name), current.ToJson(), true);
        _publish(AgentTopics.AgentStatus(name), JsonSerializer.Serialize(new AgentStatusPayload(
            1,
            status,
            reason,
            DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture))
        {
            MissingConnector = missingConnector,
        }, StatusJsonOptions), true);
        _retainedCards[name] = current;
        _statuses[name] = status;
        // Any status without a missing connector clears the old connector trail, so it only ever
        // describes the latest error.
        if (missingConnector is null)
        {
            _missingConnectors.TryRemove(name, out _);
        }
        else
        {
            _missingConnectors[name] = missingConnector;
        }
    }

    /// <summary>Agent discovery status payload.</summary>
    /// <param name="V">Payload schema version.</param>
    /// <param name="Status">Current agent status.</param>
    /// <param name="Reason">Optional reason for a non-online status.</param>
    /// <param name="Ts">UTC timestamp of the status publish.</param>
    private sealed record AgentStatusPayload(int V, string Status, string Reason, string Ts)
    {
        /// <summary>Declared LLM connector behind an <c>error:connector_missing</c> status, so an
        /// operator sees what to define.</summary>
        public string MissingConnector { get; init; }
    }

    /// <summary>
    /// Rebuilds every registered agent whose declared peer set produces a different peer array than its
    /// current build, gated per agent by reference equality over the distinct cards it declares so no
    /// declared peer change is missed and no unrelated registration tears down a pipeline carrying
    /// approval-parked state. Runs under <see cref="_mutationLock"/>.
    /// </summary>
    private void RebuildAgents()
    {
        IReadOnlyCollection<AgentCard> cards = Cards;
        foreach (AgentRegistration registration in _registrations.Values)
        {
            IReadOnlyList<string> declared = registration.Definition.Peers;
            // The agent's own name is excluded even if it declares itself. Sorting by name makes
            // the arrays comparable element by element in SameCards.
            AgentCard[] peers = cards
                .Where(card => !string.Equals(card.Name, registration.Name, StringComparison.Ordinal)
                    && declared.Contains(card.Name, StringComparer.Ordinal))
                .OrderBy(card => card.Name, StringComparer.Ordinal)
                .ToArray();
            // A registration with no pipeline or no recorded peers always builds. This is what
            // builds a freshly leased agent.
            if (!_agents.ContainsKey(registration.Name)
                || !_builtPeers.TryGetValue(registration.Name, out AgentCard[] built)
                || !SameCards(built, peers))
            {
                // Sampled before the build so a surface reshaped mid-build leaves a readable version
                // that only forces one extra rebuild, never a pipeline carrying a stale version.
                long? toolsVersion = registration.ToolsVersion?.Invoke();
                _agents[registration.Name] = registration.Build(peers);
                _builtPeers[registration.Name] = peers;
                // Agents without a ToolsVersion source record no version, so TryGetAgent never
                // rebuilds them on tool changes.
                if (toolsVersion is { } version)
                {
                    _builtToolsVersions[registration.Name] = version;
                }
            }
        }
    }

    /// <summary>
    /// Compares by reference. A republished card is a new instance through the with-expression, so
    /// any status change on a declared peer forces that agent to rebuild.
    /// </summary>
    private static bool SameCards(AgentCard[] left, AgentCard[] right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        for (int index = 0; index < left.Length; index++)
        {
            if (!ReferenceEquals(left[index], right[index]))
            {
                return false;
            }
        }

        return true;
    }
}
