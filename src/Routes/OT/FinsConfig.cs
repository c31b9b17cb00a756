using System;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Station;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// FINS protocol configuration (Omron PLCs).
    /// </summary>
    public class FinsConfig
    {
        /// <summary>
        /// Omron FINS transport.
        /// </summary>
        public FinsProtocol Protocol { get; set; }

        /// <summary>
        /// Default endpoint for a device on the local FINS network; the host part matches the
        /// RemoteNode default of 201.
        /// </summary>
        public string IP { get; set; } = "192.168.100.201";
        public int Port { get; set; } = 9600;

        /// <summary>FINS Local Node Number.</summary>
        public byte LocalNode { get; set; } = 176;

        /// <summary>FINS Remote Node Number.</summary>
        public byte RemoteNode { get; set; } = 201;

        /// <summary>Connect / read / write timeout in seconds.</summary>
        public int Timeout { get; set; } = 5;

        /// <summary>FINS short-protocol resend budget.</summary>
        public int Retries { get; set; } = 5;

        /// <summary>
        /// Polling interval; no unit is given here, so callers must agree on one.
        /// </summary>
        public int Polling { get; set; } = 200;
    }

    /// <summary>
    /// Common contract for protocol-specific adapters used by route classes.
    /// </summary>
    public interface IOTAdapter
    {
        /// <summary>
        /// Length is in protocol units such as registers or coils, not bytes; adapters decide how
        /// many bytes come back.
        /// </summary>
        Task<byte[]> ReadAsync(string address, int length, string addressType);
        Task WriteAsync(string address, byte[] data, string addressType);
        Task<bool> ConnectAsync(CancellationToken cancellationToken = default);
        Task DisconnectAsync();

        bool IsConnected { get; }
        string ProtocolName { get; }

        /// <summary>
        /// Read a batch of (address, length) tuples in one logical pass.
        /// The default impl simply loops serially.
        /// Returns one byte[] per input tuple (null on per-tuple failure).
        /// </summary>
        async Task<byte[][]> ReadManyAsync(System.Collections.Generic.IReadOnlyList<(string Address, int Length, string AddressType)> reads)
        {
            // One slot per input tuple, so results[i] always lines up with reads[i], even when a
            // read fails.
            var results = new byte[reads.Count][];
            for (int i = 0; i < reads.Count; i++)
            {
                var (addr, len, addrType) = reads[i];
                try
                {
                    // Reads run one after another; a connection error thrown here ends the whole
                    // batch and the remaining slots are never filled.
                    results[i] = await ReadAsync(addr, len, addrType);
                }
                catch (Exception ex) when (!OTRouteBase.IsConnectionError(ex))
                {
                    // Connection failures must propagate so the route bails
                    // out immediately instead of burning the rest of the
                    // batch on a dead socket.
                    results[i] = null;
                }
            }
            return results;
        }
    }
}
