namespace TalroTix.Clustering.Lot;

/// <summary>
/// Which session the cluster believes a lot's instructions run under: one Id the
/// cluster tells every node, and the executor incarnations that hold handles
/// under it.
/// </summary>
/// <param name="Id">What this node opens its handles under.</param>
/// <param name="BootIds">
/// Every incarnation of an executor holding handles under <paramref name="Id"/>,
/// ordered — and deduplicated — ordinally, because a session is exchanged as a
/// version and a set, and two encodings of one set are two versions.
/// </param>
public sealed record LotSession(string Id, IReadOnlyList<string> BootIds)
{
    /// <summary>Whether two sessions open the same handles, and so may share an id.</summary>
    public bool SameAs(LotSession? other)
        => other is not null
           && Id == other.Id
           && BootIds.SequenceEqual(other.BootIds, StringComparer.Ordinal);
}

/// <summary>
/// A member of this node's live half of the cluster, as
/// <see cref="LotSessionRule"/> reads it. The rule takes <i>every</i> member,
/// because the session it produces is told to all of them.
/// </summary>
/// <param name="BootId">The member's boot id; empty while it has never been known.</param>
public readonly record struct LotLiveBoot(string BootId);

/// <summary>
/// The pure decision behind the cluster's session, runnable without a table,
/// a registry or a live LOT.
/// </summary>
public static class LotSessionRule
{
    /// <summary>
    /// The session the cluster believes, given what this node believes now and
    /// every member it is in touch with.
    /// <para>
    /// The current Id is kept when any live incarnation already belongs to it,
    /// with its set refreshed to the live incarnations. Otherwise every live
    /// incarnation is gathered under a fresh Id.
    /// </para>
    /// <para>
    /// The current session, unchanged, when there is no live member or some
    /// live member has not told this node its boot id yet: the next
    /// announcement settles it.
    /// </para>
    /// </summary>
    public static LotSession? Next(LotSession? current, IReadOnlyCollection<LotLiveBoot> live, Func<string> newId)
    {
        // One member with an unknown boot id holds the decision back, so a partial view never
        // mints a new session.
        if (live.Count == 0 || live.Any(m => string.IsNullOrEmpty(m.BootId))) return current;

        // Sorted and deduplicated ordinally, so the same membership always yields the same list,
        // e.g. {b,a,a} → [a,b].
        var boots = live.Select(m => m.BootId).Distinct(StringComparer.Ordinal).OrderBy(b => b, StringComparer.Ordinal).ToList();

        // A single surviving incarnation in common keeps the Id; only when none overlap is a fresh
        // Id minted.
        if (current is not null && boots.Any(b => current.BootIds.Contains(b, StringComparer.Ordinal)))
        {
            // Re-derive the set, but keep the current session when it has not
            // changed: only a change of membership is a change.
            var refreshed = new LotSession(current.Id, boots);
            // Returning the same instance lets callers see by reference that nothing changed.
            return refreshed.SameAs(current) ? current : refreshed;
        }

        // newId is called only here, so an unchanged or overlapping membership never consumes an
        // id.
        return new LotSession(newId(), boots);
    }
}
