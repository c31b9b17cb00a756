using System.Text.Json.Nodes;
namespace TalroTix.A2UI;

/// <summary>
/// One violation found in an A2UI message.
/// </summary>
public sealed record A2uiValidationIssue(string Path, string Message);
