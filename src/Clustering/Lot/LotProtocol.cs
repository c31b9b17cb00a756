namespace TalroTix.Clustering.Lot;

/// <summary>
/// LOT commit protocol version negotiation (the
/// proposal's versionless translation cannot ship). The kernel's advertised
/// features list is human-parseable STRINGS only (KernelTcpTransport.cs:88-92 is
/// already at its 512-byte cap), so peers advertise a JSON integer under a fresh
/// metadata key. Absence of the key is v0 (old broker: mirror writes, inert
/// ballots); v1 (new broker) carries id and sequence envelope fields. Equality is
/// required: v1 never applies inert ballots, and v0 is rejoin-recovery only.
/// </summary>
public static class LotProtocol
{
    /// <summary>v1: kernel v1.9-shaped. v0: versionless legacy, inert.</summary>
    public const int Current = 1;

    /// <summary>Metadata key carrying the int32 protocol version; absent means v0.</summary>
    public const string MetadataKey = "lotProtocol";
}
