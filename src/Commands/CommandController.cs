/*
 * Screens and dispatches text commands that arrive over MQTT. ProcessCloudCLICommand is the entry
 * point. It pulls out a request id and command name for the reply, then runs
 * ValidateCommandSecurity. On rejection it replies with an error and stops; otherwise it strips
 * inline comments where that is allowed, removes the request id, splits the text into tokens and
 * hands them to CLICommands.Main. IsCodeCommand is shared by validation and processing and
 * decides, from the first token's registry entry, whether the payload must be kept verbatim.
 * FlagCommandPermission maps a command to one of seven permission types, or to null.
 */
using System;
using System.Collections.Frozen;
using System.Linq;
using System.Text.RegularExpressions;
using TalroTix.Rules;
using TalroTix.Station;
using LogLevel = TalroTix.Station.Logger.Level;
using LogOutcome = TalroTix.Station.Logger.Outcome;

namespace TalroTix.Commands
{
    public static class CommandController
    {
        /// <summary>
        /// Code-delivery commands: script content travels in the payload, so parsing must not
        /// interpret flags/quotes/escapes inside it (redirection, pipes, globs in source code must be preserved).
        /// </summary>
        internal static bool IsCodeCommand(string command)
        {
            // Leading whitespace is trimmed first so it cannot produce an empty first token. The
            // token then ends at the first space, tab, CR or LF, so "  AddPython run.py print(1)"
            // yields "AddPython".
            ReadOnlySpan<char> trimmed = command.AsSpan().TrimStart();
            int split = trimmed.IndexOfAny(" \t\r\n".AsSpan());
            ReadOnlySpan<char> firstTokenSpan = split < 0 ? trimmed : trimmed[..split];
            string firstToken = firstTokenSpan.ToString();

            if (!BrokerCommandRegistry.ByToken.TryGetValue(firstToken, out BrokerCommandDescriptor descriptor))
            {
                // Not a broker command — no recognised script-delivery path, let tokenizer run normally.
                return false;
            }

            // The match uses the descriptor's CommandName rather than the raw token, so any token
            // the registry maps to a listed name counts. AddProject and AddVisuFile qualify only
            // when their payload marker appears anywhere in the command, ignoring case.
            return descriptor.CommandName switch
            {
                "AddProject" => command.Contains("zip64:", StringComparison.OrdinalIgnoreCase),
                "AddVisuFile" => command.Contains("lot64:", StringComparison.OrdinalIgnoreCase),
                _ => CodeCommandNames.Contains(descriptor.CommandName)
            };
        }

        /// <summary>
        /// The ordinal comparer means descriptor names must match these entries exactly, including
        /// case.
        /// </summary>
        private static readonly FrozenSet<string> CodeCommandNames = new[]
        {
            "AddPython",
            "AddAction",
            "AddRoute",
            "AddAgent",
            "AddModel",
            "AddPanel",
            "AddThing",
            "AddSkill",
            "ValidateLot",
            "ValidateNotebook"
        }.ToFrozenSet(StringComparer.Ordinal);

        /// <summary>
        /// Validates a command against common injection patterns, catching security issues early
        /// </summary>
        private static bool ValidateCommandSecurity(string command, out string errorMessage)
        {
            // Stays empty whenever the method returns true.
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(command))
            {
                errorMessage = "Empty command";
                return false;
            }

            // ===== CODE COMMANDS — skip all checks (AddPython, AddAction, AddRoute, AddProject, AddVisuFile) =====
            if (IsCodeCommand(command))
            {
                // Check only for path traversal in script name (first 2 segments)
                string[] firstTwoSegments = command.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                // The split stops at three pieces, so the payload remains in the third piece and
                // is never scanned. "AddPython ../x.py code" gives the prefix "AddPython ../x.py",
                // which the pattern below rejects. With fewer than two segments the whole command
                // is checked.
                string scriptPrefix = firstTwoSegments.Length >= 2
                    ? firstTwoSegments[0] + " " + firstTwoSegments[1]
                    : command;

                // Matches "../", "..\" or "%2e%2e"; IgnoreCase also catches "%2E%2E".
                if (Regex.IsMatch(scriptPrefix, @"\.\./|\.\.\\|%2e%2e", RegexOptions.IgnoreCase))
                {
                    errorMessage = "Path traversal attempt detected in script name";
                    Logger.LogEventAsync(
                        LogLevel.Warning,
                        LogOutcome.Fail,
                        "CommandSecurity",
                        "Path traversal blocked in code command",
                        $"Command prefix: {scriptPrefix}");

                    return false;
                }
                return true; // Skip all other security checks for code commands
            }

            // Glob patterns targeting .lrt files or common paths
            if (Regex.IsMatch(command, @"[/\\*?[\]{}]lrt|lrt[/\\*?[\]{}]|\*\.lrt", RegexOptions.IgnoreCase))
            {
                errorMessage = "Suspicious glob pattern detected in command";
                Logger.LogEventAsync(
                    LogLevel.Warning,
                    LogOutcome.Fail,
                    "CommandSecurity",
                    "Glob injection attempt blocked",
                    $"Command: {LotCommandDispatcher.RedactCommandForLog(command)}");

                return false;
            }

            // Beyond the code-command pattern, this also matches "..\/" and "....//". Every log
            // entry on this path records the redacted command rather than the raw text.
            if (Regex.IsMatch(command, @"\.\./|\.\.\\/|%2e%2e|\.\.\\|\.\.\.\.//", RegexOptions.IgnoreCase))
            {
                errorMessage = "Path traversal attempt detected";
                Logger.LogEventAsync(
                    LogLevel.Warning,
                    LogOutcome.Fail,
                    "CommandSecurity",
                    "Path traversal blocked",
                    $"Command: {LotCommandDispatcher.RedactCommandForLog(command)}");

                return false;
            }

            // 2. Check for command injection patterns (command chaining with ; | && ||)
            //    But allow MQTT topics with + and # wildcards
            if (Regex.IsMatch(command, @";\s*(bash|sh|rm|curl|wget|nc|cat\s+/etc|whoami)", RegexOptions.IgnoreCase))
            {
                // A semicolon, optional whitespace, then a command name is rejected, as in "x; rm
                // -f y". No word boundary follows the name, so any word that starts with one, such
                // as "; shell", is caught too. A semicolon before other text passes.
                errorMessage = "Potential command injection detected";
                Logger.LogEventAsync(
                    LogLevel.Warning,
                    LogOutcome.Fail,
                    "CommandSecurity",
                    "Command injection attempt blocked",
                    $"Command: {LotCommandDispatcher.RedactCommandForLog(command)}");

                return false;
            }

            // Block pipe targeting shell commands
            if (Regex.IsMatch(command, @"\|\s*(bash|sh|curl|wget|cat)", RegexOptions.IgnoreCase))
            {
                // Only a pipe followed by one of these names is blocked. A bare "|" elsewhere in
                // the command passes.
                errorMessage = "Command chaining detected";
                Logger.LogEventAsync(
                    LogLevel.Warning,
                    LogOutcome.Fail,
                    "CommandSecurity",
                    "Command chaining blocked",
                    $"Command: {LotCommandDispatcher.RedactCommandForLog(command)}");

                return false;
            }

            // 4. Check for suspicious command substitution patterns
            if (Regex.IsMatch(command, @"`.*`|\$\(.*\)", RegexOptions.IgnoreCase))
            {
                // "." does not match a newline here, so both backticks or both "$(" and ")" must
                // lie on the same line to be caught.
                errorMessage = "Command substitution detected";
                Logger.LogEventAsync(
                    LogLevel.Warning,
                    LogOutcome.Fail,
                    "CommandSecurity",
                    "Command substitution blocked",
                    $"Command: {LotCommandDispatcher.RedactCommandForLog(command)}");

                return false;
            }

            // Reached only when none of the patterns matched.
            return true;
        }

        /// <summary>
        /// Returns the descriptor's required permission only for commands whose permission is one
        /// of seven listed types. Empty or unregistered commands, flagged commands and any other
        /// permission yield null.
        /// </summary>
        internal static OperationType? FlagCommandPermission(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return null;
            }

            // The request id is removed before parsing, so the lookup below works on the command
            // without it.
            command = CommandResponseFormatter.RemoveRequestIdFromCommand(command);

            string commandName;
            // Markdown-body commands skip tokenizing, and their name is the first
            // whitespace-delimited word. Their bodies are therefore never checked for flags.
            if (MqttCommandParser.StartsWithMarkdownBodyVerb(command))
            {
                string trimmed = command.TrimStart();
                int split = trimmed.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
                commandName = split < 0 ? trimmed : trimmed[..split];
            }
            else
            {
                string[] parsed = MqttCommandParser.SplitMqttCommand(
                    MqttCommandParser.StripInlineComments(command));
                // An empty parse, or any argument after the name that starts with '-', returns
                // null instead of a permission.
                if (parsed.Length == 0 || parsed.Skip(1).Any(a => a.StartsWith('-')))
                {
                    return null;
                }

                commandName = parsed[0];
            }

            if (!BrokerCommandRegistry.ByToken.TryGetValue(commandName, out BrokerCommandDescriptor descriptor))
            {
                return null;
            }

            // Any required permission outside these seven, including one for a registered command,
            // gives null.
            return descriptor.RequiredPermission is OperationType.Connect
                or OperationType.AgentManagementCreation
                or OperationType.AgentManagementRemove
                or OperationType.SkillManagementCreation
                or OperationType.SkillManagementRemove
                or OperationType.MemoryManagement
                or OperationType.AgentRead ? descriptor.RequiredPermission : null;
        }

        /// <summary>
        /// Runs validation before anything else, so a rejected command never reaches comment
        /// stripping, tokenizing or CLICommands.Main.
        /// </summary>
        public static void ProcessCloudCLICommand(
            string command,
            string baseTopic,
            string user,
            string? clientId = null)
        {
            // Both values are taken from the raw command before validation, so even a blocked
            // command's reply carries its request id and name.
            string requestId = CommandResponseFormatter.TryExtractRequestId(command);
            string commandNameForReply = CommandResponseFormatter.TryExtractCommandName(command);

            // Validate command for common security issues before processing
            if (!ValidateCommandSecurity(command, out string? securityError))
            {
                Logger.LogEventAsync(
                    LogLevel.Warning,
                    LogOutcome.Fail,
                    nameof(ProcessCloudCLICommand),
                    $"Malicious command blocked: {securityError}",
                    $"Command: {LotCommandDispatcher.RedactCommandForLog(command)}, User: {user}");

                string securityErrorOutput = CommandResponseFormatter.FormatOutput(
                    $"Command blocked: {securityError}",
                    false,
                    commandNameForReply,
                    requestId);
                // The error reply goes to baseTopic, and the return that follows ends processing
                // without dispatching.
                StationRuntime.SendMqttCommandReply(securityErrorOutput, baseTopic);
                return;
            }

            Logger.LogEventAsync(
                LogLevel.Information,
                LogOutcome.Success,
                nameof(ProcessCloudCLICommand),
                $"Processing MQTT command: {LotCommandDispatcher.RedactCommandForLog(command)}",
                $"Command received via MQTT");

            // json64 payloads carry arbitrary content. Markdown commands keep fenced bodies verbatim too.
            bool isCodeCommand = IsCodeCommand(command) ||
                                 command.Contains("zip64:", StringComparison.OrdinalIgnoreCase) ||
                                 command.Contains("lot64:", StringComparison.OrdinalIgnoreCase);
            // Comments are stripped only when the command is not a code command, has neither a
            // "zip64:" nor a "lot64:" marker and does not start with a markdown-body verb.
            // Otherwise "#" inside a payload or body would be cut away.
            if (!isCodeCommand && !MqttCommandParser.StartsWithMarkdownBodyVerb(command))
            {
                command = MqttCommandParser.StripInlineComments(command);
            }

            // Removed after comment stripping and before splitting, so the request id is not
            // passed to CLICommands.Main as a token.
            command = CommandResponseFormatter.RemoveRequestIdFromCommand(command);

            string[] commands = MqttCommandParser.SplitMqttCommand(command);
            // The request id travels separately alongside the tokens, together with baseTopic,
            // user and clientId.
            CLICommands.Main(commands, baseTopic, user, requestId, clientId);
        }
    }
}
