using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Rules;

namespace TalroTix.Things;

/// <summary>
/// Lets an operator take one child of a live Thing in and out of service by editing it through the
/// owning Thing, rather than pausing the Thing as a whole or hand-patching its source.
///
/// Disabling is always a line this layer writes — a <c>WITH DISABLE "chain/clause"</c> clause, or
/// a <c>DISABLE true</c> line inside the clause — and never a flag on the entity itself. Having no
/// setter for that means every consequence of changing that state is the expander's and the
/// applier's to carry, and neither of them knows about it: the child vanishes, and a re-apply
/// brings it back exactly as the definition stood.
///
/// Because the line lives in the definition, the template a child came from can switch it off
/// instead. Instances of a template share the one thing, so asking to enable one of them cannot be
/// answered positively — the disable it would need to remove was not written by that instance — and
/// the caller is told to edit the template.
/// </summary>
public static class ThingChildToggle
{
    /// <summary>
    /// This is settable so that the permission check can be replaced; by default it reads the
    /// broker's own permissions.
    /// </summary>
    internal static IThingPermissionChecker Permissions { get; set; } = new BrokerThingPermissionChecker();

    /// <summary>
    /// The entry point the Thing management LOT actions call.
    ///
    /// Returns <c>null</c> when the entity is not owned by a Thing at all: it was deployed on its
    /// own, and toggling it stays a plain action. Otherwise the Thing's own source is rewritten and
    /// redeployed through <c>AddThing</c>'s own code path, and there is no second, quieter way to
    /// disable something.
    /// </summary>
    public static CommandResult? TrySetDisabled(ThingClauseKind kind, string name, bool disabled)
    {
        var owner = ThingOwnedChildGuard.OwnerOf(kind, name);
        if (owner == null)
            return null;

        var noun = Noun(kind);

        // Rewriting an owner is deploying it. Re-check here, under the dispatcher's own user and
        // client id, rather than trusting that the caller's access to the owning LOT action also
        // grants AddThing: an operator allowed to silence an action is not thereby allowed to
        // redeploy that action's Thing.
        var user = LotCommandDispatcher.CurrentRequestingUser;
        var client = CommandCallerContext.ClientId;
        if (!Permissions.IsAllowed(OperationType.ThingManagementCreation, user, client))
            return Refused(
                $"{noun} '{owner.Name}' is owned by THING {owner.Root}, and toggling it rewrites that Thing: " +
                $"permission denied for user '{user}' on AddThing.");

        var manager = ThingCommands.Manager();
        var library = manager.CurrentLibrary;
        var source = library == null ? null : manager.GetSource(owner.Root);
        if (library == null || source == null)
            return Refused(manager.UnavailableReason ??
                $"THING {owner.Root} could not be read; {noun} '{owner.Name}' was not changed.");

        // Which clause is writing the child down: the Thing's own, or the template it instantiates.
        var expansion = ThingExpander.Expand(owner.Root, library.Definitions);
        var located = expansion.Children.FirstOrDefault(c =>
            c.Kind == kind && string.Equals(c.Name, owner.Name, StringComparison.Ordinal));
        if (expansion.HasErrors || located == null)
            return Refused(
                $"THING {owner.Root} no longer expands to {noun} '{owner.Name}'; redeploy the Thing with -addThing.");

        // This compares the child's state as it expands now, inherited flags included. Asking for
        // the state it already has writes nothing and returns success.
        if (LotDisableDirective.IsDisabled(located.Code) == disabled)
            return new CommandResult
            {
                Success = true,
                EntityName = owner.Name,
                Message = $"{noun} '{owner.Name}' is already {(disabled ? "disabled" : "enabled")}."
            };

        var parsed = ThingParser.Parse(source);
        // The owner's stored source must parse to exactly one definition, because the rewrite
        // edits that definition's lines in place.
        if (parsed.HasErrors || parsed.Definitions.Count != 1)
            return Refused($"THING {owner.Root} could not be parsed; {noun} '{owner.Name}' was not changed.");

        var rewritten = SetDisabled(source, parsed.Definitions[0], owner, disabled);

        // The rewrite is an edit of source that is known to expand: prove it before deploying it,
        // and prove the state took. A template that carries the flag wins every inheritance
        // question, so where it still does the request cannot be honoured and nothing is written.
        var reparsed = ThingParser.Parse(rewritten);
        if (reparsed.HasErrors || reparsed.Definitions.Count != 1)
            return Refused($"THING {owner.Root} could not be rewritten; {noun} '{owner.Name}' was not changed.");

        // The rewrite is expanded against the library with only this definition swapped in, before
        // anything is deployed.
        var after = ThingExpander.Expand(owner.Root, library.Overlay(reparsed.Definitions).Definitions);
        var outcome = after.Children.FirstOrDefault(c =>
            c.Kind == kind && string.Equals(c.Name, owner.Name, StringComparison.Ordinal));
        // If the child's state is still not what was asked, the only cause left here is a
        // template's own flag, so the request is refused and nothing is deployed.
        if (outcome == null || LotDisableDirective.IsDisabled(outcome.Code) != disabled)
            return Refused(
                $"{noun} '{owner.Name}' is disabled by DISABLE true in clause {owner.Clause} of template {located.Template}, " +
                $"which applies to every instance of it. Remove that line from the template to enable it.");

        // The Thing is deployed again under the same project it already belongs to, with dry run
        // off.
        var result = ThingCommands.ToCommandResult(
            manager.AddThings(rewritten, user, client, ThingCommands.CurrentSurface(), false, library.ProjectOf(owner.Root)));
        if (result.Success)
        {
            result.Message = $"{noun} '{owner.Name}' {(disabled ? "disabled" : "enabled")} in THING {owner.Root}.";
            result.EntityName = owner.Root;
            result.EntitySource = rewritten;
        }
        return result;
    }

    /// <summary>
    /// The same Thing source with the flag made to say what is asked of the child at
    /// <paramref name="owner"/>'s chain — and with everything else left exactly as it stood.
    /// </summary>
    /// <remarks>
    /// A clause's own <c>DISABLE true</c> wins every inheritance question, so where one exists it is
    /// the answer in either direction. Otherwise the request is a <c>WITH DISABLE</c> entry on the
    /// Thing: any entry already at the reference is removed, and one is written when disabling.
    /// </remarks>
    internal static string SetDisabled(string source, ThingDefinition root, ThingChildRef owner, bool disabled)
    {
        // The source is split on '\n' only, so any '\r' stays at the end of each line. Eol carries
        // it onto lines this code inserts.
        var lines = source.Split('\n').ToList();
        var reference = ThingExpander.DisableReference(owner.Chain.Split('/'), owner.Clause);

        // A roll-up grouping is its own clause, and its membership composes out of the tree, so its
        // flag is on the clause itself.
        var clause = root.Of == null && owner.Chain.Split('/').Length == 1
            ? root.Clauses.FirstOrDefault(c => c.Kind == owner.Kind && c.Name == owner.Clause)
            : null;

        // Every edit is made by line number, and they are applied bottom-up: removing or inserting a
        // line above another flag's line would otherwise leave that edit pointing at the wrong one.
        var edits = new List<(int Line, Action Edit)>();
        foreach (var disable in root.Disabled.Where(d => d.Reference == reference))
        {
            // Line numbers start at 1 and list indexes at 0, hence the -1. Every matching entry is
            // removed, duplicates included.
            edits.Add((disable.Line, () => lines.RemoveAt(disable.Line - 1)));
        }

        if (clause != null)
        {
            edits.Add((clause.Line, () => SetClauseDisabled(lines, clause, disabled)));
        }
        else if (disabled)
        {
            // The entry is inserted right after the THING header line, which sits at index
            // root.Line - 1, at the indentation of the first line below it that is not blank.
            edits.Add((root.Line, () =>
                lines.Insert(root.Line, $"{ChildIndent(lines, root.Line)}WITH DISABLE \"{reference}\"{Eol(lines[root.Line - 1])}")));
        }

        // Edits run in descending order of line number, so each edit's number is still correct
        // when it is applied.
        foreach (var (_, edit) in edits.OrderByDescending(e => e.Line))
            edit();

        return string.Join('\n', lines);
    }

    /// <summary>
    /// Turns a clause's own <c>DISABLE</c> line into this value, or removes it.
    /// </summary>
    private static void SetClauseDisabled(List<string> lines, ThingEntityClause clause, bool disabled)
    {
        var header = clause.Line - 1;
        // The clause's span runs from its header through its last body line. It assumes BodyLines
        // is not empty.
        var last = clause.BodyLines[^1].Line - 1;
        var eol = Eol(lines[header]);

        var edited = LotDisableDirective.SetDisabled(
            string.Join('\n', lines.Skip(header).Take(last - header + 1).Select(l => l.TrimEnd('\r'))), disabled);

        var rewritten = edited.Split('\n').ToList();

        // When the body is a single line and disabling, the last rewritten line is replaced with
        // DISABLE true, indented four spaces past the header.
        if (disabled && clause.BodyLines.Count == 1)
        {
            rewritten[^1] = Indent(lines[header]) + "    DISABLE true";
        }

        lines.RemoveRange(header, last - header + 1);
        lines.InsertRange(header, rewritten.Select(l => l + eol));
    }

    /// <summary>The indentation an entry added to this Thing is written at: the first entry's own.</summary>
    private static string ChildIndent(List<string> lines, int header)
    {
        foreach (var line in lines.Skip(header))
        {
            if (!string.IsNullOrWhiteSpace(line))
                return Indent(line);
        }
        // When there is no line below the header that is not blank, entries fall back to four
        // spaces.
        return "    ";
    }

    /// <summary>The indentation of everything on a line, in the author's own characters.</summary>
    private static string Indent(string line) => line[..(line.Length - line.TrimStart(' ', '\t').Length)];

    /// <summary>The line ending a source uses, carried to lines this code has to invent.</summary>
    private static string Eol(string line) => line.EndsWith('\r') ? "\r" : string.Empty;

    private static string Noun(ThingClauseKind kind) => kind switch
    {
        ThingClauseKind.Route => "Connector",
        ThingClauseKind.Agent => "Agent",
        ThingClauseKind.Action => "Action",
        _ => kind.ToString()
    };

    private static CommandResult Refused(string message)
    {
        var result = new CommandResult { Success = false, Message = message };
        result.Errors.Add(message);
        return result;
    }
}
