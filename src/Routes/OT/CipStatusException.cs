namespace TalroTix.Routes.OT;

/// <summary>
/// CIP (Common Industrial Protocol) error exception.
/// </summary>
public sealed class CipStatusException : InvalidOperationException
{
    /// <summary>
    /// CIP General Status code from the Message Router Response (0 = success).
    /// </summary>
    public byte GeneralStatus { get; }

    /// <summary>
    /// Optional additional status WORDs reported by the device.
    /// </summary>
    public IReadOnlyList<ushort> AdditionalStatus { get; }

    /// <summary>
    /// Numeric General Status (same as <see cref="GeneralStatus"/>, width-aligned with
    /// <see cref="EthernetIPEncapsulationException.Status"/> for consumers that uniformly need the
    /// device code).
    /// </summary>
    public ushort StatusCode => GeneralStatus;

    /// <summary>
    /// Human-readable name of the status code.
    /// </summary>
    public string StatusName => GetStatusName(GeneralStatus);

    /// <summary>
    /// Initializes a new instance of the <see cref="CipStatusException"/> class.
    /// </summary>
    /// <param name="generalStatus">CIP General Status code.</param>
    /// <param name="additionalStatus">Optional additional status WORDs.</param>
    public CipStatusException(byte generalStatus, IReadOnlyList<ushort>? additionalStatus = null)
        : base(
            $"CIP Error: Status code 0x{generalStatus:X2} ({GetStatusName(generalStatus)})"
            + AdditionalSuffix(additionalStatus ?? Array.Empty<ushort>()))
    {
        // The null-to-empty mapping here matches the one the base message used, so the message and
        // the property always agree and readers never see null.
        GeneralStatus = generalStatus;
        // Consumers may iterate or check Count without a null check; an empty list means the
        // device sent no additional words.
        AdditionalStatus = additionalStatus ?? Array.Empty<ushort>();
    }

    /// <summary>
    /// Human-readable status text, formatted for UI surfaces (e.g. Tag Browser per-row errors):
    /// <c>"CIP status 0x0E (Attribute not settable), additional status 0x0001"</c>.
    /// </summary>
    public string ToStatusText()
    {
        // Same suffix as the exception message, so UI text and logs show identical
        // additional-status formatting.
        return $"CIP status 0x{GeneralStatus:X2} ({StatusName})" + AdditionalSuffix(AdditionalStatus);
    }

    /// <summary>
    /// Each word becomes four hex digits joined by spaces, e.g. [0x1, 0x2A] gives ", additional
    /// status 0x0001 0x002A".
    /// </summary>
    private static string AdditionalSuffix(IReadOnlyList<ushort> additionalStatus)
    {
        // With no words the suffix is empty, so the text ends right after the status name.
        if (additionalStatus.Count == 0) return string.Empty;
        return $", additional status {string.Join(" ", additionalStatus.Select(w => $"0x{w:X4}"))}";
    }

    /// <summary>
    /// Gets the human-readable name for a CIP General Status code.
    /// </summary>
    /// <param name="generalStatus">CIP General Status code.</param>
    /// <returns>Human-readable name of the status code.</returns>
    internal static string GetStatusName(byte generalStatus)
    {
        // Codes missing from this table, including 0x00, 0x17 to 0x1D and anything above 0x20, map
        // to "Unknown status" rather than throwing.
        return generalStatus switch
        {
            0x01 => "Connection failure",
            0x02 => "Resource unavailable",
            0x03 => "Invalid parameter value",
            0x04 => "Path segment error",
            0x05 => "Path destination unknown",
            0x06 => "Partial transfer",
            0x07 => "Connection lost",
            0x08 => "Service not supported",
            0x09 => "Invalid attribute value",
            0x0A => "Attribute list error",
            0x0B => "Already in requested mode/state",
            0x0C => "Object state conflict",
            0x0D => "Object already exists",
            0x0E => "Attribute not settable",
            0x0F => "Privilege violation",
            0x10 => "Device state conflict",
            0x11 => "Reply data too large",
            0x12 => "Fragmentation of a primitive value",
            0x13 => "Insufficient command data",
            0x14 => "Attribute not supported",
            0x15 => "Too much data",
            0x16 => "Object does not exist",
            0x1E => "Embedded service error",
            0x1F => "Vendor specific error",
            0x20 => "Invalid parameter",
            _ => "Unknown status"
        };
    }
}
