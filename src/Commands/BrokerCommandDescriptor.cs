using System;
using System.Collections.Generic;
using System.Text.Json;
using TalroTix.Rules;

namespace TalroTix.Commands;

/// <summary>
/// One broker command as <see cref="BrokerCommandRegistry"/> reads it from an <c>[Option]</c> with a
/// <see cref="BrokerCommandAttribute"/>.
/// </summary>
public sealed record BrokerCommandDescriptor(
    string PrimaryToken,
    IReadOnlyList<string> Tokens,
    string CommandName,
    OperationType RequiredPermission,
    Type Handler,
    string Method,
    CommandSurfaces Surfaces,
    string? ExclusionReason,
    bool MutatesState,
    bool Dispatched,
    string Description)
{
    /// <summary>The generated tool name: the command name in snake_case (AddRoute → add_route).</summary>
    public string ToolName => JsonNamingPolicy.SnakeCaseLower.ConvertName(CommandName);
}
