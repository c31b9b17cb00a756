/*
 * Adapts Thing operations to the broker's LOT action command results. Each command reads the
 * requesting user, the client id and the current surface, calls the manager returned by Manager,
 * and converts what comes back. AddThing first strips a leading dry-run flag from its argument.
 * ToCommandResult puts the whole operation, serialized as JSON, in the message and flattens its
 * diagnostics into readable warning and error strings.
 */
using System.Text.Json;
using TalroTix.Commands;
using TalroTix.MCP;

namespace TalroTix.Things;

/// <summary>Adapts the Thing operation to the broker's LOT action command result.</summary>
public static class ThingCommands
{
    /// <summary>
    /// This factory is invoked on every command rather than cached, so assigning a different one
    /// affects the very next call.
    /// </summary>
    internal static Func<ThingManager> Manager { get; set; } = () => ThingManager.Shared;

    private static readonly string[] DryRunFlags = ["--dryRun", "--dry-run"];

    public static CommandResult AddThing(string argument)
    {
        var dryRun = TryStripDryRun(argument, out var payload);
        return ToCommandResult(Manager().AddThings(
            payload, LotCommandDispatcher.CurrentRequestingUser, CommandCallerContext.ClientId, CurrentSurface(), dryRun));
    }

    public static CommandResult RemoveThing(string name) =>
        ToCommandResult(Manager().RemoveThing(
            Unquote(name), LotCommandDispatcher.CurrentRequestingUser, CommandCallerContext.ClientId, CurrentSurface()));

    public static CommandResult ListThings()
    {
        var result = Manager().ListThings();
        if (!result.Success)
        {
            var message = result.Error ?? "Thing operations are unavailable.";
            // A failed listing still yields a non-empty Errors list, holding the same text as
            // Message.
            return new CommandResult { Success = false, Message = message, Errors = [message] };
        }
        return new CommandResult { Success = true, Message = JsonSerializer.Serialize(result.Things) };
    }

    /// <summary>
    /// Whether an <c>-addThing</c> argument asks for a dry run, as the payload would be passed to
    /// <see cref="AddThing"/>. Shares its flag isolation with that parse, so a flag that does not
    /// stand alone is not taken as the switch.
    /// </summary>
    public static bool IsDryRun(string? argument) => TryStripDryRun(argument, out _);

    internal static CommandResult ToCommandResult(ThingOperationResult operation)
    {
        var result = new CommandResult
        {
            Success = operation.Success,
            Message = JsonSerializer.Serialize(operation),
            EntityType = "Thing",
            EntityName = operation.EntityName ?? string.Empty,
            Warnings = operation.Warnings.Select(Describe).ToList()
        };
        if (!operation.Success)
        {
            result.Errors = operation.Errors.Select(Describe).ToList();
            // A failed operation that carries no error diagnostics still gets exactly one error,
            // its Message, so callers never see a failure with an empty Errors list.
            if (result.Errors.Count == 0) result.Errors.Add(operation.Message);
        }
        return result;
    }

    private static string Describe(ThingDiagnosticInfo diagnostic)
    {
        var parts = new List<string>(3);
        if (!string.IsNullOrEmpty(diagnostic.Chain)) parts.Add($"instance {diagnostic.Chain}");
        else if (!string.IsNullOrEmpty(diagnostic.Thing)) parts.Add($"THING {diagnostic.Thing}");
        if (!string.IsNullOrEmpty(diagnostic.Clause)) parts.Add($"clause {diagnostic.Clause}");
        if (diagnostic.Line > 0) parts.Add($"line {diagnostic.Line}");
        return parts.Count == 0 ? diagnostic.Message : string.Join(", ", parts) + ": " + diagnostic.Message;
    }

    internal static CommandSurfaces CurrentSurface() =>
        McpCallerContext.Current != null ? CommandSurfaces.Mcp : CommandSurfaces.Cli;

    private static bool TryStripDryRun(string? argument, out string payload)
    {
        var rest = (argument ?? string.Empty).TrimStart();
        foreach (var flag in DryRunFlags)
        {
            if (!rest.StartsWith(flag, StringComparison.OrdinalIgnoreCase)) continue;
            // The flag must end the argument or be followed by whitespace, and matching ignores
            // case. So "--DRY-RUN body" yields payload "body", while "--dryRunX body" matches
            // neither flag and passes through as the payload.
            if (rest.Length == flag.Length || char.IsWhiteSpace(rest[flag.Length]))
            {
                payload = rest[flag.Length..].TrimStart();
                return true;
            }
        }
        payload = rest;
        return false;
    }

    private static string Unquote(string? name)
    {
        var value = (name ?? string.Empty).Trim();
        // Only a matching pair of surrounding double quotes is stripped, and the inside is then
        // trimmed. The length check keeps a lone quote character as it is.
        return value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1].Trim() : value;
    }
}
