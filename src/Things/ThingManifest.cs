namespace TalroTix.Things;

/// <summary>
/// One child in a deployed Thing's fingerprint: its kind, name, code hash and the instance
/// chain and clause it was expanded from.
/// </summary>
public sealed record ThingManifestEntry(
    ThingClauseKind Type,
    string Name,
    string Hash,
    string Chain,
    string Clause);

/// <summary>
/// A deployed Thing's identity: the root Thing and every child it expanded to - the
/// fingerprint that makes a Thing-labelled resource explainable.
/// </summary>
public sealed record ThingManifest(string Root, IReadOnlyList<ThingManifestEntry> Entries)
{
    /// <summary>From the expansion the deploy actually applied (its order preserved).</summary>
    public static ThingManifest FromExpansion(ThingExpansion expansion)
    {
        ArgumentNullException.ThrowIfNull(expansion);

        // The root is taken as given from the expansion and is not checked for null here.
        string root = expansion.Root;
        List<ThingManifestEntry> entries = [];
        // Entries follow the expansion's child order, which keeps the fingerprint comparable
        // between deploys of the same Thing.
        entries.AddRange(expansion.Children.Select(c => new ThingManifestEntry(c.Kind, c.Name, c.Hash, c.Chain, c.Clause)));

        // The list is filled before it is wrapped, so callers receive every child through a
        // read-only view.
        return new ThingManifest(root, new ImmutableReadOnly<ThingManifestEntry>(entries));
    }
}
