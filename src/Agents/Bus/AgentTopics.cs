using System;

namespace TalroTix.Agents.Bus;

/// <summary>
/// Topic names for the agent task bus.
///
/// <para>Every topic below is a <c>$SYS/Calrorel/Agents/…</c> topic.</para>
/// </summary>
public static class AgentTopics
{
    /// <summary>Parent of the bus.</summary>
    public const string Root = "$SYS/Calrorel/Agents";

    /// <summary>
    /// Whether <paramref name="topic"/> is one the agent bus owns: <see cref="Root"/> itself or
    /// anything below it.
    /// </summary>
    public static bool IsAgentBusTopic(string topic)
        => !string.IsNullOrEmpty(topic)
           && topic.StartsWith(Root, StringComparison.Ordinal)
           && (topic.Length == Root.Length || topic[Root.Length] == '/');

    /// <summary>The agent's definition node.</summary>
    public static string Definition(string agent) => Root + "/" + agent;

    /// <summary>
    /// The agent's card.
    /// </summary>
    public static string Card(string agent) => Root + "/" + agent + "/card";

    /// <summary>The agent's own status line.</summary>
    public static string AgentStatus(string agent) => Root + "/" + agent + "/status";

    /// <summary>A task's request. <paramref name="taskId"/> is a GUID written once by the originator.</summary>
    public static string Request(string agent, string taskId) => Task(agent, taskId, "request");

    public static string Response(string agent, string taskId) => Task(agent, taskId, "response");

    /// <summary>The task's stream — any number of subscribers.</summary>
    public static string Stream(string agent, string taskId) => Task(agent, taskId, "stream");

    /// <summary>The task's lifecycle — see <see cref="AgentTaskStatus"/>.</summary>
    public static string Status(string agent, string taskId) => Task(agent, taskId, "status");

    public static string Cancel(string agent, string taskId) => Task(agent, taskId, "cancel");

    /// <summary>
    /// The task's approval channel; the answer comes on <see cref="ApprovalDecision"/>.
    /// </summary>
    public static string Approval(string agent, string taskId) => Task(agent, taskId, "approval");

    /// <summary>The answer to <see cref="Approval"/>.</summary>
    public static string ApprovalDecision(string agent, string taskId) => Task(agent, taskId, "approval/decision");

    /// <summary>The agent's metrics node.</summary>
    public static string Metrics(string agent) => Root + "/" + agent + "/metrics";

    /// <summary>Triggers the named event of a route.</summary>
    public static string RouteEventTrigger(string route, string eventName) =>
        $"$SYS/Calrorel/Routes/{route}/Events/{eventName}/Trigger";

    /// <summary>
    /// Agent and task id are inserted verbatim. A '/', '+' or '#' in either would change the
    /// topic's level structure.
    /// </summary>
    private static string Task(string agent, string taskId, string leaf) =>
        $"{Root}/{agent}/task/{taskId}/{leaf}";
}
