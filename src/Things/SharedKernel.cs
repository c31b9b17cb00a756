using System.Collections.Generic;
// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable UnusedMember.Global
// ReSharper disable MemberCanBeMadeStatic.Global
// ReSharper disable UnusedMemberInSuper.Global
namespace TalroTix.Things;

/// <summary>The outcome of a replication operation, with a user-facing message.</summary>
public sealed record ThingReplicationResult(bool Success, string Message)
{
    /// <summary>A successful replication with its message.</summary>
    public static ThingReplicationResult Ok(string message) => new(true, message);
    /// <summary>A failed replication with its message.</summary>
    public static ThingReplicationResult Fail(string message) => new(false, message);
}



/// <summary>A compiler diagnostic for a Thing, located by chain, clause, line and column, with its severity.</summary>
public sealed record ThingDiagnostic(string Thing, string Chain, string Clause,
    int Line, int Column, string Message, ThingDiagnosticSeverity Severity,
    int? EndLine = null, int? EndColumn = null)
{
    /// <summary>True when this diagnostic is an {@code Error}.</summary>
    public bool IsError => Severity == ThingDiagnosticSeverity.Error;
}



/// <summary>
/// One static-chain parameter row from the source grammar.
/// A param without a <see cref="Value"/> is a <b>required</b> config field the operator must supply.
/// </summary>
public sealed record ThingParam(string Name, string? Value, ThingClauseKind? ReferenceKind, int Line, int Column)
{
    /// <summary>True for a parameter with no value (a required, operator-supplied config field).</summary>
    public bool IsRequired => Value == null;

    /// <summary>True for a reference param (declared <c>AS &lt;kind&gt;</c>).</summary>
    public bool IsReference => ReferenceKind != null;
}

/// <summary>A single named argument passed to an instance clause. <see cref="ValueColumn"/> is the 1-based column of the value.</summary>
public sealed record ThingArgument(string Name, string? Value, int Line, int Column, int ValueColumn = 0);


/// <summary>One instance clause — a named use of a template with its arguments.</summary>
public sealed record ThingInstanceClause(string Name, string Template,
    IReadOnlyList<ThingArgument> Arguments, int Line, int Column);




/// <summary>
/// A single static clause's captured body text, the source line it starts
/// on and its column offset.
/// </summary>
public sealed record ThingBodyLine(string Text, int Line, int ColumnOffset);
