/*
 * Builds two agent tool functions that act on the broker as the task's user. One runs a granted
 * action as a command, and the other triggers a route event. Each Create lists the grant's targets
 * in the tool description and hands the live grant to AgentToolSurface.CreateFunction, along with
 * an extra key and value. An action call passes its command text to RunCommand. A route event is
 * parsed and checked against internal and agent routes, and every principal must hold permission
 * for it before it is triggered.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;
using TalroTix.Agents.Runtime.Middleware;
using TalroTix.Capabilities;
using TalroTix.Rules;
using TalroTix.Visus;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.ToolSurface.BrokerTools;

/// <summary>
/// execute_actions and execute_routes. Both act as the task's user: the executor and the
/// topic rights are checked at the moment of the call.
/// </summary>
internal static class ExecuteActionsTool
{
    public const string Name = "execute_actions";
    /// <summary>
    /// Passed to both CreateFunction and RunCommand, so the token the tool declares is the one its
    /// commands run with.
    /// </summary>
    private const string Token = "-runAction";

    public static AIFunction Create(AgentToolGrant live, string principal, IBrokerCommandExecutor executor)
    {
        string granted = string.Join(", ", live.Targets);
        return AgentToolSurface.CreateFunction(
            ([Description("Name of the action to run.")] string target,
             [Description("Optional JSON input for the action.")] JsonElement? arguments = null) =>
                Run(target, AgentToolSurface.TextOf(arguments), principal, executor),
            Name, $"Run a LoT action. Granted actions: {granted}.", live,
            "target", "calrorel.command_token", Token);
    }

    private static string Run(string target, string arguments, string principal, IBrokerCommandExecutor executor)
    {
        // Arguments that are null, empty or whitespace are dropped, so the command is just the
        // target. Otherwise one space separates them, e.g. target "reboot" with "{\"x\":1}"
        // becomes "reboot {\"x\":1}".
        string command = string.IsNullOrWhiteSpace(arguments) ? target : $"{target} {arguments}";
        return AgentToolSurface.Serialize(AgentToolSurface.RunCommand(executor, Token, command, principal));
    }
}

internal static class ExecuteRoutesTool
{
    public const string Name = "execute_routes";

    public static AIFunction Create(AgentToolGrant live, string principal, BrokerToolServices services)
    {
        string granted = string.Join(", ", live.Targets);
        return AgentToolSurface.CreateFunction(
            ([Description("The event to trigger, as <route>.<event>.")] string target,
             [Description("Optional JSON object of event parameters.")] JsonElement? parameters = null) =>
                Trigger(target, AgentToolSurface.TextOf(parameters), principal, services),
            Name, $"Trigger a route event. Granted: {granted} (a route name grants all its events).",
            live, "target", "calrorel.acl_checked", true);
    }

    /// <summary>
    /// Both outputs stay empty strings on any error, so callers must check the result first. For
    /// example, "MCP.demo.echo.run" yields route "MCP.demo.echo" and event "run".
    /// </summary>
    internal static TargetError TryParseTarget(string target, out string route, out string eventName)
    {
        route = string.Empty;
        eventName = string.Empty;
        // Split at the LAST dot. Route and connector names are written with dots
        // ("MCP.demo.echo"), so the first dot would split a route name apart. Event names
        // never contain dots.
        int dot = string.IsNullOrEmpty(target) ? -1 : target.LastIndexOf('.');
        // dot <= 0 catches a null or empty target, a missing dot (-1) and a leading dot, which
        // would leave an empty route. A trailing dot would leave an empty event.
        if (dot <= 0 || dot == target.Length - 1)
        {
            return TargetError.NoSeparator;
        }
        route = target[..dot];
        eventName = target[(dot + 1)..];
        // Either part containing '/', '+' or '#' is refused before both are built into the topic
        // string used for the permission check.
        if (route.AsSpan().IndexOfAny('/', '+', '#') >= 0 || eventName.AsSpan().IndexOfAny('/', '+', '#') >= 0)
        {
            return TargetError.NotAName;
        }
        return TargetError.None;
    }

    private static string Trigger(string target, string parameters, string principal, BrokerToolServices services)
    {
        switch (TryParseTarget(target, out string route, out string eventName))
        {
            case TargetError.NoSeparator:
                return AgentToolSurface.Refusal("unknown_tool", "name the event as <route>.<event>");
            case TargetError.NotAName:
                return AgentToolSurface.Outcome(false, $"'{target}' is not a route event name.");
        }
        // Indexing is safe because parsing succeeded, and success guarantees a non-empty event
        // name.
        if (eventName[0] == '_')
        {
            return AgentToolSurface.Refusal("out_of_scope", $"'{target}': internal events cannot be triggered.");
        }
        // Agents are reached through delegation, so triggering one is refused outright.
        if (services.IsAgentRoute(route))
        {
            return AgentToolSurface.Refusal("out_of_scope", $"'{route}' is an agent: agents are reached through delegation, not by triggering its events.");
        }
        string eventTopic = AgentTopics.RouteEventTrigger(route, eventName);
        // Every user behind the task: a derived task may use this only when all of them may.
        foreach (string principalName in AgentToolSurface.Principals(principal))
        {
            // The first principal without PublishSys on the event topic ends the loop with a
            // refusal naming that user. The check runs on every call, not when the tool is
            // created.
            if (!services.TopicPermission(principalName, OperationType.PublishSys, eventTopic))
            {
                return AgentToolSurface.Refusal("unauthorized",
                    $"Permission denied: user '{principalName}' may not trigger '{target}' (PublishSys on {eventTopic}).");
            }
        }
        // Null parameters become an empty string before parsing. A false result is reported as the
        // route lacking that event.
        bool triggered = services.TriggerRouteEvent(route, eventName, VisuInteractionHandler.ParseJsonParameters(parameters ?? string.Empty));
        return triggered
            ? AgentToolSurface.Outcome(true, $"Triggered '{target}'.")
            : AgentToolSurface.Outcome(false, $"Route '{route}' has no event '{eventName}'.");
    }

    /// <summary>
    /// Trigger's switch handles only the two errors and falls through on None, when route and event
    /// are both set.
    /// </summary>
    internal enum TargetError
    {
        None,
        NoSeparator,
        NotAName
    }
}
