using TalroTix.Rules;
using TalroTix.Users;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// The one assertion behind the AI-access model: <b>may a caller call tool T?</b>
    /// It reuses the existing topic-rule engine: a call is checked as
    /// <see cref="OperationType.PublishSys"/> on the tool's <c>…/Call</c> topic.
    /// </summary>
    public static class McpToolAuthorization
    {
        /// <summary>True iff every one of <paramref name="users"/> holds <c>PublishSys</c>
        /// on the connection's tool topic. An empty list is allowed.</summary>
        public static bool AgentMayCall(Func<string, OperationType, string, bool> topicPermission,
            IReadOnlyList<string> users, string connection, string tool, out string denial)
        {
            // The first user that lacks the permission ends the loop, so the denial always names
            // exactly one user and later users are never checked.
            ArgumentNullException.ThrowIfNull(topicPermission);
            ArgumentNullException.ThrowIfNull(users);
            string topic = McpToolNames.CallTopic(connection, tool);
            foreach (var user in users)
            {
                if (!topicPermission(user, OperationType.PublishSys, topic))
                {
                    // The tool name here is the raw name; only the topic in parentheses carries
                    // the escaped segment.
                    denial = $"Permission denied: user '{user}' may not call MCP tool '{connection}.{tool}' " +
                             $"(PublishSys on {topic}).";
                    return false;
                }
            }
            // An empty user list reaches here without any permission call and is allowed.
            denial = null;
            return true;
        }

        /// <summary>
        /// The per-user and per-action check for a LOT over an MCP connection. Default is
        /// allow-on-no-matching-rule: a rule <b>denies</b> only where one matches, so a
        /// deployment with no MCP rules preserves existing behaviour.
        /// </summary>
        public static bool LotMayCall(string userName, string actionName,
            string connection, string tool, out string denial)
        {
            string topic = McpToolNames.CallTopic(connection, tool);
            // A null or empty name is checked as a null user, which the denial text reports as
            // anonymous.
            MQTTUser user = string.IsNullOrEmpty(userName) ? null : MQTTUsers.GetUserByUsername(userName);
            string action = string.IsNullOrEmpty(actionName) ? null : "AC_" + actionName;
            // Only a rule that actually matched can deny here.
            if (PermissionRules.TryCheckPermission(OperationType.PublishSys, user, topic, out bool allowed, action, null) && !allowed)
            {
                // A false return from TryCheckPermission means no rule matched, which allows the
                // call; only a matching rule that yields false denies.
                string who = string.IsNullOrEmpty(userName) ? "anonymous" : userName;
                denial = $"Permission denied: a rule denies '{who}' calling MCP tool '{connection}.{tool}' " +
                         $"(PublishSys on {topic}).";
                return false;
            }
            denial = null;
            return true;
        }
    }
}
