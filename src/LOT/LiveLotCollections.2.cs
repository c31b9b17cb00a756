/*
 * Exposes the live action, model, route and panel registries as read-only lists by handing each
 * call to its handler's snapshot method. It also provides a helper that copies a collection into
 * an array with the null entries dropped.
 */
namespace TalroTix.LOT;
public static class LiveLotCollections
{
    /// <summary>Live action registry. Await-free.</summary>
    public static IReadOnlyList<ActionNode> Actions() => TalroTix.Actions.ActionHandler.SnapshotActions();

    /// <summary>Live model registry. Await-free.</summary>
    public static IReadOnlyList<ModelProvider> Models() => TalroTix.Models.ModelHandler.SnapshotModels();

    /// <summary>Live route registry. Await-free.</summary>
    public static IReadOnlyList<RouteProvider> Routes() => TalroTix.Routes.RouteHandler.SnapshotRoutes();

    /// <summary>Live panel registry. Await-free.</summary>
    public static IReadOnlyList<Visus.PanelMeta> Panels() => Visus.VisusHandler.SnapshotPanels();

    /// <summary>Live panel names. Await-free.</summary>
    public static IReadOnlyList<string> PanelNames() => Visus.VisusHandler.SnapshotPanelNames();

    /// <summary>
    /// Copies into a null-free array.
    /// </summary>
    internal static T[] CopyNonNull<T>(System.Collections.Generic.ICollection<T> source) where T : class
    {
        // Null or empty input returns the shared empty array instead of allocating a new one.
        if (source == null || source.Count == 0)
        {
            return Array.Empty<T>();
        }
        var items = new T[source.Count];
        source.CopyTo(items, 0);
        // Non-null items are moved to the front in their original order, and kept counts them; for
        // [a, null, b], kept ends at 2.
        int kept = 0;
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] != null)
            {
                items[kept++] = items[i];
            }
        }
        // The array is resized only when nulls were removed, so a source with no nulls returns the
        // full copy unchanged.
        if (kept < items.Length)
        {
            Array.Resize(ref items, kept);
        }
        return items;
    }
}
