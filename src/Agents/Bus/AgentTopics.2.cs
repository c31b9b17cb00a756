namespace TalroTix.Agents.Bus;

/// <summary>
/// Topic construction for the Agent Bus. Each agent owns its namespace.
///
/// Task envelopes live under one subtree per task:
/// $SYS/Calrorel/Agents/<agent>/task/<taskId>/request|response|stream|status|cancel.
/// </summary>
public static class AgentTopics
{
    public const string Root = "$SYS/Calrorel/Agents";

    /// <summary>True for topics inside the Agent Bus reservation ($SYS/Calrorel/Agents).</summary>
    public static bool IsAgentBusTopic(string topic) =>
        !string.IsNullOrEmpty(topic) &&
        topic.StartsWith(Root, StringComparison.Ordinal) &&
        (topic.Length == Root.Length || topic[Root.Length] == '/');

    public static string Definition(string agent) => $"{Root}/{agent}";

    public static string Card(string agent) => $"{Root}/{agent}/card";

    public static string AgentStatus(string agent) => $"{Root}/{agent}/status";

    public static string Request(string agent, string taskId) => Task(agent, taskId, "request");
    public static string Response(string agent, string taskId) => Task(agent, taskId, "response");
    public static string Stream(string agent, string taskId) => Task(agent, taskId, "stream");
    public static string Status(string agent, string taskId) => Task(agent, taskId, "status");
    public static string Cancel(string agent, string taskId) => Task(agent, taskId, "cancel");

    /// <summary>
    /// Trigger topic for a route's action event. It lies outside Root.
    /// </summary>
    public static string RouteEventTrigger(string route, string eventName) =>
        $"$SYS/Calrorel/Routes/{route}/Events/{eventName}/Trigger";

    /// <summary>
    /// Agent and task ids are inserted as given; a '/' or MQTT wildcard in either changes the
    /// topic's shape.
    /// </summary>
    private static string Task(string agent, string taskId, string leaf) =>
        $"{Root}/{agent}/task/{taskId}/{leaf}";
}
