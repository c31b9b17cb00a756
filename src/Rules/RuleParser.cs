/*
 * Reports which operations the calling MQTT session may perform, as JSON, and also declares two
 * result holders for rule parsing and conflict scans. MyPermissions resolves the caller from the
 * ambient client id and requesting user name, then hands the user and client id to Describe.
 * Describe copies the account's permission flags verbatim and probes
 * PermissionRules.CheckPermission once per listed operation, using sample topics built from fixed
 * ids.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Users;

namespace TalroTix.Rules;

/// <summary>
/// Result of a single-rule parse attempt.
/// </summary>
public class ParseResultRule
{
    public bool Success { get; set; }
    public RuleProvider? ParsedRule { get; set; }
    /// <summary>
    /// Errors and Warnings start as empty lists, so callers can append without a null check.
    /// </summary>
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public int? ErrorLine { get; set; }
    public int? ErrorColumn { get; set; }
}

/// <summary>
/// Result of a conflict detection scan.
/// </summary>
public class ConflictResult
{
    public bool Success { get; set; }

    /// <summary>
    /// Conflict messages; initialized to an empty list.
    /// </summary>
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// `MyPermissions` command: a machine-readable list of the operations the
/// calling session would be allowed to perform (user-account permissions plus
/// the topic-level permission checks), so an agent can discover what it may
/// use without trial-and-error.
/// </summary>
public static class SessionPermissions
{
    /// <summary>
    /// Prefix of every agent topic probed in Describe, including the multi-level "#" probe for
    /// observing all agents.
    /// </summary>
    private static readonly string AgentRoot = "$SYS/Calrorel/Agents";

    // Sample ids substituted into topic-shaped operations for display.
    private const string SampleAgent = "Agent";
    private const string SampleTask = "task";

    /// <summary>
    /// Resolves the caller and returns the serialized description as the message of a successful
    /// CommandResult.
    /// </summary>
    public static CommandResult MyPermissions()
    {
        var clientId = CommandCallerContext.ClientId;
        var userName = LotCommandDispatcher.CurrentRequestingUser;
        // The federated session principal is tried first; only if it is null is the first user
        // whose name equals the requesting name by ordinal string equality taken.
        var user = MQTTUsers.FederatedSessionPrincipal(userName, clientId) ??
                   MQTTUsers.Users.FirstOrDefault(u => u.UserName == userName);
        // With no user found, the failure result repeats the same text in Message and Errors.
        if (user == null)
            return new CommandResult { Success = false, Message = "User not found.", Errors = new List<string> { "User not found." } };

        return new CommandResult { Success = true, Message = Describe(user, clientId) };
    }

    /// <summary>Pure projection: account permissions (verbatim) + the concrete allowed-operation list.</summary>
    internal static string Describe(MQTTUser user, string? clientId)
    {
        // Non-topic operations leave topic null; clientId is passed to every check.
        bool Allowed(OperationType operation, string? topic = null) =>
            PermissionRules.CheckPermission(operation, user, topic, clientId);

        // With the sample ids this yields "$SYS/Calrorel/Agents/Agent/task/task", the base for the
        // stream, approval and decision probes.
        var agentTaskTopic = $"{AgentRoot}/{SampleAgent}/task/{SampleTask}";

        // Null Groups is replaced by an empty list so it serializes as [] rather than null.
        // sessionOutput short-circuits to false for a null or empty clientId without calling
        // CheckPermission, and a null session output topic is checked as an empty string.
        var accountPermissions = new
        {
            user = user.UserName,
            permissions = new
            {
                systemConfiguration = user.AllowedSystemConfiguration,
                userManagement = user.AllowedUserManagement,
                logManagement = user.AllowedLogManagement,
                agentRead = user.AllowedAgentRead,
                agentApproval = user.AllowedAgentApproval,
                agentManagement = user.AllowedAgentManagement
            },
            groups = user.Groups ?? new List<string>(),
            allowedOperations = new
            {
                commandExecution = Allowed(OperationType.CommandCall),
                agentDiscovery = Allowed(OperationType.SubscribeSys, $"{AgentRoot}/Agent/card"),
                agentObservation = Allowed(OperationType.SubscribeSys, $"{agentTaskTopic}/stream"),
                agentObservationAll = Allowed(OperationType.SubscribeSys, $"{AgentRoot}/#"),
                agentRead = Allowed(OperationType.AgentRead),
                agentCreate = Allowed(OperationType.AgentManagementCreation),
                agentRemove = Allowed(OperationType.AgentManagementRemove),
                skillDiscovery = Allowed(OperationType.SubscribeSys, "$SYS/Calrorel/Skills/#"),
                skillCreate = Allowed(OperationType.SkillManagementCreation),
                skillRemove = Allowed(OperationType.SkillManagementRemove),
                memoryManagement = Allowed(OperationType.MemoryManagement),
                approvalSubscribe = Allowed(OperationType.SubscribeSys, $"{agentTaskTopic}/approval"),
                approvalDecide = Allowed(OperationType.PublishSys, $"{agentTaskTopic}/approval/decision"),
                sessionOutput = !string.IsNullOrEmpty(clientId) && Allowed(OperationType.SubscribeSys, MqttCommandTopics.SessionOutput(clientId) ?? string.Empty)
            }
        };

        // Default serializer options are used, so the JSON keys are the anonymous members' names
        // exactly as written.
        return System.Text.Json.JsonSerializer.Serialize(accountPermissions);
    }
}
