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
        CLIENT_SUBSCRIBE
    }
