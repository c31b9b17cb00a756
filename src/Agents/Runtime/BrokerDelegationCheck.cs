using TalroTix.Agents.Bus;
using TalroTix.Rules;
using TalroTix.Users;

namespace TalroTix.Agents.Runtime;

/// <summary>
/// An <see cref="IAgentDelegationCheck" /> backed by the broker's own rule engine: delegation is just another
/// publish, so whatever may be published to an agent's request topic may be delegated to it.
/// </summary>
public sealed class BrokerDelegationCheck : IAgentDelegationCheck
{
    /// <inheritdoc />
    public bool MayDelegate(string principal, string targetAgent, string taskId, out string? denialReason)
    {
        // The topic is per task, so rules that match on task ID can allow some delegations and
        // deny others.
        var topic = AgentTopics.Request(targetAgent, taskId);
        var user = MQTTUsers.GetUserByUsername(principal);
        if (user is null)
        {
            // A principal unknown to the broker is refused outright rather than judged by the
            // rules.
            denialReason = $"User '{principal}' not found";
            return false;
        }

        // The rule engine is consulted rather than the principal's assigned groups, so this stays exact as rules
        // change: a user whose own group no longer permits delegation loses that permission at once.
        if (PermissionRules.TryCheckPermission(
                OperationType.PublishSys, user, topic, out var isAllowed) && !isAllowed)
        {
            // Refused only when a rule exists and denies; when no rule matches, delegation is
            // allowed.
            denialReason = $"'{principal}' is not authorized to delegate to '{targetAgent}' " +
                           $"(a rule denies publish on '{topic}')";
            return false;
        }

        denialReason = null;
        return true;
    }
}
