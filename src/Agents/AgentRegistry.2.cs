using Microsoft.Agents.AI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalroTix.Agents.Bus;
using TalroTix.Station;

namespace TalroTix.Agents;

/// <summary>
/// Live agents and their card. Registration publishes the retained card and its status through the station's own
/// publish path.
/// </summary>
public sealed class AgentRegistry
{
    /// <summary>
    /// Client id attached to every retained card and status publish made through the station.
    /// </summary>
    internal const string PublisherClientId = "NoraVentAgentRegistry";

    private readonly Action<string, string, bool> _publish;
    private readonly object _mutationLock = new();
    private readonly ConcurrentDictionary<string, AgentRegistration> _registrations = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, AIAgent> _agents = new(StringComparer.Ordinal);
    /// <summary>
    /// Peer cards each agent was last built with; read and written only under the mutation lock.
    /// </summary>
    private readonly Dictionary<string, AgentCard[]> _builtPeers = new(StringComparer.Ordinal);
    /// <summary>
    /// Last published card per name, kept after the registration goes so an offline or errored
    /// agent still counts as live for discovery.
    /// </summary>
    private readonly Dictionary<string, AgentCard> _retainedCards = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _statuses = new(StringComparer.Ordinal);

    public AgentRegistry()
        : this(PublishThroughStation)
    {
    }

    internal AgentRegistry(Action<string, string, bool> publish)
    {
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
    }

    public IReadOnlyCollection<AgentRegistration> All => [.. _registrations.Values];
    public IReadOnlyCollection<AgentCard> Cards => [.. _registrations.Values.Select(registration => registration.Card)];
    public bool IsRegistered(string name) => _registrations.ContainsKey(name);
    public string StatusOf(string name) => _statuses.TryGetValue(name, out var status) ? status : null;

    public bool TryRegister(AgentRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        AgentNames.EnsureValidAgentName(registration.Name);

        lock (_mutationLock)
        {
            // A duplicate name returns false without building or publishing anything.
            if (!_registrations.TryAdd(registration.Name, registration)) return false;

            try
            {
                // Building before publishing means a build failure never leaves an "online" card
                // on the bus.
                RebuildAgents();
                PublishCardAndStatus(registration.Name, registration.Card, "online", null);
                return true;
            }
            catch
            {
                // A build or publish failure must not leave a registration with no live agent: the bus would
                // route into an empty slot until the next unrelated change rebuilt it.
                _registrations.TryRemove(registration.Name, out _);
                _agents.TryRemove(registration.Name, out _);
                _builtPeers.Remove(registration.Name);
                // Other agents may already have been rebuilt with the failed agent as a peer, so
                // they are rebuilt again without it.
                RebuildAgents();
                throw;
            }
        }
    }

    public bool TryGet(string name, out AgentRegistration registration) => _registrations.TryGetValue(name, out registration);

    /// <summary>
    /// The pricing declared for a registered agent, for the accounting journal.
    /// </summary>
    public AgentPricing PricingFor(string name)
    {
        return _registrations.TryGetValue(name, out var registration) ? registration.Pricing : null;
    }

    public bool TryGetAgent(string name, out AIAgent agent) => _agents.TryGetValue(name, out agent);

    /// <summary>
    /// The agent has stopped: say it is going, then take it off the bus. The publish happens before the
    /// registration is removed.
    /// </summary>
    public void MarkStopped(string name)
    {
        lock (_mutationLock)
        {
            // Falls back to the retained card so an agent already taken off the bus can still be
            // marked offline.
            AgentCard card = _registrations.TryGetValue(name, out var registration) ? registration.Card : _retainedCards.GetValueOrDefault(name);
            if (card is null) return;

            // Publishing first keeps the card available, since TakeOffBus drops the registration.
            PublishCardAndStatus(name, card, "offline", null);
            TakeOffBus(name);
        }
    }

    /// <summary>
    /// A live agent cannot keep running as registered: it is taken off the bus and its card and status are
    /// published with status `error` and the given reason.
    /// </summary>
    public void ReportError(string name, AgentCard card, string reason)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        lock (_mutationLock)
        {
            // The agent leaves the bus before the error is published, so nothing routes to it once
            // the error card is visible.
            TakeOffBus(name);
            PublishCardAndStatus(name, card, "error", reason);
        }
    }

    /// <summary>The agent is no longer used: clear card, status and runtime state.</summary>
    public void Unregister(string name)
    {
        lock (_mutationLock)
        {
            // A name with neither a registration nor a retained card is ignored, so unknown names
            // publish nothing.
            if (!_registrations.ContainsKey(name) && !_retainedCards.ContainsKey(name)) return;
            // An empty retained payload clears the retained message on the broker for both topics.
            _publish(AgentTopics.Card(name), string.Empty, true);
            _publish(AgentTopics.AgentStatus(name), string.Empty, true);
            _retainedCards.Remove(name);
            _statuses.TryRemove(name, out _);
            TakeOffBus(name);
        }
    }

    /// <summary>
    /// Republishes, empty and retained, every retained agent bus topic that is not a live discovery topic, so
    /// discovery never serves a verdict about an agent that is not running. Returns the number of topics cleared.
    /// </summary>
    public int ClearStaleRetained(IEnumerable<string> retainedTopics, System.Func<string, bool> isDefinedAgent = null)
    {
        ArgumentNullException.ThrowIfNull(retainedTopics);
        int cleared = 0;
        lock (_mutationLock)
        {
            foreach (string topic in retainedTopics)
            {
                // Topics outside the agent tree, and live card or status topics, are left alone.
                if (!AgentTopics.IsAgentBusTopic(topic) || IsLiveDiscoveryTopic(topic, isDefinedAgent)) continue;

                _publish(topic, string.Empty, true);
                cleared++;
            }
        }
        return cleared;
    }

    /// <summary>
    /// True only for an agent's <b>broker-owned discovery</b> topic - <c>…/{name}/card</c> or
    /// <c>…/{name}/status</c> - whose name is registered, has a retained card, or is currently defined. Any other
    /// topic under an agent is treated as stale.
    /// </summary>
    private bool IsLiveDiscoveryTopic(string topic, System.Func<string, bool> isDefinedAgent)
    {
        // Skips the fixed root; assumes IsAgentBusTopic already proved the topic starts with it,
        // or the slice would throw.
        ReadOnlySpan<char> rest = topic.AsSpan("$SYS/Calrorel/Agents".Length).TrimStart('/');
        int slash = rest.IndexOf('/');
        // A bare agent-level topic with no leaf is kept only when the caller says the agent is
        // defined.
        if (slash < 0) return !rest.IsEmpty && isDefinedAgent is not null && isDefinedAgent(rest.ToString());
        // An empty name segment, as in a doubled slash, is stale.
        if (slash == 0) return false;
        string agentName = rest[..slash].ToString();
        ReadOnlySpan<char> leaf = rest[(slash + 1)..];
        bool live = _registrations.ContainsKey(agentName) || _retainedCards.ContainsKey(agentName) || (isDefinedAgent is not null && isDefinedAgent(agentName));
        // Only the "card" and "status" leaves survive, so deeper topics under a live agent are
        // still cleared.
        return live && (leaf.SequenceEqual("card".AsSpan()) || leaf.SequenceEqual("status".AsSpan()));
    }

    private static void PublishThroughStation(string topic, string payload, bool retain)
    {
        StationRuntime.SendPublishOfTopic(topic, payload, PublisherClientId, 0, retain);
    }

    /// <summary>
    /// Removes a registration the bus can no longer honour and drops it from the rebuilt set, so the next dispatch
    /// to that name finds an agent that is not registered.
    /// </summary>
    private void TakeOffBus(string name)
    {
        // Unknown names do nothing, so repeated stops or errors rebuild nothing.
        if (!_registrations.TryRemove(name, out _)) return;
        _agents.TryRemove(name, out _);
        _builtPeers.Remove(name);
        // Remaining agents are rebuilt so none keeps this one as a peer.
        RebuildAgents();
    }

    private void PublishCardAndStatus(string name, AgentCard card, string status, string reason)
    {
        // The card's status is the publisher's assertion; the registry is the publisher, and this is the only
        // place it asserts one.
        AgentCard published = card with { Status = status };
        _publish(AgentTopics.Card(name), published.ToJson(), true);
        // The payload looks like {"v":1,"status":"error","reason":"...","ts":"..."} in camel case,
        // and reason is omitted when null.
        _publish(AgentTopics.AgentStatus(name), JsonSerializer.Serialize(new AgentStatusPayload(1, status, reason, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)), StatusJsonOptions), true);
        // Cached only after both publishes succeed, so a failed publish does not record an
        // unpublished card.
        _retainedCards[name] = published;
        _statuses[name] = status;
    }

    private void RebuildAgents()
    {
        // Snapshot of every registered card, taken once so all agents are built against the same
        // set.
        var cards = Cards;
        foreach (var registration in _registrations.Values)
        {
            // Only declared peers are given, never the agent itself.
            var declared = registration.Definition.Peers;
            // Ordinal name order makes the array comparable position by position with the last
            // build.
            var peersGiven = cards
                .Where(card => !string.Equals(card.Name, registration.Name, System.StringComparison.Ordinal))
                .Where(card => declared.Contains(card.Name, System.StringComparer.Ordinal))
                .OrderBy(card => card.Name, System.StringComparer.Ordinal)
                .ToArray();

            // An agent is rebuilt only when its peer cards changed, so unrelated registrations do
            // not rebuild it.
            if (_agents.ContainsKey(registration.Name) &&
                _builtPeers.TryGetValue(registration.Name, out var built) &&
                SameCards(built, peersGiven))
            {
                continue;
            }

            _agents[registration.Name] = registration.Build(peersGiven);
            _builtPeers[registration.Name] = peersGiven;
        }
    }

    private static bool SameCards(AgentCard[] left, AgentCard[] right)
    {
        // Peer sets compare by reference: a card replaced by an equal-valued record still triggers
        // a rebuild.
        if (left.Length != right.Length) return false;
        for (int i = 0; i < left.Length; i++)
            if (!ReferenceEquals(left[i], right[i])) return false;
        return true;
    }

    private static readonly JsonSerializerOptions StatusJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed record AgentStatusPayload(int V, string Status, string Reason, string Ts);
}
