/*
 * Turns the raw arguments of the thing command into calls on the manager and wraps each outcome in
 * a CommandResult. Adding takes an optional leading dry-run flag, and removing unquotes the name.
 * Both pass along the requesting user, the client id and the surface, which is MCP when an MCP
 * caller context is present and CLI otherwise. Manager is a settable factory that is invoked on
 * every call, so replacing it takes effect on the next command.
 */
using System.Text.Json;
using TalroTix.Capabilities;
using TalroTix.Commands;
using TalroTix.MCP;

namespace TalroTix.Things;

/// <summary>
/// The <c>thing</c> command noun's argument surface. Handlers take one raw argument, and a
/// quoted name is unquoted before it reaches the manager.
///
/// The whole <see cref="ThingOperationResult"/> is the message payload, so a caller reads
/// one JSON object in either reply and branches on <c>Success</c>.
/// </summary>
public static class ThingCommands
{
    /// <summary>
    /// These are matched case-insensitively, and only as the first word of the argument.
    /// </summary>
    private static readonly string[] DryRunFlags = ["--dryRun", "--dry-run"];

    /// <summary>The manager the handlers delegate to.</summary>
    internal static Func<ThingManager> Manager { get; set; } = () => ThingManager.Shared;

    public static CommandResult AddThing(string argument)
    {
        // For example, "--dry-run THING x" yields dryRun true and payload "THING x". Without a
        // flag, the payload is the argument with its leading whitespace removed.
        var dryRun = TryStripDryRun(argument, out var payload);
        return ToCommandResult(Manager().AddThings(payload,
            LotCommandDispatcher.CurrentRequestingUser,
            CommandCallerContext.ClientId,
            CurrentSurface(),
            dryRun));
    }

    public static CommandResult RemoveThing(string name)
        => ToCommandResult(Manager().RemoveThing(Unquote(name),
            LotCommandDispatcher.CurrentRequestingUser,
            CommandCallerContext.ClientId,
            CurrentSurface()));

    public static CommandResult ListThings()
    {
        var listing = Manager().ListThings();
        if (!listing.Success)
        {
            const string unavailable = "Thing operations are unavailable.";
            // A failed listing with no error text of its own reports the fixed message in both
            // Message and Errors.
            return new CommandResult { Success = false, Message = listing.Error ?? unavailable, Errors = [listing.Error ?? unavailable] };
        }

        return new CommandResult { Success = true, Message = JsonSerializer.Serialize(listing.Things) };
    }

    /// <summary>
    /// Whether <paramref name="argument"/> asks for a preview rather than for an application.
    /// </summary>
    public static bool IsDryRun(string argument)
        => TryStripDryRun(argument, out _);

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
            // A failed operation that carries no error diagnostics still reports one error, its
            // own message, so Errors is never empty on failure.
            if (result.Errors.Count == 0)
                result.Errors.Add(operation.Message);
        }

        return result;
    }

    private static string Describe(ThingDiagnosticInfo diagnostic)
    {
        var location = new List<string>(3);
        if (!string.IsNullOrEmpty(diagnostic.Chain)) location.Add("instance " + diagnostic.Chain);
        else if (!string.IsNullOrEmpty(diagnostic.Thing)) location.Add("THING " + diagnostic.Thing);
        if (!string.IsNullOrEmpty(diagnostic.Clause)) location.Add("clause " + diagnostic.Clause);
        if (diagnostic.Line > 0) location.Add($"line {diagnostic.Line}");
        return location.Count > 0 ? string.Join(", ", location) + ": " + diagnostic.Message : diagnostic.Message;
    }

    private static CommandSurfaces CurrentSurface()
        => McpCallerContext.Current is not null
            ? CommandSurfaces.Mcp
            : CommandSurfaces.Cli;

    private static bool TryStripDryRun(string? argument, out string payload)
    {
        var text = (argument ?? string.Empty).TrimStart();
        foreach (var flag in DryRunFlags)
        {
            // The flag must end the text or be followed by whitespace, so "--dryRunX" does not
            // count as a flag.
            if (text.StartsWith(flag, StringComparison.OrdinalIgnoreCase)
                && (text.Length == flag.Length || char.IsWhiteSpace(text[flag.Length])))
            {
                payload = text[flag.Length..].TrimStart();
                return true;
            }
        }

        payload = text;
        return false;
    }

    private static string Unquote(string? name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        // Only a matching pair of outer quotes is stripped. A lone quote character is shorter than
        // two characters, so it is returned unchanged.
        return trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"'
            ? trimmed[1..^1].Trim()
            : trimmed;
    }
}
