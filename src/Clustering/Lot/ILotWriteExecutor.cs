namespace TalroTix.Clustering.Lot;

/// <summary>
/// Port implemented by the outer host that actually executes a command-surface noun
/// against the live LOT state (IActionRunner + CommandGate in the host wiring).
/// Returns the resulting mirror entities to replicate — the execution-origin step of
/// the LOT write path.
/// </summary>
public interface ILotWriteExecutor
{
    /// <summary>
    /// Runs the noun on this node for a write that came from originNode and returns the mirror
    /// entities to replicate.
    /// </summary>
    Task<LotWriteReply> ExecuteAsync(string originNode, LotWriteRequestDto request, CancellationToken cancellationToken);
}
