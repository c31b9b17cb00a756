/*
 * Reports a tag write to a PLC address that timed out with an unknown result, keeping the address
 * available as a property.
 */
#nullable enable
using TalroTix.Services;

namespace TalroTix.Routes.OT
{
    public sealed class AllenBradleyWriteOutcomeUnknownException : WriteOutcomeUnknownException
    {
        public string Address { get; }
        /// <summary>
        /// The timeout appears only in the message text and is not stored.
        /// </summary>
        public AllenBradleyWriteOutcomeUnknownException(string address, int safetyTimeoutMs)
            : base($"Tag write to {address} timed out after {safetyTimeoutMs}ms; outcome unknown, the PLC may still apply it")
        {
            Address = address;
        }
    }
}
