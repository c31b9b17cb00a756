namespace TalroTix.Station;

/// <summary>
/// Immutable snapshot of where the broker sits on disk.
/// </summary>
/// <remarks>
/// <para>
/// Two pieces of the runtime determine this: <see cref="StationRuntime.CFBasePath"/> (the data
/// directory - fixed once at start-up, always absolute) and the current working directory (which the
/// Windows service can change when it `rebase`s). Capturing both in one value lets storage code take the
/// pair as a single argument, which keeps it testable: a test can build the context it wants instead of
/// mutating the process working directory for its own duration.
/// </para>
/// <para>
/// The context also holds the two values <see cref="BrokerStorage.Resolve"/> needs that are not paths on
/// disk at all. <see cref="StorageRoot"/> is <see cref="StationRuntime.StoragePath"/> - the single place
/// that says where route files live. <see cref="RestrictToStorageRoot"/> records whether STORAGE_DIR is
/// confined to the storage root, which is opt-in and bypasses nothing enforced elsewhere.
/// </para>
/// </remarks>
public sealed record StorageContext(
    string DataPath,
    string StorageRoot,
    string WorkingDirectory,
    string InstallDirectory,
    bool RestrictToStorageRoot)
{
    /// <summary>The context the running broker is in right now.</summary>
    public static StorageContext Current => new(
        string.IsNullOrWhiteSpace(StationRuntime.CFBasePath) ? Directory.GetCurrentDirectory() : StationRuntime.CFBasePath,
        StationRuntime.StoragePath,
        SafeCurrentDirectory(),
        AppContext.BaseDirectory,
        BrokerStorage.RestrictToStorageRoot);

    /// <summary>
    /// Returns null when the working directory cannot be read, for example when it was deleted or
    /// access is denied, so Current can still be built. Resolve then skips the legacy lookup,
    /// because that lookup only runs when WorkingDirectory is non-blank.
    /// </summary>
    private static string? SafeCurrentDirectory()
    {
        try { return Directory.GetCurrentDirectory(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
