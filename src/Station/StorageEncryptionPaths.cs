/*
 * Describes where a resolved storage base path came from and whether resolution succeeded, plus
 * the result of a write probe.
 */
namespace TalroTix.Station;

/// <summary>Where the resolved encryption storage base came from.</summary>
public enum StoragePathSource
{
    None,
    CommandLine,
    Environment,
    AppSettings,
    Absolute,
    LegacyWorkingDirectory,
    StorageRoot
}

public sealed class StoragePathResolution
{
    public bool Success { get; private init; }
    public string FullPath { get; private init; } = string.Empty;
    public StoragePathSource Source { get; private init; }
    public string? Error { get; private init; }
    public string? Warning { get; private init; }

    /// <summary>
    /// The properties can be set only inside this class, through Ok and Fail. Fail leaves FullPath
    /// empty and Source at None.
    /// </summary>
    internal static StoragePathResolution Ok(string fullPath, StoragePathSource source, string? warning = null) =>
        new() { Success = true, FullPath = fullPath, Source = source, Warning = warning };

    internal static StoragePathResolution Fail(string error) =>
        new() { Success = false, Error = error };
}

/// <summary>Result of a storage-path write probe.</summary>
public readonly record struct StorageProbeResult(bool Writable, string? Error);
