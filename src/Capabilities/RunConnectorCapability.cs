using System.Diagnostics;
using System.Text.Json.Serialization;
using TalroTix.Agents.Bus;
using TalroTix.Agents.ToolSurface;
using TalroTix.Agents.ToolSurface.BrokerTools;
using TalroTix.Routes;
using TalroTix.Routes.Base;

namespace TalroTix.Capabilities;

/// <summary>The run_connector input: the event as &lt;connector&gt;.&lt;event&gt;, the message it sees, the
/// concrete topic to run as, how long to wait for its destination message, and the caller.</summary>
public sealed class RunConnectorRequest
{
    public string? Target { get; init; }

    /// <summary>The message the event sees, as if published to its SOURCE_TOPIC.</summary>
    public string? Payload { get; init; }

    /// <summary>The concrete topic to run as; needed when SOURCE_TOPIC has a wildcard.</summary>
    public string? SourceTopic { get; init; }

    /// <summary>Milliseconds to wait for the DESTINATION_TOPIC message; null = default, 0 = do not wait.</summary>
    public int? WaitMs { get; init; }

    public string? User { get; init; }
}

/// <summary>The run_connector output (see McpJsonSchema.RunConnector).</summary>
public sealed class RunConnectorResult
{
    [JsonPropertyName("route")]
    public required string Route { get; init; }

    [JsonPropertyName("event")]
    public required string Event { get; init; }

    /// <summary>result, timeout, no_destination or fired.</summary>
    [JsonPropertyName("outcome")]
    public required string Outcome { get; init; }

    [JsonPropertyName("source_topic")]
    public string? SourceTopic { get; init; }

    [JsonPropertyName("destination_topic")]
    public string? DestinationTopic { get; init; }

    /// <summary>The topic the destination message arrived on.</summary>
    [JsonPropertyName("topic")]
    public string? Topic { get; init; }

    [JsonPropertyName("payload")]
    public string? Payload { get; init; }

    [JsonPropertyName("payload_bytes")]
    public int? PayloadBytes { get; init; }

    [JsonPropertyName("truncated")]
    public bool? Truncated { get; init; }

    [JsonPropertyName("elapsed_ms")]
    public long ElapsedMs { get; init; }

    [JsonPropertyName("message")]
    public required string Message { get; init; }
}

/// <summary>
/// Implements run_connector: fires one connector event as the caller, as if a message had been
/// published to its SOURCE_TOPIC, and waits a bounded time for the message it publishes on its
/// DESTINATION_TOPIC. The caller needs PublishSys on the event's trigger topic, as for the agent
/// tool, and read access to the destination to see its payload.
/// </summary>
public sealed class RunConnectorCapability
{
    public const int DefaultWaitMs = 5000;
    public const int MaxWaitMs = 30000;
    public const int MaxPayloadChars = 16 * 1024;

    private readonly BrokerToolServices _services;

    public RunConnectorCapability(BrokerToolServices? services)
    {
        _services = services ?? new BrokerToolServices(null);
    }

    public async Task<RunConnectorResult> ExecuteAsync(RunConnectorRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.User))
            throw new ConnectorToolException("No authenticated identity for this call. MCP clients must present a bearer token.");

        var target = request.Target ?? string.Empty;
        if (ExecuteRoutesTool.TryParseTarget(target, out var route, out var eventName) != ExecuteRoutesTool.TargetError.None)
            throw new ConnectorToolException($"'{target}' is not an event name: name it as <connector>.<event>.");
        if (eventName[0] == '_')
            throw new ConnectorToolException($"'{target}': internal events cannot be run.");
        if (_services.IsAgentRoute(route))
            throw new ConnectorToolException($"'{route}' is an agent: agents are asked, not run as connectors.");

        var triggerTopic = AgentTopics.RouteEventTrigger(route, eventName);
        if (!_services.TopicPermission(request.User, Rules.OperationType.PublishSys, triggerTopic))
            throw new ConnectorToolException($"Permission denied: user '{request.User}' may not run '{target}' (PublishSys on {triggerTopic}).");

        var key = route + "." + eventName;
        if (!RouteEventController.GetTopicTriggeredEvents().TryGetValue(key, out var dbEvent)
            && !RouteEventController.GetScheduledEvents().TryGetValue(key, out dbEvent))
            throw new ConnectorToolException($"Connector '{route}' has no event '{eventName}'.");

        // The concrete topic the event runs as: the caller's, which must fall within SOURCE_TOPIC,
        // or SOURCE_TOPIC itself when it names one topic.
        var sourcePattern = dbEvent.SourceTopic ?? string.Empty;
        var sourceHasWildcard = sourcePattern.IndexOfAny(['+', '#']) >= 0;
        string sourceTopic;
        if (!string.IsNullOrWhiteSpace(request.SourceTopic))
        {
            if (request.SourceTopic.IndexOfAny(['+', '#']) >= 0)
                throw new ConnectorToolException($"source_topic '{request.SourceTopic}' must be a concrete topic, without wildcards.");
            if (sourcePattern.Length > 0 && !AgentTopicScope.Matches(sourcePattern, request.SourceTopic))
                throw new ConnectorToolException($"source_topic '{request.SourceTopic}' does not match the event's SOURCE_TOPIC '{sourcePattern}'.");
            sourceTopic = request.SourceTopic;
        }
        else if (sourceHasWildcard)
        {
            throw new ConnectorToolException($"The event's SOURCE_TOPIC '{sourcePattern}' has a wildcard: give source_topic, the concrete topic to run as.");
        }
        else
        {
            sourceTopic = sourcePattern;
        }

        var destination = string.IsNullOrWhiteSpace(dbEvent.DestinationTopic)
            ? null
            : sourcePattern.Length > 0 && sourceTopic.Length > 0
                ? TopicMapper.MapTopicWithMultipleWildcards(sourcePattern, dbEvent.DestinationTopic, sourceTopic)
                : dbEvent.DestinationTopic;

        var waitMs = Math.Clamp(request.WaitMs ?? DefaultWaitMs, 0, MaxWaitMs);
        var user = BrokerSurfaceAuthorization.ResolveUser(request.User);
        var mayRead = destination is not null && BrokerSurfaceAuthorization.CanReadTopic(user, destination);

        // The watch opens before the event fires, so a reply published at once is not missed.
        using var watcher = destination is not null && waitMs > 0 && mayRead ? RouteEventResultWaiter.Watch(destination) : null;
        var stopwatch = Stopwatch.StartNew();
        var parameters = ParameterReplacer.CreateStandardParameters(request.Payload ?? string.Empty, sourceTopic, null);
        if (!_services.TriggerRouteEvent(route, eventName, parameters!))
            throw new ConnectorToolException($"Connector '{route}' has no event '{eventName}' (it is not running).");

        if (destination is null)
            return Result(route, eventName, "no_destination", sourceTopic, null, stopwatch,
                $"Fired '{target}'. The event has no DESTINATION_TOPIC, so there is no message to wait for.");

        if (watcher is null)
            return Result(route, eventName, "fired", sourceTopic, destination, stopwatch,
                mayRead
                    ? $"Fired '{target}' without waiting for {destination}."
                    : $"Fired '{target}'. User '{request.User}' may not read {destination}, so its message is not returned.");

        var finished = await Task.WhenAny(watcher.Message, Task.Delay(waitMs, cancellationToken)).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (finished != watcher.Message)
            return Result(route, eventName, "timeout", sourceTopic, destination, stopwatch,
                $"Fired '{target}', but nothing was published on {destination} within {waitMs} ms.");

        var message = await watcher.Message.ConfigureAwait(false);
        var truncated = message.Payload is not null && message.Payload.Length > MaxPayloadChars;
        return new RunConnectorResult
        {
            Route = route,
            Event = eventName,
            Outcome = "result",
            SourceTopic = sourceTopic,
            DestinationTopic = destination,
            Topic = message.Topic,
            Payload = truncated ? message.Payload![..MaxPayloadChars] : message.Payload,
            PayloadBytes = message.SizeBytes,
            Truncated = truncated,
            ElapsedMs = stopwatch.ElapsedMilliseconds,
            Message = $"'{target}' published on {message.Topic}.",
        };
    }

    private static RunConnectorResult Result(string route, string eventName, string outcome, string? sourceTopic,
        string? destination, Stopwatch stopwatch, string message) => new()
    {
        Route = route,
        Event = eventName,
        Outcome = outcome,
        SourceTopic = sourceTopic,
        DestinationTopic = destination,
        ElapsedMs = stopwatch.ElapsedMilliseconds,
        Message = message,
    };
}
