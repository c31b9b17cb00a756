namespace TalroTix.Clustering.Lot;

/// <summary>
/// One identity per incarnation of this executor, fresh at every start, so
/// handles opened by one incarnation are never taken for another's.
/// </summary>
public static class LotBoot
{
    public const string MetadataKey = "bootId";

    /// <summary>
    /// Set once per process: a restart yields a new id, which is what tells incarnations apart.
    /// </summary>
    public static string Id { get; } = Guid.NewGuid().ToString("N");
}
