namespace TalroTix.Clustering.Lot;

/// <summary>
/// Port for persisting the applied-record set (kernel v1.9 has no
/// broker-level backup). Core stays binding-free; the outer project supplies
/// NodeHostLotBackup writing an atomic sidecar shard when there is a .lot project
/// context. Backup is weaker than WAL/PVC durability (proposal §6, R6).
/// </summary>
public interface ILotBackup
{
    /// <summary>Persist the full applied set as a self-describing snapshot.</summary>
    void Save(DateTime atUtc, IReadOnlyCollection<LotEntity> entities);
}
