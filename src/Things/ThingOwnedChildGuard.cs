using TalroTix.Commands;
using TalroTix.Projects;

namespace TalroTix.Things;

/// <summary>
/// The bare-write guard for Thing-owned children (<c>thing-read-surface.md</c> §3.4): a child a
/// THING deployed is edited through the Thing, never bare. One place, narrow on purpose — a
/// cell that names an OWNED entity, a bare change of an OWNED child, and the route / agent /
/// action toggles on an OWNED name.
/// </summary>
public static class ThingOwnedChildGuard
{
    /// <summary>
    /// Test seam: a delegate standing in for the Thing store's owner index, so the guard's proof
    /// runs without opening one. <c>null</c> in production.
    /// </summary>
    // AsyncLocal, not ThreadLocal: the guard's callers are async command handlers, which the
    // runtime resumes on arbitrary threads. A ThreadLocal override installed on one thread is
    // invisible on the continuation's thread. AsyncLocal flows through the await with
    // ExecutionContext. The production path never sets it, so runtime behaviour is unchanged.
    private static readonly AsyncLocal<Func<ThingClauseKind, string, ThingChildRef?>?> OwnerOverride = new();

    internal static IDisposable UseOwnerLookup(Func<ThingClauseKind, string, ThingChildRef?> lookup)
    {
        // Scoped set-and-restore, so nested overrides compose.
        var previous = OwnerOverride.Value;
        // The previous value is captured before overwriting, so disposing the returned scope
        // restores the outer override instead of clearing it.
        OwnerOverride.Value = lookup;
        return new Restore(previous);
    }

    /// <summary>
    /// The lambda returns null when the manager reports no owner, matching the null-means-bare rule
    /// of OwnerOf.
    /// </summary>
    internal static IDisposable UseManager(ThingManager manager) =>
        UseOwnerLookup((kind, name) => manager.TryGetChildOwner(kind, name, out var owner)
            ? owner
            : null);

    /// <summary>
    /// The named entity's OWNING THING, or null when an ordinary bare verb still applies (no
    /// THING owns it).
    /// </summary>
    public static ThingChildRef? OwnerOf(ThingClauseKind kind, string name)
    {
        // Blank names never have an owner, so refusals and import partitions treat them as
        // ordinary.
        if (string.IsNullOrWhiteSpace(name)) return null;

        var lookup = OwnerOverride.Value;
        // When the override is set, it fully replaces the shared manager; the shared index is not
        // consulted.
        if (lookup is not null) return lookup(kind, name);

        return ThingManager.Shared.TryGetChildOwner(kind, name, out var owner) ? owner : null;
    }

    /// <returns><c>null</c>, or a usable refusal message naming the owning Thing.</returns>
    public static string? Refusal(string canonicalToken, string argument)
    {
        // Toggles are checked first and return here, so a toggle token never reaches the change or
        // cell checks below.
        if (ToggleKindOf(canonicalToken) is { } toggleKind)
        {
            var name = FirstToken(argument);
            var owner = name is null ? null : OwnerOf(toggleKind, name);
            return owner is null ? null : OwnedMessage(owner);
        }

        var (changeSuffix, isChange) = LotCommandDispatcher.EntityChangeOf(canonicalToken);
        // Tokens that map to no owned kind are never refused; this is the narrow scope the guard
        // promises.
        if (KindOf(changeSuffix) is not { } changeKind) return null;

        if (isChange)
        {
            var name = FirstToken(argument);
            var owner = name is null ? null : OwnerOf(changeKind, name);
            return owner is null ? null : OwnedMessage(owner);
        }

        // A cell that names an OWNED entity is refused. A no-op when the named entity's kind is
        // not one a THING owns.
        foreach (var entity in LotnbParser.ListCellEntities(argument ?? string.Empty))
        {
            // Cell entities of kinds a Thing cannot own are skipped, not refused, so one foreign
            // entity never blocks the cell.
            if (KindOf(entity.EntityType) is not { } cellKind) continue;

            var owner = OwnerOf(cellKind, entity.Name);
            // The first owned entity in the cell decides the message; later ones are not reported.
            if (owner is not null) return OwnedMessage(owner);
        }

        return null;
    }

    /// <summary>The verbatim refusal for one owned child.</summary>
    public static string OwnedMessage(ThingChildRef owner) =>
        $"{KindWord(owner.Kind)} '{owner.Name}' is owned by THING {owner.Root} (instance {owner.Chain}, " +
        $"clause {owner.Clause}); edit the Thing instead.";

    /// <summary>
    /// Splits an import batch: rows whose names are OWNED → skipped (named in the break);
    /// the rest import as usual.
    /// </summary>
    public static (List<T> Imported, List<T> Skipped) Partition<T>(
        IEnumerable<T> items, ThingClauseKind kind, Func<T, string> nameOf)
    {
        var imported = new List<T>();
        var skipped = new List<T>();
        foreach (var item in items)
            (OwnerOf(kind, nameOf(item)) is null ? imported : skipped).Add(item);

        return (imported, skipped);
    }

    /// <summary>The break line for a skipped batch, or null when nothing was skipped.</summary>
    public static string? SkippedNote(string plural, IReadOnlyCollection<string> skipped) =>
        skipped.Count == 0
            ? null
            : $"Skipped {skipped.Count} Thing-owned {plural}: {string.Join(", ", skipped)}. " +
              "Remove or change their Things instead.";

    /// <summary>The three toggles a bare <c>-disable</c> refusal covers (§13.5).</summary>
    private static ThingClauseKind? ToggleKindOf(string canonicalToken) => canonicalToken switch
    {
        "-disableRoute" or "-enableRoute" => ThingClauseKind.Route,
        "-disableAgent" or "-enableAgent" => ThingClauseKind.Agent,
        "-disableAction" or "-enableAction" => ThingClauseKind.Action,
        _ => null
    };

    /// <summary>
    /// Matching is exact and case-sensitive; "Route" does not map here.
    /// </summary>
    private static ThingClauseKind? KindOf(string entityType) => entityType switch
    {
        "route" => ThingClauseKind.Route,
        "model" => ThingClauseKind.Model,
        "agent" => ThingClauseKind.Agent,
        "action" => ThingClauseKind.Action,
        "rule" => ThingClauseKind.Rule,
        "panel" => ThingClauseKind.Panel,
        _ => null
    };

    /// <summary>The typed-entity kinds a THING owns (panel included).</summary>
    private static ThingClauseKind? KindOf(LotEntityType entityType) => entityType switch
    {
        LotEntityType.Route => ThingClauseKind.Route,
        LotEntityType.Model => ThingClauseKind.Model,
        LotEntityType.Agent => ThingClauseKind.Agent,
        LotEntityType.Action => ThingClauseKind.Action,
        LotEntityType.Rule => ThingClauseKind.Rule,
        LotEntityType.Panel => ThingClauseKind.Panel,
        _ => null
    };

    /// <summary>
    /// Kinds without a word fall back to the enum's own name, so the message never fails on a new
    /// kind.
    /// </summary>
    private static string KindWord(ThingClauseKind kind) => kind switch
    {
        ThingClauseKind.Route => "Route",
        ThingClauseKind.Model => "Model",
        ThingClauseKind.Agent => "Agent",
        ThingClauseKind.Action => "Action",
        ThingClauseKind.Rule => "Rule",
        ThingClauseKind.Panel => "Panel",
        _ => kind.ToString()
    };

    private static string? FirstToken(string argument)
    {
        var text = (argument ?? string.Empty).Trim();
        if (text.Length == 0) return null;
        // An unquoted argument yields everything up to the first space, tab or newline; e.g.
        // "pump-1 on" gives "pump-1", and "pump-1" alone gives the whole text.
        if (text[0] != '"') return text.AsSpan().IndexOfAny(" \t\r\n") is >= 0 and var sp ? text[..sp] : text;

        // A quoted name runs to the next quote. An empty pair ("") or a missing closing quote
        // yields null, so no owner lookup happens and the toggle or change is not refused.
        var close = text.IndexOf('"', 1);
        return close <= 1 ? null : text[1..close];
    }

    /// <summary>Restores the owner-lookup override when the seam scope ends.</summary>
    private sealed class Restore(Func<ThingClauseKind, string, ThingChildRef?>? previous) : IDisposable
    {
        /// <summary>
        /// Disposing out of nesting order restores whatever that scope captured, so scopes must be
        /// disposed innermost first.
        /// </summary>
        public void Dispose() => OwnerOverride.Value = previous;
    }
}

/// <summary>One OWNED child: which Thing owns it, in what role.</summary>
/// <param name="Root">The owning THING's name.</param>
/// <param name="Kind">The child's kind.</param>
/// <param name="Name">The child's name.</param>
/// <param name="Chain">The owning instance chain; empty at the Thing's top level.</param>
/// <param name="Clause">The <c>use</c> path, e.g. <c>use sensors.temp</c>.</param>
public sealed record ThingChildRef(
    string Root,
    ThingClauseKind Kind,
    string Name,
    string Chain,
    string Clause);
