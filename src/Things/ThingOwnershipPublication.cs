/*
 * Builds the JSON ownership document by merging three sources into one case-insensitive map:
 * stored entity entries, Thing children from the shared index, and Thing names with their
 * projects. Each later source either enriches an existing key or adds a new one with an empty file
 * and cell 0. Current pulls these sources from live state, and ToJson does the merge and
 * serialises it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TalroTix.Projects;

namespace TalroTix.Things;

internal static class ThingOwnershipPublication
{
    public const string Topic = "$SYS/Calrorel/Entities/ownership";
    public const string ThingType = "thing";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string Current() =>
        ToJson(
            EntityOwnershipStore.Snapshot(),
            ThingOwnershipIndex.Shared.All(),
            ThingSysPublisher.Active?.ThingProjects()
                ?? new Dictionary<string, string>());

    public static string ToJson(
        IReadOnlyDictionary<string, EntityOwnershipEntry> entries,
        IEnumerable<ThingChildRef> children,
        IReadOnlyDictionary<string, string> things)
    {
        var merged = new Dictionary<string, PublishedEntry>(
            StringComparer.OrdinalIgnoreCase);
        foreach ((var key, var entry) in entries)
            merged[key] = new PublishedEntry(
                entry.Project, entry.File, entry.Cell, Thing: null);

        foreach (var child in children)
        {
            var key = EntityOwnershipStore.Key(
                ThingNames.Type(child.Kind), child.Name);
            var thing = new PublishedThing(child.Root, child.Chain, child.Clause);
            // A stored entry keeps its project, file and cell and only gains the thing block;
            // otherwise the project comes from the owning root's entry in things.
            merged[key] = merged.TryGetValue(key, out var existing)
                ? existing with { Thing = thing }
                : new PublishedEntry(
                    ProjectOf(things, child.Root), string.Empty, 0, thing);
        }

        foreach ((var name, var project) in things)
        {
            var key = EntityOwnershipStore.Key(ThingType, name);
            // Names already present, either as stored entries or as children, are left untouched.
            if (!merged.ContainsKey(key))
                merged[key] = new PublishedEntry(
                    project ?? string.Empty, string.Empty, 0, Thing: null);
        }

        return JsonSerializer.Serialize(merged, JsonOptions);
    }

    private static string ProjectOf(
        IReadOnlyDictionary<string, string> things, string root) =>
        things.TryGetValue(root, out var project) ? project ?? string.Empty : string.Empty;

    private sealed record PublishedEntry(
        [property: JsonPropertyName("project")] string Project,
        [property: JsonPropertyName("file")] string File,
        [property: JsonPropertyName("cell")] int Cell,
        [property: JsonPropertyName("thing"), JsonIgnore(
            Condition = JsonIgnoreCondition.WhenWritingNull)]
        PublishedThing? Thing);

    private sealed record PublishedThing(
        [property: JsonPropertyName("root")] string Root,
        [property: JsonPropertyName("chain")] string Chain,
        [property: JsonPropertyName("clause")] string Clause);
}
