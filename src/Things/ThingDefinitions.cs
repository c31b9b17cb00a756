using System.Collections.Generic;
using System;
using System.Linq;

namespace TalroTix.Things;
/// <summary>
/// A single parsed entity clause - one TAG/SIM/COMPUTE/FOLDER/OPCUA block the
/// entity disassembles into. We do NOT try to understand the subtype's grammar
/// (every subtype has its own); we capture the clause's header tail verbatim
/// and its brace block verbatim, so <c>Thing2Calrorel.cs</c> can hand them to
/// the EXISTING per-artifact parsers/emitters unchanged.
/// <para>
/// <see cref="HeaderTail"/> is the first line's content after the subtype
/// keyword and name, trimmed and with any <c>//</c> comment removed -
/// <c>= F_VST_04.Error_ssVar</c> for a SIM, <c>= * ; * = addr[0] : RUNNING@</c>
/// for a TAG, <c>: U32 : ErrorCode1@</c> for a COMPUTE, empty for a FOLDER. A
/// value spanning several lines is joined with <c>\n</c> - exactly what
/// <c>InfoBasicsSubject.CleanExpr</c> expects, since its regexes are multiline.
/// </para>
/// </summary>
/// <param name="Kind">Which kind of object the clause disassembles into.</param>
/// <param name="Keyword">The subtype keyword as written (TAG, SIM, ...).</param>
/// <param name="Name">The object's name.</param>
/// <param name="HeaderTail">The first line's remainder verbatim (comments stripped).</param>
/// <param name="HeaderTailColumn">0-based column of <paramref name="HeaderTail"/> in its first line.</param>
/// <param name="BodyLines">The clause body, verbatim, one entry per line.</param>
/// <param name="Line">1-based line of the clause's keyword.</param>
/// <param name="Column">0-based column.</param>
public sealed record ThingEntityClause(
    ThingClauseKind Kind,
    string Keyword,
    string Name,
    string HeaderTail,
    int HeaderTailColumn,
    IReadOnlyList<ThingBodyLine> BodyLines,
    int Line,
    int Column)
{
    /// <summary>
    /// The brace block as one multi-line string - the exact text the existing
    /// per-artifact parsers (<c>ParseTagBlockLines</c> etc.) tokenize.
    /// </summary>
    public string Body => string.Join('\n', BodyLines.Select(l => l.Text));
}
/// <summary>
/// A {DISABLE ...} declaration - a reference to an object the special form
/// skips rather than emits.
/// </summary>
/// <param name="Reference">The disabled reference, verbatim.</param>
/// <param name="Line">1-based line of the DISABLE keyword.</param>
/// <param name="Column">0-based column.</param>
public sealed record ThingDisable(
    string Reference,
    int Line,
    int Column);
/// <summary>
/// A {THING Name}...{THINGEND} block, or a top-level METHOD's template body -
/// one disassembler recipe.
/// </summary>
/// <param name="Name">The THING/METHOD name.</param>
/// <param name="IsTemplate">True for {THING T(params)}; false for a root THING or an instance.</param>
/// <param name="Of">The template it refines (instance root only; null otherwise).</param>
/// <param name="Params">Formal parameter names (empty for root/instance/method).</param>
/// <param name="Instances">{Var : T(args)} instance declarations.</param>
/// <param name="Clauses">TAG/SIM/COMPUTE/FOLDER/OPCUA clauses, verbatim.</param>
/// <param name="Source">Filename, for diagnostics and the Files-tree origin link.</param>
/// <param name="Line">1-based line of the THING/METHOD keyword.</param>
/// <param name="Column">0-based column.</param>
/// <param name="Disables">{DISABLE ...} declarations, verbatim, in order.</param>
public sealed record ThingDefinition(
    string Name,
    bool IsTemplate,
    string? Of,
    IReadOnlyList<ThingParam> Params,
    IReadOnlyList<ThingInstanceClause> Instances,
    IReadOnlyList<ThingEntityClause> Clauses,
    string Source,
    int Line,
    int Column,
    IReadOnlyList<ThingDisable>? Disables = null)
{
    /// <summary>
    /// The {DISABLE X .Y} references, empty when none - the list the
    /// special form skips rather than emits.
    /// </summary>
    public IReadOnlyList<ThingDisable> Disabled => Disables ?? Array.Empty<ThingDisable>();
    /// <summary>True for a concrete root THING - the recipes that get disassembled.</summary>
    public bool IsRoot => !IsTemplate;
    /// <summary>True for an instance root ({THING Of (args)}) refining a template.</summary>
    public bool IsInstanceRoot => Of != null;
}
/// <summary>
/// The result of parsing one .cxgen file's THING definitions.
/// </summary>
/// <param name="Definitions">THING blocks found, in source order.</param>
/// <param name="Diagnostics">Parse problems, in source order across the file.</param>
public sealed record ThingParseResult(
    IReadOnlyList<ThingDefinition> Definitions,
    IReadOnlyList<ThingDiagnostic> Diagnostics)
{
    /// <summary>True when any diagnostic is an error.</summary>
    public bool HasErrors => Diagnostics.Any(d => d.IsError);
}
