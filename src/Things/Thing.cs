using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalroTix.Things;

/// <summary>A stored Thing's source text and the project it belongs to.</summary>
public sealed record ThingStoredSource(string Source, string Project);

/// <summary>One settled store snapshot: a coherent Library parsed from it plus per-name sources.</summary>
public sealed record ThingStoreState(
    ThingLibrary Library,
    IReadOnlyDictionary<string, ThingManifest> Manifests)
{
    /// <summary>Stored clauses that did not parse; their source is kept for repair and diagnostics.</summary>
    public IReadOnlyDictionary<string, ThingStoredSource> Unparsed { get; init; }
        = new Dictionary<string, ThingStoredSource>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Defaults to empty rather than null, so a state without diagnostics can be read without a
    /// null check.
    /// </summary>
    public List<ThingDiagnostic> Diagnostics { get; set; } = [];

    /// <summary>
    /// Uses case-insensitive names, matching the Unparsed default, so lookups agree across both
    /// maps.
    /// </summary>
    public static ThingStoreState Empty { get; } = new(
        ThingLibrary.Empty,
        new Dictionary<string, ThingManifest>(StringComparer.OrdinalIgnoreCase));
}
