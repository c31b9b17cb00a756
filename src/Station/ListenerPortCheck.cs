using System;
using System.Net;

namespace TalroTix.Station
{
    /// <summary>
    /// Decides whether two requested listener endpoints compete for the same
    /// socket at start-up. It only reports a clash.
    /// </summary>
    public static class ListenerPortCheck
    {
        /// <summary>
        /// True when a listener requesting port and bindIp would try to open
        /// the same endpoint as an already open one (existing). Wildcard
        /// addresses IPv4 (0.0.0.0) and IPv6 (::) clash with any address on
        /// the same port, and IPv4-mapped IPv6 addresses are compared as IPv4.
        /// An empty or unparsable bindIp counts as a clash. Different specific
        /// addresses can be served side by side on the same port.
        /// </summary>
        public static bool Conflicts(IPEndPoint existing, int port, string bindIp)
        {
            ArgumentNullException.ThrowIfNull(existing);

            // A different port never clashes, whatever the addresses.
            if (existing.Port != port)
            {
                return false;
            }

            // Without a usable address the listener's endpoint is unknown, so it is treated as
            // clashing rather than let through.
            if (string.IsNullOrWhiteSpace(bindIp) || !IPAddress.TryParse(bindIp, out var requested))
            {
                return true;
            }

            var existingAddress = Normalize(existing.Address);
            requested = Normalize(requested);

            return IsWildcard(existingAddress) || IsWildcard(requested) || existingAddress.Equals(requested);
        }

        private static bool IsWildcard(IPAddress address) =>
            address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);

        // Unwrap IPv4-mapped IPv6 addresses (::ffff:a.b.c.d) to plain IPv4
        // so both forms of the same address compare as equal.
        private static IPAddress Normalize(IPAddress address) =>
            address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }
}
