using System.Buffers;
using System.Buffers.Text;
using TalroTix.Station;
using System;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Users;
using TalroTix.Rules;
using TalroTix.Projects;
using TalroTix.Models;
using TalroTix.Actions;
using System.Text.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Serilog;
using static TalroTix.Station.Logger;

namespace TalroTix.Commands
{
    public static class CommandController
    {
        // Code-bearing commands: their bodies are source code, so any file
        // extension named in the command (AS file.py) must not be treated as a path op.
        private static readonly FrozenSet<string> CodeCommandNames = new[]
            {
                "AddPython", "AddAction", "AddRoute", "AddAgent", "AddModel",
                "AddPanel", "AddThing", "ValidateLot", "ValidateNotebook"
            }
            .ToFrozenSet(StringComparer.Ordinal);

        internal static bool IsCodeCommand(string command)
        {
            // Only leading whitespace is trimmed before reading the first token; the lookup of
            // that token in ByToken depends on the registry's key comparer.
            var stripped = command.AsSpan().TrimStart();
            var tokenEnd = stripped.IndexOfAny(" \t\r\n");
            var firstTokenSpan = tokenEnd < 0 ? stripped : stripped[..tokenEnd];
            var firstToken = firstTokenSpan.ToString();

            if (!BrokerCommandRegistry.ByToken.TryGetValue(firstToken, out var descriptor))
            {
                return false;
            }

            // AddProject and AddVisuFile count as code commands only when they carry their base64
            // marker. Without it they go through the full shell-pattern screen.
            return descriptor.CommandName switch
            {
                // Project import carries a base64 zip payload, never a runnable path.
                "AddProject" => command.Contains("zip64:", StringComparison.OrdinalIgnoreCase),
                // Visu upload carries base64-encoded source, not a filesystem path.
                "AddVisuFile" => command.Contains("lot64:", StringComparison.OrdinalIgnoreCase),
                _ => CodeCommandNames.Contains(descriptor.CommandName)
            };
        }

        private static bool ValidateCommandSecurity(string command, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(command))
            {
                errorMessage = "Empty command";
                return false;
            }

            // Source-bearing commands carry source code or a payload as the argument, and
            // matching shell metacharacter families against that source would block legitimate
            // code. Only the command name and the first argument are scanned for path traversal.
            if (IsCodeCommand(command))
            {
                // At most 3 pieces: command name, first argument, and the rest untouched. For
                // "AddPython a.py print(1)" the scanned head is "AddPython a.py".
                var head = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                // With fewer than two tokens the whole command is scanned, which for a bare name
                // is just that name.
                var destination = head.Length >= 2 ? head[0] + " " + head[1] : command;

                if (Regex.IsMatch(destination,
                    @"\.\./|\.\.\\|%2e%2e",
                    RegexOptions.IgnoreCase))
                {
                    errorMessage = "Path traversal attempt detected in script name";
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        "CommandSecurity", "Path traversal blocked in code command", $"Command prefix: {destination}");
                    return false;
                }

                // Code commands return here and skip the glob, injection, chaining and
                // substitution checks, because those patterns occur in ordinary source.
                return true;
            }

            // Detect glob/wildcard patterns in file operations (e.g., *.lrt, {a,b}.lrt)
            if (Regex.IsMatch(command, @"[/\\*?[\]{}]lrt|lrt[/\\*?[\]{}]|\*\.lrt", RegexOptions.IgnoreCase))
            {
                errorMessage = "Suspicious glob pattern detected in command";
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "CommandSecurity", "Glob injection attempt blocked", $"Command: {LotCommandDispatcher.RedactCommandForLog(command)}");
                return false;
            }

            // Detect path traversal patterns
            if (Regex.IsMatch(command, @"\.\./|\.\.\\/|%2e%2e|\.\.\\|\.\.\.\.//", RegexOptions.IgnoreCase))
            {
                errorMessage = "Path traversal attempt detected";
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "CommandSecurity", "Path traversal blocked", $"Command: {LotCommandDispatcher.RedactCommandForLog(command)}");
                return false;
            }

            // Detect command injection attempts
            if (Regex.IsMatch(command, @";\s*(bash|sh|rm|curl|wget|nc|cat\s+/etc|whoami)", RegexOptions.IgnoreCase))
            {
                errorMessage = "Potential command injection detected";
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "CommandSecurity", "Command injection attempt blocked", $"Command: {LotCommandDispatcher.RedactCommandForLog(command)}");
                return false;
            }

            // Detect command chaining attempts
            if (Regex.IsMatch(command, @"\|\s*(bash|sh|curl|wget|cat)", RegexOptions.IgnoreCase))
            {
                errorMessage = "Command chaining detected";
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "CommandSecurity", "Command chaining blocked", $"Command: {LotCommandDispatcher.RedactCommandForLog(command)}");
                return false;
            }

            // Detect backticks and command substitution
            if (Regex.IsMatch(command, @"`.*`|\$\(.*\)", RegexOptions.IgnoreCase))
            {
                errorMessage = "Command substitution detected";
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "CommandSecurity", "Command substitution blocked", $"Command: {LotCommandDispatcher.RedactCommandForLog(command)}");
                return false;
            }

            return true;
        }

    public static void ProcessCloudCLICommand(string command, string baseTopic, string user, string? clientId = null)
    {
        // Extract request ID for response correlation
        var requestId = CommandResponseFormatter.TryExtractRequestId(command);
        var commandName = CommandResponseFormatter.TryExtractCommandName(command);
        
        // SECURITY: Validate command for malicious patterns
        if (!ValidateCommandSecurity(command, out var securityError))
        {
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                "ProcessCloudCLICommand", $"Malicious command blocked: {securityError}",
                $"Command: {LotCommandDispatcher.RedactCommandForLog(command)}, User: {user}");
            
            // Send formatted error response
            var errorJson = CommandResponseFormatter.FormatOutput($"Command blocked: {securityError}", false, commandName, requestId);
            StationRuntime.SendMqttCommandReply(errorJson, baseTopic);
            return;
        }

        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
            "ProcessCloudCLICommand", $"Processing MQTT command: {LotCommandDispatcher.RedactCommandForLog(command)}", "Command received via MQTT");

        // Code commands and embedded base64 payloads (ZIP/LOT imports) pass through verbatim;
        // every other command has its inline comments stripped.
        var isEmbeddedPayload = IsCodeCommand(command) ||
                                command.Contains("zip64:", StringComparison.OrdinalIgnoreCase) ||
                                command.Contains("lot64:", StringComparison.OrdinalIgnoreCase);
        if (!isEmbeddedPayload)
        {
            command = MqttCommandParser.StripInlineComments(command);
        }

        // The request id is removed after comment stripping and before splitting, so it never
        // reaches the handler as an argument.
        command = CommandResponseFormatter.RemoveRequestIdFromCommand(command);
        var commandArgs = MqttCommandParser.SplitMqttCommand(command);

        // Pass request context to CLICommands for response formatting
        CLICommands.Main(commandArgs, baseTopic, user, requestId, clientId);
    }
    }

    // ---------------------------------------------------------------
    // CommandSpec — metadata for a single CLI command.
    // ---------------------------------------------------------------

    public class CommandSpec
    {
        public string CommandName { get; set; }
        public string PrimaryToken { get; set; } = string.Empty;
        public Rules.OperationType RequiredPermission { get; set; }
        public string Namespace { get; set; }
        public string HandlerName { get; set; } // Generic handler type name (e.g., "RouteCommands")
        public string MethodName { get; set; }  // Method name within the handler (e.g., "HandleListRoutes")
        /// <summary>
        /// MutatesState drives auto-commit and federation capture; ReadOnly is kept as its inverse
        /// except for node-local commands, where both are false.
        /// </summary>
        public bool MutatesState { get; set; } = true;
        public bool ReadOnly { get; set; }
    }

    public class CommandResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<string> Errors { get; set; }
        public List<string> Warnings { get; set; }

        /// <summary>Entity kind a *successful* mutation changed (python/action/route/agent/...), set by the handler. Null for read-only / no-entity commands.</summary>
        public string EntityType { get; set; }

        /// <summary>Name of the entity the command operated on, set by the handler. The dispatcher writes it back and auto-commits it; an unset/blank entity name is warned about and skipped rather than guessed.</summary>
        public string EntityName { get; set; }

        /// <summary>Source of the entity the command registered in memory. Toggle commands re-stage it on auto-commit; null/blank skips their write-back.</summary>
        public string EntitySource { get; set; }

        /// <summary>Source lines of the command's entity, keyed by line number.</summary>
        public Dictionary<int, string> SourceLines { get; set; }

        // Line, column, an optional stable error code, and an optional structured detail
        // for an error report. All are null for any command that doesn't set them.
        public int? ErrorLine { get; set; }
        public int? ErrorColumn { get; set; }
        public string ErrorCode { get; set; }
        public System.Text.Json.Nodes.JsonObject ErrorData { get; set; }

        public CommandResult()
        {
            Errors = new List<string>();
            Warnings = new List<string>();
        }

        // Failure with a machine-readable error code and an optional structured data payload.
        public CommandResult Fail(string code, string message, System.Text.Json.Nodes.JsonObject data = null)
        {
            Success = false;
            Message = message;
            ErrorCode = code;
            ErrorData = data;
            return this;
        }
    }
}
