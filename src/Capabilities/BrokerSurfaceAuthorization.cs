using TalroTix.Rules;
using TalroTix.Users;

namespace TalroTix.Capabilities;

/// <summary>
/// Per-operation seam for dispatch-time read authorization of admin-command surfaces. Evaluates
/// the permission rules for the configured user, so A2A and MCP calls cannot see broker state
/// their identity is not permitted to read.
/// </summary>
public static class BrokerSurfaceAuthorization
{
    /// <summary>
    /// Resolves <paramref name="configuredUser"/> and evaluates <paramref name="operation"/> for it.
    /// Returns false — with <paramref name="failure"/> naming the user — when the user cannot be
    /// resolved or lacks the permission. Unresolvable names fail closed.
    /// </summary>
    public static bool IsPermitted(string? configuredUser, OperationType operation, out string failure)
        => IsPermitted(configuredUser, operation, topic: null, out failure);

    /// <summary>
    /// Topic-aware overload: the topic is passed on to the permission check.
    /// </summary>
    public static bool IsPermitted(
        string? configuredUser,
        OperationType operation,
        string? topic,
        out string failure)
    {
        // A missing identity is denied before any lookup, and the message tells clients how to
        // supply one.
        if (string.IsNullOrWhiteSpace(configuredUser))
        {
            failure = "No authenticated identity for this call. MCP clients must present a bearer token; " +
                      "agents must set DEFAULT_USER.";
            return false;
        }

        var user = ResolveUser(configuredUser);

        if (user == null)
        {
            // Unknown users are denied rather than treated as anonymous.
            failure = $"User '{configuredUser}' not found";
            return false;
        }

        // Topic may be null for operations that are not scoped to a topic.
        if (!PermissionRules.CheckPermission(operation, user, topic, null, null))
        {
            failure = $"Permission denied for user '{configuredUser}' on {operation}";
            return false;
        }

        // Empty on success so callers never see a stale message.
        failure = string.Empty;
        return true;
    }

    /// <summary>Resolves the configured user for callers that need the user itself (topic scoping), not just a verdict.</summary>
    public static MQTTUser? ResolveUser(string? configuredUser)
        => string.IsNullOrWhiteSpace(configuredUser) ? null : MQTTUsers.GetUserByUsername(configuredUser);

    /// <summary>
    /// Whether <paramref name="user"/> may read <paramref name="topic"/>, using the subscribe
    /// permission rules. A null user fails closed.
    /// </summary>
    public static bool CanReadTopic(MQTTUser? user, string topic)
    {
        // An empty topic is denied, so no rule is evaluated against it.
        if (user == null || string.IsNullOrEmpty(topic))
            return false;

        // System topics are checked against a separate operation, so ordinary subscribe rights do
        // not expose $SYS data.
        var operation = topic.StartsWith("$SYS/", StringComparison.Ordinal)
            ? OperationType.SubscribeSys
            : OperationType.Subscribe;

        return PermissionRules.CheckPermission(operation, user, topic, null, null);
    }
}
