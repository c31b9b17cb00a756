namespace TalroTix.Clustering.Lot;

/// <summary>
/// The kinds of LoT entities the cluster replicates, in the order they are applied: an entity
/// comes after the kinds it can refer to, and is removed before them.
/// </summary>
public static class LotKinds
{
    public static readonly IReadOnlyList<string> Order = new[]
    {
        "model", "python", "route", "rule", "action", "thing", "theme", "panel",
    };

    /// <summary>Position of a kind in <see cref="Order"/>; kinds not listed come after all listed ones.</summary>
    public static int Rank(string kind)
    {
        for (var i = 0; i < Order.Count; i++)
            if (string.Equals(Order[i], kind, StringComparison.Ordinal))
                return i;
        return Order.Count;
    }

    /// <summary>Order in which entities are applied (removals run in the reverse order).</summary>
    public static int ApplyRank(string kind) => Rank(kind);
}
