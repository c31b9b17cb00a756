namespace TalroTix.Clustering.Lot;

/// <summary>
/// The numbers the LoT exposes while it reconciles.
/// </summary>
public sealed record LotMetricsInput(
    long DesiredVersion,
    long AppliedVersion,
    bool InSync,
    int ApplyErrors,
    bool MixedMode,
    IReadOnlyDictionary<string, int> DefinitionsByKind,
    // Placement.
    long OwnershipVersion,
    int EntitiesInMap,
    int UnownedEntities,
    IReadOnlyDictionary<string, int> OwnedHereByKind,
    bool LeaseHeld,
    double LeaseRemainingSeconds,
    // Routes.
    int ExclusiveRoutes,
    int RoutesInStandby,
    // Session.
    long SessionVersion,
    string SessionId,
    int SessionBootIds,
    // What the broker started from.
    long StartedVersion,
    int StartedEntries);
