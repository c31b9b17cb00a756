/*
 * Turns a raw MQTT command string into a CLI-style argument array. SplitMqttCommand takes the
 * first whitespace-delimited word as the verb and routes on verb-set membership: validate verbs
 * keep the rest whole, dry-run verbs with a leading dry-run flag are rerouted, define, script and
 * JSON verbs get their own splitters, and everything else goes through quote-aware tokenizing
 * capped at three entries. The verb sets are built once, at type initialization, from
 * BrokerCommandRegistry.ByToken. Comment stripping is a separate pass that carries block-comment
 * state from line to line. ExpandSplitPayloadTail and StripBodyOptionTail post-process the split
 * result, locating option tails with MqttCommandTopics.FindOptionTailIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalroTix.Commands
{
    /// <summary>
    /// Parses MQTT command strings into CLI verbs and arguments.
    /// </summary>
    internal static class MqttCommandParser
    {
        /// <summary>
        /// The trailing space is part of the match, so "DEFINE" must be followed by a space;
        /// "DEFINE" alone or followed by a tab is not treated as a define body.
        /// </summary>
        private const string DefinePrefix = "DEFINE ";

        /// <summary>
        /// These are options rather than commands, yet they are merged into CliVerbs so that
        /// IsKnownCommand accepts them as a first token.
        /// </summary>
        internal static readonly string[] NonCommandSwitches =
        {
            "-h", "--help",
            "-mqttResponseBase", "--mqtt-response-base",
            "-requestUser", "--request-user",
            "-requestId", "--request-id",
            "-requestClientId", "--request-client-id",
            "--project", "--branch", "--dryRun", "--dry-run"
        };

        // Command tokens come from BrokerCommandRegistry.ByToken, plus the non-command switches above.
        private static readonly HashSet<string> CliVerbs = BuildCliVerbs();

        /// <summary>
        /// Exposes the same set instance that IsKnownCommand consults, typed as read-only.
        /// </summary>
        internal static IReadOnlyCollection<string> KnownVerbs => CliVerbs;

        private static HashSet<string> BuildCliVerbs()
        {
            // Case-insensitive, so "-ADDMODEL" and "-addmodel" are both known.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var token in BrokerCommandRegistry.ByToken.Keys)
                set.Add(token);

            foreach (var sw in NonCommandSwitches)
                set.Add(sw);

            return set;
        }

        /// <summary>
        /// For these commands the whole text after the verb is one argument; ExpandSplitPayloadTail
        /// rejoins it when tokenizing has split it into two entries.
        /// </summary>
        private static readonly HashSet<string> SingleArgumentProjectCommands = new(StringComparer.OrdinalIgnoreCase)
        {
            "-loadProject", "--load-project",
            "-getProject", "--get-project",
            "-removeProject", "--remove-project",
            "-projectPull", "--project-pull",
            "-projectPush", "--project-push",
            "-projectStatus", "--project-status",
            "-projectManifest", "--project-manifest"
        };

        /// <summary>
        /// Expanded through the registry, so every alias a descriptor lists is routed the same way
        /// as its primary token.
        /// </summary>
        private static readonly HashSet<string> LotDefineBodyVerbs = AllSpellingsOf(
            "-addModel", "-addAction", "-addRoute",
            "-addAgent", "-addRule", "-addPanel",
            "-addTheme", "-addThing");

        /// <summary>
        /// Listed by hand rather than taken from the registry, so a new alias must be added here
        /// explicitly.
        /// </summary>
        private static readonly HashSet<string> LotValidateVerbs = new(StringComparer.OrdinalIgnoreCase)
        {
            "-validateLot", "--validate-lot",
            "-validateLotnb", "-validateNotebook", "--validate-notebook"
        };

        /// <summary>
        /// A subset of the define-body verbs; with a leading dry-run flag they are either passed to
        /// their handler (HandlerDryRunVerbs) or rerouted to -validateLot.
        /// </summary>
        private static readonly HashSet<string> DryRunVerbs = AllSpellingsOf(
            "-addModel", "-addAction", "-addRoute",
            "-addRule", "-addThing");

        private static readonly HashSet<string> HandlerDryRunVerbs = AllSpellingsOf("-addThing");

        private static readonly string[] DryRunFlags = { "--dryRun", "--dry-run" };

        private static readonly HashSet<string> LotScriptBodyVerbs =
            new(StringComparer.OrdinalIgnoreCase) { "-addPython", "--add-python" };

        private static readonly HashSet<string> JsonPayloadVerbs =
            new(StringComparer.OrdinalIgnoreCase) { "-runAction", "--run-action" };

        internal static IReadOnlyCollection<string> LotDefineBodyVerbSet => LotDefineBodyVerbs;
        internal static IReadOnlyCollection<string> DryRunVerbSet => DryRunVerbs;

        /// <summary>
        /// Throws InvalidOperationException for an unregistered primary token; because it runs from
        /// static field initializers, the failure surfaces when the type is first used.
        /// </summary>
        private static HashSet<string> AllSpellingsOf(params string[] primaryTokens)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var token in primaryTokens)
            {
                if (!BrokerCommandRegistry.ByToken.TryGetValue(token, out var descriptor))
                    throw new InvalidOperationException($"'{token}' is not a registered command token.");
                set.UnionWith(descriptor.Tokens);
            }

            return set;
        }

        /// <summary>
        /// Removes comments from a compound command, line by line, dropping lines that end up empty.
        /// Supports <c>//</c>, <c>/* ... */</c>, and <c>--</c> line comments (outside quoted strings).
        /// </summary>
        internal static string StripInlineComments(string command)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(command))
                return command;

            var output = new StringBuilder();
            var inBlockComment = false;
            foreach (var line in command.Split('\n'))
            {
                var stripped = StripInlineCommentsFromLine(line, ref inBlockComment);
                if (!string.IsNullOrWhiteSpace(stripped))
                    output.AppendLine(stripped);
            }

            // AppendLine leaves a final newline, which is trimmed here. Example: "a // x\n\n b"
            // becomes "a", a newline, then " b".
            return output.ToString().TrimEnd();
        }

        internal static string StripInlineCommentsFromLine(string line)
        {
            var inBlockComment = false;
            return StripInlineCommentsFromLine(line, ref inBlockComment);
        }

        private static string StripInlineCommentsFromLine(string line, ref bool inBlockComment)
        {
            if (string.IsNullOrEmpty(line))
                return line;

            var builder = new StringBuilder(line.Length);
            var inQuote = false;
            var i = 0;
            while (i < line.Length)
            {
                // A quote toggles quote mode only outside a block comment and only when it is not
                // preceded by a backslash; an escaped quote falls through and is copied as an
                // ordinary character.
                if (!inBlockComment && line[i] == '"')
                {
                    if (i == 0 || line[i - 1] != '\\')
                    {
                        inQuote = !inQuote;
                        builder.Append(line[i]);
                        i++;
                        continue;
                    }
                }

                if (inQuote)
                {
                    builder.Append(line[i]);
                    i++;
                    continue;
                }

                // Opens a block comment even if one is already open; the marker itself is not
                // copied.
                if (i + 1 < line.Length && line[i] == '/' && line[i + 1] == '*')
                {
                    inBlockComment = true;
                    i += 2;
                    continue;
                }

                if (i + 1 < line.Length && line[i] == '*' && line[i + 1] == '/')
                {
                    if (inBlockComment)
                    {
                        inBlockComment = false;
                        i += 2;
                        continue;
                    }
                }

                if (inBlockComment)
                {
                    i++;
                    continue;
                }

                if (i + 1 < line.Length && line[i] == '/' && line[i + 1] == '/')
                {
                    if (i > 0 && line[i - 1] == ':')
                    {
                        builder.Append("//");
                        i += 2;
                        continue;
                    }

                    break;
                }

                // "--" counts as a comment only when followed by whitespace or the end of the
                // line, so options such as "--dry-run" survive while "a -- note" becomes "a".
                if (i + 1 < line.Length && line[i] == '-' && line[i + 1] == '-')
                {
                    var next = i + 2;
                    if (next >= line.Length || char.IsWhiteSpace(line[next]))
                        break;
                }

                builder.Append(line[i]);
                i++;
            }

            // Trims the spaces that were left before a removed comment.
            return builder.ToString().TrimEnd();
        }

        internal static bool IsKnownCommand(string verb)
        {
            if (string.IsNullOrWhiteSpace(verb))
                return false;

            // Null or whitespace input is rejected. The dispatcher's registrations are checked
            // first, then the static verb set.
            return LotCommandDispatcher.IsRegisteredCommand(verb) || CliVerbs.Contains(verb);
        }

        internal static bool IsLotValidateVerb(string verb) =>
            LotValidateVerbs.Contains(verb);

        internal static bool IsSingleArgumentProjectCommand(string verb) =>
            SingleArgumentProjectCommands.Contains(verb);

        internal static string[] SplitMqttCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return Array.Empty<string>();

            // Leading whitespace is removed so that it cannot produce an empty verb.
            command = command.TrimStart();
            var firstSpace = command.AsSpan().IndexOfAny(" \t\r\n".AsSpan());
            if (firstSpace < 0)
                return new[] { command };

            var verb = command[..firstSpace];
            // The text after the verb is kept as a single argument, with no dry-run, define or
            // quote handling.
            if (LotValidateVerbs.Contains(verb))
            {
                return new[] { verb, command[(firstSpace + 1)..].TrimStart() };
            }

            // Checked before the define-body branch so that dry-run requests never reach it.
            // Example: "-addRule --dry-run DEFINE x" gives ["-validateLot", "DEFINE x"], and
            // "-addThing --dryRun b" gives ["-addThing", "--dry-run", "b"], with the flag spelling
            // normalized.
            if (DryRunVerbs.Contains(verb) && TryStripDryRun(command[(firstSpace + 1)..], out var dryRunBody))
            {
                if (HandlerDryRunVerbs.Contains(verb))
                    return new[] { verb, "--dry-run", dryRunBody };

                return new[] { "-validateLot", dryRunBody };
            }

            if (LotDefineBodyVerbs.Contains(verb))
            {
                return SplitLotDefineBody(command, firstSpace);
            }

            if (LotScriptBodyVerbs.Contains(verb))
            {
                // Everything after the single separator character is kept without trimming, so the
                // script keeps its indentation.
                return new[] { verb, command[(firstSpace + 1)..] };
            }

            if (JsonPayloadVerbs.Contains(verb))
            {
                return SplitJsonPayloadCommand(command, firstSpace);
            }

            // Every other verb falls back to quote-aware tokenizing.
            return SplitMqttCommandQuoted(command);
        }

        /// <summary>
        /// The action id runs up to the first whitespace, and the payload is the remainder with
        /// leading whitespace trimmed; quotes are not removed. Example: "-runAction a1   {\"x\":1}"
        /// gives ["-runAction", "a1", "{\"x\":1}"].
        /// </summary>
        private static string[] SplitJsonPayloadCommand(string command, int verbEnd)
        {
            var verb = command[..verbEnd];
            var body = command[(verbEnd + 1)..].TrimStart();
            if (body.Length == 0)
                return new[] { verb };

            var idSpace = -1;
            for (var i = 0; i < body.Length; i++)
            {
                if (char.IsWhiteSpace(body[i]))
                {
                    idSpace = i;
                    break;
                }
            }

            if (idSpace < 0)
                return new[] { verb, body };

            var actionId = body[..idSpace];
            var payload = body[(idSpace + 1)..].TrimStart();
            return payload.Length == 0
                ? new[] { verb, actionId }
                : new[] { verb, actionId, payload };
        }

        private static bool TryStripDryRun(string afterVerb, out string body)
        {
            var trimmed = afterVerb.TrimStart();
            foreach (var flag in DryRunFlags)
            {
                if (trimmed.StartsWith(flag, StringComparison.OrdinalIgnoreCase))
                {
                    // The flag must be followed by whitespace or the end of the text, so
                    // "--dry-runs" does not match. The body can be empty.
                    if (trimmed.Length == flag.Length || char.IsWhiteSpace(trimmed[flag.Length]))
                    {
                        body = trimmed[flag.Length..].TrimStart();
                        return true;
                    }
                }
            }

            body = "";
            return false;
        }

        /// <summary>
        /// When the body starts with "DEFINE " (in any case), the result is the verb, the literal
        /// uppercase "DEFINE", and the untrimmed remainder. Example: "-addModel define M a" gives
        /// ["-addModel", "DEFINE", "M a"]. Otherwise the result has two entries.
        /// </summary>
        private static string[] SplitLotDefineBody(string command, int verbEnd)
        {
            var verb = command[..verbEnd];
            var body = command[(verbEnd + 1)..].TrimStart();
            if (!body.StartsWith(DefinePrefix, StringComparison.OrdinalIgnoreCase))
                return new[] { verb, body };

            var tokenized = body[DefinePrefix.Length..];
            return new[] { verb, "DEFINE", tokenized };
        }

        private static string[] SplitMqttCommandQuoted(string command)
        {
            var tokens = TokenizeQuoted(command);
            if (tokens.Count == 0)
                return Array.Empty<string>();

            if (tokens.Count <= 3)
                return tokens.ToArray();

            // Tokens after the second are rejoined with single spaces, so their quotes are already
            // gone and runs of whitespace collapse. Example: -x a b "c d" gives ["-x", "a", "b c
            // d"].
            return new[] { tokens[0], tokens[1], string.Join(" ", tokens.Skip(2)) };
        }

        /// <summary>
        /// Quotes toggle grouping and are dropped, with no backslash escape, unlike the comment
        /// stripper. Quoted and unquoted text that touch form one token, and an empty "" yields no
        /// token.
        /// </summary>
        internal static List<string> TokenizeQuoted(string command)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            var inQuote = false;

            for (var i = 0; i < command.Length; i++)
            {
                var c = command[i];
                if (c == '"')
                {
                    inQuote = !inQuote;
                    continue;
                }

                if (!inQuote && char.IsWhiteSpace(c))
                {
                    if (current.Length > 0)
                    {
                        tokens.Add(current.ToString());
                        current.Clear();
                    }

                    continue;
                }

                current.Append(c);
            }

            if (current.Length > 0)
                tokens.Add(current.ToString());

            return tokens;
        }

        /// <summary>
        /// Null gives false. Only whole entries are compared, so a request id inside a joined third
        /// entry is not found.
        /// </summary>
        internal static bool ContainsRequestId(string[] args)
        {
            if (args == null)
                return false;

            for (var i = 0; i < args.Length; i++)
            {
                if (IsRequestIdFlag(args[i]))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Splits request options found in the third argument into additional argv entries,
        /// appending any payload text before them to the second argument.
        /// </summary>
        internal static string[] ExpandSplitPayloadTail(string[] args)
        {
            if (args.Length < 3)
                return args;

            // Two-entry input is returned unchanged, as is input whose second entry is already an
            // option.
            if (args[1].TrimStart().StartsWith("-", StringComparison.Ordinal))
                return args;

            var tail = args[2];
            var hasEmbeddedOptions = tail.TrimStart().StartsWith("-", StringComparison.Ordinal)
                || MqttCommandTopics.FindOptionTailIndex(tail) >= 0;

            // With no options present, a single-argument project command has its second and third
            // entries rejoined into one argument, separated by one space.
            if (!hasEmbeddedOptions && IsSingleArgumentProjectCommand(args[0]))
                return new[] { args[0], args[1] + " " + tail };

            if (!hasEmbeddedOptions)
                return args;

            string jsonTail;
            string optionTail;
            if (tail.TrimStart().StartsWith("-", StringComparison.Ordinal))
            {
                jsonTail = string.Empty;
                optionTail = tail;
            }
            else
            {
                var optionIndex = MqttCommandTopics.FindOptionTailIndex(tail);
                if (optionIndex >= 0)
                {
                    jsonTail = tail[..optionIndex].TrimEnd();
                    // The character at optionIndex is skipped; the text before it becomes the JSON
                    // part and the text after it the options.
                    optionTail = tail[(optionIndex + 1)..].TrimStart();
                }
                else
                {
                    jsonTail = tail;
                    optionTail = string.Empty;
                }
            }

            // This overwrites entry 1 of the caller's array in place.
            if (jsonTail.Length > 0)
                args[1] = args[1] + " " + jsonTail;

            if (string.IsNullOrEmpty(optionTail))
                return new[] { args[0], args[1] };

            // A null separator list splits on any whitespace, so each option word becomes its own
            // argv entry after the first two.
            var optionParts = optionTail.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var expanded = new string[optionParts.Length + 2];
            expanded[0] = args[0];
            expanded[1] = args[1];
            Array.Copy(optionParts, 0, expanded, 2, optionParts.Length);
            return expanded;
        }

        private static bool IsRequestIdFlag(string token)
        {
            return token.Equals("-requestId", StringComparison.OrdinalIgnoreCase)
                || token.Equals("--request-id", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cuts a trailing request option tail (e.g. <c> -requestId x</c>) off the third argument
        /// of a three-argument command whose second argument is not an option.
        /// </summary>
        internal static string[] StripBodyOptionTail(string[] args)
        {
            // Applies only to exactly three entries whose second entry is not an option; the
            // caller's array is modified in place and returned.
            if (args != null && args.Length == 3 && !args[1].TrimStart().StartsWith("-", StringComparison.Ordinal))
            {
                var optionIndex = MqttCommandTopics.FindOptionTailIndex(args[2]);
                if (optionIndex >= 0)
                    args[2] = args[2][..optionIndex].TrimEnd();
            }

            return args;
        }
    }
}
