/*
 * Declares the seams of cluster LOT handling: saving entity backups, committing batches, applying
 * or removing entities, proposing ownership maps against a base version, hosting single-owner
 * routes, executing or forwarding write requests, and gating command writes.
 */
using TalroTix.Commands;

namespace TalroTix.Clustering.Lot;

public interface ILotBackup
{
    void Save(DateTime atUtc, IReadOnlyCollection<LotEntity> entities);
}

public interface ILotBatchCommitter
{
    Task<LotCommitOutcome> CommitAsync(LotBatch batch, CancellationToken cancellationToken);
}

public interface ILotEntityApplier
{
    LotApplyResult Apply(LotEntity entity);
    LotApplyResult Remove(LotEntityKey key);
}

public interface ILotOwnershipProposer
{
    Task<(bool, string?)> ProposeAsync(long baseVersion, LotOwnershipMap map, CancellationToken cancellationToken);
}

public interface ILotRouteHost
{
    IReadOnlyList<string> SingleOwnerRoutes();
    bool IsStandby(string routeName);
    bool Deactivate(string routeName, string reason);
    bool Activate(string routeName);
}

public interface ILotWriteExecutor
{
    Task<LotWriteReply> ExecuteAsync(string originNode, LotWriteRequestDto request, CancellationToken cancellationToken);
}

public interface ILotWriteGate
{
    /// <summary>
    /// The command body comes in as a delegate, so an implementation can decide whether and where
    /// to run it around the spec, argument and user.
    /// </summary>
    CommandResult Execute(CommandSpec spec, string? argument, string? user, Func<CommandResult> run);
}

public interface ILotWriteSender
{
    Task<LotWriteReply> ForwardAsync(string leaderNode, LotWriteRequestDto request, CancellationToken ct, Guid? id = default);
}

/// <summary>
/// Holds the current LOT protocol number, 1, and the metadata key name paired with it.
/// </summary>
public static class LotProtocol
{
    public const int Current = 1;
    public const string MetadataKey = "lotProtocol";
}
