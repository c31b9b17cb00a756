/*
 * Carries one broker command's outcome, filled by RunCommand from an executor result or a caught
 * exception.
 */
namespace TalroTix.Agents.ToolSurface;

/// <summary>
/// When RunCommand catches an exception, Warnings is passed as null.
/// </summary>
internal sealed record CommandResultView(
    bool Success,
    string Message,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings);
