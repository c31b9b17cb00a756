using System.Reflection;
using System.Text;
using McMaster.Extensions.CommandLineUtils;

namespace TalroTix.Commands;

/// <summary>
/// Splits MQTT command payloads into argv-style arrays (quoted segments, multiline bodies).
/// </summary>
internal static class MqttCommandParser
{
    /// <summary>
    /// Matched case-insensitively and only with its trailing space, so "DEFINEX" or a bare "DEFINE"
    /// with no body is left as an ordinary body.
    /// </summary>
    private const string DefinePrefix = "DEFINE ";

    /// <summary>
    /// Every verb spelling known to the command topic: the registry's command tokens plus the
    /// non-command switches.
    /// </summary>
    internal static IReadOnlyCollection<string> KnownVerbs => CliVerbs;

    internal static readonly string[] NonCommandSwitches = { "-h", "--help", "-mqttResponseBase", "--mqtt-response-base", "-requestUser", "--request-user", "-requestId", "--request-id", "-requestClientId", "--request-client-id", "--project", "--branch", "--dryRun", "--dry-run" };

    /// <summary>
    /// Built once when the type initialises; an unknown token in any derived set throws here and
    /// the whole parser becomes unusable, so registry renames must be mirrored in these lists.
    /// </summary>
    private static readonly HashSet<string> CliVerbs = BuildCliVerbs();

    /// <summary>
    /// Builds <see cref="CliVerbs"/>: every token of the command registry plus the
    /// non-command switches.
    /// </summary>
    private static HashSet<string> BuildCliVerbs()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string token in BrokerCommandRegistry.ByToken.Keys)
            set.Add(token);
        foreach (string token in NonCommandSwitches)
            set.Add(token);
        return set;
    }

    /// <summary>
    /// Commands that take a single name argument. When the split leaves further plain tokens
    /// after that name, <see cref="ExpandSplitPayloadTail"/> joins them back into the name, so
    /// <c>-loadProject My Project</c> names one project rather than two.
    /// </summary>
    private static readonly HashSet<string> SingleNameCommands = BuildSingleNameCommands();

    private static HashSet<string> BuildSingleNameCommands()
    {
        // Aliases come from the registry, but the project verbs below are listed by hand, so a new
        // project spelling must be added here too.
        var set = AllSpellingsOf("-removeTheme", "-removePanel");
        // Space-separated project verbs (single and double dash).
        set.UnionWith(new[]
        {
            "-loadProject", "--load-project",
            "-getProject", "--get-project",
            "-removeProject", "--remove-project",
            "-projectPull", "--project-pull",
            "-projectPush", "--project-push",
            "-projectStatus", "--project-status",
            "-projectManifest", "--project-manifest"
        });
        return set;
    }

    /// <summary>Commands whose body is entity/action notation a preview validation can check.</summary>
    internal static IReadOnlyCollection<string> LotDefineBodyVerbSet => LotDefineBodyVerbs;
    internal static IReadOnlyCollection<string> DryRunVerbSet => DryRunVerbs;

    private static HashSet<string> LotDefineBodyVerbs { get; } = AllSpellingsOf("-addModel", "-addAction", "-addRoute", "-addAgent", "-addRule", "-addPanel", "-addTheme", "-addThing");

    private static HashSet<string> LotValidateVerbs { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "-validateLot", "--validate-lot", "-validateLotnb", "-validateNotebook", "--validate-notebook"
    };

    /// <summary>
    /// Commands that take a `--dry-run` / `--dryRun` flag. With the flag, the split emits
    /// <c>-validateLot</c> with the remaining body instead of the command itself.
    /// <c>-addThing</c> is the exception: its handler performs the preview itself
    /// (<see cref="HandlerDryRunVerbs"/>).
    /// </summary>
    private static readonly HashSet<string> DryRunVerbs = AllSpellingsOf("-addModel", "-addAction", "-addRoute", "-addRule", "-addThing");

    /// <summary>Dry-run commands whose handler does the preview itself — the split keeps the flag
    /// in the argv instead of converting to <c>-validateLot</c>.</summary>
    private static readonly HashSet<string> HandlerDryRunVerbs = AllSpellingsOf("-addThing");

    private static readonly string[] DryRunFlags = { "--dryRun", "--dry-run" };

    /// <summary>Verbs whose whole body (python source) is kept verbatim as one argument.</summary>
    private static HashSet<string> LotScriptBodyVerbs { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "-addPython", "--add-python"
    };

    /// <summary>
    /// Verbs whose body is a JSON document (an action payload). Only the first token is split
    /// off; the rest of the body is kept verbatim.
    /// </summary>
    private static readonly HashSet<string> JsonPayloadVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "-runAction", "--run-action"
    };

    /// <summary>Verbs whose whole argument tail is one verbatim value, trimmed.</summary>
    private static readonly HashSet<string> VerbatimArgumentVerbs = AllSpellingsOf("-projectLog", "-projectShow", "-projectRestore", "-projectCommit", "-setSecret");

    /// <summary>
    /// Checked before dry-run and define handling, so a markdown body is never tokenized or
    /// stripped of flags.
    /// </summary>
    private static HashSet<string> MarkdownBodyVerbs { get; } = AllSpellingsOf("-addSkill");

    private static HashSet<string> ValueRequiredVerbs { get; } = BuildValueRequiredVerbs();

    /// <summary>
    /// Every spelling to register in a derived set: each primary token plus its registry aliases.
    /// Unknown tokens fail loudly — silently dropping a spelling would mean the parser no longer
    /// sees a command the registry still advertises.
    /// </summary>
    private static HashSet<string> AllSpellingsOf(params string[] primaryTokens)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string token in primaryTokens)
        {
            if (!BrokerCommandRegistry.ByToken.TryGetValue(token, out BrokerCommandDescriptor descriptor))
                throw new InvalidOperationException($"'{token}' is not a registered command token.");

            set.UnionWith(descriptor.Tokens);
        }

        return set;
    }

    /// <summary>
    /// Strips LOT line and block comments (<c>//</c>, <c>/* */</c>, <c>--</c>) outside strings,
    /// line by line, and drops lines that end up blank. A leading <c>//</c> on the FIRST line
    /// is stripped too, so a <c>// comment</c> line does not produce an unknown verb.
    /// </summary>
    internal static string StripInlineComments(string command)
    {
        if (string.IsNullOrEmpty(command)) return command;

        var sb = new StringBuilder();
        // Splitting only on '\n' leaves a trailing '\r' on CRLF lines; StripInlineCommentsFromLine
        // trims it with the other trailing whitespace.
        bool inBlockComment = false;
        foreach (string line in command.Split('\n'))
        {
            string stripped = StripInlineCommentsFromLine(line, ref inBlockComment);
            if (!string.IsNullOrWhiteSpace(stripped))
                sb.AppendLine(stripped);
        }

        // AppendLine leaves a newline after the last kept line; TrimEnd removes it, so "a\n// x"
        // returns just "a".
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Removes inline LOT comments while preserving string contents. A line comment starts at
    /// <c>//</c> or <c>--</c> outside quotes and runs to end of line; <c>/* */</c> spans are
    /// removed. A <c>//</c> right after a <c>:</c> (a URL such as <c>https://…</c>) is ordinary
    /// text and kept.
    /// </summary>
    internal static string StripInlineCommentsFromLine(string line)
    {
        bool inBlockComment = false;
        return StripInlineCommentsFromLine(line, ref inBlockComment);
    }

    /// <summary>Same as above, carrying an open block comment from one line to the next.</summary>
    private static string StripInlineCommentsFromLine(string line, ref bool inBlockComment)
    {
        if (string.IsNullOrEmpty(line)) return line;

        var sb = new StringBuilder(line.Length);
        bool inQuotes = false;
        int i = 0;

        while (i < line.Length)
        {
            // Quote toggling — a quote preceded by a backslash is an escape, not a delimiter
            // (LOT admits \" and \' inside its double-quoted strings).
            if (!inBlockComment && line[i] == '"')
            {
                // Only the single preceding character is checked, so "\\\"" (escaped backslash
                // before a quote) is still read as an escaped quote and the string stays open.
                bool escaped = i > 0 && line[i - 1] == '\\';
                if (!escaped)
                {
                    inQuotes = !inQuotes;
                    sb.Append(line[i]);
                    i++;
                    continue;
                }
            }

            if (inQuotes)
            {
                sb.Append(line[i]);
                i++;
                continue;
            }

            // Block comment start "/*"
            if (i < line.Length - 1 && line[i] == '/' && line[i + 1] == '*')
            {
                inBlockComment = true;
                i += 2;
                continue;
            }

            // Block comment end "*/"
            if (i < line.Length - 1 && line[i] == '*' && line[i + 1] == '/' && inBlockComment)
            {
                inBlockComment = false;
                i += 2;
                continue;
            }
            
            // Skip characters inside block comments
            if (inBlockComment)
            {
                i++;
                continue;
            }

            // Line comment start "//"
            if (i < line.Length - 1 && line[i] == '/' && line[i + 1] == '/')
            {
                // `ws://host` is a protocol — a `//` right after a `:` is ordinary text,
                // not a comment marker.
                if (i > 0 && line[i - 1] == ':')
                {
                    sb.Append("//");
                    i += 2;
                    continue;
                }
                break; // End of line comment
            }

            // Double-dash comment start "--".
            // ASSUMPTION — a `--` opens a comment only when followed by whitespace or end
            // of line. This keeps SQL decrements (`value--`), CLI long flags (`--verbose`,
            // `--project x`), and flag-valued PARAMETERS (`INSTANTIATE-AGENT --mode EGA
            // --logLevel Warn`) intact. Inline arithmetic without spaces around `--`
            // (`a--b`) is NOT supported as a double-dash comment — spell it `a - -b`.
            if (i < line.Length - 1 && line[i] == '-' && line[i + 1] == '-')
            {
                int k = i + 2;
                // "--" at end of line or before whitespace ends the line; "--verbose" and "x--"
                // are copied unchanged.
                if (k >= line.Length || char.IsWhiteSpace(line[k]))
                    break; // End of line comment
            }
            
            sb.Append(line[i]);
            i++;
        }

        return sb.ToString().TrimEnd();
    }

    // A well-formed payload starts with a KNOWN broker command (case-insensitive). Checking the verb
    // lets callers reject genuinely unknown input instead of feeding the manual wrapper parser
    // arbitrary strings (e.g. a plain word like "SHOW" that happens to contain quotes).
    internal static bool IsKnownCommand(string verb)
    {
        if (string.IsNullOrWhiteSpace(verb)) return false;

        // LOT first, then the CLI verb set.
        return LotCommandDispatcher.IsRegisteredCommand(verb) || CliVerbs.Contains(verb);
    }

    internal static bool IsLotValidateVerb(string verb) => LotValidateVerbs.Contains(verb);

    internal static bool IsMarkdownBodyVerb(string verb) => MarkdownBodyVerbs.Contains(verb);

    internal static bool StartsWithMarkdownBodyVerb(string command)
    {
        ReadOnlySpan<char> trimmed = command.AsSpan().TrimStart();
        int spaceIndex = trimmed.IndexOfAny(" \t\r\n".AsSpan());
        // Returns false for an empty or all-whitespace command, since the empty string is not in
        // the set.
        return MarkdownBodyVerbs.Contains((spaceIndex < 0 ? trimmed : trimmed[..spaceIndex]).ToString());
    }

    // Derived from CLICommands — every property with an [Option] Template that takes an argument.
    private static HashSet<string> BuildValueRequiredVerbs()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var prop in typeof(CLICommands).GetProperties(
                     System.Reflection.BindingFlags.Public |
                     System.Reflection.BindingFlags.NonPublic |
                     System.Reflection.BindingFlags.Instance))
        {
            var opt = prop.GetCustomAttribute<OptionAttribute>();
            if (opt?.Template == null)
                continue;
            // With no explicit OptionType, only a string property counts as taking a value; a bool
            // or int property is treated as a switch.
            CommandOptionType optionType = opt.OptionType ??
                                           (prop.PropertyType == typeof(string)
                                               ? CommandOptionType.SingleValue
                                               : CommandOptionType.NoValue);
            if (optionType is CommandOptionType.MultipleValue or CommandOptionType.SingleValue)
            {
                // Every "|" alias of the template, not just the first — derived from the
                // attributes so a new spelling cannot be added without inheriting the
                // value requirement.
                foreach (string alias in opt.Template.Split('|'))
                {
                    // "-load|--load-project <NAME>" yields "-load" and "--load-project"; anything
                    // after a space, '<', ':' or '=' is dropped.
                    string name = alias.Trim().Split(' ', '<', ':', '=')[0];
                    if (name.Length > 0) set.Add(name);
                }
            }
        }

        return set;
    }

    internal static bool RequiresValue(string verb) =>
        !string.IsNullOrEmpty(verb) && ValueRequiredVerbs.Contains(verb);

    /// <summary>
    /// True when the arguments are a single value-required verb with no value.
    /// </summary>
    internal static bool IsBareValueVerb(string[] args) =>
        args != null && args.Length == 1 && RequiresValue(args[0]);

    internal static bool IsSingleNameCommand(string verb) =>
        !string.IsNullOrEmpty(verb) && SingleNameCommands.Contains(verb);

    internal static string[] SplitMqttCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return [];
        // Leading whitespace is dropped before the verb search, so " -addModel x" still finds the
        // verb at index 0.
        command = command.TrimStart();

        int firstWs = command.AsSpan().IndexOfAny(" \t\r\n".AsSpan());
        // A command with no whitespace is one argv entry, even for verbs that expect a body.
        if (firstWs < 0)
            return [command];

        string verb = command[..firstWs];
        // The body after these verbs is kept whole, so any "--dry-run" or quotes inside it reach
        // the handler untouched.
        if (LotValidateVerbs.Contains(verb) || MarkdownBodyVerbs.Contains(verb))
            return [verb, command[(firstWs + 1)..].TrimStart()];

        // Dry-run validation: a command that accepts a --dry-run flag runs through
        // -validateLot instead.
        string body;
        // The flag is recognised only directly after the verb; "-addModel body --dry-run" is not a
        // dry run and continues to the define split.
        if (DryRunVerbs.Contains(verb) &&
            TryStripDryRun(command[(firstWs + 1)..], out body))
        {
            // -addThing performs the preview itself and keeps the flag in its argv;
            // the other dry-run commands funnel into -validateLot.
            if (HandlerDryRunVerbs.Contains(verb))
                return [verb, "--dry-run", body];

            // The verb is dropped here; -validateLot receives only the body, without the define
            // split below, so a leading "DEFINE " stays in the body.
            return ["-validateLot", body];
        }

        // LOT DEFINE — strip the DEFINE prefix.
        if (LotDefineBodyVerbs.Contains(verb))
            return SplitLotDefineBody(command, firstWs);

        // Script/JSON bodies must not go through quote-aware tokenization: python source
        // and JSON actions contain free punctuation.
        if (LotScriptBodyVerbs.Contains(verb))
            return [verb, command[(firstWs + 1)..]];

        // JSON payload verbs: first token split off, the rest kept verbatim.
        if (JsonPayloadVerbs.Contains(verb))
            return SplitJsonPayloadCommand(command, firstWs);

        // Verbs whose entire tail is one argument, kept verbatim.
        if (VerbatimArgumentVerbs.Contains(verb))
            return [verb, command[(firstWs + 1)..].Trim()];

        return SplitMqttCommandQuoted(command);
    }

    /// <summary>
    /// Splits a payload-body verb into <c>verb firstToken rest</c>: the first token ends at the
    /// first whitespace, and the rest (leading whitespace trimmed) is kept verbatim.
    /// </summary>
    /// <returns>
    /// A three-element array <c>{ verb, firstToken, rest }</c> when something follows the first
    /// token, <c>{ verb, firstToken }</c> when nothing does, <c>{ verb, body }</c> when the body
    /// has no whitespace, and the verb alone when there is no body.
    /// </returns>
    private static string[] SplitJsonPayloadCommand(string command, int verbEnd)
    {
        string verb = command[..verbEnd];
        // A body made only of whitespace returns the verb alone.
        string rest = command[(verbEnd + 1)..].TrimStart();
        if (rest.Length == 0)
            return [verb];

        // End of the first payload token.
        int boundary = -1;
        for (int i = 0; i < rest.Length; i++)
        {
            if (char.IsWhiteSpace(rest[i]))
            {
                boundary = i;
                break;
            }
        }

        if (boundary < 0)
            return [verb, rest];

        string first = rest[..boundary];
        // Text up to the first whitespace is the action name; "-runAction go {\"a\": 1}" gives
        // {"-runAction", "go", "{\"a\": 1}"}.
        string remainder = rest[(boundary + 1)..].TrimStart();

        return remainder.Length > 0
            ? [verb, first, remainder]
            : [verb, first];
    }

    /// <summary>Strips a leading <c>--dryRun</c> / <c>--dry-run</c> flag, returning the body.</summary>
    private static bool TryStripDryRun(string afterVerb, out string body)
    {
        string trimmed = afterVerb.TrimStart();

        foreach (string flag in DryRunFlags)
        {
            // The whitespace check stops "--dry-runner" from matching "--dry-run".
            if (trimmed.StartsWith(flag, StringComparison.OrdinalIgnoreCase) &&
                (trimmed.Length == flag.Length || char.IsWhiteSpace(trimmed[flag.Length])))
            {
                body = trimmed[flag.Length..].TrimStart();
                return true;
            }
        }

        // Callers read body only when this returns true.
        body = "";
        return false;
    }

    /// <summary>
    /// Splits a LOT define command. When the body starts with <c>DEFINE </c>, the result is
    /// <c>{ verb, "DEFINE", restAfterPrefix }</c>; otherwise <c>{ verb, body }</c>.
    /// </summary>
    private static string[] SplitLotDefineBody(string command, int verbEnd)
    {
        string verb = command[..verbEnd];
        string rest = command[(verbEnd + 1)..].TrimStart();

        if (!rest.StartsWith(DefinePrefix, StringComparison.OrdinalIgnoreCase))
            return [verb, rest];

        // The prefix space is consumed, so "DEFINE  X" leaves " X" with its extra leading space.
        return [verb, "DEFINE", rest[DefinePrefix.Length..]];
    }

    private static string[] SplitMqttCommandQuoted(string command)
    {
        List<string> tokens = TokenizeQuoted(command);

        if (tokens.Count == 0)
            return [];

        // At most three entries: "-v a b c d" becomes {"-v", "a", "b c d"}, rejoined with single
        // spaces, so original spacing and quotes inside the tail are lost.
        if (tokens.Count <= 3)
            return tokens.ToArray();

        return [tokens[0], tokens[1], string.Join(" ", tokens.Skip(2))];
    }
    
    /// <summary>
    /// Tokenizes on whitespace outside double quotes; the quote characters themselves are
    /// removed. Empty tokens are not emitted.
    /// </summary>
    internal static List<string> TokenizeQuoted(string command)
    {
        List<string> tokens = new();
        StringBuilder current = new();
        bool inQuotes = false;

        for (int i = 0; i < command.Length; i++)
        {
            char c = command[i];
            if (c == '"')
            {
                // Quotes are dropped and never escaped, so "\"a b\"c" yields the single token "a
                // bc"; an unclosed quote runs to the end.
                inQuotes = !inQuotes;
            }
            else if (!inQuotes && char.IsWhiteSpace(c))
            {
                if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }
            }
            else
            {
                current.Append(c);
            }
        }

        if (current.Length > 0)
            tokens.Add(current.ToString());

        return tokens;
    }

    /// <summary>
    /// True when any argument is a request id flag.
    /// </summary>
    internal static bool ContainsRequestId(string[] args)
    {
        if (args == null) return false;
        for (int i = 0; i < args.Length; i++)
        {
            if (IsRequestIdFlag(args[i]))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Splits a trailing option tail out of the third argument into additional argv entries,
    /// when that argument starts with a CLI option or contains an embedded request marker;
    /// any text before the marker is appended to the second argument. For single-name
    /// commands without such a tail, the third argument is joined back into the name.
    /// </summary>
    internal static string[] ExpandSplitPayloadTail(string[] args)
    {
        if (args.Length < 3)
            return args;

        // A second argument that is itself an option means the argv is already option-shaped; it
        // is returned unchanged.
        if (args[1].TrimStart().StartsWith("-", StringComparison.Ordinal))
            return args;

        string combined = args[2];
        bool startsWithOption = combined.TrimStart().StartsWith("-", StringComparison.Ordinal);
        int markerIndex = MqttCommandTopics.FindOptionTailIndex(combined);
        bool hasEmbeddedId = markerIndex >= 0;

        // "-loadProject My Big Project" splits into {verb, "My", "Big Project"} and is rejoined
        // into one name here.
        if (!startsWithOption && !hasEmbeddedId && IsSingleNameCommand(args[0]))
            return new[] { args[0], args[1] + " " + combined };

        if (!startsWithOption && !hasEmbeddedId)
            return args;

        string bodyPart;
        string tailPart;
        if (startsWithOption)
        {
            bodyPart = string.Empty;
            tailPart = combined;
        }
        else
        {
            if (markerIndex >= 0)
            {
                bodyPart = combined[..markerIndex].TrimEnd();
                // Skipping one character steps past the marker's leading space, so the tail begins
                // with the flag, e.g. "x -requestId 7" gives tail "-requestId 7".
                tailPart = combined[(markerIndex + 1)..].TrimStart();
            }
            else
            {
                bodyPart = combined;
                tailPart = string.Empty;
            }
        }

        if (bodyPart.Length > 0)
            args[1] = args[1] + " " + bodyPart;

        if (string.IsNullOrEmpty(tailPart))
            return new[] { args[0], args[1] };

        // A null separator array splits on any whitespace, so quoted values in the tail are split
        // into separate entries.
        string[] tailTokens = tailPart.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        string[] expanded = new string[tailTokens.Length + 2];
        expanded[0] = args[0];
        expanded[1] = args[1];

        Array.Copy(tailTokens, 0, expanded, 2, tailTokens.Length);
        return expanded;
    }

    private static bool IsRequestIdFlag(string token) =>
        token.Equals("-requestId", StringComparison.OrdinalIgnoreCase) ||
        token.Equals("--request-id", StringComparison.OrdinalIgnoreCase);
    
    /// <summary>
    /// Trims a trailing envelope option tail from the body payload when the split left it glued
    /// to the body.
    /// </summary>
    internal static string[] StripBodyOptionTail(string[] args)
    {
        if (args != null &&
            args.Length == 3 &&
            !args[1].TrimStart().StartsWith("-", StringComparison.Ordinal))
        {
            int markerIndex = MqttCommandTopics.FindOptionTailIndex(args[2]);
            if (markerIndex >= 0)
                args[2] = args[2][..markerIndex].TrimEnd();
        }

        return args;
    }
}
