namespace TalroTix.LOT;

/// <summary>
/// Lowercase type name; changing it breaks every reference to it.
/// </summary>
public enum triggerType
{
        CYCLIC,
        TOPIC_PUBLISH,
        TOPIC_PUBLISH_CHANGED,
        DATE_TIME,
        CALLED,
        ROUTE_TIME_TRIGGER,
        ROUTE_QUERY_TRIGGER,
        CLIENT_CONNECT,
        CLIENT_DISCONNECT,
        CLIENT_SUBSCRIBE,
        // Appended after the original members so their values stay as they were.
        NONE,
        CRON,
        TOPIC_PUBLISH_RISING_EDGE,
        TOPIC_PUBLISH_FALLING_EDGE,
        TOPIC_PUBLISH_TIMER_ON,
        TIME
    }
