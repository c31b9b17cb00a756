/*
 * Holds connection settings for an Allen-Bradley PLC, with defaults of the local address, port
 * 44818, path "1,0" and a 5000 timeout.
 */
using Serilog;

namespace TalroTix.Routes.OT
{
    public class AllenBradleyConfig
    {
        public string IP { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 44818;
        public AllenBradleyDeviceFamily DeviceFamily { get; set; }
        public string Path { get; set; } = "1,0";
        public int Slot { get; set; }
        public int Timeout { get; set; } = 5000;
    }
}
