/*
 * Carries a diagnostic code and source span for a failed parse or resolve. It can turn these into
 * a LotDiagnostic or copy the position onto a command result.
 */
namespace TalroTix.LOT.Validation;

/// <summary>Hard parse/resolve failure with source position (replaces silent -1 generates).</summary>
public sealed class LotSyntaxException : Exception
{
    public LotSyntaxException(string code, string message, int line, int column, int endColumn, string source)
        : base(message)
    {
        Code = code;
        Line = line;
        Column = column;
        EndColumn = endColumn;
        SourceLine = source;
    }

    public string Code { get; }
    public int Line { get; }
    public int Column { get; }
    public int EndColumn { get; }
    public string SourceLine { get; }

    /// <summary>
    /// Codes starting with LOT2 map to the "resolve" stage and all others to "syntax", and an empty
    /// code becomes LOT1001. Line and column are clamped to 1, EndLine repeats the start line, and
    /// a non-positive EndColumn, empty name or empty source becomes null.
    /// </summary>
    public LotDiagnostic ToDiagnostic(string entityType, string entityName) =>
        new()
        {
            Severity = "error",
            Stage = Code?.StartsWith("LOT2", StringComparison.Ordinal) == true ? "resolve" : "syntax",
            Code = string.IsNullOrEmpty(Code) ? "LOT1001" : Code,
            Message = Message,
            EntityType = entityType,
            EntityName = string.IsNullOrEmpty(entityName) ? null : entityName,
            Line = Line < 1 ? 1 : Line,
            Column = Column < 1 ? 1 : Column,
            EndLine = Line < 1 ? 1 : Line,
            EndColumn = EndColumn > 0 ? EndColumn : null,
            Source = string.IsNullOrEmpty(SourceLine) ? null : SourceLine
        };

    /// <summary>
    /// Only a LotSyntaxException with a positive line updates the result. Any other exception
    /// leaves ErrorLine and ErrorColumn unchanged.
    /// </summary>
    public static void Apply(TalroTix.Commands.CommandResult result, Exception ex)
    {
        if (ex is LotSyntaxException lex && lex.Line > 0)
        {
            result.ErrorLine = lex.Line;
            result.ErrorColumn = lex.Column;
        }
    }
}
