/*
 * Plain settings holder for one Siemens S7 connection; each property keeps its initializer default
 * unless it is assigned.
 */
namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Siemens S7 connection settings, filled from the route's S7_CONFIG by SiemensS7Client.GetS7Config.
    /// </summary>
    public class SiemensS7Config
    {
        public string IP { get; set; } = "";
        public S7.Net.CpuType CpuType { get; set; } = S7.Net.CpuType.S71200;
        /// <summary>
        /// Rack has no initializer and stays 0, so the defaults address rack 0, slot 1.
        /// </summary>
        public short Rack { get; set; }
        public short Slot { get; set; } = 1;
        public int Port { get; set; } = 102;
        public S7ConnectionType ConnectionType { get; set; } = S7ConnectionType.PG;
        public int RetryAttempts { get; set; } = 3;
        public int RetryTimeInSeconds { get; set; } = 5;
        /// <summary>
        /// The default of 1000 is one second.
        /// </summary>
        public int RefreshTimeInMilliseconds { get; set; } = 1000;
        /// <summary>Milliseconds.</summary>
        public int ReadTimeout { get; set; } = 5000;
        /// <summary>Milliseconds.</summary>
        public int WriteTimeout { get; set; } = 5000;
    }
}
