namespace TalroTix.Clustering.Lot;

/// <summary>
/// Port for forwarding a non-leader node's LOT write to the leader.
/// The outer project supplies the implementation (LotWriteForwarder, which sends a
/// LotWriteRequestDto to LotWriteHost on the leader's LOT ServerPort over a
/// JsonFrameCodec connection).
/// </summary>
public interface ILotWriteSender
{
    /// <param name="id">The forward's wire correlation id: minted fresh at submission,
    /// CARRIED UNCHANGED through conductor redirects so every node on the chain tracks
    /// and releases the SAME waiter; peer redeliveries with a known id re-forward the
    /// ORIGINAL envelope under that id. Null mints one here.</param>
    Task<LotWriteReply> ForwardAsync(
        string leaderNode,
        LotWriteRequestDto request,
        CancellationToken ct,
        Guid? id = null);
}
