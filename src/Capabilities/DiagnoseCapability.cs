/*
 * Builds a diagnostic snapshot by running the connection-status broker command, reading action
 * errors and then running the pending-status command. A failure in one step is recorded in a
 * shared error list, and the remaining steps still run. Each payload is parsed as JSON where
 * possible and wrapped by AsObject into a JSON object. Success holds only when no step recorded an
 * error.
 */
using System.Text.Json;

namespace TalroTix.Capabilities;

public sealed class DiagnoseResult
{
    /// <summary>
    /// Property names are snake_case so the serialised output matches the broker-facing field names
    /// rather than the C# names.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public required bool Success { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("connection_status")]
    public object? ConnectionStatus { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("action_errors")]
    public object? ActionErrors { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("pending_status")]
    public object? PendingStatus { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("errors")]
    public IReadOnlyList<string> Errors { get; init; } = [];
}

public sealed class DiagnoseCapability
{
    private readonly IBrokerCommandExecutor _executor;
    private readonly IActionErrorSource _errors;

    public DiagnoseCapability(IBrokerCommandExecutor executor, IActionErrorSource errors)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _errors = errors ?? throw new ArgumentNullException(nameof(errors));
    }

    public DiagnoseResult Execute(string user)
    {
        var errors = new List<string>();

        // The connection and pending commands take no argument, so an empty string is passed.
        var connection = Run("-connectionStatus", "", user, errors);

        object? actionErrors = null;
        try
        {
            // Unlike the per-action lookups in DeployLotCapability, this call passes no action
            // name. A throw is kept as an error message so the pending-status step still runs.
            actionErrors = _errors.GetAllErrors(null);
        }
        catch (Exception ex)
        {
            errors.Add(ex.Message);
        }

        var pending = Run("-getPendingStatus", "", user, errors);

        return new DiagnoseResult
        {
            Success = errors.Count == 0,
            ConnectionStatus = AsObject(connection),
            ActionErrors = AsObject(actionErrors),
            PendingStatus = AsObject(pending),
            Errors = errors,
        };
    }

    // The typed result carrier wraps every passthrough payload in a JSON object envelope — MCP
    // structured tool output must serialise to an object. Objects, arrays and scalars all ride
    // through a `message` member so empty/enabled/message-shaped payloads are distinguishable.
    internal static object AsObject(object? value)
    {
        if (value is null)
            return new Dictionary<string, object?>();

        if (value is JsonElement element)
            return WrapElement(element);

        if (value is string s)
            return WrapString(s);

        try
        {
            // Any other payload is round-tripped through the serialiser. The root is cloned
            // because the document is disposed when this block ends.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(value));
            return WrapElement(doc.RootElement.Clone());
        }
        catch (JsonException)
        {
            // Plain text the broker produced — not turned into an error, just not JSON.
            return WrapString(value.ToString() ?? "");
        }
    }

    /// <summary>
    /// Example: [1,2] becomes {"items":[1,2]}, 5 becomes {"value":5}, "ok" becomes
    /// {"message":"ok"}, true becomes {"value":true}, and JSON null becomes {}.
    /// </summary>
    private static object WrapElement(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.Clone(),
        JsonValueKind.Array => new Dictionary<string, JsonElement> { ["items"] = element.Clone() },
        JsonValueKind.String => WrapString(element.GetString() ?? ""),
        JsonValueKind.Number => new Dictionary<string, JsonElement> { ["value"] = element.Clone() },
        JsonValueKind.True or JsonValueKind.False =>
            new Dictionary<string, bool> { ["value"] = element.GetBoolean() },
        _ => element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null
            ? new Dictionary<string, object?>()
            : WrapString(element.GetRawText()),
    };

    private static Dictionary<string, string> WrapString(string text) =>
        new() { ["message"] = text };

    private object? Run(string token, string argument, string user, List<string> errors)
    {
        var result = _executor.Execute(token, argument, user);
        RecordFailure(result, errors);
        return ParsePayload(result.Message);
    }

    /// <summary>
    /// Appends to the list shared by all steps of one Execute call.
    /// </summary>
    private static void RecordFailure(Commands.CommandResult result, List<string> errors)
    {
        if (result.Success)
            return;

        if (result.Errors is { Count: > 0 })
        {
            foreach (var item in result.Errors)
            {
                if (!string.IsNullOrWhiteSpace(item))
                    errors.Add(item);
            }
        }

        // The message is skipped when Errors already contains it. So Errors ["x"] with Message "x"
        // yields one entry, not two.
        if (!string.IsNullOrWhiteSpace(result.Message) && (result.Errors is null || result.Errors.Count == 0
            || !result.Errors.Contains(result.Message)))
        {
            errors.Add(result.Message);
        }

        // This checks the shared list, not just this result. The placeholder is added only when no
        // step has recorded anything yet.
        if (errors.Count == 0)
            errors.Add("Command failed.");
    }

    /// <summary>
    /// Null or blank text is returned unchanged, and AsObject later turns null into an empty
    /// object. Text that is not JSON comes back as a string, and valid JSON comes back as a cloned
    /// JsonElement that outlives the disposed document.
    /// </summary>
    private static object? ParsePayload(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return message;

        try
        {
            using var doc = JsonDocument.Parse(message);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return message;
        }
    }
}
