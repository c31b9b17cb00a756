using TalroTix.Actions;
using TalroTix.Models;
using TalroTix.Routes;
using TalroTix.Visus;

namespace TalroTix.LOT;

/// <summary>
/// Read-only snapshots of the *live* actions / models / routes / visus.
///
/// Each snapshot is taken by the owning handler, which copies its registry
/// under its own lock and leaves out removed (null) entries, so callers never
/// enumerate the handlers' dictionaries directly.
/// </summary>
public static class LiveLotCollections
{
  /// <summary>Coherent, null-free snapshot of every registered ACTION.</summary>
  public static IReadOnlyList<ActionNode> Actions() =>
    ActionHandler.SnapshotActions();

  /// <summary>Coherent, null-free snapshot of every registered model.</summary>
  public static IReadOnlyList<ModelProvider> Models() => ModelHandler.SnapshotModels();

  /// <summary>Coherent, null-free snapshot of every registered ROUTE.</summary>
  public static IReadOnlyList<RouteProvider> Routes() => RouteHandler.SnapshotRoutes();

  /// <summary>Coherent, null-free snapshot of every registered VISU page.</summary>
  public static IReadOnlyList<PanelMeta> Panels() => VisusHandler.SnapshotPanels();

  /// <summary>
  /// Just the registered PAGE NAMES — <i>no</i> <see cref="PanelMeta"/> materialisation.
  /// </summary>
  public static IReadOnlyList<string> PanelNames() => VisusHandler.SnapshotPanelNames();

  /// <summary>
  /// Non-null copy of a collection's values. Nulls are DROPPED rather than kept;
  /// callers are expected to hold the owner's lock while this copies.
  /// </summary>
  internal static T[] CopyNonNull<T>(System.Collections.Generic.ICollection<T> source) where T : class
  {
    if (source == null || source.Count == 0) return Array.Empty<T>();

    var copy = new T[source.Count];
    source.CopyTo(copy, 0);

    // Drop nulls in place, then trim the array to the number of kept elements.
    int written = 0;
    for (int i = 0; i < copy.Length; i++)
      if (copy[i] != null) copy[written++] = copy[i];

    if (written < copy.Length) Array.Resize(ref copy, written);
    return copy;
  }
}
