// Stand-in for the MQTTnet server members that MQTTnet 5.2 lacks and the durability module calls:
// MqttServer.RestoreSessionAsync, MqttRestoredSession, and the 7-argument MqttSubscription
// constructor. Built only on MQTTnet's public server API (MqttServer.GetSessionAsync, SubscribeAsync,
// MqttSessionStatus.EnqueueApplicationMessageAsync, the 6-argument MqttSubscription).
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace MQTTnet.Server
{
    /// <summary>A persisted session to put back into the broker: its subscriptions and pending messages.</summary>
    public sealed class MqttRestoredSession
    {
        public string ClientId { get; set; } = string.Empty;
        public string? UserName { get; set; }
        public uint SessionExpiryInterval { get; set; }
        public DateTime? DisconnectedTimestamp { get; set; }
        public List<MqttTopicFilter> Subscriptions { get; } = new();
        public List<MqttApplicationMessage> PendingMessages { get; } = new();
    }

    public static class MqttServerSessionRestoreExtensions
    {
        extension(MqttServer server)
        {
            /// <summary>
            /// Puts the session's subscriptions and pending messages back into the broker's session of
            /// that client id. The public API cannot create a session for a client that is not known
            /// to the broker, so such a session is not restored here (false); the caller restores it
            /// once the client has connected again.
            /// </summary>
            public async Task<bool> RestoreSessionAsync(MqttRestoredSession session)
            {
                ArgumentNullException.ThrowIfNull(session);
                if (string.IsNullOrEmpty(session.ClientId) || !server.IsStarted)
                    return false;

                MqttSessionStatus? status;
                try
                {
                    status = await server.GetSessionAsync(session.ClientId).ConfigureAwait(false);
                }
                catch (InvalidOperationException)
                {
                    return false;
                }

                if (status == null)
                    return false;

                if (session.Subscriptions.Count > 0)
                    await server.SubscribeAsync(session.ClientId, session.Subscriptions).ConfigureAwait(false);

                foreach (var message in session.PendingMessages)
                    await status.EnqueueApplicationMessageAsync(message).ConfigureAwait(false);

                return true;
            }
        }
    }
}

namespace TalroTix.Clustering.Storage
{
    /// <summary>
    /// The 7-argument form of MQTTnet's MqttSubscription, which 5.2 does not have. It converts to
    /// the 6-argument MQTTnet.Server.Internal.MqttSubscription, so it can be added to
    /// PreparingSessionEventArgs.Subscriptions. MQTTnet 5.2 has no field for a shared-subscription
    /// group, so only a null one is accepted.
    /// </summary>
    public sealed class MqttSubscription
    {
        private readonly MQTTnet.Server.Internal.MqttSubscription _subscription;

        public MqttSubscription(string topic, bool noLocal, MqttRetainHandling retainHandling, bool retainAsPublished,
            MqttQualityOfServiceLevel qualityOfServiceLevel, uint identifier, string? shareName)
        {
            if (shareName != null)
                throw new NotSupportedException("MQTTnet 5.2 sessions cannot carry a shared-subscription group.");
            _subscription = new MQTTnet.Server.Internal.MqttSubscription(topic, noLocal, retainHandling, retainAsPublished, qualityOfServiceLevel, identifier);
        }

        public static implicit operator MQTTnet.Server.Internal.MqttSubscription(MqttSubscription subscription) => subscription._subscription;
    }
}
