/*
 * Builds and caches a case-insensitive map from each CLI-surface command token to a command spec,
 * then runs an incoming command through these stages: lookup, user resolution, the permission
 * check, the owned-child guard, an audit span, the write gate and the handler. After the handler
 * it clears ownership marks, auto-commits to the project when one is active, captures the write
 * for federation and sends an MQTT reply. The map is built lazily under a lock from
 * BrokerCommandRegistry, and two hard-coded token lists override its read-only and mutation flags.
 * Redaction helpers strip credential clauses or whole arguments before arguments and handler
 * messages are logged or audited here. An AsyncLocal slot scopes the requesting user around each
 * handler run, and handlers read it through CurrentRequestingUser.
 */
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
    // ---------------------------------------------------------------
    // LotCommandDispatcher — canonical command registry for all CLI
    // surfaces.
    // ---------------------------------------------------------------

    public static class LotCommandDispatcher
    {
        /// <summary>
        /// Lazily built token-to-spec cache. It stays null until GetCommandSpecs finishes a build,
        /// and it is assigned only after every spec and flag override is in place.
        /// </summary>
        private static Dictionary<string, CommandSpec> _commandSpecs;

        /// <summary>
        /// Lock object that serializes the first build of the spec cache, so concurrent first
        /// callers do not each build their own dictionary.
        /// </summary>
        private static readonly object CommandSpecsGate = new object();
        /// <summary>
        /// Tokens whose specs are forced to read-only after the build. A token that the registry
        /// does not list is skipped silently. Because all aliases of a descriptor share one spec
        /// object, forcing one token also changes its aliases.
        /// </summary>
        private static readonly string[] ReadOnlyCommands =
        {
            // Read-only inspection
            "-listRoutes", "-routeCode", "-checkRouteConnection", "-listTemplates",
            "-connectionStatus", "-routeCertificates", "-discoverAIProviders", "-getPendingStatus",
            "-listThemes",
            "-listPanels", "-panelCode",
            "-listProjects", "-getProject", "-projectStatus", "-projectManifest",
            "-listUserGroups", "-listEnv", "-listSecrets", "-listPythonPackages",
            "-auditStatus", "-auditQuery", "-decryptAudit", "-checkActionUsage",
            "-lotDiagnostic", "-listThings", "-validateLot", "--validate-lot",
            "-validateLotnb", "-validateNotebook", "--validate-notebook"
        };

        /// <summary>
        /// Tokens that change only node-local state. Their specs are set to neither read-only nor
        /// mutating, so DispatchAsync never auto-commits or federates them, even when they succeed.
        /// </summary>
        private static readonly string[] NodeLocalWriteCommands =
        {
            "-loadLicense", "--load-license",       // Reads a local license file and writes the local certificate
            "-activateLicense", "--activate-license", // Node-local licensing client action
            "-refreshLicense", "--refresh-license", // Node-local licensing client action
            "-enroll", "--enroll",                  // Node-local operator onboarding
            "-mqttPacketTrace",                     // Per-link packet tap knob
            "-actionTrace",                         // Node-local action bus observer toggle
            "-runAction",                           // Synchronous action run
            "-brokerCertificates", "--broker-certificates" // Generates node-local certificate bundles
        };

        /// <summary>
        /// Wraps the canonical CommandSpec directory with dispatcher-local routing/safety flags.
        /// New commands must be added to BrokerCommandRegistry, not this method.
        /// </summary>
        public static Dictionary<string, CommandSpec> GetCommandSpecs()
        {
            // Fast path without the lock. The field holds a complete dictionary or null, so a
            // non-null read can be returned as is.
            var current = _commandSpecs;
            if (current != null)
            {
                return current;
            }

            lock (CommandSpecsGate)
            {
                // Read the field again under the lock. Another thread may have finished the build
                // while this one waited, and this read stops the dictionary from being built
                // twice.
                var generatedOrInstalled = _commandSpecs;
                if (generatedOrInstalled != null)
                {
                    return generatedOrInstalled;
                }

                // OrdinalIgnoreCase lets "-LISTROUTES" find the same spec as "-listRoutes" in
                // every lookup that goes through this map.
                var specs = new Dictionary<string, CommandSpec>(StringComparer.OrdinalIgnoreCase);
                foreach (var descriptor in BrokerCommandRegistry.ForSurface(CommandSurfaces.Cli))
                {
                    // ReadOnly starts as the inverse of MutatesState. The two override loops below
                    // can later break that pairing for the listed tokens.
                    var spec = new CommandSpec
                    {
                        PrimaryToken = descriptor.PrimaryToken,
                        CommandName = descriptor.CommandName,
                        RequiredPermission = descriptor.RequiredPermission,
                        Namespace = descriptor.Handler.Namespace,
                        HandlerName = descriptor.Handler.Name,
                        MethodName = descriptor.Method,
                        MutatesState = descriptor.MutatesState,
                        ReadOnly = !descriptor.MutatesState
                    };

                    foreach (var token in descriptor.Tokens)
                    {
                        // Each alias points at the same spec instance. If two descriptors claim
                        // one token, the descriptor enumerated later wins.
                        specs[token] = spec;
                    }
                }

                // Overrides run after every descriptor is mapped, so they take precedence over
                // whatever the registry declared.
                foreach (var commandName in ReadOnlyCommands)
                {
                    if (specs.TryGetValue(commandName, out var spec))
                    {
                        // Force read-only flags by command name.
                        spec.MutatesState = false;
                        spec.ReadOnly = true;
                    }
                }

                foreach (var commandName in NodeLocalWriteCommands)
                {
                    // A token found in both lists ends up with the node-local flags, because this
                    // loop runs second.
                    if (specs.TryGetValue(commandName, out var spec))
                    {
                        // Node-local commands are neither read-only nor state-mutating.
                        spec.MutatesState = false;
                        spec.ReadOnly = false;
                    }
                }

                // Publish the cache only after the overrides are applied, so a lock-free reader
                // never sees a spec with its registry flags.
                _commandSpecs = specs;
                return _commandSpecs;
            }
        }

        /// <summary>Eagerly populates the CommandSpecs cache from the command registry.</summary>
        public static void Initialize()
        {
            // Forces the build at startup, so the first dispatched command does not pay for it.
            _commandSpecs = GetCommandSpecs();
        }

        /// <summary>Runs a replicated write command through its registered spec and handler.</summary>
        public static CommandResult ApplyReplicatedWrite(Clustering.LotWriteCommand command)
        {
            // Build the cache if needed. The TryGetValue below relies on the field being set.
            if (_commandSpecs == null)
            {
                Initialize();
            }

            // A null command and an unknown token both return a failure. For a null command,
            // concatenating null leaves the message as the prefix alone.
            if (command == null || !_commandSpecs.TryGetValue(command.Command, out var spec))
            {
                return new CommandResult { Success = false, Message = "Unknown replicated command: " + command?.Command };
            }

            // This method itself runs no permission check, audit span, ownership cleanup,
            // auto-commit or federation capture. It scopes the command's user and runs only the
            // handler, inside LotWriteSerializer.
            using (UseRequestingUser(command.User))
            {
                return Clustering.Lot.LotWriteSerializer.Run(() =>
                    ExecuteHandlerMethod(command.Command, spec.Namespace, spec.HandlerName, spec.MethodName, command.Argument));
            }
        }

        /// <summary>True when commandName is a registered CLI command (by canonical name or any short-form alias).</summary>
        public static bool IsRegisteredCommand(string commandName)
        {
            // Blank input returns false before the cache is touched.
            if (string.IsNullOrWhiteSpace(commandName))
            {
                return false;
            }

            if (_commandSpecs == null)
            {
                // Build the cache on first use. The lookup is case-insensitive, so any casing of a
                // registered alias counts as registered.
                _commandSpecs = GetCommandSpecs();
            }

            return _commandSpecs.ContainsKey(commandName);
        }

        /// <summary>Resolves a CLI verb to its canonical command name.</summary>
        /// <param name="cliVerb">CLI verb as registered, e.g. "-listRoutes".</param>
        /// <param name="envelopeName">The canonical command name on success.</param>
        /// <returns>True when the verb resolves through _commandSpecs; false otherwise.</returns>
        public static bool TryGetEnvelopeCommandName(string cliVerb, out string envelopeName)
        {
            envelopeName = null;
            if (string.IsNullOrWhiteSpace(cliVerb))
            {
                return false;
            }

            if (_commandSpecs == null)
            {
                _commandSpecs = GetCommandSpecs();
            }

            // A token that is not in the map leaves envelopeName null and returns false.
            if (!_commandSpecs.TryGetValue(cliVerb, out var spec))
            {
                return false;
            }

            envelopeName = spec.CommandName;

            // A registered token whose spec has an empty CommandName still returns false, with
            // envelopeName left empty.
            return !string.IsNullOrEmpty(envelopeName);
        }

        /// <summary>
        /// Commands whose entire argument is replaced by "***" in logs, matched case-insensitively
        /// against the name as passed to RedactSensitiveArgument.
        /// </summary>
        private static readonly System.Collections.Frozen.FrozenSet<string> _fullyRedactedCommands
            = System.Collections.Frozen.FrozenSet.ToFrozenSet(
                ["-setSecret", "-brokerCertificates", "-createMcpToken", "-activateLicense", "--activate-license",
                 "-enroll", "--enroll"],
                StringComparer.OrdinalIgnoreCase);

        /// <summary>Regex matching ' WITH [PASSWORD|SASL_PASSWORD|TARGET_PASSWORD|CLIENT_CERT_PASS|CLIENT_CERT_PASSWORD|CLIENT_CERTIFICATE_PASSWORD|SSL_KEYSTORE_PASSWORD|SECRET_KEY|AUTH_SECRET|JWT_SECRET|API_KEY|SHARED_SECRET] ...' sensitive credential clauses.</summary>
        private static readonly System.Text.RegularExpressions.Regex _sensitiveWithClause = new(
            @"(?<keyword>\bWITH\s+(?:PASSWORD|SASL_PASSWORD|TARGET_PASSWORD|CLIENT_CERT_PASS|CLIENT_CERT_PASSWORD|CLIENT_CERTIFICATE_PASSWORD|SSL_KEYSTORE_PASSWORD|SECRET_KEY|AUTH_SECRET|JWT_SECRET|API_KEY|SHARED_SECRET)\s+)(?<value>GET\s+(?:SECRET|ENV)\s+(?:""[^""]*""|'[^']*')|\([^)]*\)|""[^""]*""|'[^']*'|\S+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Whitespace characters used to split a command or setting name from the rest: space, tab,
        /// CR and LF.
        /// </summary>
        private static readonly SearchValues<char> CommandSeparators = SearchValues.Create(" \t\r\n");

        /// <summary>Redacts any 'WITH PASSWORD/SASL_PASSWORD/TARGET_PASSWORD/... &lt;value&gt;' clauses found inside free text.</summary>
        public static string RedactSensitiveWithClauses(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // Keeps the "WITH <keyword> " prefix and replaces only the value. For example, "WITH
            // PASSWORD 'abc' ON x" becomes "WITH PASSWORD "***" ON x", and "WITH API_KEY GET
            // SECRET "k"" loses the whole GET clause. Value forms are tried in order: GET
            // SECRET/ENV with a quoted name, a parenthesized group up to the first ")", a
            // double-quoted or single-quoted string, then a run of non-whitespace.
            return _sensitiveWithClause.Replace(text, m => m.Groups["keyword"].Value + "\"***\"");
        }

        /// <summary>
        /// A null handler message becomes empty before redaction, so audit and log calls always
        /// receive a string.
        /// </summary>
        internal static string RedactForLog(string commandName, string text)
            => RedactSensitiveArgument(commandName, text ?? string.Empty);

        /// <summary>Redacts a whole command line for logging; never log raw secret args.</summary>
        internal static string RedactCommandForLog(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return command ?? string.Empty;
            }

            // Only leading whitespace is dropped, so the name is found even when the command line
            // is indented.
            var trimmed = command.TrimStart();
            var separatorIndex = trimmed.AsSpan().IndexOfAny(CommandSeparators);
            if (separatorIndex < 0)
            {
                // A bare token has no argument, so it is returned without redaction.
                return trimmed;
            }

            var name = trimmed[..separatorIndex];
            // The first separator, of whatever kind, is replaced by a single space. For example,
            // "-setSecret\tk v" logs as "-setSecret ***", because -setSecret is fully redacted.
            return name + " " + RedactSensitiveArgument(name, trimmed[(separatorIndex + 1)..]);
        }

        /// <summary>Command names of the connector discovery operations, as audited.</summary>
        internal const string BrowseConnector = "BrowseConnector";
        internal const string ProbeConnector = "ProbeConnector";

        /// <summary>
        /// Redacts an argv for logging: the first <paramref name="commandArgCount"/> entries are the command
        /// (token, then its argument, redacted like a command line); the option pairs after them are kept.
        /// </summary>
        internal static string RedactArgsForLog(string[] args, int commandArgCount)
        {
            if (args == null || args.Length == 0)
            {
                return string.Empty;
            }

            // Clamping keeps Take and Skip in range. For args ["-setSecret","k v","--json"] with
            // count 2, the result is "-setSecret *** --json".
            int count = Math.Clamp(commandArgCount, 0, args.Length);
            string command = RedactCommandForLog(string.Join(" ", args.Take(count)));
            string options = string.Join(" ", args.Skip(count));
            // The space and options are added only when options exist, so a command-only argv gets
            // no trailing space.
            return options.Length == 0 ? command : command + " " + options;
        }

        /// <summary>"&lt;setting&gt; &lt;value&gt;" of a user setting change, with the value of a password setting redacted.</summary>
        public static string RedactUserSettingForLog(string settingWithValue)
        {
            if (string.IsNullOrWhiteSpace(settingWithValue))
            {
                // Null becomes empty. Whitespace-only input is returned untrimmed.
                return settingWithValue ?? string.Empty;
            }

            var trimmed = settingWithValue.Trim();
            var separatorIndex = trimmed.AsSpan().IndexOfAny(CommandSeparators);
            // Only the first word, the setting name, is examined. Without a separator, the whole
            // trimmed text is treated as the name.
            var setting = separatorIndex < 0 ? trimmed : trimmed[..separatorIndex];
            // A name containing "password", "secret" or "token" in any case hides the value. For
            // example, "mqttPassword x1" logs as "mqttPassword ***", while "theme dark" passes
            // through unchanged.
            return setting.Contains("password", StringComparison.OrdinalIgnoreCase)
                   || setting.Contains("secret", StringComparison.OrdinalIgnoreCase)
                   || setting.Contains("token", StringComparison.OrdinalIgnoreCase)
                ? setting + " ***"
                : trimmed;
        }

        // sensitive command=> fully redact, not only with-credential body redaction
        internal static string RedactSensitiveArgument(string commandName, string argument)
        {
            // Null and empty arguments are returned unchanged, even for fully redacted commands.
            if (string.IsNullOrEmpty(argument))
            {
                return argument;
            }

            // Whole-argument redaction is checked first, so clause scanning runs only for commands
            // outside the set.
            if (_fullyRedactedCommands.Contains(commandName))
            {
                return "***";
            }

            return RedactSensitiveWithClauses(argument);
        }

        /// <summary>
        /// Scope token returned by UseRequestingUser. Disposing it writes back the value captured
        /// at entry, so nested scopes unwind correctly when disposed in reverse order.
        /// </summary>
        private sealed class RestoreRequestingUser : IDisposable
        {
            private readonly string previous;

            public RestoreRequestingUser(string previous)
            {
                this.previous = previous;
            }

            public void Dispose()
            {
                RequestingUserLocal.Value = previous;
            }
        }

        /// <summary>
        /// AsyncLocal value that flows into awaits and tasks started inside a scope. A value set in
        /// a child context does not flow back to the caller.
        /// </summary>
        private static readonly AsyncLocal<string> RequestingUserLocal = new();

        /// <summary>
        /// Outside any scope this reads as empty, not null.
        /// </summary>
        public static string CurrentRequestingUser => RequestingUserLocal.Value ?? string.Empty;

        /// <summary>
        /// Scopes the requesting user around a handler execution; disposing the result restores
        /// the previous value.
        /// </summary>
        public static IDisposable UseRequestingUser(string user)
        {
            // Capture the outer value before overwriting it, so disposal restores it rather than
            // clearing it.
            var previous = RequestingUserLocal.Value;
            RequestingUserLocal.Value = user;
            return new RestoreRequestingUser(previous);
        }

        /// <summary>Dispatches a CLI command to the appropriate handler. All output is sent via MQTT.</summary>
        public static async Task DispatchAsync(string commandName, string argument, string requestingUser, string baseTopic, string requestId = null, string clientId = null)
        {
            // The argument is redacted before this first log line, and the command name is logged
            // as received.
            Log.Information("DispatchAsync: {CommandName} with argument: {Argument}", commandName, RedactSensitiveArgument(commandName, argument));

            // Case-insensitive lookup. An unknown command is answered with the name as sent, and
            // no audit span is opened.
            if (!_commandSpecs.TryGetValue(commandName, out var spec))
            {
                Log.Warning("Unknown command: {CommandName}", commandName);
                await ProvideFeedbackAsync($"Unknown command: {commandName}", baseTopic, false, commandName, requestId);
                return;
            }

            // Keep the caller's spelling for the denial messages. From here on, commandName is the
            // spec's primary token, so the guard, dry-run, entity and auto-commit checks see one
            // canonical form.
            var requestedCommand = commandName;
            commandName = CanonicalCommandToken(spec, commandName);

            if (string.IsNullOrEmpty(clientId))
            {
                clientId = CommandCallerContext.ClientId;
            }

            // A federated session principal takes precedence. Otherwise the lookup is an exact,
            // case-sensitive match on the local user list.
            var user = MQTTUsers.FederatedSessionPrincipal(requestingUser, clientId)
                       ?? MQTTUsers.Users.FirstOrDefault(u => u.UserName == requestingUser);
            if (user == null)
            {
                Log.Warning("User not found: {RequestingUser}", requestingUser);
                await ProvideFeedbackAsync("User not found.", baseTopic, false, null, requestId);
                return;
            }

            // The denial is audited as a single Authorization record, because no Commands
            // operation has been opened yet.
            if (!PermissionRules.CheckPermission(spec.RequiredPermission, user, null, clientId, null))
            {
                Log.Warning("Permission denied for user {User} on command {CommandName}", requestingUser, commandName);
                AuditLogger.LogOperation(spec.CommandName, "Authorization", "CLI", requestingUser, "127.0.0.1", false,
                    $"Permission denied for command: {requestedCommand}", null);
                await ProvideFeedbackAsync($"Permission denied: You are not allowed to execute {requestedCommand}.", baseTopic, false, spec.CommandName, requestId);
                return;
            }

            // A non-null refusal string is sent back as the failure message. This happens before
            // any audit span begins.
            var refusal = Things.ThingOwnedChildGuard.Refusal(commandName, argument);
            if (refusal != null)
            {
                Log.Warning("Refused {CommandName}: {Reason}", commandName, refusal);
                await ProvideFeedbackAsync(refusal, baseTopic, false, spec.CommandName, requestId);
                return;
            }

            // A dry-run -addThing counts as non-mutating, so a successful dry run is neither
            // auto-committed nor captured for federation.
            var mutates = spec.MutatesState && !IsDryRun(commandName, argument);
            var operationId = AuditLogger.BeginOperation(spec.CommandName, "Commands", "CLI", requestingUser, "127.0.0.1",
                $"Args: {RedactSensitiveArgument(commandName, argument)}");

            Log.Information("Executing command: {CommandName} for user: {User}", commandName, requestingUser);

            CommandResult result;
            // The user scope covers only the gated handler run and ends before the audit, commit
            // and federation steps.
            using (UseRequestingUser(requestingUser))
            {
                result = Clustering.Lot.LotWriteGate.Run(spec, argument, requestingUser,
                    () => ExecuteHandlerMethod(commandName, spec.Namespace, spec.HandlerName, spec.MethodName, argument));
            }

            if (result.Success)
            {
                // A successful delete drops the matching ownership mark.
                var (entityType, isDelete) = EntityChangeOf(commandName);
                // Ownership is cleared only for successful deletes. Add and toggle commands leave
                // ownership marks untouched.
                if (entityType != null && isDelete)
                {
                    var resolvedName = CommandFeedbackMessages.ResolveEntityName(result, spec.CommandName);
                    // The name is taken from the first non-blank source: the name resolved from
                    // the feedback messages, then the handler's EntityName, then the raw argument.
                    // For example, "-removeRoute" with neither name set and argument " r1 "
                    // forgets "r1".
                    var entityName = !string.IsNullOrWhiteSpace(resolvedName)
                        ? resolvedName.Trim()
                        : !string.IsNullOrWhiteSpace(result.EntityName)
                            ? result.EntityName.Trim()
                            : (argument ?? string.Empty).Trim();
                    ProjectManager.ForgetOwnedEntity(entityType, entityName);
                }
            }

            // The handler message is redacted once and reused for both the audit end record and
            // the action log.
            var redactedMessage = RedactForLog(commandName, result.Message);
            AuditLogger.EndOperation(operationId, result.Success, redactedMessage);

            // Auto-commit needs an active project and a successful mutating command. Failures
            // inside it are caught, so the reply is still sent.
            if (result.Success && mutates && ProjectManager.ActiveProject != null)
            {
                TryAutoCommit(commandName, result, argument);
            }

            // Federation capture does not depend on an active project. It gets the user
            // explicitly, because the AsyncLocal scope has already ended.
            if (result.Success && mutates)
            {
                Clustering.Federation.FederationManager.CaptureLotWrite(commandName, argument, requestingUser);
            }

            // The envelope is what the client receives. The plain feedback text is built only for
            // the logs.
            var feedback = CommandResponseFormatter.ToEnvelope(result, spec.CommandName, requestId);
            var feedbackText = CommandFeedbackMessages.BuildMessage(result, spec.CommandName);
            var redactedText = RedactForLog(commandName, feedbackText);
            Log.Information("Generated feedback: {Feedback}", redactedText);

            // The action log is awaited before the reply is sent, so it is written first.
            await LogActionAsync(spec.CommandName, result.Success, redactedMessage, redactedText);
            StationRuntime.SendMqttCommandReply(feedback, baseTopic);
        }

        private static CommandResult ExecuteHandlerMethod(string commandName, string nameSpace, string handlerName, string methodName, string argument)
        {
            Log.Information("ExecuteHandlerMethod: {Namespace}.{HandlerName}.{MethodName} with argument: {Argument}",
                nameSpace, handlerName, methodName, RedactSensitiveArgument(commandName, argument));

            // Handler lookup and invocation are delegated by name. The returned result is passed
            // back unchanged.
            var result = BrokerCommandInvoker.Invoke(nameSpace, handlerName, methodName, argument);

            Log.Information("Handler {MethodName} returned: Success={Success}, Message={Message}",
                methodName, result.Success, RedactSensitiveArgument(commandName, result.Message));
            return result;
        }

        private static async Task ProvideFeedbackAsync(string plainMessage, string baseTopic, bool success = false, string commandName = null, string requestId = null)
        {
            // Every call in this file passes success=false, so these are failure replies.
            var output = CommandResponseFormatter.FormatOutput(plainMessage, success, commandName, requestId);
            StationRuntime.SendMqttCommandReply(output, baseTopic);
            // The reply is sent synchronously. This await only completes the task.
            await Task.CompletedTask;
        }

        private static async Task LogActionAsync(string commandName, bool success, string redactedMessage, string redactedText)
        {
            // A successful command is logged at Information with outcome Success, and a failed one
            // at Error with outcome Fail.
            var level = success ? Logger.Level.Information : Logger.Level.Error;
            var outcome = success ? Logger.Outcome.Success : Logger.Outcome.Fail;
            await Logger.LogActionAsync(level, outcome, commandName, redactedMessage, commandName + " Result: {Result}", redactedText);
        }

        /// <summary>Canonical wire token of a command: the spec's primary token when set, else the name as received.</summary>
        internal static string CanonicalCommandToken(CommandSpec spec, string commandName)
            => !string.IsNullOrEmpty(spec?.PrimaryToken) ? spec.PrimaryToken : commandName;

        /// <summary>
        /// Resolve the entity kind (and its delete-vs-mutate polarity) for a write command, keyed by the command's
        /// canonical wire token rather than the verb's spelling. Non-entity/other commands yield entityType null
        /// (no write-back, no ownership change).
        /// </summary>
        internal static (string entityType, bool isDelete) EntityChangeOf(string canonicalToken) => canonicalToken switch
        {
            "-addModel"    => ("model", false),    "-removeModel"    => ("model", true),
            "-addAction"   => ("action", false),   "-removeAction"   => ("action", true),
            "-addRoute"    => ("route", false),    "-removeRoute"    => ("route", true),
            "-addAgent"    => ("agent", false),    "-removeAgent"    => ("agent", true),
            "-addRule"     => ("rule", false),     "-removeRule"     => ("rule", true),
            "-addPython"   => ("python", false),   "-removePython"   => ("python", true),
            "-addPanel"    => ("panel", false),    "-removePanel"    => ("panel", true),
            "-addTheme"    => ("theme", false),    "-removeTheme"    => ("theme", true),
            "-addThing"    => ("thing", false),    "-removeThing"    => ("thing", true),
            "-enableAgent" or "-disableAgent" => ("agent", false),
            "-enableRoute" or "-disableRoute" => ("route", false),
            "-enableAction" or "-disableAction" => ("action", false),
            _ => (null, false),
        };

        /// <summary>
        /// Content to stage for a write command, or null for "no write-back". A toggle re-stages the source the
        /// handler reported; every other command writes back its own argument (empty when there is none).
        /// </summary>
        internal static string AutoCommitContent(string canonicalToken, CommandResult result, string argument)
            => IsToggleCommand(canonicalToken)
                ? !string.IsNullOrWhiteSpace(result?.EntitySource) ? result.EntitySource : null // source unavailable -> skip, never stage from disk
                : argument ?? "";

        /// <summary>True for the -enable*/-disable* toggle verbs, keyed on the canonical wire token.</summary>
        internal static bool IsToggleCommand(string canonicalToken)
            => canonicalToken is "-disableAgent" or "-enableAgent"
                or "-disableRoute" or "-enableRoute"
                or "-disableAction" or "-enableAction";

        /// <summary>True when an -addThing command is a dry run.</summary>
        internal static bool IsDryRun(string canonicalToken, string argument)
            => canonicalToken == "-addThing" && Things.ThingCommands.IsDryRun(argument);

        /// <summary>
        /// After a successful write, persist and commit the mutated entity when its canonical command maps to an entity group.
        /// </summary>
        private static void TryAutoCommit(string cliCommand, CommandResult result, string argument)
        {
            try
            {
                // Commands outside the entity map return here, before anything is written.
                var (entityType, isDelete) = EntityChangeOf(cliCommand);
                if (entityType == null)
                {
                    return;
                }

                var entityName = result.EntityName;
                // This step uses only the handler-reported name. Unlike the ownership step in
                // DispatchAsync, it has no fallback to the argument.
                if (string.IsNullOrWhiteSpace(entityName))
                {
                    Log.Warning("Auto-commit skipped for {CommandName}: handler reported no entity name (result.EntityName unset).", cliCommand);
                    return;
                }

                var content = AutoCommitContent(cliCommand, result, argument);
                if (content == null)
                {
                    return; // toggle without available source
                }

                // Deletes also pass through here. isDelete tells WriteBackAndCommit to treat the
                // entity as removed, even though content still holds the argument.
                ProjectManager.WriteBackAndCommit(entityType, entityName.Trim(), content, isDelete);
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed. The command already succeeded, so
                // DispatchAsync continues to federation capture and the reply.
                Log.Warning(ex, "Auto-commit failed for command {CommandName}", cliCommand);
            }
        }
    }
}
