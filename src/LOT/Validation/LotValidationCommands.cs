using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalroTix.Commands;
using TalroTix.Projects;

namespace TalroTix.LOT.Validation
{
    /// <summary>
    /// The -validateLot and -validateLotnb broker commands.
    ///
    /// Parsing and (for snippets) code generation allocate and can be slow on a large payload, and
    /// every admitted command runs on the caller's thread. So these carry their own size cap and
    /// per-client rate limit, checked before any work is done.
    /// </summary>
    public static class LotValidationCommands
    {
        /// <summary>Refuse absurd payloads before parsing them. Roughly half a megabyte of LoT.</summary>
        public const int MaxPayloadChars = 512 * 1024;

        /// <summary>Validations one client may run per minute. The debouncing editor stays far below this.</summary>
        public const int MaxPerMinute = 30;

        public static CommandResult ValidateLot(string argument)
        {
            return Execute(argument, notebook: false);
        }

        public static CommandResult ValidateNotebook(string argument)
        {
            return Execute(argument, notebook: true);
        }

        private static CommandResult Execute(string argument, bool notebook)
        {
            // Flag parsing comes before the gate, so a malformed argument is rejected without
            // using up rate-limit budget.
            var request = ValidationRequest.Parse(argument);
            if (request.Error != null)
                return new CommandResult { Success = false, Message = request.Error };

            var payload = request.Payload ?? "";
            // The size cap covers the payload only. A --project request has an empty payload and
            // so is limited only by rate.
            if (!LotValidationGate.TryAdmit(CommandCallerContext.ClientId, payload.Length, out var rejection))
                return new CommandResult { Success = false, Message = rejection };

            LotValidationResult result;
            if (!string.IsNullOrEmpty(request.Project))
            {
                // Checked after admission, so a rejected combination still counts against the
                // client's rate.
                if (!notebook)
                    return new CommandResult { Success = false, Message = "--project is only valid with -validateLotnb." };

                result = ValidateProject(request.Project!, includeLive: !request.Isolated);
            }
            else if (notebook)
            {
                result = LotValidator.ValidateNotebook(payload, includeLive: !request.Isolated);
            }
            else
            {
                result = LotValidator.ValidateSnippet(payload, includeLive: !request.Isolated);
            }

            return ToCommand(result);
        }

        /// <summary>
        /// Validate a project exactly as it currently sits on disk, normalized the same way
        /// BrokerInteractionService normalizes a project load: first .lotnb that deserializes
        /// wins, a bad file is an error, and a project with no .lotnb at all is an error rather
        /// than a quiet "valid". Validation is read-only; it never writes back to the project.
        /// </summary>
        private static LotValidationResult ValidateProject(string projectName, bool includeLive)
        {
            // Separators, "." and ".." are refused so the name cannot leave ProjectsRoot through
            // Path.Combine.
            if (projectName is "." or ".." || projectName.IndexOfAny(new[] { '/', '\\' }) >= 0
                || projectName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return new LotValidationResult
                {
                    Valid = false,
                    Errors = 1,
                    Message = "Invalid project name.",
                    Diagnostics =
                    [
                        new LotDiagnostic
                        {
                            Severity = "error",
                            Stage = "notebook",
                            Code = "LOT5001",
                            Message = "Invalid project name.",
                            Line = 1,
                            Column = 1,
                        }
                    ]
                };
            }

            if (string.IsNullOrEmpty(ProjectManager.ProjectsRoot))
            {
                return new LotValidationResult
                {
                    Valid = false,
                    Errors = 1,
                    Message = "Project store is not initialized.",
                    Diagnostics =
                    [
                        new LotDiagnostic
                        {
                            Severity = "error",
                            Stage = "notebook",
                            Code = "LOT5001",
                            Message = "Project store is not initialized.",
                            Line = 1,
                            Column = 1,
                        }
                    ]
                };
            }

            var projectPath = Path.Combine(ProjectManager.ProjectsRoot, projectName);
            if (!Directory.Exists(projectPath))
            {
                return new LotValidationResult
                {
                    Valid = false,
                    Errors = 1,
                    Message = $"Project '{projectName}' was not found.",
                    Diagnostics =
                    [
                        new LotDiagnostic
                        {
                            Severity = "error",
                            Stage = "notebook",
                            Code = "LOT5001",
                            Message = $"Project '{projectName}' was not found.",
                            Line = 1,
                            Column = 1,
                        }
                    ]
                };
            }

            var entities = new List<LotEntity>();
            var fileErrors = new List<string>();

            // Entities from every notebook are validated together, so names in one notebook can
            // resolve against another.
            foreach (var file in LotnbParser.FindLotnbFiles(projectPath))
            {
                var parsed = LotnbParser.ParseFile(file);
                foreach (var error in parsed.Errors)
                    fileErrors.Add($"{Path.GetFileName(file)}: {error}");

                entities.AddRange(parsed.AllEntities());
            }

            var result = LotValidator.ValidateEntities(entities, new LotValidationOptions
            {
                IncludeLive = includeLive,
                Notebook = true,
            });

            return LotValidator.WithNotebookParseErrors(result, fileErrors);
        }

        internal static CommandResult ToCommand(LotValidationResult result)
        {
            var errors = new List<string>();
            var warnings = new List<string>();
            // Severities other than "error" and "warning" go into neither flat list, but they stay
            // in the JSON.
            foreach (var d in result.Diagnostics)
            {
                if (d.Severity == "error")
                    errors.Add(d.Code + ": " + d.Message);
                else if (d.Severity == "warning")
                    warnings.Add(d.Code + ": " + d.Message);
            }

            return new CommandResult
            {
                Success = result.Valid,

                // The full structured output rides in Message as JSON, so a caller that asks for it
                // gets the whole diagnostic document; Errors/Warnings carry the flat summary.
                Message = JsonSerializer.Serialize(result, JsonOptions),
                Errors = errors,
                Warnings = warnings,
            };
        }

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
    }

    /// <summary>
    /// Payload size and per-client rate caps for the two validation commands.
    ///
    /// Keyed by the command caller's identity exactly as LogLevelCommands is, so "my project" is
    /// whoever is allowed to run the command at all. A zero-length or blank client id collapses to
    /// one shared bucket, which is fail-closed.
    /// </summary>
    internal static class LotValidationGate
    {
        /// <summary>
        /// Stale windows are removed only once more than this many clients are tracked, so pruning
        /// does not run on every request.
        /// </summary>
        private const int PruneThreshold = 1024;
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Window> Windows = new();

        public static bool TryAdmit(string? clientId, int payloadChars, out string rejection)
        {
            if (payloadChars > LotValidationCommands.MaxPayloadChars)
            {
                rejection = $"LoT payload exceeds the {LotValidationCommands.MaxPayloadChars} character limit.";
                return false;
            }

            // All callers without an id share the "anonymous" bucket, and so share one limit of 30
            // per minute.
            var key = string.IsNullOrEmpty(clientId) ? "anonymous" : clientId;
            // TickCount64 is monotonic, so changes to the wall clock cannot reset or extend a
            // window.
            var now = Environment.TickCount64;

            // The count is read without a lock. Pruning can run on several threads at once, which
            // is harmless because each window is locked.
            if (Windows.Count > PruneThreshold)
                Prune(now);

            var window = Windows.GetOrAdd(key, _ => new Window());
            // The window is locked so that expiring, checking and adding happen as one step per
            // client.
            lock (window)
            {
                window.Expire(now);
                // Count never goes above MaxPerMinute, so the ring buffer below never overwrites a
                // live timestamp.
                if (window.Count >= LotValidationCommands.MaxPerMinute)
                {
                    rejection = $"LoT validation rate limit exceeded ({LotValidationCommands.MaxPerMinute} per minute for this client).";
                    return false;
                }

                window.Add(now);
            }

            rejection = "";
            return true;
        }

        private static void Prune(long now)
        {
            foreach (var pair in Windows)
            {
                lock (pair.Value)
                {
                    pair.Value.Expire(now);
                    if (pair.Value.Count == 0)
                        Windows.TryRemove(pair);
                }
            }
        }

        private sealed class Window
        {
            private const long WindowMs = 60_000;
            /// <summary>
            /// The ring holds exactly MaxPerMinute timestamps, oldest at _head.
            /// </summary>
            private readonly long[] _times = new long[LotValidationCommands.MaxPerMinute];
            private int _head;
            public int Count { get; private set; }

            public void Expire(long now)
            {
                // Timestamps are added in order, so expiry stops at the first one still inside the
                // last 60 seconds.
                while (Count > 0 && now - _times[_head] >= WindowMs)
                {
                    _head = (_head + 1) % _times.Length;
                    Count--;
                }
            }

            public void Add(long now)
            {
                _times[(_head + Count) % _times.Length] = now;
                Count++;
            }
        }
    }

    internal sealed class ValidationRequest
    {
        public bool Isolated { get; init; }
        public string? Project { get; init; }
        public string? Payload { get; init; }
        public string? Error { get; init; }

        /// <summary>
        /// Leading "--isolated" and "--project NAME" flags, case-insensitive. Isolated forbids
        /// connection, action and model reference checks the caller could not satisfy with unsaved
        /// or partial content. Project validates notebooks already loaded under that project (the
        /// editor save/preview flow) instead of a caller-supplied payload, so it cannot be combined
        /// with one. Any other leading token is the payload itself, starting either right away (one
        /// line of LoT) or on the next line. Mirrors LogLevelCommands.TrySetLogLevel's
        /// parse-in-command style.
        /// </summary>
        public static ValidationRequest Parse(string? argument)
        {
            var rest = (argument ?? "").Trim();
            var isolated = false;
            string? project = null;

            while (rest.Length > 0)
            {
                // This is a prefix match, so a payload starting with "--isolatedX" loses its first
                // ten characters.
                if (rest.StartsWith("--isolated", StringComparison.OrdinalIgnoreCase))
                {
                    isolated = true;
                    rest = rest["--isolated".Length..].TrimStart();
                    continue;
                }

                if (rest.StartsWith("--project", StringComparison.OrdinalIgnoreCase))
                {
                    var after = rest["--project".Length..].TrimStart();
                    if (after.Length == 0)
                        return new ValidationRequest { Error = "--project requires a project name." };

                    // The project name runs up to the first whitespace. Everything after it must
                    // be empty, which is checked below.
                    var name = 0;
                    while (name < after.Length && !char.IsWhiteSpace(after[name]))
                        name++;

                    project = after[..name];
                    rest = after[name..].TrimStart();
                    continue;
                }

                // The first token that is not a flag begins the payload. Flags may come in any
                // order and may repeat, and a repeated --project keeps the last name.
                break;
            }

            if (project != null && rest.Length > 0)
                return new ValidationRequest { Error = "--project validates the notebooks already loaded for that project. Do not also pass notebook JSON." };

            return new ValidationRequest { Isolated = isolated, Project = project, Payload = rest };
        }
    }
}
