using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TalroTix.Commands;

/// <summary>
/// Builds the JSON reply envelope of a command (success, command, message, requestId, data, errors,
/// warnings) and reads the request id and command token out of a raw command line.
/// The message text comes from <see cref="CommandFeedbackMessages"/>.
/// </summary>
public static class CommandResponseFormatter
{
    /// <summary>"-requestId &lt;id&gt;" or "--request-id &lt;id&gt;", the id bare or in double quotes.</summary>
    private static readonly Regex RequestIdOption = new Regex(
        @"(?:^|\s+)(?:-requestId|--request-id)\s+(?:""(?<id>[^""]*)""|(?<id>\S+))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly JsonSerializerOptions EnvelopeOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    /// <summary>The envelope for a plain reply text.</summary>
    public static string FormatOutput(string? message, bool success, string? commandName = null, string? requestId = null)
        => ToEnvelope(new CommandResult { Success = success, Message = message }, commandName, requestId);

    /// <summary>The envelope for a handler's result.</summary>
    public static string ToEnvelope(CommandResult? result, string? commandName, string? requestId)
    {
        result ??= new CommandResult { Success = false };
        string? command = ResolveEnvelopeCommandName(commandName);
        string name = command ?? string.Empty;

        string message;
        JsonNode? data = result.Data?.DeepClone();
        string? entityType;
        string? entityName;
        string? raw = result.Message?.Trim();
        if (!string.IsNullOrEmpty(raw) && (raw[0] == '{' || raw[0] == '['))
        {
            // Handler output in JSON: its fields become data, its message (if any) the message.
            HandlerJsonContext context = CommandFeedbackMessages.BuildFromHandlerJson(result, name, raw);
            message = context.Message ?? CommandFeedbackMessages.BuildMessage(result, name);
            data = context.Data ?? data;
            entityType = context.EntityType ?? CommandFeedbackMessages.ResolveEntityType(result, name);
            entityName = context.EntityName ?? result.EntityName;
            requestId ??= context.RequestId;
        }
        else
        {
            message = CommandFeedbackMessages.BuildMessage(result, name);
            entityType = CommandFeedbackMessages.ResolveEntityType(result, name);
            entityName = CommandFeedbackMessages.ResolveEntityName(result, name);
        }

        if (!string.IsNullOrEmpty(entityType) || !string.IsNullOrEmpty(entityName))
        {
            if (data is null)
            {
                data = new JsonObject();
            }

            if (data is JsonObject fields)
            {
                if (!string.IsNullOrEmpty(entityType) && !fields.ContainsKey("entityType"))
                    fields["entityType"] = entityType;
                if (!string.IsNullOrEmpty(entityName) && !fields.ContainsKey("entityName"))
                    fields["entityName"] = entityName;
            }
        }

        List<CommandResponseErrorDetail>? errors = CommandFeedbackMessages.BuildErrors(result);
        if (errors is { Count: > 0 } && !string.IsNullOrEmpty(result.ErrorCode))
        {
            errors[0].Code ??= result.ErrorCode;
        }

        var envelope = new JsonObject
        {
            ["success"] = result.Success,
            ["command"] = command,
            ["message"] = message,
            ["requestId"] = string.IsNullOrEmpty(requestId) ? null : requestId,
            ["errorCode"] = string.IsNullOrEmpty(result.ErrorCode) ? null : result.ErrorCode,
            ["errorData"] = result.ErrorData?.DeepClone(),
            ["data"] = data,
            ["errors"] = errors is null ? null : JsonSerializer.SerializeToNode(errors, EnvelopeOptions),
            ["warnings"] = result.Warnings is { Count: > 0 } ? JsonSerializer.SerializeToNode(result.Warnings, EnvelopeOptions) : null,
            ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        };

        // Unset fields are left out rather than sent as null.
        foreach (string key in new[] { "command", "requestId", "errorCode", "errorData", "data", "errors", "warnings" })
        {
            if (envelope[key] is null)
                envelope.Remove(key);
        }

        return envelope.ToJsonString(EnvelopeOptions);
    }

    /// <summary>The id after -requestId / --request-id in a command line, or null.</summary>
    public static string? TryExtractRequestId(string? command)
    {
        if (string.IsNullOrEmpty(command))
            return null;

        Match match = RequestIdOption.Match(command);
        return match.Success && match.Groups["id"].Value.Length > 0 ? match.Groups["id"].Value : null;
    }

    /// <summary>The command line without its -requestId option and value.</summary>
    public static string RemoveRequestIdFromCommand(string command)
    {
        if (string.IsNullOrEmpty(command))
            return command;

        return RequestIdOption.Replace(command, string.Empty);
    }

    /// <summary>The command token a command line starts with (e.g. -addRoute), or null when it starts with none.</summary>
    public static string? TryExtractCommandName(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return null;

        ReadOnlySpan<char> line = RemoveRequestIdFromCommand(command).AsSpan().TrimStart();
        int end = line.IndexOfAny(" \t\r\n".AsSpan());
        string token = (end < 0 ? line : line[..end]).ToString();
        return token.StartsWith('-') && token.Length > 1 ? token : null;
    }

    /// <summary>The registered command name for a token (-addRoute → AddRoute); other text is returned as it is.</summary>
    public static string? ResolveEnvelopeCommandName(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        return BrokerCommandRegistry.ByToken.TryGetValue(token, out BrokerCommandDescriptor? descriptor)
            ? descriptor.CommandName
            : token;
    }
}
