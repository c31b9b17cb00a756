namespace TalroTix.LOT.Validation
{
    /// <summary>
    /// Thrown when a LoT tree cannot be turned into a program because it is incomplete, ambiguous,
    /// or names something that does not exist.
    ///
    /// The parser and the generators used to throw plain InvalidProgramException for all of these,
    /// so "this line has no terminator" and "this line has no source" were indistinguishable, and
    /// neither came with a position the editor could use.
    ///
    /// Code numbering:
    ///   LOT1001 - the requested provider type or operation is not supported
    ///   LOT2xxx - name and reference resolution (non-zero, per the error-handling contract)
    /// </summary>
    public sealed class LotSyntaxException : System.Exception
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

        /// <summary>1-based line within the LoT source being handled.</summary>
        public int Line { get; }

        /// <summary>1-based column, or 0 when only a line is known.</summary>
        public int Column { get; }

        public int EndColumn { get; }

        /// <summary>The LoT/DSL text of the offending line.</summary>
        public string SourceLine { get; }

        public LotDiagnostic ToDiagnostic(string? entityType, string? entityName)
        {
            return new LotDiagnostic
            {
                Severity = "error",
                Stage = Code?.StartsWith("LOT2", System.StringComparison.Ordinal) == true ? "resolve" : "syntax",
                Code = string.IsNullOrEmpty(Code) ? "LOT1001" : Code!,
                Message = Message,
                EntityType = entityType,
                EntityName = string.IsNullOrEmpty(entityName) ? null : entityName,
                Line = Line < 1 ? 1 : Line,
                Column = Column < 1 ? 1 : Column,
                EndLine = Line < 1 ? 1 : Line,
                EndColumn = EndColumn > 0 ? EndColumn : null,
                Source = string.IsNullOrEmpty(SourceLine) ? null : SourceLine,
            };
        }

        /// <summary>
        /// Copy the position onto a CommandResult when the exception is the kind carrying one, so the
        /// ERROR_BLOCK written into the notebook cell points at the real line instead of at nothing.
        /// </summary>
        public static void Apply(TalroTix.Commands.CommandResult result, System.Exception ex)
        {
            // A line of 0 means no position, so the result is left untouched and keeps any earlier
            // position.
            if (ex is LotSyntaxException diagnostic && diagnostic.Line > 0)
            {
                result.ErrorLine = diagnostic.Line;
                result.ErrorColumn = diagnostic.Column;
            }
        }
    }
}
