/*
 * Holds the settings for a BACnet route over either BACnet/IP or MS/TP, and turns a configured
 * host into an IPv4 literal for the IP transport. The config class is a settings holder with
 * defaults. The resolver keeps no state: it either returns a dotted-decimal address or throws.
 * Literal addresses skip DNS, while names go through a DNS lookup and the first IPv4 result wins.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Routes.OT
{
    public class BACnetConfig
    {
        public BACnetTransport Transport { get; set; }

        // ----- Shared (both transports) -----
        public uint DeviceId           { get; set; } = 1;
        public int Timeout             { get; set; } = 3;
        public int Retries             { get; set; } = 3;
        public int DiscoveryTimeout    { get; set; } = 5;
        public byte WritePriority      { get; set; } = 8;        // 1=highest, 16=lowest (commandable priority array)
        public int MaxApdu             { get; set; } = 1476;

        // ----- BACnet/IP-specific -----
        public string IP               { get; set; } = "192.168.1.1";
        public int Port                { get; set; } = 47808;     // standard BACnet/IP UDP port

        // ----- MS/TP-specific -----
        public string ComPort          { get; set; } = "COM1";
        public int BaudRate            { get; set; } = 38400;    // common MS/TP rates: 9600, 19200, 38400, 76800
        public byte MstpNodeId         { get; set; } = 1;         // MS/TP MAC address (0-127)

        public bool DirectIp           { get; set; } = false;

        // ----- COV notification mode -----
        public uint CovLifetime        { get; set; } = 300;
        public bool CovConfirmed       { get; set; } = false;   // false = Unconfirmed

        // ----- BACnet alarm publish mode -----
        public bool AlarmsEnabled      { get; set; } = false;

        public uint LocalDeviceId      { get; set; }

        public int LocalPort          { get; set; }

        public string AlarmsTopic      { get; set; } = string.Empty;
    }

    public static class BACnetEndpointResolver
    {
        /// <summary>
        /// Returns a dotted-decimal IPv4 string.
        /// Accepts an IP literal, hostname, or FQDN — uses the first IPv4 A record.
        /// </summary>
        public static async Task<string> ResolveIPv4Async(string hostOrIp)
        {
            // Null, empty or whitespace-only input is rejected before any parsing or lookup.
            if (string.IsNullOrWhiteSpace(hostOrIp))
                throw new ArgumentException("IP or HOST must be set for BACnet/IP.", nameof(hostOrIp));

            string value = hostOrIp.Trim();

            if (IPAddress.TryParse(value, out IPAddress address))
            {
                // An IPv6 literal such as "::1" parses but is rejected here, so it never reaches
                // DNS.
                if (address.AddressFamily != AddressFamily.InterNetwork)
                    throw new ArgumentException(
                        $"BACnet/IP requires an IPv4 address; '{value}' is {address.AddressFamily}.", nameof(hostOrIp));
                return address.ToString();
            }

            // A name that does not resolve at all fails inside this lookup, before the family
            // filter runs.
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(value).ConfigureAwait(false);
            // DNS may return mixed families, so only the first InterNetwork entry in returned
            // order is used.
            IPAddress ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4 != null)
                return ipv4.ToString();

            // Lists the distinct families DNS did return, for example only InterNetworkV6, so the
            // error shows why no IPv4 address was found.
            string families = string.Join(", ", addresses.Select(a => a.AddressFamily).Distinct());
            throw new InvalidOperationException(
                $"No IPv4 address found for BACnet host '{value}' (DNS returned: {families}).");
        }
    }
}
