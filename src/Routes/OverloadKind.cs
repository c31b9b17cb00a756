namespace TalroTix.Routes;

/// <summary>The three overload regimes (LOT translation work; section 7.c). Server-hosted routes are
/// bounded-loss by construction: a tool result cannot be redelivered and has no urgency
/// hierarchy, so bounded-buffer + shed-on-overflow is the only honest options. Client-family
/// routes map Realtime/Balanced/Lossless in their own translations.</summary>
public enum OverloadKind
{
    /// <summary>
    /// Used by client-family routes; server-hosted routes always shed on overflow.
    /// </summary>
    Realtime,
    Balanced,
    Lossless
}
