/*
 * Holds one message's topic, payload and publish settings, and passes log text to the station
 * logger.
 */
using TalroTix.Station;

namespace TalroTix.LOT
{
    public class QueuedMessage
    {
        /// <summary>
        /// Topic and Payload can only be set by the constructor; the other settings stay writable
        /// afterwards.
        /// </summary>
        public string Topic { get; }
        public string Payload { get; }
        public string ClientId { get; set; }
        public bool Retain { get; set; }
        public int Qos { get; set; }
        public bool toPublish { get; set; }

        /// <summary>
        /// Omitted arguments give an empty client id, no retain, QoS 0 and the message marked for
        /// publishing.
        /// </summary>
        public QueuedMessage(string topic, string payload, string clientId = "", bool retain = false, int qos = 0, bool toPublish = true)
        {
            Topic = topic;
            Payload = payload;
            ClientId = clientId;
            Retain = retain;
            Qos = qos;
            this.toPublish = toPublish;
        }

        public void LogInfo(string message)
        {
            // Each entry is logged as Information with outcome Success and source "LOT Script",
            // whatever the message says.
            TalroTix.Station.Logger.LogEventAsync(
                TalroTix.Station.Logger.Level.Information,
                TalroTix.Station.Logger.Outcome.Success,
                "LOT Script",
                message,
                null);
        }
    }
}
