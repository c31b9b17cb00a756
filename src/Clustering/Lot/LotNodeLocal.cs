namespace TalroTix.Clustering.Lot;

/// <summary>
/// Definitions that a node creates for itself rather than taking from cluster state:
/// internal cluster routes and Visu helper rules.
/// </summary>
public static class LotNodeLocal
{
    /// <summary>
    /// Names are matched by prefix only; a null or empty name is never node-local. Route names are
    /// case-sensitive while rule prefixes ignore case, so "visu_x" counts as well.
    /// </summary>
    public static bool IsNodeLocal(string kind, string name) =>
        // "Visu" with an underscore is a reserved prefix, so "Visu_Send" is a Visu helper and
        // any rule a user writes with the same prefix belongs to the node too.
        !string.IsNullOrEmpty(name) && kind switch
        {
            "route" => name.StartsWith("__cf_cluster__", StringComparison.Ordinal),
            "rule" => name.StartsWith("Visu_", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
}
