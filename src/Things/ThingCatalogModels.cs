namespace TalroTix.Things;

using System.Text.Json.Serialization;

/// <summary>
/// A child item in a catalog tree.
/// </summary>
/// <param name="Type">The child item type.</param>
/// <param name="Name">The child item name.</param>
/// <param name="Clause">The child item clause.</param>
public sealed record ThingTreeChildInfo(
  [property: JsonPropertyName("type")] string Type,
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("clause")] string Clause);

/// <summary>
/// A wire-safe expanded instance subtree.
/// </summary>
public sealed record ThingInstanceInfo(
  [property: JsonPropertyName("chain")] string Chain,
  [property: JsonPropertyName("template"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Template,
  [property: JsonPropertyName("path")] string Path,
  [property: JsonPropertyName("params")] IReadOnlyDictionary<string, string> Params,
  [property: JsonPropertyName("children")] IReadOnlyList<ThingTreeChildInfo> Children,
  [property: JsonPropertyName("instances")] IReadOnlyList<ThingInstanceInfo> Instances)
{
  /// <summary>
  /// Builds tree info from an expanded instance.
  /// </summary>
  public static ThingInstanceInfo From(ExpandedInstance instance)
  {
    var chain = instance.Chain;
    // A null Template drops the "template" key from the JSON entirely, rather than writing it as
    // null.
    var template = instance.Template;
    var path = instance.Path;
    // The resolved parameter dictionary is passed on as the same reference. Changes made to it
    // later show up in this record.
    var params_ = instance.ResolvedParams;
    // Each child's Kind is mapped through ThingNames.Type, so the wire carries the type string,
    // not the enum value.
    IReadOnlyList<ThingTreeChildInfo> children = [.. instance.Children.Select(c => new ThingTreeChildInfo(ThingNames.Type(c.Kind), c.Name, c.Clause))];

    // Recursion follows the instance tree, so the output depth equals the expansion depth. A cycle
    // in Instances would never end here and would overflow the stack.
    IReadOnlyList<ThingInstanceInfo> instances = [.. instance.Instances.Select(From)];
    return new ThingInstanceInfo(chain, template, path, params_, children, instances);
  }
}

/// <summary>
/// A catalog entry view used by discovery and management APIs.
/// </summary>
public sealed record ThingTreeInfo(
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("kind")] string Kind,
  [property: JsonPropertyName("template"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Template,
  [property: JsonPropertyName("uses")] IReadOnlyList<string> Uses,
  [property: JsonPropertyName("usedBy")] IReadOnlyList<string> UsedBy,
  [property: JsonPropertyName("params")] IReadOnlyList<ThingParamInfo> Params,
  [property: JsonPropertyName("project")] string Project,
  [property: JsonPropertyName("instance"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ThingInstanceInfo? Instance);

/// <summary>
/// One catalog mutation.
/// </summary>
public sealed record ThingChange(string Name, ThingChangeKind Kind, string? Source = null, ThingTreeInfo? Tree = null);

/// <summary>
/// A catalog change batch.
/// </summary>
public sealed class ThingsChangedEventArgs : EventArgs
{
  /// <summary>
  /// The list is kept as given and is not copied, so the caller must not mutate it after raising
  /// the event.
  /// </summary>
  public ThingsChangedEventArgs(IReadOnlyList<ThingChange> changes) => Changes = changes;

  public IReadOnlyList<ThingChange> Changes { get; }

  /// <summary>
  /// Marks the first batch a subscriber receives, so handlers can tell it apart from later
  /// incremental changes.
  /// </summary>
  public bool Initial { get; init; }
}
