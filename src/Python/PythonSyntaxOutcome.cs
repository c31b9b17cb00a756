namespace TalroTix.Python
{
    /// <summary>
    /// A found-or-not result for a Python syntax check. Kept free of any Python runtime
    /// type so the message/position bookkeeping is testable on its own.
    /// </summary>
    /// <param name="Message">The syntax error message; null when the source parses cleanly.</param>
    /// <param name="Line">1-based line of the fault, or 0 when unknown.</param>
    /// <param name="Column">1-based column of the fault, or 0 when unknown.</param>
    internal readonly record struct PythonSyntaxOutcome(string Message, int Line, int Column);
}
