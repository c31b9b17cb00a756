using System;
using TalroTix.Station;

namespace TalroTix.Routes.Base;

/// <summary>
/// Publishes route source code as an observability topic so the Code editor, route
/// inventory, and background runtimes all mirror the live route text in real time.
///
/// Invariant: for every live route instance, the single live copy of its source lives at
///   $SYS/Calrorel/Routes/{RouteName}
/// </summary>
public static class RouteDefinitionPublisher
{
    /// <summary>
    /// Canonical instance-definition topic for a route name.
    /// </summary>
    public static string TopicForRoute(string routeName)
    {
        // No trimming is done here; callers pass an already trimmed name.
        return "$SYS/Calrorel/Routes/" + routeName;
    }

    /// <summary>
    /// Publish the route source as a retained, read-only-ish observability topic.
    /// Safe to call repeatedly; an empty source may mean "no source".
    /// </summary>
    public static void PublishDefinition(string routeName, string originalCode)
    {
        // A null, empty or whitespace name publishes nothing.
        if (string.IsNullOrWhiteSpace(routeName)) return;
        // Internal routes flush their static code to empty on purpose; projecting it
        // would undo that flush and regress the Code page.
        if (IsInternal(routeName)) originalCode = string.Empty;
        try
        {
            // The last argument publishes as retained, so a new subscriber gets the latest source;
            // an empty payload clears it.
            StationRuntime.SendPublishOfTopic(TopicForRoute(routeName.Trim()), originalCode ?? string.Empty,
                "RouteDefinitionPublisher", 0, true);
        }
        catch (Exception ex)
        {
            // The logging task is not awaited, so this call never blocks or throws on a publish
            // failure.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteDefinitionPublisher", "PublishDefinition",
                $"Failed to publish route definition for '{routeName}': {ex.Message}");
        }
    }

    /// <summary>True when the route origin is a Calrorel-internal subsystem.</summary>
    public static bool IsInternal(string routeName)
    {
        // The match is ordinal and case-sensitive.
        return routeName != null && routeName.Trim().StartsWith("__cf_cluster__", StringComparison.Ordinal);
    }

    /// <summary>
    /// Publish an agent's source as a retained observability copy on the agent's definition topic.
    /// </summary>
    public static void PublishAgentDefinition(string agentName, string originalCode)
    {
        if (string.IsNullOrWhiteSpace(agentName)) return;
        try
        {
            StationRuntime.SendPublishOfTopic(
                TalroTix.Agents.Bus.AgentTopics.Definition(agentName.Trim()),
                originalCode ?? string.Empty, TalroTix.Helpers.BrokerMqttClientIds.InternalSentinel + "AgentRegistry", 0, true);
        }
        catch (Exception ex)
        {
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteDefinitionPublisher",
                "PublishAgentDefinition", $"Failed to publish agent definition for '{agentName}': {ex.Message}");
        }
    }

    /// <summary>
    /// Clear a route's published source (empty string). Retained empty is treated as "no definition".
    /// </summary>
    public static void ClearDefinition(string routeName)
    {
        // An internal route publishes an empty payload on every path anyway.
        PublishDefinition(routeName, string.Empty);
    }
}
