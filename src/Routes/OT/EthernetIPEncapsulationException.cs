namespace TalroTix.Routes.OT;

/// <summary>
/// Exception raised when an EtherNet/IP encapsulation error occurs.
/// </summary>
public sealed class EthernetIPEncapsulationException : Exception
{
    /// <summary>
    /// Encapsulation status value (uint32) from the EtherNet/IP header Status field.
    /// </summary>
    public uint Status { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="EthernetIPEncapsulationException"/> class.
    /// </summary>
    /// <param name="status">Encapsulation status code.</param>
    public EthernetIPEncapsulationException(uint status)
        : base($"EtherNet/IP encapsulation error: status 0x{status:X8}")
    {
        // The full 32-bit value is kept, and the message pads it to eight hex digits, e.g. 1
        // becomes "status 0x00000001".
        Status = status;
    }
}
