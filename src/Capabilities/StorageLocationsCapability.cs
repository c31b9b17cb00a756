using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using TalroTix.Station;

namespace TalroTix.Capabilities;

/// <summary>One directory the broker reports on: its path, whether a file could be written there
/// just now (and why not), and the free space of its volume.</summary>
public sealed class StorageLocation
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("writable")]
    public required bool Writable { get; init; }

    [JsonPropertyName("error")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; init; }

    [JsonPropertyName("free_bytes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? FreeBytes { get; init; }
}

/// <summary>The get_storage_locations output (see McpJsonSchema.StorageLocations).</summary>
public sealed class StorageLocationsResult
{
    [JsonPropertyName("os")]
    public required string Os { get; init; }

    [JsonPropertyName("container")]
    public required bool Container { get; init; }

    [JsonPropertyName("data_path")]
    public required StorageLocation DataPath { get; init; }

    [JsonPropertyName("storage_root")]
    public required StorageLocation StorageRoot { get; init; }

    [JsonPropertyName("restrict_to_storage_root")]
    public bool RestrictToStorageRoot { get; init; }

    [JsonPropertyName("recommended_storage_dir")]
    public required string RecommendedStorageDir { get; init; }

    [JsonPropertyName("recommended_resolved_path")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RecommendedResolvedPath { get; init; }

    [JsonPropertyName("example")]
    public required string Example { get; init; }

    [JsonPropertyName("notes")]
    public IReadOnlyList<string> Notes { get; init; } = [];
}

/// <summary>
/// Implements get_storage_locations: where this broker keeps its data and route files, whether it
/// can write there now, and the STORAGE_DIR to give a connector so its files land under the
/// storage root.
/// </summary>
public sealed class StorageLocationsCapability
{
    private readonly StorageContext? _context;

    public StorageLocationsCapability()
        : this(null)
    {
    }

    /// <param name="context">The storage context; null for the running broker's.</param>
    internal StorageLocationsCapability(StorageContext? context)
    {
        _context = context;
    }

    /// <param name="routeName">Optional connector name the recommended STORAGE_DIR is derived from;
    /// null or blank gives the default ("history").</param>
    public StorageLocationsResult Execute(string? routeName)
    {
        var context = _context ?? StorageContext.Current;
        var recommended = BrokerStorage.SuggestRelativeDirectory(routeName);
        var resolution = BrokerStorage.Resolve(recommended, context);

        var notes = new List<string>
        {
            $"A relative STORAGE_DIR resolves under the storage root '{context.StorageRoot}'.",
        };
        if (context.RestrictToStorageRoot)
            notes.Add($"{BrokerStorage.RestrictToRootVariable} is set: a STORAGE_DIR outside the storage root is refused.");
        else
            notes.Add("An absolute STORAGE_DIR is accepted too, when the broker can write there.");
        if (!resolution.Success && resolution.Error is { } error)
            notes.Add(error);
        if (resolution.Warning is { } warning)
            notes.Add(warning);

        return new StorageLocationsResult
        {
            Os = RuntimeInformation.OSDescription,
            Container = Telemetry.HostDescriptor.IsContainer(Environment.GetEnvironmentVariable, File.Exists),
            DataPath = Probe(context.DataPath),
            StorageRoot = Probe(context.StorageRoot),
            RestrictToStorageRoot = context.RestrictToStorageRoot,
            RecommendedStorageDir = recommended,
            RecommendedResolvedPath = resolution.Success ? resolution.FullPath : null,
            Example = $"WITH STORAGE_DIR \"{recommended}\"",
            Notes = notes,
        };
    }

    private static StorageLocation Probe(string path)
    {
        var probe = BrokerStorage.ProbeWritable(path);
        return new StorageLocation
        {
            Path = path,
            Writable = probe.Writable,
            Error = probe.Error,
            FreeBytes = BrokerStorage.AvailableFreeBytes(path),
        };
    }
}
