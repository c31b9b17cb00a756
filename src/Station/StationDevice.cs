using System.Net.NetworkInformation;

namespace TalroTix.Station
{
    /// <summary>
    /// The machine this broker runs on, kept in the station data file (its identity survives
    /// restarts), and the live view of its TCP/UDP sockets for the comms health check.
    /// </summary>
    public class StationDevice
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string? MachineName { get; set; }
        public string? OperatingSystem { get; set; }
        public string? ProcessArchitecture { get; set; }
        public DateTime LastRefreshUtc { get; set; }

        /// <summary>Ids of the last processes run (capped by StationRuntime.StoreLastProcessCode).</summary>
        public List<string> LastProcessChecks { get; set; } = new List<string>();

        /// <summary>Reads the machine's current description; the Id stays as it is.</summary>
        public void Refresh()
        {
            if (Id == Guid.Empty)
                Id = Guid.NewGuid();
            MachineName = Environment.MachineName;
            OperatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            ProcessArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
            LastRefreshUtc = DateTime.UtcNow;
        }

        public List<IpListener> GetAllTCPListeners()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                .Select(e => new IpListener { Address = e.Address.ToString(), Port = e.Port })
                .ToList();
        }

        public List<IpListener> GetAllUDPListeners()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners()
                .Select(e => new IpListener { Address = e.Address.ToString(), Port = e.Port })
                .ToList();
        }

        /// <summary>The machine's TCP connections.</summary>
        public List<IpActiveConnection> GetAllActiveConnections()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Select(c => new IpActiveConnection
                {
                    State = c.State.ToString(),
                    LocalEndPoint = c.LocalEndPoint.ToString(),
                    RemoteEndPoint = c.RemoteEndPoint.ToString()
                })
                .ToList();
        }
    }

    /// <summary>A listening socket (address and port).</summary>
    public class IpListener
    {
        public string Address { get; set; } = "";
        public int Port { get; set; }
    }

    /// <summary>A TCP connection: its state and both end points.</summary>
    public class IpActiveConnection
    {
        public string State { get; set; } = "";
        public string LocalEndPoint { get; set; } = "";
        public string RemoteEndPoint { get; set; } = "";
    }
}
