namespace TalroTix.Python
{
    /// <summary>
    /// Result of a Python syntax check: an error message (null when the source
    /// compiled) together with the reported line and column.
    /// </summary>
    internal readonly record struct PythonSyntaxOutcome(
        string Message,
        int Line,
        int Column);
}
