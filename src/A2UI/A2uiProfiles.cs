/*
 * Loads whitelists of permitted A2UI components and functions from JSON profile documents embedded
 * in the assembly, and exposes the two named profiles. ReadDocument finds a resource by prefix,
 * name and ".json" and parses it as an object. Load walks its "catalogs" array, mapping each
 * catalogId to an ordinal set of component names and pooling function names into one set. Each
 * profile is built on first access and then reused.
 */
using System.Reflection;
using System.Text.Json.Nodes;
namespace TalroTix.A2UI;

/// <summary>
/// A whitelist of A2UI components and functions the agent may emit, loaded from an embedded
/// profile document.
/// </summary>
public sealed class A2uiProfile
{
   public required string Name { get; init; }

   /// <summary>catalogId -> permitted component names.</summary>
   public required IReadOnlyDictionary<string, IReadOnlySet<string>> Components { get; init; }

   public required IReadOnlySet<string> Functions { get; init; }

   /// <summary>
   /// True only when the catalog is listed and holds the exact name; sets built by Load compare
   /// ordinally, so case matters.
   /// </summary>
   public bool AllowsComponent(string catalogId, string component) =>
      Components.TryGetValue(catalogId, out var names) && names.Contains(component);
}
public static class A2uiProfiles
{
   public const string HubName = "hub";
   public const string McpAppName = "mcp-app";

   /// <summary>The hub profile.</summary>
   public static A2uiProfile Hub => HubProfile.Value;
   /// <summary>The MCP app profile.</summary>
   public static A2uiProfile McpApp => McpAppProfile.Value;

   private const string ResourcePrefix = "TalroTix.A2UI.Profiles.";

   internal static JsonObject ReadDocument(string name)
   {
      // For example, "hub" resolves to the resource "TalroTix.A2UI.Profiles.hub.json".
      using var stream = typeof(A2uiProfiles).Assembly
                            .GetManifestResourceStream(ResourcePrefix + name + ".json")
                         ?? throw new InvalidOperationException($"Embedded A2UI profile '{name}' is missing.");
      using var reader = new StreamReader(stream);
      return JsonNode.Parse(reader.ReadToEnd())!.AsObject();
   }

   private static A2uiProfile Load(string name)
   {
      var document = ReadDocument(name);
      var components = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
      var functions = new HashSet<string>(StringComparer.Ordinal);
      foreach (var catalog in document["catalogs"]!.AsArray())
      {
         var catalogId = catalog!["catalogId"]!.GetValue<string>();
         // A repeated catalogId replaces the earlier catalog's component set instead of merging
         // with it.
         components[catalogId] = catalog["components"]!.AsArray()
                                                        .Select(c => c!.GetValue<string>())
                                                        .ToHashSet(StringComparer.Ordinal);
         // "functions" is optional per catalog; names from all catalogs share one set, so a
         // function is not tied to its catalog.
         foreach (var fn in catalog["functions"]?.AsArray() ?? [])
            functions.Add(fn!.GetValue<string>());
      }
      return new A2uiProfile { Name = name, Components = components, Functions = functions };
   }

   /// <summary>
   /// The embedded document is read only when Hub is first used.
   /// </summary>
   private static readonly Lazy<A2uiProfile> HubProfile = new(() => Load(HubName));
   private static readonly Lazy<A2uiProfile> McpAppProfile = new(() => Load(McpAppName));
}
