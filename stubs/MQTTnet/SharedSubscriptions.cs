// Stand-in for two MQTTnet server-options members that MQTTnet 5.2 lacks:
// MqttServerOptionsBuilder.WithSharedSubscriptions(bool) and
// MqttServerOptionsBuilder.WithMaxReceivePacketBatchSize(int).
// Built on MQTTnet's public API only (extension methods on MqttServerOptionsBuilder). MQTTnet 5.2 has neither a
// shared-subscription dispatcher nor batched packet reading, so these record the requested settings
// (MqttServerOptionsExtras) and leave the options MQTTnet builds unchanged: a "$share/<group>/<filter>"
// subscription is granted but kept by MQTTnet as the literal filter, which no published topic matches, so shared
// subscribers receive nothing; packets are read one at a time.
using System;

namespace MQTTnet.Server
{
    /// <summary>The server settings requested through the stand-in builder members.</summary>
    public static class MqttServerOptionsExtras
    {
        /// <summary>Whether shared subscriptions were asked for (MQTTnet 5.2 does not dispatch them).</summary>
        public static bool SharedSubscriptionsRequested { get; private set; }

        /// <summary>The receive batch size asked for (MQTTnet 5.2 reads one packet at a time); 1 until set.</summary>
        public static int MaxReceivePacketBatchSize { get; private set; } = 1;

        /// <summary>Asks for MQTT 5 shared subscriptions ($share/group/filter).</summary>
        public static MqttServerOptionsBuilder WithSharedSubscriptions(this MqttServerOptionsBuilder builder, bool enabled = true)
        {
            ArgumentNullException.ThrowIfNull(builder);
            SharedSubscriptionsRequested = enabled;
            return builder;
        }

        /// <summary>Asks for up to <paramref name="batchSize"/> packets to be read per receive (at least 1).</summary>
        public static MqttServerOptionsBuilder WithMaxReceivePacketBatchSize(this MqttServerOptionsBuilder builder, int batchSize)
        {
            ArgumentNullException.ThrowIfNull(builder);
            ArgumentOutOfRangeException.ThrowIfLessThan(batchSize, 1);
            MaxReceivePacketBatchSize = batchSize;
            return builder;
        }
    }
}
