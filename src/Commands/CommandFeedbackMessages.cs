/*
 * Turns a command's outcome into response pieces: a one-line message, an optional entity name and
 * type, a data node, and a list of structured error details. BuildFromHandlerJson parses the
 * handler's serialized JSON. An array becomes data with a count message. An object is split into
 * promoted domain fields and the remaining data. Anything unparsable falls back to BuildMessage.
 * BuildMessage, ResolveEntityName and ResolveEntityType work from the CommandResult alone. They
 * use per-command lookup tables (GetSuccessVerb, TryGetEntityLabel, GetFailureOperation) and
 * IsCompleteMessage to decide whether handler text is already a finished sentence or just a bare
 * name to wrap. BuildErrors splits handler error strings at a "Suggestions:" block into message,
 * suggestions and line/column, and the class keeps no mutable state beyond one read-only key list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TalroTix.Commands
{
    /// <summary>
    /// Single source of truth for the 'message' property in API responses.
    /// Does NOT modify CommandResult — purely how we present it.
    /// </summary>
    internal static class CommandFeedbackMessages
    {
        /// <summary>
        /// Builds camelCase JSON payload fields from handler <c>JsonSerializer.Serialize</c> output.
        /// Optional domain fields (<c>routeName</c>, <c>route</c>, <c>requestId</c>)
        /// are promoted to the correct response level instead of staying under <c>data</c>.
        /// </summary>
        public static HandlerJsonContext BuildFromHandlerJson(CommandResult result, string commandName, string json)
        {
            // Any exception thrown while parsing or building is caught, so malformed JSON ends in
            // the result-only message at the bottom instead of propagating.
            try
            {
                var root = JsonNode.Parse(json);
                if (root is JsonArray array)
                {
                    // The array is deep-cloned so the returned data node is not still attached to
                    // the parsed root; entity name, type and request id stay unset for arrays.
                    // Example: ListRoutes succeeding with 3 elements gives "Listed 3
                    // connector(s).".
                    return new HandlerJsonContext
                    {
                        Data = array.DeepClone(),
                        Message = BuildArrayDataMessage(commandName, result.Success, array),
                    };
                }

                if (root is JsonObject obj)
                {
                    return BuildFromHandlerObject(result, commandName, obj);
                }
            }
            catch
            {
                // fall through
            }

            // Reached on parse failure and also for roots that are neither array nor object, such
            // as a bare number or the JSON literal null; Data is left unset here.
            return new HandlerJsonContext { Message = BuildMessage(result, commandName) };
        }

        private static HandlerJsonContext BuildFromHandlerObject(
            CommandResult result,
            string commandName,
            JsonObject obj)
        {
            // TryGetStringProperty yields null unless the property is a JSON string, so a numeric
            // requestId or message is dropped here.
            string? handlerMessage = TryGetStringProperty(obj, "message");
            string? requestId = TryGetStringProperty(obj, "requestId");
            string? entityName = ExtractEntityNameFromObject(obj, commandName);
            string? entityType = ResolveEntityTypeForDataCommand(commandName);

            // Data is built from the object minus the promoted keys, while the message and entity
            // name below are read from the full object.
            JsonNode? data = BuildDataFromObject(obj);
            // A non-blank handler "message" wins even when the result failed; it is used
            // untrimmed, and only when it is blank is a message derived from the command name and
            // payload.
            string message = !string.IsNullOrWhiteSpace(handlerMessage)
                ? handlerMessage!
                : BuildObjectDataMessage(commandName, result.Success, obj, data);

            return new HandlerJsonContext
            {
                Data = data,
                Message = message,
                EntityName = entityName,
                EntityType = entityType,
                RequestId = requestId,
            };
        }

        /// <summary>
        /// Keys lifted out of the handler object and never copied into data; BuildDataFromObject
        /// compares them case-insensitively, so "Message" or "ROUTE" is stripped too. Keys such as
        /// "username", "name" or "project" also feed the entity name but stay in data.
        /// </summary>
        private static readonly string[] DomainPromotedKeys =
        {
            "success",
            "message",
            "requestId",
            "route",
            "routeName",
        };

        /// <summary>
        /// Always returns a new object, which is empty when every key was promoted; despite the
        /// nullable return type it never yields null.
        /// </summary>
        private static JsonNode? BuildDataFromObject(JsonObject obj)
        {
            var payload = new JsonObject();
            foreach (var kvp in obj)
            {
                if (DomainPromotedKeys.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The clone is required because a System.Text.Json node can have only one parent,
                // and each value is still attached to obj; JSON null values are copied through as
                // null entries.
                payload[kvp.Key] = kvp.Value?.DeepClone();
            }

            return payload;
        }

        private static string BuildArrayDataMessage(string commandName, bool success, JsonArray array)
        {
            // On failure the array contents are ignored, and commands without a failure operation
            // fall back to "Command failed.".
            if (!success)
            {
                return GetFailureOperation(commandName) ?? "Command failed.";
            }

            // Each listing command has its own wording for the empty case. Example: ListThings
            // with 0 elements gives "No Things defined."; an unlisted command with 2 elements
            // gives "Returned 2 item(s).".
            return commandName switch
            {
                "ListProjects" => array.Count == 0 ? "No projects found." : $"Listed {array.Count} project(s).",
                "ListRoutes" => array.Count == 0 ? "No connectors registered." : $"Listed {array.Count} connector(s).",
                "ListThings" => array.Count == 0 ? "No Things defined." : $"Listed {array.Count} Thing(s).",
                _ => array.Count == 0 ? "No items found." : $"Returned {array.Count} item(s).",
            };
        }

        private static string BuildObjectDataMessage(
            string commandName,
            bool success,
            JsonObject obj,
            JsonNode? data)
        {
            // Same failure rule as for arrays; the payload's fields play no part in failure
            // wording.
            if (!success)
            {
                var op = GetFailureOperation(commandName);
                return !string.IsNullOrEmpty(op) ? op : "Command failed.";
            }

            // The "when" guards fall through to later arms when "count" is missing or not readable
            // as an int, ending at the generic text. Example: ListSecrets without "count" gives
            // "Command completed successfully.", and ListUserGroups with count 2 and username "x"
            // gives "Listed 2 group(s) for user 'x'.". ListEnv counts every top-level key of the
            // full handler object, while ListTemplates counts keys of data, which has promoted
            // keys removed.
            return commandName switch
            {
                "ListEnv" => obj.Count == 0 ? "No environment variables found." : $"Listed {obj.Count} environment variable(s).",
                "ListSecrets" when TryGetIntProperty(obj, "count", out int c) => $"Listed {c} secret(s).",
                "ListUserGroups" when TryGetIntProperty(obj, "count", out int g)
                    && TryGetStringProperty(obj, "username") is {} userName and not ""
                        => g == 0 ? $"User '{userName}' has no groups." : $"Listed {g} group(s) for user '{userName}'.",
                "AuditStatus" => "Audit status retrieved.",
                "AuditQuery" when TryGetIntProperty(obj, "count", out int n) => $"Retrieved {n} audit record(s).",
                "DecryptAudit" when TryGetIntProperty(obj, "count", out int n) => $"Decrypted {n} audit record(s).",
                "DiscoverAIProviders" => "AI provider discovery completed.",
                "GetRouteTemplate" => "Connector template retrieved.",
                "ListTemplates" => data is JsonObject catalog && catalog.Count > 0
                    ? $"Listed {catalog.Count} connector template(s)."
                    : "No connector templates found.",
                "ProjectStatus" => "Project status retrieved.",
                "ProjectManifest" => "Project manifest retrieved.",
                _ => "Command completed successfully.",
            };
        }

        /// <summary>
        /// Candidates are tried in a fixed priority, and empty strings are skipped. Example: an
        /// object with both route "a" and username "b" yields "a"; the command-specific keys below
        /// are consulted only when none of the three generic ones is present.
        /// </summary>
        private static string? ExtractEntityNameFromObject(JsonObject obj, string commandName)
        {
            string? routeName = TryGetStringProperty(obj, "routeName");
            if (!string.IsNullOrEmpty(routeName))
            {
                return routeName;
            }

            string? route = TryGetStringProperty(obj, "route");
            if (!string.IsNullOrEmpty(route))
            {
                return route;
            }

            string? username = TryGetStringProperty(obj, "username");
            if (!string.IsNullOrEmpty(username))
            {
                return username;
            }

            // ProjectStatus reads "name", while ProjectManifest, AddProject, LoadProject and
            // ListEntities read "project".
            if (string.Equals(commandName, "ProjectStatus", StringComparison.Ordinal))
            {
                string? status = TryGetStringProperty(obj, "name");
                if (!string.IsNullOrEmpty(status))
                {
                    return status;
                }
            }

            if (string.Equals(commandName, "ProjectManifest", StringComparison.Ordinal))
            {
                string? manifest = TryGetStringProperty(obj, "project");
                if (!string.IsNullOrEmpty(manifest))
                {
                    return manifest;
                }
            }

            if (string.Equals(commandName, "AddProject", StringComparison.Ordinal)
                || string.Equals(commandName, "LoadProject", StringComparison.Ordinal)
                || string.Equals(commandName, "ListEntities", StringComparison.Ordinal))
            {
                string? project = TryGetStringProperty(obj, "project");
                if (!string.IsNullOrEmpty(project))
                {
                    return project;
                }
            }

            return null;
        }

        /// <summary>
        /// Depends only on the command name, so a type can be reported even when no entity name was
        /// found in the payload.
        /// </summary>
        private static string? ResolveEntityTypeForDataCommand(string commandName)
        {
            return commandName switch
            {
                "CheckRouteConnection" => "Route",
                "RouteCertificates" => "Route",
                "GetRouteTemplate" => "Route",
                "ProjectStatus" => "Project",
                "ProjectManifest" => "Project",
                "AddProject" => "Project",
                "LoadProject" => "Project",
                "ListEntities" => "Project",
                "ListUserGroups" => "User",
                _ => null,
            };
        }

        /// <summary>
        /// The indexer gives null for a missing key, and TryGetValue&lt;string&gt; fails for
        /// numbers, booleans and nested nodes, so all of those read as null.
        /// </summary>
        private static string? TryGetStringProperty(JsonObject obj, string name)
        {
            if (obj[name] is JsonValue val && val.TryGetValue<string>(out string? s))
            {
                return s;
            }

            return null;
        }

        /// <summary>
        /// The out value is set to 0 first, so callers see 0 whenever false is returned;
        /// TryGetValue fails when the value cannot be read as an int, e.g. 2.5.
        /// </summary>
        private static bool TryGetIntProperty(JsonObject obj, string name, out int number)
        {
            number = 0;
            if (obj[name] is not JsonValue val)
            {
                return false;
            }

            return val.TryGetValue(out number);
        }

        /// <summary>
        /// Human-readable one-liner for UI toasts. Prefers a complete handler message;
        /// otherwise formats a minimal fallback from <see cref="CommandResult.EntityName"/>.
        /// </summary>
        public static string BuildMessage(CommandResult result, string commandName)
        {
            // A null result short-circuits to the generic failure text; the handler message is
            // trimmed, and null becomes empty so the builders below never see null.
            if (result == null)
                return "Command failed.";

            string handlerMessage = result.Message?.Trim() ?? string.Empty;

            if (result.Success)
                return BuildSuccessMessage(result, commandName, handlerMessage);

            return BuildFailureMessage(result, commandName, handlerMessage);
        }

        /// <summary>
        /// Entity kind for nested <c>data.entityType</c>, or null for non-CRUD commands.
        /// </summary>
        public static string? ResolveEntityType(CommandResult result, string commandName)
        {
            // An explicit EntityType on the result always wins, even for commands that would
            // otherwise report no type.
            if (!string.IsNullOrEmpty(result.EntityType))
                return result.EntityType;

            if (!CommandTargetsNamedEntity(commandName))
                return null;

            // Routes are typed "Route" here, while their message label is "Connector". Example:
            // AddModel gives "Model", RemoveRoute gives "Route".
            return TryGetEntityType(commandName, out string? entityType) ? entityType : null;
        }

        /// <summary>
        /// Primary entity identifier for nested <c>data.entityName</c>, or null when not applicable.
        /// </summary>
        public static string? ResolveEntityName(CommandResult result, string commandName)
        {
            // An explicit EntityName on the result always wins; only without one is the name
            // recovered from the message text.
            if (!string.IsNullOrEmpty(result.EntityName))
                return result.EntityName;

            if (!CommandTargetsNamedEntity(commandName))
                return null;

            // Named-entity handlers often return just the bare name, so the message itself is
            // inspected.
            string? trimmed = result.Message?.Trim();
            if (string.IsNullOrEmpty(trimmed))
                return null;

            // A short single-token, non-sentence message is taken as the name itself. Example:
            // "sensorA" is returned as-is, while "my project" contains a space and goes on to the
            // quoted-name lookups.
            if (!IsCompleteMessage(trimmed)
                && !trimmed.Any(char.IsWhiteSpace))
            {
                return trimmed;
            }

            // Tries the "Label 'name'" prefix first. Example: AddModel with "Model 'm1' added
            // successfully!" yields "m1". Otherwise the first quoted span anywhere in the text is
            // used.
            if (TryGetEntityLabel(commandName, out string? label))
            {
                string? fromLabel = TryExtractQuotedNameAfterLabel(trimmed, label!);
                if (!string.IsNullOrEmpty(fromLabel))
                    return fromLabel;
            }

            return TryExtractFirstQuotedName(trimmed);
        }

        /// <summary>
        /// Commands whose verb is added, removed, run or installed count as targeting one named
        /// entity, plus the listed project, folder and route commands; the "all_removed" and
        /// "changed" verbs are not in the set.
        /// </summary>
        internal static bool CommandTargetsNamedEntity(string commandName)
        {
            string? verb = GetSuccessVerb(commandName);
            if (verb is "added" or "removed" or "run" or "installed")
                return true;

            return string.Equals(commandName, "LoadFolder", StringComparison.Ordinal)
                || string.Equals(commandName, "LoadProject", StringComparison.Ordinal)
                || string.Equals(commandName, "DuplicateProject", StringComparison.Ordinal)
                || string.Equals(commandName, "RemoveProject", StringComparison.Ordinal)
                || string.Equals(commandName, "ProjectCheckout", StringComparison.Ordinal)
                || string.Equals(commandName, "ProjectPull", StringComparison.Ordinal)
                || string.Equals(commandName, "ProjectPush", StringComparison.Ordinal)
                || string.Equals(commandName, "GetProject", StringComparison.Ordinal)
                || string.Equals(commandName, "RemoveRoute", StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks run in order: a complete sentence is kept verbatim. AddProject wraps any
        /// non-empty text. LoadFolder returns the handler text unchanged, skipping the generic
        /// fallback. Then label/verb formatting, then raw text, then the generic success text.
        /// </summary>
        private static string BuildSuccessMessage(CommandResult result, string commandName, string handlerMessage)
        {
            if (IsCompleteMessage(handlerMessage))
                return handlerMessage;

            if (string.Equals(commandName, "AddProject", StringComparison.Ordinal) && !string.IsNullOrEmpty(handlerMessage))
                return $"Project '{handlerMessage}' added successfully!";

            if (string.Equals(commandName, "LoadFolder", StringComparison.Ordinal))
                return handlerMessage;

            // The handler text is treated as the entity name. Example: AddRule with "r1" gives
            // "Rule 'r1' added successfully!".
            if (TryFormatSuccess(commandName, handlerMessage, out string? formatted))
                return formatted!;

            if (!string.IsNullOrEmpty(handlerMessage))
                return handlerMessage;

            return "Command completed successfully.";
        }

        private static string BuildFailureMessage(CommandResult result, string commandName, string handlerMessage)
        {
            // A complete handler sentence is returned verbatim even when Errors are present.
            if (!string.IsNullOrEmpty(handlerMessage) && IsCompleteMessage(handlerMessage))
                return handlerMessage;

            // Errors take precedence over a short handler message, and only the first error shapes
            // the one-liner; BuildErrors reports all entries.
            if (result.Errors != null && result.Errors.Count > 0)
            {
                string raw = result.Errors[0];
                // Example: AddModel with error "Parsing error: bad token\n\nLine 3 ..." cuts at
                // the blank line, strips the prefix to "bad token", and returns "Failed to add
                // Model: bad token".
                string primary = ExtractPrimaryError(raw);
                string? op = GetFailureOperation(commandName);

                // Handler already provided an operation-prefixed message — don't double-stamp.
                if (!string.IsNullOrEmpty(op) && !primary.StartsWith(op, StringComparison.OrdinalIgnoreCase))
                    return $"{op}: {primary}";

                return primary;
            }

            // Without errors, short handler text gets the operation prefix. Example: RemoveRule
            // with "r1 is locked" gives "Failed to remove rule. r1 is locked.". Commands without
            // an operation return the text unchanged.
            if (!string.IsNullOrEmpty(handlerMessage))
            {
                if (TryFormatFailure(commandName, handlerMessage, out string? formatted))
                    return formatted!;

                return handlerMessage;
            }

            // With neither errors nor a message, the operation becomes a full sentence, e.g.
            // "Failed to load project.", or the generic text for unlisted commands.
            string? failOp = GetFailureOperation(commandName);
            return !string.IsNullOrEmpty(failOp) ? $"{failOp}." : "Command failed.";
        }

        /// <summary>
        /// Structured validation details for failed command responses. Returns <c>null</c> on success
        /// or when there is nothing to report.
        ///
        /// The handler already builds rich error strings with an embedded suggestions block (see
        /// <see cref="ProjectParseExceptionFormatter"/> and <see cref="ProjectLoadFailureFormatter"/>);
        /// this parser splits that into the stable JSON contract the front end consumes.
        /// </summary>
        public static List<CommandResponseErrorDetail>? BuildErrors(CommandResult result)
        {
            // A successful result yields null even if its Errors list has entries.
            if (result == null || result.Success)
                return null;

            if (result.Errors != null && result.Errors.Count > 0)
            {
                var list = new List<CommandResponseErrorDetail>(result.Errors.Count);
                // Only the first entry receives line, column and source context, because the
                // result carries a single ErrorLine, ErrorColumn and SourceLines set for the whole
                // command.
                for (int i = 0; i < result.Errors.Count; i++)
                {
                    list.Add(ParseErrorEntry(result.Errors[i], result, includeParseContext: i == 0));
                }

                return list;
            }

            // Without errors, the trimmed message becomes a single detail; it is not run through
            // ExtractPrimaryError, so multi-line text is kept whole.
            if (string.IsNullOrWhiteSpace(result.Message))
                return null;

            return new List<CommandResponseErrorDetail>
            {
                new CommandResponseErrorDetail { Message = result.Message!.Trim() }
            };
        }

        private static CommandResponseErrorDetail ParseErrorEntry(string raw, CommandResult result, bool includeParseContext)
        {
            // A count of 2 splits only at the first marker, so any later occurrence stays inside
            // the suggestions text; sections[0] always exists, holding the whole string when no
            // marker is present.
            string[] sections = raw.Split(new[] { "\n\nSuggestions:\n" }, 2, System.StringSplitOptions.None);

            // Example: "Parsing error: x\n\nLine 4 ..." becomes "x".
            string message = ExtractPrimaryError(sections[0]);
            int tailStart = message.IndexOf("\n\nLine ", System.StringComparison.Ordinal);
            if (tailStart > 0)
            {
                message = message.Substring(0, tailStart).Trim();
            }

            List<string>? suggestions = null;
            if (sections.Length > 1)
            {
                // Each non-blank line of the suggestions block becomes one trimmed entry; a block
                // with no such lines yields null rather than an empty list.
                suggestions = sections[1]
                    .Split('\n')
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                if (suggestions.Count == 0)
                {
                    suggestions = null;
                }
            }

            int? line = null;
            int? column = null;
            Dictionary<int, string>? sourceLines = null;

            if (includeParseContext)
            {
                // The line is taken as the result holds it, while a column of 0 or below becomes
                // null and an empty SourceLines dictionary becomes null.
                line = result.ErrorLine;
                column = result.ErrorColumn > 0 ? result.ErrorColumn : (int?)null;
                sourceLines = result.SourceLines != null && result.SourceLines.Count > 0
                    ? result.SourceLines
                    : null;

                // Only when the result carries no line is the raw text, including any suggestions
                // block, searched for a position.
                if (line == null)
                {
                    TryExtractLineColumnFromMessage(raw, ref line, ref column);
                }
            }

            return new CommandResponseErrorDetail
            {
                Message = message,
                Line = line,
                Column = column,
                SourceLines = sourceLines,
                Suggestions = suggestions
            };
        }

        private static void TryExtractLineColumnFromMessage(string raw, ref int? line, ref int? column)
        {
            Match match = Regex.Match(raw, @"at line (\d+), column (\d+)");
            if (!match.Success)
                return;

            line = int.Parse(match.Groups[1].Value);
            column = int.Parse(match.Groups[2].Value);
        }

        /// <summary>
        /// Keeps only the first paragraph, drops a leading "Parsing error: " prefix in any case,
        /// and trims. Example: "Parsing error: bad token\n\nSuggestions:\n..." gives "bad token". A
        /// string that starts with a blank line is not cut, because the index must be above 0.
        /// </summary>
        internal static string ExtractPrimaryError(string error)
        {
            if (string.IsNullOrEmpty(error))
                return string.Empty;

            string message = error;
            int suggestionsIndex = message.IndexOf("\n\n", StringComparison.Ordinal);
            if (suggestionsIndex > 0)
            {
                message = message.Substring(0, suggestionsIndex);
            }

            if (message.StartsWith("Parsing error: ", StringComparison.OrdinalIgnoreCase))
            {
                message = message.Substring("Parsing error: ".Length);
            }

            int lineTailIndex = message.IndexOf("\n\nLine ", StringComparison.Ordinal);
            if (lineTailIndex > 0)
            {
                message = message.Substring(0, lineTailIndex);
            }

            return message.Trim();
        }

        /// <summary>
        /// Decides whether handler text is already a finished sentence rather than a bare name. Any
        /// multi-line text counts, as do the listed phrases, all matched case-insensitively.
        /// Example: "Rule 'r1' added successfully!" is complete via " successfully", while
        /// "sensorA" is not.
        /// </summary>
        internal static bool IsCompleteMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            if (message.Contains('\n') || message.Contains('\r'))
                return true;

            return message.IndexOf(" successfully", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf(" failed", StringComparison.OrdinalIgnoreCase) >= 0
                || message.StartsWith("Failed ", StringComparison.OrdinalIgnoreCase)
                || message.StartsWith("Error", StringComparison.OrdinalIgnoreCase)
                || message.StartsWith("Permission", StringComparison.OrdinalIgnoreCase)
                || message.StartsWith("An unexpected", StringComparison.OrdinalIgnoreCase)
                || message.StartsWith("Tier ", StringComparison.OrdinalIgnoreCase)
                || message.StartsWith("Command blocked", StringComparison.OrdinalIgnoreCase)
                || message.StartsWith("Registered Connectors", StringComparison.OrdinalIgnoreCase)
                || message.StartsWith("No connectors", StringComparison.OrdinalIgnoreCase)
                || message.StartsWith("No ", StringComparison.OrdinalIgnoreCase)
                || message.Contains(" not found", StringComparison.OrdinalIgnoreCase)
                || message.Contains("cannot be", StringComparison.OrdinalIgnoreCase)
                || message.Contains("exceeded", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the text between the first two single quotes. Example: "Model 'm1' added" gives
        /// "m1". A lone quote gives null, and "''" gives an empty string.
        /// </summary>
        internal static string? TryExtractFirstQuotedName(string message)
        {
            if (string.IsNullOrEmpty(message))
                return null;

            int start = message.IndexOf('\'');
            if (start < 0)
                return null;

            int end = message.IndexOf('\'', start + 1);
            if (end <= start)
                return null;

            return message.Substring(start + 1, end - start - 1);
        }

        /// <summary>
        /// The message must start with the label followed by " '", case-insensitively. Unlike
        /// TryExtractFirstQuotedName, an empty quoted span such as "Model ''" gives null, because
        /// end must be past start.
        /// </summary>
        private static string? TryExtractQuotedNameAfterLabel(string message, string label)
        {
            if (string.IsNullOrEmpty(message) || string.IsNullOrEmpty(label))
                return null;

            string prefix = label + " '";
            if (!message.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return null;

            int start = prefix.Length;
            int end = message.IndexOf('\'', start);
            if (end <= start)
                return null;

            return message.Substring(start, end - start);
        }

        /// <summary>
        /// The handler text is used as the entity name. Formatting happens only when the command
        /// has both a label and a verb, so a command missing from either table returns false and
        /// the caller falls back to the raw text.
        /// </summary>
        private static bool TryFormatSuccess(string commandName, string entityName, out string? message)
        {
            message = null;
            if (string.IsNullOrEmpty(entityName))
                return false;

            if (!TryGetEntityLabel(commandName, out string? label))
                return false;

            string? verb = GetSuccessVerb(commandName);
            if (verb == null)
                return false;

            message = verb switch
            {
                "added" => $"{label} '{entityName}' added successfully!",
                "removed" => $"{label} '{entityName}' removed successfully!",
                "run" => $"{label} '{entityName}' run successfully!",
                "installed" => $"{label} '{entityName}' installed successfully!",
                "changed" => $"{label} changed successfully!",
                "all_removed" => $"All {label!.ToLowerInvariant()}s removed successfully!",
                _ => $"{label} '{entityName}' {verb} successfully!"
            };

            return true;
        }

        /// <summary>
        /// Maps a command to the verb used in success text; CommandTargetsNamedEntity also relies
        /// on this table, so adding a command here can change whether an entity name is resolved
        /// for it.
        /// </summary>
        private static string? GetSuccessVerb(string commandName)
        {
            return commandName switch
            {
                "AddRoute" or "AddModel" or "AddPanel" or "AddTheme"
                    or "AddThing" or "AddRule" or "AddVisu" or "AddAction"
                    or "AddPython" or "AddProject" => "added",

                "RemoveRule" or "RemoveRoute" or "RemoveModel"
                    or "RemovePanel" or "RemoveTheme" or "RemoveThing"
                    or "RemoveAction" or "RemovePythonCode" or "RemoveProject" => "removed",

                "RunAction" => "run",
                "InstallPythonPackage" => "installed",

                "RemoveAllActions" or "RemoveAllRoutes" or "RemoveAllModels"
                    or "RemoveAllThemes" or "RemoveAllPythonScripts" or "RemoveAllProjectRules" => "all_removed",

                "ActionTrace" or "LotDiagnostic" => "changed",

                _ => null
            };
        }

        /// <summary>
        /// Routes get the type "Route" for data.entityType while their user-facing label stays
        /// "Connector"; every other command reuses its label as the type.
        /// </summary>
        private static bool TryGetEntityType(string commandName, out string? entityType)
        {
            if (commandName is "AddRoute" or "RemoveRoute")
            {
                entityType = "Route";
                return true;
            }

            return TryGetEntityLabel(commandName, out entityType);
        }

        /// <summary>
        /// A shared label table drives the "Label 'name'" prefix in ResolveEntityName, the success
        /// wording, and the entity type. Commands outside it yield null and false.
        /// </summary>
        private static bool TryGetEntityLabel(string commandName, out string? label)
        {
            label = commandName switch
            {
                "AddRoute" or "RemoveRoute" => "Connector",
                "AddModel" or "RemoveModel" => "Model",
                "AddRule" or "RemoveRule" => "Rule",
                "AddAction" or "RunAction" or "RemoveAction" => "Action",
                "AddPython" or "RemovePythonCode" => "Python script",
                "InstallPythonPackage" => "Python package",
                "AddPanel" or "RemovePanel" or "AddVisuFile" or "UpdateVisuState" => "Panel",
                "AddTheme" or "RemoveTheme" => "Theme",
                "AddThing" or "RemoveThing" => "Thing",
                "LoadProject" or "ProjectPull" or "ProjectPush" or "AddProject" or "GetProject"
                    or "DuplicateProject" or "ProjectCheckout" or "RemoveProject" => "Project",
                "LoadFolder" => "Folder",
                _ => null
            };

            return label != null;
        }

        /// <summary>
        /// Joins operation and handler text with ". " and appends a final period only when missing.
        /// Example: "done." stays as-is, while "done!" ends up as "done!.".
        /// </summary>
        private static bool TryFormatFailure(string commandName, string handlerMessage, out string? message)
        {
            string? op = GetFailureOperation(commandName);
            if (string.IsNullOrEmpty(op))
            {
                message = null;
                return false;
            }

            message = $"{op}. {handlerMessage}".TrimEnd();
            if (!message.EndsWith('.'))
                message += ".";

            return true;
        }

        /// <summary>
        /// Gives the failure prefix per command. It is used with ": " before the first error, with
        /// ". " before handler text, alone with a period, and verbatim for failed JSON payloads;
        /// the casing of each entry is kept as written.
        /// </summary>
        private static string? GetFailureOperation(string commandName)
        {
            return commandName switch
            {
                "AddRoute" => "Failed to add Connector",
                "AddModel" => "Failed to add Model",
                "AddRule" => "Failed to add Rule",
                "AddAction" => "Failed to add Action",
                "AddPython" => "Failed to add Python script",
                "RunAction" => "Failed to run Action",
                "LoadProject" => "Failed to load project",
                "AddProject" => "Failed to add project",
                "AddThing" => "Failed to add Thing",
                "RemoveRoute" => "Failed to remove connector",
                "RemoveModel" => "Failed to remove model",
                "RemoveRule" => "Failed to remove rule",
                "RemoveAction" => "Failed to remove action",
                "RemoveThing" => "Failed to remove Thing",
                "RemovePythonCode" => "Failed to remove Python script",
                "RemoveProject" => "Failed to remove project",
                "RemoveAllRoutes" => "Failed to remove all connectors",
                "RemoveAllModels" => "Failed to remove all models",
                "RemoveAllActions" => "Failed to remove all actions",
                "RemoveAllPythonScripts" => "Failed to remove all Python scripts",
                "RemoveAllProjectRules" => "Failed to remove all project rules",
                "RestoreRules" => "Failed to restore seeded rules",
                "ListProjects" => "Failed to list projects",
                "ListRoutes" => "Failed to list connectors",
                "ListThings" => "Failed to list Things",
                "ListUserGroups" => "Failed to list user groups",
                "LoadFolder" => "Failed to load folder",
                _ => null
            };
        }
    }
}
