/*
 * Holds the Feedback outcomes of topic checks; MQTTUsers.SubscribeTopic returns only Ok or
 * PermissionDenied.
 */
using static TalroTix.MQTT.Config;
using TalroTix.Station;
using TalroTix.Rules;
using Serilog;

namespace TalroTix.Users;

/// <summary>
/// Describes the topic rule.
/// </summary>
public class TopicRule
{
    public enum Feedback
    {
        Ok,
        UserNotFound,
        PermissionDenied,
        TopicNotAllowed,
        OperationFailed,
    };   
}
