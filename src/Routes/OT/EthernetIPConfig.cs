/*
 * Carries EtherNet/IP connection settings, defaulting to the local host on the standard
 * explicit-messaging port.
 */
namespace TalroTix.Routes.OT
{
    public class EthernetIPConfig
    {
        public string IP { get; set; } = "127.0.0.1";

        /// <summary> EtherNet/IP explicit messaging TCP port (default 44818). </summary>
        public int Port { get; set; } = 44818;

        public int PollingMs { get; set; } = 750;
        public int ConnectionTimeout { get; set; } = 5000;
        public int ReadWriteTimeout { get; set; } = 3000;
        public int RetryAttempts { get; set; } = 3;
        /// <summary>
        /// The name marks this value as seconds, unlike PollingMs, so the default 5 means a
        /// five-second retry wait.
        /// </summary>
        public int RetryTimeSeconds { get; set; } = 5;
    }
}
