namespace TalroTix.Capabilities;

/// <summary>
/// Filters an inner <see cref="ITopicCatalog"/> to the topics the gateway's
/// configured MQTT user is permitted to read.
///
/// Without this filter an agent using the gateway could see every published topic,
/// including ones it has no business discovering.
/// </summary>
public sealed class PermittedTopicCatalog : ITopicCatalog
{
    private readonly ITopicCatalog _inner;
    private readonly TalroTix.Users.MQTTUser? _user;

    /// <param name="configuredUser">
    /// The gateway's configured MQTT user name, which must already exist in the
    /// broker's user database. A blank or unrecognised name denies every topic.
    /// </param>
    public PermittedTopicCatalog(ITopicCatalog inner, string? configuredUser)
        : this(inner, BrokerSurfaceAuthorization.ResolveUser(configuredUser))
    {
    }

    /// <param name="user">The resolved MQTT user, or null to fail closed.</param>
    public PermittedTopicCatalog(ITopicCatalog inner, TalroTix.Users.MQTTUser? user)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _user = user;
    }

    public IReadOnlyList<TopicSnapshot> List(string? filter)
    {
        // With no resolved user every list is empty, so an unknown configured name fails closed.
        if (_user is null)
        {
            return Array.Empty<TopicSnapshot>();
        }

        var snapshots = _inner.List(filter);
        var permitted = new List<TopicSnapshot>(snapshots.Count);

        foreach (var snapshot in snapshots)
        {
            if (BrokerSurfaceAuthorization.CanReadTopic(_user, snapshot.Topic))
            {
                permitted.Add(snapshot);
            }
        }

        return permitted;
    }

    public TopicSnapshot? Get(string topic)
    {
        // The read check runs before the inner lookup, so a forbidden topic returns null just like
        // a missing one.
        return BrokerSurfaceAuthorization.CanReadTopic(_user, topic) ? _inner.Get(topic) : null;
    }
}
