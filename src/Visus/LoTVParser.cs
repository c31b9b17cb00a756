/*
 * Turns LoTV panel source text into a PanelDefinition tree plus lists of errors and warnings.
 * Parse calls ParsePanel, which splits the source into indented, non-comment lines and reads the
 * DEFINE PANEL or DEFINE VISU header and the panel-level WITH options. It then walks the remaining
 * lines with an indent stack that decides which component each line belongs to, and hands BIND,
 * SET, ON, WITH and ADD lines to dedicated sub-parsers. Every sub-parser shares the ConsumeToken
 * and PeekToken tokenizers, which work on a `ref string rest` that each call shortens, so each
 * parser reads its own tokens in order and passes the remainder back. Many non-canonical spellings
 * are rewritten to the canonical form with a warning instead of being rejected. Whole-panel checks
 * for duplicate ids, a missing layout, binding gaps and AWAIT targets run after every line has
 * been read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TalroTix.Visus
{
    /// <summary>
    /// Line-by-line parser for LoTV source. Produces a PanelDefinition AST.
    /// Not a BNF-strict parser — it handles the grammar documented in the spec
    /// and reports errors / warnings in the result.
    /// </summary>
    public static class LoTVParser
    {
        /// <summary>
        /// Position interpretation for `WITH POSITION a, b`, `WITH POSITION a, b, c, d`
        /// and `WITH POSITION X a Y b` on a component header.
        /// </summary>
        private enum PositionForm
        {
            /// <summary>
            /// DetectPositionForm returns Unknown for an empty rest, for a first token that is
            /// neither X, Y nor a number, and for a count of one or three numbers; the POSITION
            /// handler then writes nothing and only warns.
            /// </summary>
            Unknown,
            TwoNumbers,    // N, M
            FourNumbers,   // N, M, N2, M2 — grid placement
            XYPair,        // X n Y m
        }

        /// <summary>
        /// Public entry point that never throws, because any exception from the line parsers is
        /// caught and turned into an error entry. Success is true only when ParsePanel returned a
        /// panel. Warnings can be present either way, and warnings alone never make a parse fail.
        /// </summary>
        public static LoTVParseResult Parse(string source)
        {
            var result = new LoTVParseResult();
            try
            {
                var panel = ParsePanel(source, result);
                if (panel != null)
                {
                    // SourceText is stored only on the success path, so a failed result carries
                    // neither a panel nor a copy of the input.
                    panel.SourceText = source;
                    result.Panel = panel;
                    result.Success = true;
                }
                else
                {
                    result.Success = false;
                    // ParsePanel records its own error before each of its null returns, so this
                    // generic message only appears if a null comes back with no error logged.
                    if (result.Errors.Count == 0)
                        result.Errors.Add("Failed to parse panel definition.");
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Exceptions are reduced to their message text. Any partial panel built before the
                // throw is discarded, because result.Panel is only assigned on the success path.
                result.Errors.Add($"Parser exception: {ex.Message}");
            }
            return result;
        }

        // ------------------------------------------------------------------
        // Line handling
        // ------------------------------------------------------------------

        private static List<(int indent, string content)> SplitLines(string source)
        {
            // Returns every line that has content as an (indent, text) pair with the leading
            // whitespace removed. The indent is a raw character count, so a tab counts as one
            // column just like a space, and mixing tabs and spaces changes which lines nest under
            // which.
            var lines = new List<(int, string)>();
            var raw = source.Split('\n');
            foreach (var r in raw)
            {
                // Splitting on \n and then trimming a trailing \r handles both LF and CRLF input.
                var line = r.TrimEnd('\r');
                var trimmed = line.TrimStart();
                // Blank lines and lines whose first non-blank characters are // are removed before
                // indents are measured, so they never open or close a block. A // that follows
                // other text on the same line stays part of the content.
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("//")) continue;
                // Because trimmed is a suffix of line, the length difference is exactly the number
                // of leading whitespace characters.
                int indent = line.Length - trimmed.Length;
                lines.Add((indent, trimmed));
            }
            return lines;
        }

        /// <summary>
        /// Matches a double-quoted string at the start of the text and allows backslash escapes
        /// inside it. Group 1 is the raw text between the quotes: escape sequences are kept as
        /// written, so a backslash-quote inside the string stays as two characters and is not
        /// unescaped anywhere in this class.
        /// </summary>
        private static readonly Regex _reString = new(@"^""((?:[^""\\]|\\.)*)""", RegexOptions.Compiled);
        /// <summary>
        /// Optional minus sign, digits and an optional fraction, with no exponent. Input such as
        /// 12px yields 12 and leaves px for the next token.
        /// </summary>
        private static readonly Regex _reNumber = new(@"^(-?\d+(?:\.\d+)?)", RegexOptions.Compiled);
        /// <summary>
        /// Identifiers may contain -, : and . after a leading letter or underscore, so gauge-1,
        /// ns:key and a.b each read as one token. A leading digit or minus never matches here,
        /// which is what lets _reNumber claim -5 and 3.2.
        /// </summary>
        private static readonly Regex _reIdent = new(@"^([A-Za-z_][A-Za-z0-9_\-:\.]*)", RegexOptions.Compiled);
        private static readonly Regex _reIndent = new(@"^(\s*)", RegexOptions.Compiled);

        private static string ReadString(string s)
        {
            if (s.StartsWith("\"") && s.Length >= 2)
                return s.Substring(1, s.Length - 2);
            return s;
        }

        /// <summary>
        /// Canonical LoTV component-type set. Lowercase kebab-case. Used by
        /// <see cref="NormalizeComponentType"/> to detect the LLM PascalCase
        /// drift (`Gauge`, `RealtimeChart`, `Value`, `Map`, `Indicator`) and
        /// coerce it to the canonical form. The Hub renderer matches types
        /// case-sensitively, so PascalCase types fall through to the default
        /// blank card placeholder.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> CanonicalComponentTypes = new(StringComparer.Ordinal)
        {
            "gauge", "indicator", "value", "text",
            "card", "chart", "realtime-chart", "table", "list",
            "button", "switch", "toggle", "slider",
            "input", "text-field", "number-field", "select", "date-picker",
            "map", "markers", "trace", "svg", "image", "video", "camera", "barcode",
            "audio", "frame", "header", "web-view", "twin-controls",
            "tabs", "accordion", "panel"
        };

        /// <summary>
        /// Common alias → canonical type mapping. Auto-corrected silently so an
        /// LLM that prefers PascalCase still produces a working dashboard.
        /// </summary>
        private static readonly Dictionary<string, string> ComponentTypeAliases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["realtimechart"] = "realtime-chart",
            ["realtime_chart"] = "realtime-chart",
            ["realtime chart"] = "realtime-chart",
            ["livechart"] = "realtime-chart",
            ["live-chart"] = "realtime-chart",
            ["textfield"] = "text-field",
            ["text_field"] = "text-field",
            ["numberfield"] = "number-field",
            ["number_field"] = "number-field",
            ["datepicker"] = "date-picker",
            ["date_picker"] = "date-picker",
            ["label"] = "text"
        };

        /// <summary>
        /// Normalize a type token emitted by the parser (header form or
        /// `WITH TYPE …` clause) to its canonical LoTV spelling. Returns the
        /// input unchanged when it is already canonical or unrecognised — the
        /// caller decides how to surface unknown tokens as warnings.
        /// </summary>
        private static string NormalizeComponentType(string raw)
        {
            // Resolution runs in a fixed order: exact canonical match, case-insensitive alias
            // lookup, lowercase canonical match, lowercase alias lookup, then kebab conversion.
            // For example, Gauge becomes gauge at the lowercase step, RealtimeChart is caught by
            // the alias table, and WebView only resolves at the kebab step as web-view.
            if (string.IsNullOrEmpty(raw)) return raw;
            if (CanonicalComponentTypes.Contains(raw)) return raw;
            if (ComponentTypeAliases.TryGetValue(raw, out string? aliased)) return aliased;
            // Auto-fold PascalCase / camelCase to kebab so future drift modes
            // (`ToggleSwitch` → `toggle-switch`) still resolve.
            string lower = raw.ToLowerInvariant();
            if (CanonicalComponentTypes.Contains(lower)) return lower;
            if (ComponentTypeAliases.TryGetValue(lower, out aliased)) return aliased;
            // Kebab conversion runs on the original spelling rather than on lower, because it
            // needs the uppercase letters to find word boundaries.
            string kebab = ToKebabCase(raw);
            if (CanonicalComponentTypes.Contains(kebab)) return kebab;
            // Unrecognised types come back unchanged, so ParseComponentHeader sees no difference
            // and adds no normalisation warning for them.
            return raw;
        }

        private static string ToKebabCase(string s)
        {
            // Inserts a dash before an uppercase letter that starts a new word, lowercases that
            // letter, and turns _ and space into dashes; every other character, digits included,
            // passes through unchanged. Example: ToggleSwitch gives toggle-switch, and HTMLView
            // gives html-view.
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length + 4);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsUpper(c))
                {
                    // The i > 0 guard stops a leading capital from producing a leading dash. The
                    // look-ahead test puts a dash before the last capital of an acronym run when a
                    // lowercase letter follows it, as at the L|V boundary in HTMLView.
                    if (i > 0 && (char.IsLower(s[i - 1]) || (i + 1 < s.Length && char.IsLower(s[i + 1]))))
                        sb.Append('-');
                    sb.Append(char.ToLowerInvariant(c));
                }
                else if (c == '_' || c == ' ')
                {
                    sb.Append('-');
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads a string, identifier or number token; returns null if the next token matches none of these patterns.
        /// </summary>
        private static string ConsumeToken(ref string rest)
        {
            // Tries a quoted string first, then an identifier, then a number, and removes what it
            // read plus any following whitespace from rest. Quoted tokens come back without their
            // quotes, so callers cannot tell "GET" from GET. This one-token-at-a-time contract is
            // what every sub-parser in this class builds on.
            rest = rest.TrimStart();
            if (string.IsNullOrEmpty(rest)) return null;
            if (rest[0] == '"')
            {
                var m = _reString.Match(rest);
                if (m.Success)
                {
                    rest = rest.Substring(m.Length).TrimStart();
                    return m.Groups[1].Value;
                }
            }
            var im = _reIdent.Match(rest);
            if (im.Success)
            {
                rest = rest.Substring(im.Length).TrimStart();
                return im.Groups[1].Value;
            }
            var nm = _reNumber.Match(rest);
            if (nm.Success)
            {
                rest = rest.Substring(nm.Length).TrimStart();
                return nm.Groups[1].Value;
            }
            // Fallback for text that matches no pattern, such as punctuation or an unterminated
            // quote: one character is dropped and null is returned. For example, =5 consumes the =
            // and leaves 5 for the next call. This guaranteed advance is what makes every `while
            // rest is not empty` loop here terminate.
            rest = rest.Substring(1).TrimStart();
            return null;
        }

        /// <summary>
        /// Condition source of an IF action: `GET TOPIC "x"` or a bare reference.
        /// </summary>
        private static string ParseConditionSource(ref string rest)
        {
            // With GET, the next token (TOPIC or any other kind word) is read and ignored, and the
            // third token is the source. So IF GET TOPIC "line/temp" > 80 yields line/temp.
            // Without GET, the first token is the source itself.
            var first = PeekToken(rest);
            if (first != null && first.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                ConsumeToken(ref rest); // GET
                var kind = ConsumeToken(ref rest);
                if (kind != null)
                    return ConsumeToken(ref rest);
            }
            return ConsumeToken(ref rest);
        }

        private static string ConsumeConditionOperator(ref string rest)
        {
            // Symbolic operators are matched on raw characters, because the tokenizer cannot
            // return them. The two-character forms are checked before > and < so that >= is not
            // split into > followed by a stray =.
            rest = rest.TrimStart();
            if (string.IsNullOrEmpty(rest)) return null;
            if (rest.StartsWith(">=", StringComparison.Ordinal))
            {
                rest = rest.Substring(2).TrimStart();
                return ">=";
            }
            if (rest.StartsWith("<=", StringComparison.Ordinal))
            {
                rest = rest.Substring(2).TrimStart();
                return "<=";
            }
            if (rest.StartsWith("!=", StringComparison.Ordinal))
            {
                rest = rest.Substring(2).TrimStart();
                return "!=";
            }
            if (rest.StartsWith("==", StringComparison.Ordinal))
            {
                rest = rest.Substring(2).TrimStart();
                return "==";
            }
            // Reached only when rest is non-empty, so rest[0] is in range.
            if (rest[0] == '>')
            {
                rest = rest.Substring(1).TrimStart();
                return ">";
            }
            if (rest[0] == '<')
            {
                rest = rest.Substring(1).TrimStart();
                return "<";
            }
            // Word operators go through the tokenizer. NOT EQUALS becomes !=, and any other word,
            // such as EQUALS, is returned unchanged.
            var word = ConsumeToken(ref rest);
            if (word != null && word.Equals("NOT", StringComparison.OrdinalIgnoreCase))
            {
                var next = ConsumeToken(ref rest);
                if (next != null && next.Equals("EQUALS", StringComparison.OrdinalIgnoreCase))
                    return "!=";
            }
            return word;
        }

        private static string ConsumeConditionValue(ref string rest)
        {
            // The value is any single token with its quotes stripped, so IF t == "5" and IF t == 5
            // store the same string.
            return ConsumeToken(ref rest);
        }

        /// <summary>
        /// Set ADD THRESHOLD AT 90 WITH COLOR "red"
        /// </summary>
        private static void ParseAddThreshold(string line, ComponentDefinition comp, LoTVParseResult result)
        {
            var rest = line.Substring("ADD THRESHOLD ".Length).TrimStart();
            if (PeekToken(rest)?.Equals("AT", StringComparison.OrdinalIgnoreCase) == false)
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': 'ADD THRESHOLD' requires 'AT <value>' — line ignored.");
                return;
            }
            ConsumeToken(ref rest); // AT
            var valueToken = ConsumeToken(ref rest);
            if (valueToken == null || !double.TryParse(valueToken, NumberStyles.Float, CultureInfo.InvariantCulture, out var atValue))
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': 'ADD THRESHOLD AT' requires a numeric value — line ignored.");
                return;
            }
            var thr = new VisuThreshold { Value = atValue };
            // Optional WITH COLOR / LABEL
            while (!string.IsNullOrEmpty(rest.Trim()))
            {
                var next = PeekToken(rest);
                if (next == null) break;
                if (next.Equals("WITH", StringComparison.OrdinalIgnoreCase))
                {
                    ConsumeToken(ref rest);
                    var sub = ConsumeToken(ref rest);
                    if (sub != null && sub.Equals("COLOR", StringComparison.OrdinalIgnoreCase))
                    {
                        thr.Color = ConsumeToken(ref rest);
                    }
                }
                else if (next.Equals("LABEL", StringComparison.OrdinalIgnoreCase))
                {
                    ConsumeToken(ref rest);
                    thr.Label = ConsumeToken(ref rest);
                }
                else
                {
                    result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': unknown token '{next}' in ADD THRESHOLD line — ignored.");
                    ConsumeToken(ref rest);
                }
            }
            comp.Thresholds.Add(thr);
        }

        // ------------------------------------------------------------------
        // Core parsing
        // ------------------------------------------------------------------

        private static PanelDefinition ParsePanel(string source, LoTVParseResult result)
        {
            // From here on, only the (indent, content) list is used. Blank and comment lines are
            // already gone, so index 0 must be the header.
            var lines = SplitLines(source);
            if (lines.Count == 0)
            {
                result.Errors.Add("Empty source.");
                return null;
            }

            // Header
            var header = lines[0].content;
            // Header matching is case-insensitive and prefix-based. Both keywords lead to the same
            // parse; only the length that is skipped differs.
            if (!header.StartsWith("DEFINE PANEL", StringComparison.OrdinalIgnoreCase) &&
                !header.StartsWith("DEFINE VISU", StringComparison.OrdinalIgnoreCase))
            {
                result.Errors.Add("Source must start with DEFINE PANEL or DEFINE VISU.");
                return null;
            }

            var panel = new PanelDefinition();
            string rest = header.StartsWith("DEFINE PANEL", StringComparison.OrdinalIgnoreCase)
                ? header.Substring("DEFINE PANEL".Length).TrimStart()
                : header.Substring("DEFINE VISU".Length).TrimStart();
            // The panel name is the first token after the keyword, quoted or bare, and a header
            // with no name is rejected here. Title starts out equal to the name, and a WITH TITLE
            // option can replace it.
            panel.Name = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(panel.Name))
            {
                result.Errors.Add("Panel has no name after DEFINE PANEL.");
                return null;
            }
            panel.Title = panel.Name;

            // Inline WITH clauses on the header line (e.g. "WITH COLUMNS 12 WITH TITLE \"Foo\"")
            ParsePanelInlineOptions(rest, panel, result);

            // Index of the first nested ADD COMPONENT / ADD PANEL line (-1 when there is none).
            int nestedStartIndex = -1;
            // Finds the first child line so that the indentation cleanup below only treats the
            // WITH lines above it as panel options. WITH lines after that point may belong to
            // components.
            for (var i = 1; i < lines.Count; i++)
            {
                var content = lines[i].content;
                if (content.StartsWith("ADD COMPONENT", StringComparison.OrdinalIgnoreCase) ||
                    content.StartsWith("ADD PANEL", StringComparison.OrdinalIgnoreCase))
                {
                    nestedStartIndex = i;
                    break;
                }
            }

            // -------------------------------------------------------------------------
            // Mixed indentation cleanup: panel-level WITH lines before the first
            // component that are indented less than the others (or less than the
            // first component) are raised to that indent, so a single mis-indented
            // WITH line is still read as a panel option.
            // -------------------------------------------------------------------------
            int optionLimit = nestedStartIndex < 0 ? lines.Count : nestedStartIndex;
            // ledgerMaxIndent and ledgerMinIndent bracket the indents of the panel-level WITH
            // lines. Example: WITH lines at 2 and 4 with a first ADD COMPONENT at 4 give min 2 and
            // max 4, so the 2-space line is moved to 4.
            int ledgerMaxIndent = -1;
            int ledgerMinIndent = int.MaxValue;
            for (var i = 1; i < optionLimit; i++)
            {
                var (indent, content) = lines[i];
                if (!content.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase)) continue;
                if (indent > ledgerMaxIndent) ledgerMaxIndent = indent;
                if (indent < ledgerMinIndent) ledgerMinIndent = indent;
            }

            // Including the first child's indent means that a lone WITH line at 0, with components
            // at 4, is also raised to 4 so it matches the column the components use.
            if (nestedStartIndex >= 0 && lines[nestedStartIndex].indent > ledgerMaxIndent)
                ledgerMaxIndent = lines[nestedStartIndex].indent;

            // The block runs only when the target indent is positive and at least one WITH line
            // sits below it. With no WITH lines at all, ledgerMinIndent stays int.MaxValue and the
            // block is skipped without a warning.
            if (ledgerMaxIndent > 0 && ledgerMinIndent < ledgerMaxIndent)
            {
                for (var i = 1; i < optionLimit; i++)
                {
                    var (indent, content) = lines[i];
                    if (!content.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase)) continue;
                    if (indent < ledgerMaxIndent)
                        lines[i] = (ledgerMaxIndent, content);
                }
                result.Warnings.Add(
                    $"Panel '{panel.Name}' had mixed panel-level WITH indentation " +
                    $"(some lines at indent {ledgerMinIndent}, others at {ledgerMaxIndent}); " +
                    $"normalized to {ledgerMaxIndent} spaces. " +
                    $"Recommended style: indent every panel-level WITH line and every top-level ADD COMPONENT line 4 spaces under DEFINE PANEL.");
            }

            // Indent-based parent stack: (component, indentLevel).
            // Children with larger indent than their parent nest under it.
            // Lines at or below the panel-level indent close every open component.
            //
            // The parent stack stores (component, indent, isImplicitSection): implicit
            // sections are synthesised for each nested `ADD TAB` / `ADD SECTION` so that
            // the children that follow it nest beneath the section panel rather than
            // collapsing back up to the panel root.
            int childIndent = -1;
            // childIndent is the smallest indent of any WITH, ADD COMPONENT or ADD PANEL line
            // after the header, wherever it appears. Lines at or above that depth are panel-level
            // and deeper lines are nested. Example: top-level lines at 4 with BIND lines at 8 give
            // childIndent 4.
            for (var j = 1; j < lines.Count; j++)
            {
                var (_indent, content) = lines[j];
                if (content.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase) ||
                    content.StartsWith("ADD COMPONENT", StringComparison.OrdinalIgnoreCase) ||
                    content.StartsWith("ADD PANEL", StringComparison.OrdinalIgnoreCase))
                {
                    if (childIndent < 0 || _indent < childIndent)
                    {
                        childIndent = _indent;
                    }
                }
            }
            if (childIndent < 0)
            {
                // Without any such line, the parser assumes a 4-space panel depth.
                childIndent = 4;
            }

            // Each entry records a component, the indent of the line that opened it, and whether
            // it is a tab or section body. The stack top is the component that deeper lines apply
            // to.
            var parentStack = new Stack<(ComponentDefinition comp, int indent, bool implicitSection)>();
            // current is the component that BIND, SET, ON and WITH lines modify. It is re-derived
            // from the stack top for every nested line.
            ComponentDefinition current = null;
            // This field and the ones after it hold multi-line capture state: an ON block whose
            // actions follow on deeper lines, an IF … THEN block inside it, a quoted value
            // spanning lines, a MAPPING block, and an action's WITH continuation. Every mode is
            // checked at the top of the loop before normal dispatch, so a captured line is never
            // also read as a component line.
            VisuEventHandler pendingHandler = null;
            int pendingHandlerIndent = -1;
            // Set when an IF line inside an ON block ends with THEN and has no inline THEN action.
            // Later deeper lines then go into its then or else list.
            VisuAction pendingConditional = null;
            bool pendingHandlerInElseBranch = false;
            // pendingWhen collects a SET or WITH line whose quoted string is still open, plus the
            // lines that follow, until the quote count is even. pendingWhenParenBalance holds the
            // running count of unescaped quotes.
            string pendingWhen = null;
            int pendingWhenParenBalance = 0;
            // The binding whose Mapping receives pairs from following lines that are indented
            // deeper than pendingMappingIndent.
            DataBinding pendingMappingBinding = null;
            int pendingMappingIndent = -1;
            // When set, deeper lines that do not start with an action verb are read as key=value
            // pairs into this dictionary, which belongs to the last action of the captured ON
            // block.
            Dictionary<string, string> pendingHandlerWithDict = null;
            int pendingHandlerWithIndent = -1;

            for (int li = 1; li < lines.Count; li++)
            {
                var (indent, content) = lines[li];
                // Quoted-string continuation has the highest priority. The line is appended with a
                // single space whatever its indent, and its own leading whitespace is already
                // gone. Parsing resumes only when the total number of unescaped quotes is even, so
                // a SET CONTENT value that opens a quote on one line and closes it on the next is
                // parsed as one SET line.
                if (pendingWhen != null)
                {
                    pendingWhen = pendingWhen + " " + content;
                    pendingWhenParenBalance += CountUnescapedQuotes(content);
                    if (pendingWhenParenBalance % 2 == 0)
                    {
                        if (current != null) ParseComponentLine(pendingWhen, current, result);
                        pendingWhen = null; pendingWhenParenBalance = 0;
                    }
                    continue;
                }
                // ON-block capture: every line indented deeper than the ON line belongs to the
                // handler, including SET and BIND lines. A line at the same or a smaller indent
                // ends capture and falls through to normal dispatch below.
                if (pendingHandler != null)
                {
                    if (indent > pendingHandlerIndent)
                    {
                        // In WITH-continuation mode, deeper lines that do not start with an action
                        // verb add key=value pairs to the previous action. The first line that
                        // starts with a verb ends that mode and is then parsed as an action.
                        if (pendingHandlerWithDict != null)
                        {
                            var firstTok = PeekToken(content);
                            if (firstTok == null || !IsActionVerb(firstTok))
                            {
                                var inlineRest = content;
                                ParseKeyValuePairs(ref inlineRest, pendingHandlerWithDict, result);
                                continue;
                            }
                            else
                            {
                                pendingHandlerWithDict = null;
                                pendingHandlerWithIndent = -1;
                            }
                        }

                        // A line containing only ELSE switches the open IF block to its else list;
                        // it is not an action itself.
                        if (IsElseOnlyLine(content))
                        {
                            pendingHandlerInElseBranch = true;
                            continue;
                        }

                        // While an IF … THEN block is open, every deeper line goes to that
                        // conditional instead of the handler, until the ON block itself ends.
                        // There is no separate end marker for the IF.
                        if (pendingConditional != null)
                        {
                            var target = pendingHandlerInElseBranch
                                ? pendingConditional.ElseActions
                                : pendingConditional.ThenActions;
                            ParseActionsInline(content, target, result);
                            continue;
                        }

                        // Outside an IF block, the line's actions are appended to the handler in
                        // order.
                        ParseActionsInline(content, pendingHandler.Actions, result);
                        // A bare WITH at the end of an action line opens a continuation for that
                        // action's parameters. For example, INVOKE ACTION "restart" WITH followed
                        // by indented target=line1 lines fills ActionParameters.
                        if (EndsWithBareWithClause(content) && pendingHandler.Actions.Count > 0)
                        {
                            var pendingDict = GetActionParamDictionary(pendingHandler.Actions[^1]);
                            if (pendingDict != null)
                            {
                                pendingHandlerWithDict = pendingDict;
                                pendingHandlerWithIndent = indent;
                            }
                        }

                        var lastAction = pendingHandler.Actions.Count > 0
                            ? pendingHandler.Actions[^1]
                            : null;
                        // A block IF is recognised by its shape: the last action is a conditional,
                        // it got no inline THEN action, and the line literally ends with THEN. An
                        // example is IF GET TOPIC "t" > 80 THEN on its own line with PUBLISH lines
                        // indented below it.
                        if (lastAction?.Kind == ActionKind.Conditional
                            && lastAction.ThenActions.Count == 0
                            && content.TrimEnd().EndsWith("THEN", StringComparison.OrdinalIgnoreCase))
                        {
                            pendingConditional = lastAction;
                            pendingHandlerInElseBranch = false;
                        }
                        continue;
                    }

                    // Reaching this point means the line is not deeper than the ON line. The block
                    // is closed and every capture field is reset before the line is handled as
                    // ordinary input.
                    pendingHandler = null;
                    pendingHandlerIndent = -1;
                    pendingHandlerWithDict = null;
                    pendingHandlerWithIndent = -1;
                    pendingConditional = null;
                    pendingHandlerInElseBranch = false;
                }

                // MAPPING capture: deeper lines add pairs to the pending binding. A line at the
                // same or a smaller indent ends capture and is then processed normally.
                if (pendingMappingBinding != null)
                {
                    if (indent > pendingMappingIndent)
                    {
                        var mappingRest = content;
                        ParseMappingClause(ref mappingRest, pendingMappingBinding);
                        continue;
                    }
                    pendingMappingBinding = null;
                    pendingMappingIndent = -1;
                }

                // An open quote is only tracked on SET and WITH lines while a component is
                // current. On other lines an odd quote count is left to the line parser.
                if (current != null)
                {
                    bool startsStatement = content.StartsWith("SET ", StringComparison.OrdinalIgnoreCase)
                        || content.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase);

                    // An odd count of unescaped quotes means a string is still open at the end of
                    // the line.
                    if (startsStatement && CountUnescapedQuotes(content) % 2 == 1)
                    {
                        pendingWhen = content;
                        pendingWhenParenBalance = CountUnescapedQuotes(content);
                        continue;
                    }
                }

                // Panel-level item (ADD COMPONENT / ADD SECTION / ADD PANEL / WITH)
                if (indent <= childIndent)
                {
                    // A line at panel depth closes every open component, so the stack is emptied
                    // before the line is dispatched.
                    parentStack.Clear();
                    current = null;

                    if (content.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Panel-level WITH lines that come after the first component are still
                        // panel options, because they sit at panel depth.
                        ParsePanelWith(content, panel, result);
                    }
                    else if (content.StartsWith("ADD COMPONENT", StringComparison.OrdinalIgnoreCase))
                    {
                        // Top-level components get no parent id. A header that fails to parse has
                        // already logged an error and is skipped, which leaves current null.
                        var comp = ParseComponentHeader(content, null, result);
                        if (comp == null) continue;
                        // Assigns an id if none was given, adds the component to the flat list,
                        // and pushes it at this indent so that deeper lines attach to it.
                        AttachNestedComponent(comp, parent: null, panel, parentStack, indent);
                        current = comp;
                    }
                    else if (content.StartsWith("ADD SECTION", StringComparison.OrdinalIgnoreCase))
                    {
                        // ADD SECTION is meaningful only inside an accordion component. At the
                        // panel level there is no parent to attach to — warn and ignore.
                        result.Warnings.Add(
                            $"Panel '{panel.Name}': ADD SECTION outside accordion container ignored.");
                    }
                    else if (content.StartsWith("ADD PANEL", StringComparison.OrdinalIgnoreCase))
                    {
                        if (TryParseNestedPanelLine(content, parent: null, panel, result, parentStack, indent, out ComponentDefinition nestedPanel))
                            current = nestedPanel;
                    }
                    // Any other line at panel depth has no component to apply to and is skipped.
                    continue;
                }

                // Lines nested under an ADD COMPONENT (bindings, sets, handlers).
                while (parentStack.Count > 0 && indent <= parentStack.Peek().indent) parentStack.Pop();
                // The loop above pops every entry whose opening indent is at least this line's
                // indent, so the remaining top is the nearest enclosing component. Example: with a
                // parent opened at 4 and a child at 8, a BIND at 12 goes to the child, while a
                // BIND at 8 pops the child and goes to the parent.
                current = parentStack.Count > 0 ? parentStack.Peek().comp : null;

                if (content.StartsWith("ADD COMPONENT", StringComparison.OrdinalIgnoreCase))
                {
                    // Inline nested component — attach to the nearest non-null parent.
                    var parent = current?.Id;
                    // The new component takes the enclosing component as its parent and is pushed
                    // at this indent. It owns the lines below it until a line at or above this
                    // indent appears.
                    var comp = ParseComponentHeader(content, parent, result);
                    if (comp != null)
                    {
                        AttachNestedComponent(comp, current, panel, parentStack, indent);
                        current = comp;
                    }
                }
                else if (content.StartsWith("ADD TAB", StringComparison.OrdinalIgnoreCase))
                {
                    // Tab and section bodies are pushed as implicit sections. A following deeper
                    // ADD PANEL names the body instead of creating another child.
                    if (TryParseTabLine(content, current, panel, result, parentStack, indent, out var tabPanel))
                        current = tabPanel;
                }
                else if (content.StartsWith("ADD SECTION", StringComparison.OrdinalIgnoreCase))
                {
                    if (TryParseSectionLine(content, current, panel, result, parentStack, indent, out var sectionPanel))
                        current = sectionPanel;
                }
                else if (content.StartsWith("ADD PANEL", StringComparison.OrdinalIgnoreCase))
                {
                    if (TryParseNestedPanelLine(content, current, panel, result, parentStack, indent, out var nestedPanel))
                        current = nestedPanel;
                }
                else if (current != null)
                {
                    // ON lines are parsed at once. If the handler ends up with no actions, or the
                    // line ends with a bare WITH, capture mode begins for the following deeper
                    // lines.
                    if (content.StartsWith("ON ", StringComparison.OrdinalIgnoreCase))
                    {
                        ParseEventHandler(content, current, result);
                        // Remember the last ON block we opened so nested actions
                        // become its Actions. Keep `current` pointed at the
                        // component so future BIND/SET lines still land on the
                        // component, not on the ON event.
                        var lastHandler = current.EventHandlers.Count > 0
                            ? current.EventHandlers[^1]
                            : null;
                        if (lastHandler != null)
                        {
                            // An ON line with no inline body, such as ON CLICK DO, starts an
                            // action block.
                            if (lastHandler.Actions.Count == 0)
                            {
                                // Block start with no inline body — enter capture mode.
                                pendingHandler = lastHandler;
                                pendingHandlerIndent = indent;
                                pendingConditional = null;
                                pendingHandlerInElseBranch = false;
                            }
                            else if (EndsWithBareWithClause(content))
                            {
                                // An ON line whose last inline action ends with WITH, such as ON
                                // CLICK DO INVOKE ACTION "x" WITH, captures the following deeper
                                // lines as that action's parameters. GetActionParamDictionary
                                // returns null for actions without a parameter dictionary, and
                                // then only the block capture remains.
                                pendingHandler = lastHandler;
                                pendingHandlerIndent = indent;
                                var pendingDict = GetActionParamDictionary(
                                    lastHandler.Actions[^1]);
                                if (pendingDict != null)
                                {
                                    pendingHandlerWithDict = pendingDict;
                                    pendingHandlerWithIndent = indent;
                                }
                            }
                        }
                    }
                    else if (IsBindMappingHeader(content) && current.Bindings.Count > 0)
                    {
                        // A stand-alone MAPPING or WITH MAPPING line applies to the component's
                        // most recent binding. Pairs on the same line are read now, and deeper
                        // lines after it are captured. With no binding yet, the line goes to the
                        // general parser instead.
                        var pendingBinding = current.Bindings[^1];
                        pendingBinding.Mapping ??= new Dictionary<string, string>(StringComparer.Ordinal);
                        var mappingRest = StripMappingHeaderPrefix(content);
                        if (!string.IsNullOrWhiteSpace(mappingRest))
                            ParseMappingClause(ref mappingRest, pendingBinding);
                        pendingMappingBinding = pendingBinding;
                        pendingMappingIndent = indent;
                    }
                    else
                    {
                        // Comparing the binding count before and after tells whether this line
                        // added a binding. Only then does a trailing MAPPING keyword open capture
                        // for that new binding.
                        var mappingBindingsBefore = current.Bindings.Count;
                        ParseComponentLine(content, current, result);
                        if (current.Bindings.Count > mappingBindingsBefore
                            && content.StartsWith("BIND ", StringComparison.OrdinalIgnoreCase)
                            && EndsWithMappingKeyword(content))
                        {
                            var lastBinding = current.Bindings[^1];
                            lastBinding.Mapping ??= new Dictionary<string, string>(StringComparer.Ordinal);
                            pendingMappingBinding = lastBinding;
                            pendingMappingIndent = indent;
                        }
                    }
                }
            }

            // Detect duplicate component ids — silent overwrites in the dashboard
            // hub are the worst outcome (one component vanishes without warning).
            foreach (var group in panel.Components
                .Where(c => !string.IsNullOrEmpty(c.Id))
                .GroupBy(c => c.Id, StringComparer.Ordinal)
                .Where(g => g.Count() > 1))
            {
                // Ids compare ordinally, so Pump and pump are distinct. Generated ids are chosen
                // to be unused at the moment they are assigned, so a duplicate always involves at
                // least one id written in the source.
                result.Warnings.Add(
                    $"Panel '{panel.Name}': component id \"{group.Key}\" is used by {group.Count()} components. The hub keys components by id; later " +
                    $"occurrences silently overwrite earlier ones. Add WITH ID <unique-name> to each to disambiguate.");
            }

            // Default-layout sanity: a panel with multiple top-level children but
            // no explicit `WITH LAYOUT` clause falls through to "vertical" (every
            // widget renders as a full-width row). Warn with a recommended grid
            // column count: N for up to 3 components, 3 for 4-6, 4 for 7+; or
            // `WITH LAYOUT "positioned"` for HMI / SCADA screens.
            if (string.IsNullOrEmpty(panel.Layout))
            {
                // Only components without a ParentId count as top-level.
                int topLevel = panel.Components.Count(c => string.IsNullOrEmpty(c.ParentId));
                if (topLevel >= 2)
                {
                    // Recommended columns: 2 or 3 components get that many, 4 to 6 get 3, and 7 or
                    // more get 4. For example, 5 top-level components produce a recommendation of
                    // COLUMNS 3.
                    int recommended = topLevel <= 3 ? topLevel : topLevel <= 6 ? 3 : 4;
                    result.Warnings.Add(
                        $"Panel '{panel.Name}' has {topLevel} top-level components " +
                        "but no WITH LAYOUT line; defaulting to 'vertical' (every widget " +
                        "renders full-width, stacked top-to-bottom). Emit 'WITH LAYOUT \"grid\" COLUMNS " +
                        $"{recommended}' " +
                        "(rule: N=count if <=3, else 3 for 4-6 components, else 4) or 'WITH LAYOUT \"positioned\"' " +
                        "for an HMI / SCADA screen.");
                }
            }

            // These checks run last because they need every component and binding. They only add
            // warnings and never change the panel.
            WarnDashboardBindingGaps(panel, result);
            WarnAwaitTargets(panel, result);
            return panel;
        }

        /// <summary>
        /// `SET AWAIT "<ids>"` names the components whose value the action's reply is
        /// written to, and every run hangs until each of them reports back. A target that
        /// is not a component of this panel can never report, so the action would just
        /// time out — the dashboard then reads as broken with no visible cause.
        /// </summary>
        private static void WarnAwaitTargets(PanelDefinition panel, LoTVParseResult result)
        {
            // Keeps the first component seen for each id; later duplicates are ignored for these
            // lookups.
            var byId = new Dictionary<string, ComponentDefinition>(StringComparer.Ordinal);
            foreach (var c in panel.Components)
                if (!string.IsNullOrEmpty(c.Id) && !byId.ContainsKey(c.Id)) byId[c.Id] = c;

            foreach (var comp in panel.Components)
            {
                // Only string values under the await key are checked. SET AWAIT and WITH AWAIT
                // both reach this key through the generic fallback, which lowercases the key.
                if (!comp.Props.TryGetValue("await", out var v)) continue;
                if (v is not string s) continue;
                string owner = comp.Id ?? comp.Type;

                // AWAIT settles the button's `pending`/`error` state, so it only means
                // something on a button — anywhere else it would be stored and never read.
                if (!string.Equals(comp.Type, "button", StringComparison.OrdinalIgnoreCase))
                {
                    result.Warnings.Add($"Component '{owner}': SET AWAIT only applies to buttons; it is ignored on '{comp.Type}'.");
                    continue;
                }

                // The value is a comma-separated id list. Empty entries are dropped and each entry
                // is trimmed, so "a, b,," checks a and b.
                foreach (var tok in s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (!byId.TryGetValue(tok, out var target))
                    {
                        result.Warnings.Add(
                            $"Component '{owner}': SET AWAIT names unknown component \"{tok}\". " +
                            "Use the id of a component in this panel.");
                        continue;
                    }
                    // A known target with no binding is still reported, because nothing would ever
                    // update its value.
                    if (target.Bindings.Count == 0)
                        result.Warnings.Add(
                            $"Component '{owner}': SET AWAIT target \"{tok}\" has no BIND, so the wait can only time out. " +
                            "Name the component that is bound to the topic the action's answer lands on.");
                }
            }
        }

        // Warns about bindings that parse fine but cannot deliver data: a table/list bound
        // with BIND DATA but without SET COLUMNS, or a BIND STATE to a "<route>/status"
        // shortcut instead of the published route status topic.
        private static void WarnDashboardBindingGaps(PanelDefinition panel, LoTVParseResult result)
        {
            foreach (var comp in panel.Components)
            {
                // Type may be null for a component whose header set only an id, hence the empty
                // default.
                string type = comp.Type ?? "";
                bool isGridLike = type.Equals("table", StringComparison.OrdinalIgnoreCase)
                               || type.Equals("list", StringComparison.OrdinalIgnoreCase);

                if (isGridLike)
                {
                    // Only a DATA binding triggers the SET COLUMNS check. A VALUE binding on a
                    // table already has DATA as its target at this point, because
                    // RemapTableValueBinding changed it while the BIND line was parsed.
                    bool hasDataBinding = comp.Bindings.Exists(b => b.Target == BindTarget.Data);
                    if (hasDataBinding && !comp.Props.ContainsKey("columns"))
                    {
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': table BIND DATA has no SET COLUMNS. " +
                            "The grid stays empty without column names matching the JSON fields. " +
                            "JSON:API feeds ({ \"data\": [ … ] }) also need WITH JSON_PATH \"data\".");
                    }
                }

                // `BIND STATE TO "<route>/status"` binds route state (idle|running|done|error), not health:
                // the status topic publishes JSON with `.health` — bind the "$SYS/Calrorel/Routes/<route>/status"
                // topic WITH JSON_PATH "health" instead.
                foreach (var b in comp.Bindings)
                {
                    // The shortcut pattern is a STATE reference with exactly one slash that ends
                    // in /status and does not start with $SYS/. For example, pump-3/status matches
                    // and the warning names pump-3, while plant/pump/status has a second slash and
                    // is left alone.
                    if (b.Target == BindTarget.State && !string.IsNullOrEmpty(b.Reference)
                        && !b.Reference.StartsWith("$SYS/", StringComparison.Ordinal)
                        && b.Reference.EndsWith("/status", StringComparison.OrdinalIgnoreCase))
                    {
                        int origin = b.Reference.IndexOf('/');
                        // origin > 0 rejects a leading slash, and the second IndexOf confirms that
                        // no further slash follows.
                        if (origin > 0 && b.Reference.IndexOf('/', origin + 1) < 0)
                        {
                            string originName = b.Reference.Substring(0, origin);
                            result.Warnings.Add(
                                $"Component '{comp.Id ?? comp.Type}': BIND STATE to \"{b.Reference}\" " +
                                "looks like a route-status shortcut. Route health is published at " +
                                $"\"$SYS/Calrorel/Routes/{originName}/status\" (JSON with health/connection) — " +
                                "bind that topic WITH JSON_PATH \"health\". Ignore this warning if \"" +
                                b.Reference + "\" is a real application topic.");
                        }
                    }
                }
            }
        }

        private static void EnsureComponentId(ComponentDefinition comp, PanelDefinition panel)
        {
            // Explicit ids are kept. Otherwise the id is the first free <type>-<n>, starting at 1,
            // with component as the base when the type is missing. Example: two unnamed gauges
            // become gauge-1 and gauge-2, and if gauge-1 is already taken explicitly, the first
            // generated id is gauge-2.
            if (!string.IsNullOrEmpty(comp.Id)) return;
            var baseId = string.IsNullOrEmpty(comp.Type) ? "component" : comp.Type;
            var existing = new HashSet<string>(
                panel.Components.Where(c => !string.IsNullOrEmpty(c.Id)).Select(c => c.Id),
                StringComparer.Ordinal);
            int n = 1;
            string candidate;
            do
            {
                candidate = $"{baseId}-{n++}";
            }
            while (existing.Contains(candidate));
            comp.Id = candidate;
        }

        /// <summary>
        /// Parses an <c>ADD SECTION</c> panel-level container line.
        /// Grammar: <c>ADD SECTION "&lt;title&gt;"</c>.
        /// </summary>
        private static ComponentDefinition ParseSectionHeader(string line, string parentId, PanelDefinition panel, LoTVParseResult result)
        {
            string rest = line.Substring("ADD SECTION".Length).TrimStart();
            string title = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(title))
            {
                result.Errors.Add("ADD SECTION missing title string.");
                return null;
            }

            var section = new ComponentDefinition
            {
                Type = "section",
                ParentId = parentId
            };
            section.Props["title"] = title;

            EnsureSectionId(section, panel, result);

            return section;
        }

        private static void EnsureSectionId(ComponentDefinition section, PanelDefinition panel, LoTVParseResult result)
        {
            string title = section.Props.TryGetValue("title", out var t) ? t?.ToString() : null;
            string slug = SlugifySectionTitle(title);
            var existing = new HashSet<string>(
                panel.Components.Where(c => !string.IsNullOrEmpty(c.Id)).Select(c => c.Id),
                StringComparer.Ordinal);
            if (!existing.Contains(slug))
            {
                section.Id = slug;
                return;
            }

            int n = 2;
            string candidate;
            do
            {
                candidate = $"{slug}-{n++}";
            }
            while (existing.Contains(candidate));
            section.Id = candidate;
            result.Warnings.Add(
                $"Panel '{panel.Name}': duplicate section title slug after normalisation; " +
                $"using id \"{candidate}\".");
        }

        private static string SlugifySectionTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
                return "section";
            string lower = title.ToLowerInvariant();
            string hyphenated = Regex.Replace(lower, @"[^a-z0-9]+", "-").Trim('-');
            if (!string.IsNullOrEmpty(hyphenated))
                return "section-" + hyphenated;
            return "section";
        }

        private static void ParsePanelInlineOptions(string rest, PanelDefinition panel, LoTVParseResult result)
        {
            // Scans the rest of the header line for WITH clauses and skips any other token one at
            // a time. For example, DEFINE PANEL ops WITH COLUMNS 12 WITH TITLE "Ops" sets both the
            // column count and the title.
            while (!string.IsNullOrEmpty(rest))
            {
                rest = rest.TrimStart();
                if (!rest.StartsWith("WITH", StringComparison.OrdinalIgnoreCase))
                {
                    ConsumeToken(ref rest); // skip unknown
                    continue;
                }
                // The keyword may be followed by a space or directly by the key; the right length
                // is stripped for each case.
                rest = rest.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase)
                    ? rest.Substring(5).TrimStart()
                    : rest.Substring(4).TrimStart();
                ParsePanelWithClauses(ref rest, panel, result);
            }
        }

        private static void ParsePanelWith(string line, PanelDefinition panel, LoTVParseResult result)
        {
            // Used for stand-alone panel-level WITH lines. One line may carry several pairs, such
            // as WITH LAYOUT "grid" COLUMNS 3.
            var rest = line.Substring("WITH ".Length).TrimStart();
            ParsePanelWithClauses(ref rest, panel, result);
        }

        private static void ParsePanelWithClauses(ref string rest, PanelDefinition panel, LoTVParseResult result)
        {
            // Reads key/value pairs until rest is empty. An extra WITH before a key is skipped, so
            // both WITH WITH TITLE "x" and WITH TITLE "x" WITH THEME dark work.
            while (!string.IsNullOrEmpty(rest))
            {
                rest = rest.TrimStart();
                // Legacy format: 'WITH WITH TITLE "..."' — swallow the extra WITH.
                if (rest.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase))
                    rest = rest.Substring(5).TrimStart();

                var keyTok = ConsumeToken(ref rest);
                // An unreadable token ends the clause list.
                if (keyTok == null) break;
                ParsePanelWithKey(keyTok, ref rest, panel, result);
            }
        }

        private static void ParsePanelWithKey(string key, ref string rest, PanelDefinition panel, LoTVParseResult result)
        {
            // Keys are matched case-insensitively. A key with no case here is dropped on its own,
            // so its value token is read as the next key and is usually dropped too; parsing then
            // realigns on the following key.
            rest = rest.TrimStart();
            switch (key.ToUpperInvariant())
            {
                case "TITLE":
                    panel.Title = ConsumeToken(ref rest) ?? panel.Title;
                    break;
                case "VISIBILITY":
                {
                    var v = ConsumeToken(ref rest);
                    if (v != null) panel.Visibility = ParseVisibility(v, panel);
                    break;
                }
                case "STATE":
                {
                    var s = ConsumeToken(ref rest);
                    if (s != null) panel.State = ParseState(s);
                    break;
                }
                case "LAYOUT":
                    panel.Layout = ConsumeToken(ref rest) ?? panel.Layout;
                    break;
                case "COLUMNS":
                    // A non-integer value such as 12.5 is consumed but leaves Columns unchanged;
                    // ROWS behaves the same way.
                    if (int.TryParse(ConsumeToken(ref rest), out var cols)) panel.Columns = cols;
                    break;
                case "ROWS":
                    if (int.TryParse(ConsumeToken(ref rest), out var rows)) panel.Rows = rows;
                    break;
                case "THEME":
                    ParsePanelTheme(ref rest, panel, result);
                    break;
                case "SHARE":
                {
                    // SHARE TO GROUP "ops" and SHARE TO USER "name" add to the share lists.
                    // Repeated clauses accumulate, nothing removes duplicates, and any other
                    // target word is consumed and ignored.
                    var scope = ConsumeToken(ref rest);
                    if (!string.IsNullOrEmpty(scope) && scope.Equals("TO", StringComparison.OrdinalIgnoreCase))
                    {
                        var target = ConsumeToken(ref rest);
                        var name = ConsumeToken(ref rest);
                        if (target != null && name != null)
                        {
                            if (target.Equals("GROUP", StringComparison.OrdinalIgnoreCase))
                                panel.SharedGroups.Add(name);
                            else if (target.Equals("USER", StringComparison.OrdinalIgnoreCase))
                                panel.SharedUsers.Add(name);
                        }
                    }
                    break;
                }
                case "SHARED":
                {
                    // SHARED is accepted with exactly the same handling as SHARE.
                    var shareTo = ConsumeToken(ref rest);
                    if (!string.IsNullOrEmpty(shareTo) && shareTo.Equals("TO", StringComparison.OrdinalIgnoreCase))
                    {
                        var target = ConsumeToken(ref rest);
                        var name = ConsumeToken(ref rest);
                        if (target != null && name != null)
                        {
                            if (target.Equals("GROUP", StringComparison.OrdinalIgnoreCase))
                                panel.SharedGroups.Add(name);
                            else if (target.Equals("USER", StringComparison.OrdinalIgnoreCase))
                                panel.SharedUsers.Add(name);
                        }
                    }
                    break;
                }
            }
        }

        private static void ParsePanelTheme(ref string rest, PanelDefinition panel, LoTVParseResult result)
        {
            // The theme is stored lowercased and only if it is light or dark, so DARK becomes
            // dark. Any other value leaves Theme unset and adds a warning.
            var themeTok = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(themeTok))
            {
                result.Warnings.Add($"Panel '{panel.Name}': WITH THEME requires 'light' or 'dark' — theme omitted.");
                return;
            }
            var lower = themeTok.ToLowerInvariant();
            if (lower == "light" || lower == "dark")
            {
                panel.Theme = lower;
                return;
            }
            result.Warnings.Add($"Panel '{panel.Name}': WITH THEME must be 'light' or 'dark'; got '{themeTok}' — theme omitted.");
        }

        private static VisibilityMode ParseVisibility(string token, PanelDefinition panel)
        {
            // Unrecognised visibility words map to Private rather than Public.
            switch (token.ToUpperInvariant())
            {
                case "PUBLIC":  return VisibilityMode.Public;
                case "SHARED":  return VisibilityMode.Shared;  // context via SharedGroups/SharedUsers set by SHARE clauses
                case "PRIVATE": return VisibilityMode.Private;
                default:        return VisibilityMode.Private;
            }
        }

        private static VisuState ParseState(string token)
        {
            // Anything other than PUBLISHED or ARCHIVED, including misspellings, gives Draft.
            switch (token.ToUpperInvariant())
            {
                case "PUBLISHED": return VisuState.Published;
                case "ARCHIVED":  return VisuState.Archived;
                default: return VisuState.Draft;
            }
        }

        // ------------------------------------------------------------------
        // Component parsing
        // ------------------------------------------------------------------

        /// <summary>
        /// Parses the header line of a component. Handles the inline
        /// `ADD COMPONENT "id" WITH TYPE "text"` and the bare-type form
        /// `ADD COMPONENT gauge "id" AT COLUMN 0 …`.
        /// </summary>
        private static ComponentDefinition ParseComponentHeader(string line, string parentId, LoTVParseResult result)
        {
            // The first token decides the shape of the header. A quoted token is the id; a bare
            // token is the type and may be followed by a quoted id. Example: ADD COMPONENT gauge
            // "boiler-temp" AT COLUMN 0 ROW 1 gives type gauge, id boiler-temp, column 0 and row
            // 1.
            var rest = line.Substring("ADD COMPONENT".Length).TrimStart();
            // Quoting is tested before ConsumeToken strips the quotes, because afterwards "gauge"
            // and gauge cannot be told apart.
            bool firstIsQuoted = rest.StartsWith("\"");
            var first = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(first))
            {
                result.Errors.Add("ADD COMPONENT missing identifier.");
                return null;
            }
            var comp = new ComponentDefinition { ParentId = parentId };

            if (firstIsQuoted)
            {
                // Quoted first token is the id (`ADD COMPONENT "cmp-foo" WITH TYPE "value"`)
                comp.Id = first;
            }
            else
            {
                // Bare first token is the type (`ADD COMPONENT gauge AT COLUMN 0 …`)
                comp.Type = first;
                // A quoted second token after a bare type is the id. Without one, the id is
                // generated when the component is attached.
                if (rest.StartsWith("\""))
                {
                    var second = ConsumeToken(ref rest);
                    if (!string.IsNullOrEmpty(second))
                        comp.Id = second;
                }
            }

            // The remaining tokens are read as keywords. WITH reads exactly one key and its value
            // each time, so every option needs its own WITH. Tokens that match no handled keyword
            // are consumed and ignored.
            while (!string.IsNullOrEmpty(rest))
            {
                var tok = ConsumeToken(ref rest);
                if (tok == null) break;
                if (tok.Equals("WITH", StringComparison.OrdinalIgnoreCase))
                {
                    ParseComponentWith(ref rest, comp, result);
                }
                else if (tok.Equals("AT", StringComparison.OrdinalIgnoreCase))
                {
                    // AT has already been consumed here. ParseAt reads COLUMN, ROW and SPAN groups
                    // and stops at the next other token.
                    ParseAt(ref rest, comp);
                }
                else if (tok.Equals("TYPE", StringComparison.OrdinalIgnoreCase))
                {
                    // A bare TYPE keyword replaces any type set so far, without the conflict check
                    // that WITH TYPE performs.
                    comp.Type = ConsumeToken(ref rest);
                }
                else if (tok.Equals("OF", StringComparison.OrdinalIgnoreCase)
                         && string.Equals(PeekToken(rest), "TYPE", StringComparison.OrdinalIgnoreCase))
                {
                    // Non-canonical: `ADD COMPONENT trip-counter OF TYPE gauge COLUMN 0 …`
                    ConsumeToken(ref rest); // TYPE
                    string aliasType = ConsumeToken(ref rest);
                    // Example: in ADD COMPONENT trip-counter OF TYPE gauge, trip-counter was first
                    // stored as the type; the helper moves it to the id and sets the type to
                    // gauge.
                    ApplyNonCanonicalTypeAlias(first, firstIsQuoted, aliasType, "OF TYPE", comp, result);
                }
                else if (tok.Equals("AS", StringComparison.OrdinalIgnoreCase))
                {
                    // Non-canonical: `ADD COMPONENT trip-counter AS gauge COLUMN 0 …`
                    string aliasType = ConsumeToken(ref rest);
                    ApplyNonCanonicalTypeAlias(first, firstIsQuoted, aliasType, "AS", comp, result);
                }
            }

            // Normalise the type into canonical LoTV form — the Hub renderer
            // matches types case-sensitively, so PascalCase / camelCase /
            // snake_case slip past it and fall through to the default blank
            // card placeholder. Auto-correct + warn so the user keeps the
            // intended visualisation.
            if (!string.IsNullOrEmpty(comp.Type))
            {
                // Normalisation runs once, after all header clauses, so a type from WITH TYPE,
                // TYPE, OF TYPE or AS is covered. Types set later by indented WITH TYPE lines are
                // not normalised here.
                string normalised = NormalizeComponentType(comp.Type);
                if (!string.Equals(normalised, comp.Type, StringComparison.Ordinal))
                {
                    result.Warnings.Add(
                        $"Component '{comp.Id ?? normalised}' type '{comp.Type}' is not a canonical " +
                        $"LoTV type token. Use the kebab-case lowercase form '{normalised}' (the Hub " +
                        "renderer matches types case-sensitively; PascalCase types render as a blank card placeholder). Auto-corrected for this deploy — please update the source.");
                    comp.Type = normalised;
                }
            }

            return comp;
        }

        /// <summary>
        /// Handles the non-canonical short-form type declarations:
        ///   `ADD COMPONENT trip-counter OF TYPE gauge COLUMN 0 ROW 0 …`  (bare id + OF TYPE)
        ///   `ADD COMPONENT trip-counter AS gauge COLUMN 0 ROW 0 …`        (bare id + AS)
        /// Auto-correct by assigning the bare token to id and the alias to type;
        /// ParseComponentHeader then normalises the type against the canonical set.
        /// </summary>
        private static void ApplyNonCanonicalTypeAlias(
            string firstToken,
            bool firstIsQuoted,
            string typeToken,
            string aliasKeyword,
            ComponentDefinition comp,
            LoTVParseResult result)
        {
            // The bare first token becomes the id only while it is still sitting unchanged in Type
            // and no id was given. A quoted first token is already the id and is left as is.
            if (string.IsNullOrEmpty(typeToken)) return;

            // The first bare token was already routed to comp.Type by the
            // outer loop. Promote it to id and let the alias win for type.
            if (!firstIsQuoted && string.IsNullOrEmpty(comp.Id) &&
                !string.IsNullOrEmpty(comp.Type) &&
                string.Equals(comp.Type, firstToken, StringComparison.Ordinal))
            {
                comp.Id = firstToken;
            }
            // A non-empty alias always replaces Type, even when a WITH TYPE earlier on the same
            // header set one.
            comp.Type = typeToken;

            result.Warnings.Add(
                $"Component '{comp.Id ?? typeToken}': 'ADD COMPONENT {firstToken} {aliasKeyword} {typeToken}' " +
                "is non-canonical. The canonical form is " +
                $"'ADD COMPONENT \"{firstToken}\" WITH TYPE \"{typeToken.ToLowerInvariant()}\"' " +
                "(quoted id, lowercase kebab-case type). Auto-corrected for this deploy.");
        }

        private static void AttachNestedComponent(
            ComponentDefinition comp,
            ComponentDefinition parent,
            PanelDefinition panel,
            Stack<(ComponentDefinition comp, int indent, bool implicitSection)> stack,
            int indent)
        {
            // The component goes into the flat panel list and, when a parent exists, into that
            // parent's Children as well, so the tree and the list hold the same object. The push
            // makes it the owner of the deeper lines that follow.
            EnsureComponentId(comp, panel);
            panel.Components.Add(comp);
            parent?.Children.Add(comp);
            stack.Push((comp, indent, implicitSection: false));
        }

        private static bool TryParseTabLine(
            string line,
            ComponentDefinition parent,
            PanelDefinition panel,
            LoTVParseResult result,
            Stack<(ComponentDefinition comp, int indent, bool implicitSection)> stack,
            int indent,
            out ComponentDefinition tabPanel)
        {
            // Creates a titled panel body under the current component and pushes it marked as an
            // implicit section, which lets a following ADD PANEL rename it. A parent whose type is
            // not tabs still gets the body, with a warning.
            tabPanel = CreateTitledContainerBody(line, "ADD TAB", parent, panel, result, expectedParentType: "tabs");
            if (tabPanel == null) return false;
            panel.Components.Add(tabPanel);
            parent?.Children.Add(tabPanel);
            stack.Push((tabPanel, indent, implicitSection: true));
            return true;
        }

        private static bool TryParseSectionLine(
            string line,
            ComponentDefinition parent,
            PanelDefinition panel,
            LoTVParseResult result,
            Stack<(ComponentDefinition comp, int indent, bool implicitSection)> stack,
            int indent,
            out ComponentDefinition sectionPanel)
        {
            // Same as tabs, except that the expected parent type is accordion.
            sectionPanel = CreateTitledContainerBody(line, "ADD SECTION", parent, panel, result, expectedParentType: "accordion");
            if (sectionPanel == null) return false;
            panel.Components.Add(sectionPanel);
            parent?.Children.Add(sectionPanel);
            stack.Push((sectionPanel, indent, implicitSection: true));
            return true;
        }

        private static ComponentDefinition CreateTitledContainerBody(
            string line,
            string keyword,
            ComponentDefinition parent,
            PanelDefinition panel,
            LoTVParseResult result,
            string expectedParentType)
        {
            // Grammar: ADD TAB "Title" / ADD SECTION "Title"
            string rest = line.Substring(keyword.Length).TrimStart();
            // The title is the first token. Without one, an error is recorded and nothing is
            // pushed, so the lines under it attach to the enclosing component instead.
            string title = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(title))
            {
                result.Errors.Add($"{keyword} missing title.");
                return null;
            }
            if (parent == null)
            {
                result.Warnings.Add($"{keyword} \"{title}\" appears at panel level without a parent container; creating a titled panel child of the panel root.");
            }
            else if (!string.Equals(parent.Type, expectedParentType, StringComparison.OrdinalIgnoreCase))
            {
                result.Warnings.Add(
                    $"{keyword} \"{title}\" is nested under component '{parent.Id}' (type '{parent.Type}'); " +
                    $"expected parent type '{expectedParentType}'. Tab/section will still be created as a titled panel.");
            }
            // The body is a plain panel component whose only prop is its title. Its id is built
            // from the parent id and a slug of the title.
            var body = new ComponentDefinition
            {
                ParentId = parent?.Id,
                Type = "panel",
                Id = GenerateTabBodyId(parent?.Id, title, panel),
                Props = new Dictionary<string, object>(StringComparer.Ordinal) { ["title"] = title }
            };
            return body;
        }

        /// <summary>
        /// `ADD PANEL <panel-name> AT ...` — append a nested LoTV panel
        /// (panel section) to whatever root the current stack expects.
        /// </summary>
        private static bool TryParseNestedPanelLine(
            string line,
            ComponentDefinition parent,
            PanelDefinition panel,
            LoTVParseResult result,
            Stack<(ComponentDefinition comp, int indent, bool implicitSection)> stack,
            int indent,
            out ComponentDefinition nestedPanel)
        {
            nestedPanel = null;
            string rest = line.Substring("ADD PANEL".Length).TrimStart();
            // The first token after ADD PANEL is the name, and it is used as the component id.
            string panelId = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(panelId))
            {
                result.Errors.Add("ADD PANEL missing panel name.");
                return false;
            }
            // When the top of the stack is an implicit tab/section body, ADD PANEL
            // names that body instead of creating another child: its id becomes the
            // panel name and the AT clause applies to it.
            if (stack.Count > 0 && stack.Peek().implicitSection)
            {
                // Example: ADD TAB "Overview" followed by an indented ADD PANEL overview-panel AT
                // COLUMN 0 renames the tab body to overview-panel and applies the placement to it.
                // The body is renamed in place, so the object already in panel.Components and in
                // the parent's Children carries the new id.
                var (enclosing, enclosingIndent, _) = stack.Peek();
                enclosing.Id = panelId;
                ParseAt(ref rest, enclosing);
                stack.Pop();
                // Re-pushing with the implicit flag cleared means a second ADD PANEL under the
                // same tab creates a real child instead of renaming the body again.
                stack.Push((enclosing, enclosingIndent, implicitSection: false));
                nestedPanel = enclosing;
                return true;
            }

            var comp = new ComponentDefinition
            {
                ParentId = parent?.Id,
                Type = "panel",
                Id = panelId
            };
            // ParseAt accepts a leading AT, which is why the clause can be passed along with its
            // keyword.
            ParseAt(ref rest, comp);
            EnsureComponentId(comp, panel);
            AttachNestedComponent(comp, parent, panel, stack, indent);
            nestedPanel = comp;
            return true;
        }

        private static string GenerateTabBodyId(string parentId, string title, PanelDefinition panel)
        {
            // Example: parent main-tabs and title "Live Data" give main-tabs-tab-live-data, and
            // with no parent the id is tab-live-data. If that id is taken, -2, -3 and so on are
            // appended until one is free.
            string slug = SlugifyForId(title);
            string baseId = string.IsNullOrEmpty(parentId) ? $"tab-{slug}" : $"{parentId}-tab-{slug}";
            var existing = new HashSet<string>(
                panel.Components.Where(c => !string.IsNullOrEmpty(c.Id)).Select(c => c.Id),
                StringComparer.Ordinal);
            if (!existing.Contains(baseId)) return baseId;
            int n = 2;
            string candidate;
            do { candidate = $"{baseId}-{n++}"; } while (existing.Contains(candidate));
            return candidate;
        }

        private static string SlugifyForId(string title)
        {
            // Letters and digits are lowercased and kept, and any run of other characters becomes
            // a single dash; no dash survives at either end. Example: " Pumps & Valves!" becomes
            // pumps-valves, and a title made only of symbols becomes untitled.
            // char.IsLetterOrDigit accepts non-ASCII letters, so accented letters are kept.
            if (string.IsNullOrEmpty(title)) return "untitled";
            var sb = new StringBuilder(title.Length);
            bool lastDash = false;
            foreach (var ch in title)
            {
                if (char.IsLetterOrDigit(ch)) { sb.Append(char.ToLowerInvariant(ch)); lastDash = false; }
                else if (!lastDash && sb.Length > 0) { sb.Append('-'); lastDash = true; }
            }
            while (sb.Length > 0 && sb[^1] == '-') sb.Length--;
            return sb.Length > 0 ? sb.ToString() : "untitled";
        }

        private static void ParseComponentLine(string line, ComponentDefinition comp, LoTVParseResult result)
        {
            string up = line.ToUpperInvariant();
            // Routes a nested component line by its leading keyword. ADD lines reach the threshold
            // parser only when THRESHOLD follows. Other ADD words do nothing here, because the
            // main loop handles ADD COMPONENT, TAB, SECTION and PANEL before calling this.
            if (line.StartsWith("BIND ", StringComparison.OrdinalIgnoreCase))
            {
                ParseBind(line, comp, result);
            }
            else if (line.StartsWith("ON ", StringComparison.OrdinalIgnoreCase))
            {
                ParseEventHandler(line, comp, result);
            }
            else if (line.StartsWith("SET ", StringComparison.OrdinalIgnoreCase))
            {
                ParseSet(line, comp, result);
            }
            else if (line.StartsWith("ADD ", StringComparison.OrdinalIgnoreCase))
            {
                var rest = line.Substring("ADD ".Length).TrimStart();
                if (rest.StartsWith("THRESHOLD", StringComparison.OrdinalIgnoreCase))
                {
                    // The text after ADD is passed on, so the clause parser sees THRESHOLD AT …;
                    // SET THRESHOLD reaches the same parser without the keyword.
                    ParseGaugeThresholdClause(ref rest, comp, result);
                }
            }
            else if (line.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase))
            {
                var rest = line.Substring("WITH ".Length).TrimStart();
                ParseComponentWith(ref rest, comp, result);
            }
            else if (up.StartsWith("ADD THRESHOLD "))
            {
                ParseAddThreshold(line, comp, result);
            }
            else if (line.StartsWith("AT ", StringComparison.OrdinalIgnoreCase))
            {
                var rest = line.Substring("AT ".Length).TrimStart();
                ParseAt(ref rest, comp);
            }
            else if (line.StartsWith("ADD THRESHOLD", StringComparison.OrdinalIgnoreCase))
            {
                ParseThreshold(line, comp);
            }
        }

        private static void ParseThreshold(string line, ComponentDefinition comp)
        {
            // "ADD THRESHOLD AT <value> WITH COLOR "#e11" LABEL "Critical""
            var atMatch = System.Text.RegularExpressions.Regex.Match(line, @"\bAT\s+(-?\d+(?:\.\d+)?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!atMatch.Success) return;
            if (!double.TryParse(atMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return;
            var dict = new Dictionary<string, object> { ["at"] = v, ["value"] = v };
            var colorMatch = System.Text.RegularExpressions.Regex.Match(line, @"COLOR\s+""([^""]*)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (colorMatch.Success) dict["color"] = colorMatch.Groups[1].Value;
            var labelMatch = System.Text.RegularExpressions.Regex.Match(line, @"LABEL\s+""([^""]*)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (labelMatch.Success) dict["label"] = labelMatch.Groups[1].Value;
            if (comp.Props.TryGetValue("thresholds", out var existing) && existing is List<object> list)
            {
                list.Add(dict);
            }
            else
            {
                comp.Props["thresholds"] = new List<object> { dict };
            }
        }

        private static void ParseComponentWith(ref string rest, ComponentDefinition comp, LoTVParseResult result)
        {
            // Reads one key token and dispatches on it case-insensitively. Each case consumes only
            // its own value tokens and leaves the rest for the caller. Header lines and indented
            // WITH lines both use this method.
            var key = ConsumeToken(ref rest);
            if (key == null) return;
            switch (key.ToUpperInvariant())
            {
                case "TYPE":
                {
                    // `ADD COMPONENT "x" WITH TYPE "gauge"` is the canonical form.
                    // When WITH TYPE collides with a type already set on the
                    // `ADD COMPONENT` header, the header wins — and a warning
                    // says so instead of swallowing it silently.
                    var newType = ConsumeToken(ref rest);
                    // Example: ADD COMPONENT gauge "g1" WITH TYPE "value" keeps gauge and warns.
                    // WITH TYPE "GAUGE" matches case-insensitively and is stored as GAUGE; the
                    // header normalisation pass then lowercases it.
                    if (string.IsNullOrEmpty(newType)) break;
                    if (string.IsNullOrEmpty(comp.Type) ||
                        string.Equals(comp.Type, newType, StringComparison.OrdinalIgnoreCase))
                    {
                        comp.Type = newType;
                    }
                    else
                    {
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': 'WITH TYPE \"{newType}\"' was " +
                            $"IGNORED because the component type was already set to \"{comp.Type}\" " +
                            "on the 'ADD COMPONENT' header. Remove the duplicate 'WITH TYPE' line — the header's type is authoritative.");
                    }
                    break;
                }
                case "ID":
                    var idv = ConsumeToken(ref rest);
                    // A missing or empty id leaves the current one in place. On an indented line,
                    // that may be a generated id.
                    if (!string.IsNullOrEmpty(idv)) comp.Id = idv;
                    break;
                case "COLUMN_SPAN":
                    // Spans accept integers only; a non-integer token is consumed and ignored.
                    if (int.TryParse(ConsumeToken(ref rest), out var csInt)) comp.ColSpan = csInt;
                    break;
                case "ROW_SPAN":
                    if (int.TryParse(ConsumeToken(ref rest), out var rsInt)) comp.RowSpan = rsInt;
                    break;
                case "TOPIC":
                {
                    // Non-canonical short-form: `WITH TOPIC "factory/line"`.
                    // Recognised as an implicit VALUE binding so the
                    // shorthand still produces a working widget.
                    var topicVal = ConsumeToken(ref rest);
                    if (topicVal == null) break;
                    // Adds a VALUE binding from the topic. Tokens after the topic are left for the
                    // caller and are not read as bind clauses.
                    comp.Bindings.Add(new DataBinding
                    {
                        Target = BindTarget.Value,
                        Source = BindSource.Topic,
                        Reference = topicVal
                    });
                    break;
                }
                case "INTERACT":
                    ParseInteract(ref rest, comp);
                    break;
                case "INTERACT_DENY":
                {
                    // Per-component interaction denial behaviour:
                    //   WITH INTERACT_DENY HIDE       (default)
                    //   WITH INTERACT_DENY NOTIFY     (notify on denied interact)
                    var denyVal = ConsumeToken(ref rest);
                    // Only NOTIFY selects notify; anything else, including a missing value, means
                    // hide.
                    comp.DenyMode = (denyVal != null && denyVal.Equals("NOTIFY", StringComparison.OrdinalIgnoreCase))
                        ? InteractDenyMode.Notify
                        : InteractDenyMode.Hide;
                    break;
                }
                case "BIND":
                    // Non-canonical short-form: `WITH BIND TOPIC "x/y"` — same
                    // semantic as bare `WITH TOPIC "x/y"`.
                    if (!string.Equals(PeekToken(rest), "TOPIC", StringComparison.OrdinalIgnoreCase)) break;
                    // Without TOPIC next, the case ends after consuming only the key, and the
                    // following token is left to the caller.
                    ConsumeToken(ref rest); // consume TOPIC keyword
                    var bindTopicVal = ConsumeToken(ref rest);
                    if (bindTopicVal == null) break;
                    comp.Bindings.Add(new DataBinding
                    {
                        Target = BindTarget.Value,
                        Source = BindSource.Topic,
                        Reference = bindTopicVal
                    });
                    break;
                case "LABEL":
                {
                    var v = ConsumeToken(ref rest);
                    // A missing value stores an empty string rather than skipping the prop, so
                    // WITH LABEL with nothing after it clears an earlier label. STYLE, TEXT, MIN
                    // and MAX behave the same way.
                    comp.Props["label"] = v ?? "";
                    break;
                }
                case "STYLE":
                {
                    var v = ConsumeToken(ref rest);
                    comp.Props["style"] = v ?? "";
                    break;
                }
                case "TEXT":
                {
                    // `WITH TEXT <value>`  -> component default copy.
                    // Mapped to the same `content` prop that `SET CONTENT "..."` writes.
                    var v = ConsumeToken(ref rest);
                    comp.Props["content"] = v ?? "";
                    break;
                }
                case "MIN":
                {
                    var v = ConsumeToken(ref rest);
                    // MIN and MAX are stored as unparsed text; only the RANGE case checks that its
                    // bounds are numeric.
                    comp.Props["min"] = v ?? "";
                    break;
                }
                case "MAX":
                {
                    var v = ConsumeToken(ref rest);
                    comp.Props["max"] = v ?? "";
                    break;
                }
                case "RANGE":
                {
                    // Canonical gauge form is the indented `SET RANGE FROM 0 TO 120`.
                    // The quoted CSV form `WITH RANGE "0,120"` and `WITH RANGE 0 … 120`
                    // are auto-corrected to min/max with a warning.
                    var first = ConsumeToken(ref rest);
                    string forcedMax = null;
                    bool splitFromToken = false;
                    // A single token that holds both bounds is split first. Example: WITH RANGE
                    // "0,120" gives min 0 and max 120 plus the CSV warning. A plain number such as
                    // 0 is never split, because TrySplitNumericPair rejects tokens that already
                    // parse as numbers.
                    if (!string.IsNullOrEmpty(first) && TrySplitNumericPair(first, out var splitMin, out var splitMax))
                    {
                        first = splitMin;
                        forcedMax = splitMax;
                        splitFromToken = true;
                    }
                    else
                    {
                        // For separate tokens, commas, dashes and blanks between the bounds are
                        // dropped and an optional TO is skipped, so WITH RANGE 0 - 120 and WITH
                        // RANGE 0 TO 120 both read 120 as the maximum.
                        var pos = rest.TrimStart(',', '-', ' ', '\t').TrimStart();
                        rest = pos;
                        if (PeekToken(rest)?.Equals("TO", StringComparison.OrdinalIgnoreCase) == true)
                            ConsumeToken(ref rest);
                        forcedMax = ConsumeToken(ref rest);
                    }
                    var firstNumeric = IsNumericLiteral(first);
                    // Each bound is written only if it parses as an invariant-culture number. A
                    // lone numeric bound with no second token sets min and adds no warning.
                    if (first != null && firstNumeric)
                    {
                        comp.Props["min"] = first;
                    }
                    if (forcedMax != null && IsNumericLiteral(forcedMax))
                    {
                        comp.Props["max"] = forcedMax;
                    }
                    // A non-numeric first bound writes neither min nor max, even when the second
                    // bound is numeric.
                    if (first != null && !firstNumeric)
                    {
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': 'WITH RANGE \"{first}\"' is not " +
                            "a recognised numeric range. The min/max were NOT written — gauges " +
                            "with a non-numeric range render as NaN. Rewrite as an indented " +
                            "'SET RANGE FROM <min> TO <max>' line under the component, with bare numbers (e.g. " +
                            "'SET RANGE FROM 0 TO 200').");
                    }
                    else if (splitFromToken && first != null && forcedMax != null)
                    {
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': 'WITH RANGE \"{first},{forcedMax}\"' " +
                            "(quoted CSV) is non-canonical and used to silently render gauges as NaN because the " +
                            $"entire \"min,max\" string was stored as `min` and `max` was " +
                            $"never set. Auto-corrected to min={first}, max={forcedMax}, but please " +
                            $"rewrite as an indented 'SET RANGE FROM {first} TO {forcedMax}' line " +
                            "under the component.");
                    }
                    else if (first != null && forcedMax != null)
                    {
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': 'WITH RANGE {first} … {forcedMax}' " +
                            "is non-canonical. Auto-corrected to min/max, but please rewrite as an " +
                            $"indented 'SET RANGE FROM {first} TO {forcedMax}' line under the " +
                            "component. The canonical SET form is line-oriented and avoids the " +
                            "comma/dash tokenization trap.");
                    }
                    break;
                }
                case "SERIES":
                {
                    // `WITH SERIES "<label>"` is NOT a valid LoTV clause for realtime-chart
                    // layered series. Canonical form is
                    //   BIND VALUE TO TOPIC "stock/hall-a/door-1"
                    //   SET SERIES_LABEL "Hall A — Door 1"
                    // Auto-correct by treating the label as the most-recent binding's
                    // SeriesLabel so the label isn't lost, and warn.
                    var seriesVal = ConsumeToken(ref rest);
                    // The label goes to the most recent binding, so it has to follow the BIND it
                    // names; before any binding exists it is kept as the seriesLabel prop. The
                    // warning is added even when the value is missing.
                    if (!string.IsNullOrEmpty(seriesVal))
                    {
                        // Stash on the last binding; without a binding, fall back to a Props key.
                        if (comp.Bindings.Count > 0)
                        {
                            var b = comp.Bindings[^1];
                            b.SeriesLabel = seriesVal;
                        }
                        else
                        {
                            comp.Props["seriesLabel"] = seriesVal;
                        }
                    }
                    result.Warnings.Add(
                        $"Component '{comp.Id ?? comp.Type}': 'WITH SERIES \"{seriesVal}\"' is " +
                        "not a valid LoTV clause. For realtime-chart series, write " +
                        "'BIND VALUE TO TOPIC \"...\"' and put the label on an indented 'SET SERIES_LABEL \"" +
                        $"{seriesVal}\"' line under the BIND. Auto-corrected to the last binding on this component.");
                    break;
                }
                case "POSITION":
                {
                    // Component headers take grid placement via AT COLUMN/ROW/SPAN;
                    // pixel placement is `SET POSITION X n Y n`, `SET WIDTH n`,
                    // `SET HEIGHT n` on positioned panels. `WITH POSITION` is
                    // auto-corrected from its shape:
                    //   X n Y m         -> pixel x/y
                    //   n1, n2          -> pixel x/y
                    //   n1, n2, n3, n4  -> grid (col, row, colspan, rowspan)
                    // Anything else is reported and left unapplied.
                    var form = DetectPositionForm(rest);
                    if (form == PositionForm.FourNumbers)
                    {
                        // Example: WITH POSITION 1, 0, 2, 1 sets column 1, row 0, column span 2
                        // and row span 1. A value such as 1.5 passes detection but leaves its
                        // field unchanged, because the values are parsed with int.TryParse.
                        var v1 = ConsumeToken(ref rest);
                        rest = rest.TrimStart(',', ' ', '\t').TrimStart();
                        var v2 = ConsumeToken(ref rest);
                        rest = rest.TrimStart(',', ' ', '\t').TrimStart();
                        var v3 = ConsumeToken(ref rest);
                        rest = rest.TrimStart(',', ' ', '\t').TrimStart();
                        var v4 = ConsumeToken(ref rest);
                        if (int.TryParse(v1, out var c1)) comp.Column = c1;
                        if (int.TryParse(v2, out var c2)) comp.Row = c2;
                        if (int.TryParse(v3, out var c3)) comp.ColSpan = c3;
                        if (int.TryParse(v4, out var c4)) comp.RowSpan = c4;
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': 'WITH POSITION {v1}, {v2}, {v3}, {v4}' " +
                            "is not a canonical LoTV clause. Auto-corrected " +
                            $"to grid placement. Rewrite as 'AT COLUMN {v1} ROW {v2} SPAN {v3} COLUMNS SPAN {v4} ROWS' " +
                            "on the ADD COMPONENT header. If this panel is 'WITH LAYOUT \"positioned\"', use " +
                            "'SET POSITION X n Y n' + 'SET WIDTH n' + 'SET HEIGHT n' instead — grid-cell coordinates collapse to pixel x,y on a positioned canvas.");
                    }
                    else if (form == PositionForm.XYPair || form == PositionForm.TwoNumbers)
                    {
                        // Two numbers (pair or N,M) means pixel x,y.
                        string x = null, y = null;
                        // The X/Y loop reads labelled values in either order and stops at the
                        // first other token. A label that is missing leaves that coordinate out of
                        // Props.
                        if (form == PositionForm.XYPair)
                        {
                            // Accepts both "X i Y j" and "Y i X j".
                            while (!string.IsNullOrEmpty(rest.TrimStart()))
                            {
                                var next = PeekToken(rest);
                                if (next == null) break;
                                if (next.Equals("X", StringComparison.OrdinalIgnoreCase))
                                {
                                    ConsumeToken(ref rest);
                                    x = ConsumeToken(ref rest);
                                }
                                else if (next.Equals("Y", StringComparison.OrdinalIgnoreCase))
                                {
                                    ConsumeToken(ref rest);
                                    y = ConsumeToken(ref rest);
                                }
                                else break;
                            }
                        }
                        else
                        {
                            // Example: WITH POSITION 120, 40 stores x 120 and y 40 as strings in
                            // Props.
                            x = ConsumeToken(ref rest);
                            rest = rest.TrimStart(',', ' ', '\t').TrimStart();
                            y = ConsumeToken(ref rest);
                        }
                        if (x != null) comp.Props["x"] = x;
                        if (y != null) comp.Props["y"] = y;
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': 'WITH POSITION {x} {y}' is " +
                            "non-canonical for a component header. Auto-corrected to pixel x/y for 'positioned' layout. Rewrite as an " +
                            $"indented 'SET POSITION X {x} Y {y}' (plus 'SET WIDTH n' and 'SET HEIGHT n') " +
                            "under the component. For grid layouts, use 'AT COLUMN n ROW m SPAN x COLUMNS SPAN y ROWS' on the ADD COMPONENT header instead.");
                    }
                    else
                    {
                        // Only the first token is consumed. Any remaining numbers go back to the
                        // caller, which ignores them on a header line.
                        var firstToken = ConsumeToken(ref rest);
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': 'WITH POSITION {firstToken} …' could " +
                            "not be interpreted as either grid (col, row, colspan, rowspan) or " +
                            "pixel (X n Y n) placement. Use 'AT COLUMN n ROW m SPAN x COLUMNS SPAN y ROWS' on the ADD " +
                            "COMPONENT header for grid layouts, or 'SET POSITION X n Y n' + 'SET WIDTH n' " +
                            "+ 'SET HEIGHT n' for positioned layouts.");
                    }
                    break;
                }
                default:
                {
                    // Other canonical 'SET X "v"' property keys written in WITH form
                    // (`ADD COMPONENT gauge AT … WITH ON_VALUE "OFFLINE" WITH COLOR "red"`).
                    // Handle the known property names so the dashboard still renders.
                    if (TryApplyCanonicalSetKey(key, ref rest, comp))
                    {
                        // Fallback order: the component property keys shared with SET come first,
                        // then binding-scoped keys, which need an existing binding, then a generic
                        // prop. For example, WITH UNIT "C" stores the unit and warns about the SET
                        // form.
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': 'WITH {key.ToUpperInvariant()}' " +
                            "is non-canonical for a component property. Use an indented " +
                            $"'SET {key.ToUpperInvariant()}' line under the component instead. " +
                            "Auto-corrected.");
                        break;
                    }
                    if (TryParseBindingSet(key, ref rest, comp))
                    {
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': 'WITH {key.ToUpperInvariant()}' " +
                            "is a binding-scoped property. Put it on an indented 'SET " +
                            $"{key.ToUpperInvariant()}' line under the relevant 'BIND' line. " +
                            "Auto-corrected to the last binding.");
                        break;
                    }
                    // Generic keys are lowercased, so WITH Foo "x" and SET FOO "x" both write
                    // props["foo"]. A missing value stores nothing but still produces the warning.
                    var v = ConsumeToken(ref rest);
                    if (v != null) comp.Props[key.ToLowerInvariant()] = v;
                    result.Warnings.Add(
                        $"Component '{comp.Id ?? comp.Type}': unknown 'WITH {key.ToUpperInvariant()}' " +
                        "key. Stored as a generic lowercased prop — the hub renderer may not recognise it. " +
                        "If this is a canonical property, use the indented 'SET' form.");
                    break;
                }
            }
        }

        private static void ParseInteract(ref string rest, ComponentDefinition comp)
        {
            // INTERACT with nothing after it, or followed by any word other than FOR, means
            // public, and that word is left unconsumed. FOR GROUP "ops" and FOR USER "name" set
            // the scope and add the name to the matching list. Repeated lines keep adding names,
            // and the last FOR line decides the scope. A FOR with an unknown kind or a missing
            // name changes nothing.
            var peek = PeekToken(rest);
            if (peek == null) { comp.Interact.Scope = InteractScope.Public; return; }
            if (peek.Equals("FOR", StringComparison.OrdinalIgnoreCase))
            {
                ConsumeToken(ref rest); // FOR
                var kind = ConsumeToken(ref rest);
                var name = ConsumeToken(ref rest);
                if (kind != null && name != null)
                {
                    if (kind.Equals("GROUP", StringComparison.OrdinalIgnoreCase))
                    {
                        comp.Interact.Scope = InteractScope.ForGroup;
                        comp.Interact.Groups.Add(name);
                    }
                    else if (kind.Equals("USER", StringComparison.OrdinalIgnoreCase))
                    {
                        comp.Interact.Scope = InteractScope.ForUser;
                        comp.Interact.Users.Add(name);
                    }
                }
            }
            else
            {
                comp.Interact.Scope = InteractScope.Public;
            }
        }

        private static void ParseAt(ref string rest, ComponentDefinition comp)
        {
            // Example: AT COLUMN 2 ROW 1 SPAN 3 COLUMNS SPAN 2 ROWS sets column 2, row 1, ColSpan
            // 3 and RowSpan 2. Numbers that are not integers are consumed but not stored.
            while (!string.IsNullOrEmpty(rest))
            {
                var tok = PeekToken(rest);
                if (tok == null) break;
                var upTok = tok.ToUpperInvariant();
                // Stop at the first token that is not part of the AT clause, so the caller can read it.
                // A leading AT is part of it: ADD PANEL hands the clause over with its keyword.
                if (upTok != "AT" && upTok != "COLUMN" && upTok != "ROW" && upTok != "SPAN") break;
                ConsumeToken(ref rest);
                switch (upTok)
                {
                    case "COLUMN":
                        if (int.TryParse(ConsumeToken(ref rest), out var col)) comp.Column = col;
                        break;
                    case "ROW":
                        if (int.TryParse(ConsumeToken(ref rest), out var row)) comp.Row = row;
                        break;
                    case "SPAN":
                    {
                        var numTok = ConsumeToken(ref rest);
                        var dirTok = ConsumeToken(ref rest);
                        if (dirTok != null && numTok != null && int.TryParse(numTok, out var num))
                        {
                            // Any direction word starting with COL sets the column span. Every
                            // other word, including ROWS or a misspelling, sets the row span. A
                            // SPAN that lacks its number or its direction sets nothing.
                            if (dirTok.StartsWith("COL", StringComparison.OrdinalIgnoreCase))
                                comp.ColSpan = num;
                            else
                                comp.RowSpan = num;
                        }
                        break;
                    }
                }
            }
        }

        // ------------------------------------------------------------------
        // BIND / ON / SET
        // ------------------------------------------------------------------

        private static void ParseBind(string line, ComponentDefinition comp, LoTVParseResult result)
        {
            var rest = line.Substring("BIND ".Length).TrimStart();
            // Dispatches on the first word after BIND. TEXT, ELEMENT and CSS go to the SVG and CSS
            // parsers; SERIES, row-like words and bare source keywords are rewritten; everything
            // else is read as <target> TO <source> <reference>. Every path returns without adding
            // a binding when the reference is missing.
            var head = ConsumeToken(ref rest);
            if (head == null) return;

            // BIND TEXT "element-id" TO TOPIC "topic-ref" is the SVG form.
            // BIND TEXT TO TOPIC "topic-ref" is auto-corrected to BIND CONTENT (text components) or BIND VALUE.
            if (head.Equals("TEXT", StringComparison.OrdinalIgnoreCase))
            {
                var textPeek = PeekToken(rest);
                if (textPeek != null && textPeek.Equals("TO", StringComparison.OrdinalIgnoreCase))
                {
                    ConsumeToken(ref rest); // TO
                    var textSource = ConsumeToken(ref rest);
                    var textReference = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(textReference)) return;
                    // Example: on a text component, BIND TEXT TO TOPIC "msg" becomes a CONTENT
                    // binding, while on a gauge the same line becomes a VALUE binding.
                    var textTarget = string.Equals(comp.Type, "text", StringComparison.OrdinalIgnoreCase) ? "CONTENT" : "VALUE";
                    result.Warnings.Add(
                        $"Component '{comp.Id ?? comp.Type}': 'BIND TEXT TO {textSource?.ToUpperInvariant()} \"{textReference}\"' " +
                        "is not SVG syntax (that form is 'BIND TEXT \"element-id\" TO TOPIC \"…\"' inside svg components). " +
                        $"Auto-corrected to 'BIND {textTarget} TO {textSource?.ToUpperInvariant()} \"{textReference}\"'. " +
                        "Please update the source.");
                    var textBinding = new DataBinding
                    {
                        Target = ParseBindTarget(textTarget),
                        Source = ParseBindSource(textSource),
                        Reference = textReference
                    };
                    ParseBindTrailingClauses(ref rest, textBinding);
                    comp.Bindings.Add(textBinding);
                    return;
                }
                ParseBindText(ref rest, comp, result);
                return;
            }

            // BIND ELEMENT "selector" SET PROPERTY "property" TO TOPIC "topic-ref"
            // BIND ELEMENT "#line-item-1" FILL TO TOPIC "…"
            if (head.Equals("ELEMENT", StringComparison.OrdinalIgnoreCase))
            {
                ParseBindElement(ref rest, comp, result);
                return;
            }

            // BIND CSS "--accent-color" TO TOPIC "factory/color"
            if (head.Equals("CSS", StringComparison.OrdinalIgnoreCase))
            {
                ParseBindCss(ref rest, comp, result);
                return;
            }

            // Accepted forms (generic):
            //   <target> TO TOPIC <ref> [<trailing clauses>...]
            //   <target> TO MODEL <ref> [<trailing clauses>...]
            //   <target> TO QUERY <ref> [<trailing clauses>...]
            string target, source, reference;
            bool wasMalformed = false;
            string malformedHint = null;
            string seriesLabel = null;

            // `BIND SERIES [<label>] [TO] TOPIC "..."` is not a valid LoTV bind target.
            // The canonical form is `BIND VALUE TO TOPIC "..."` with the legend label
            // on the next indented `SET SERIES_LABEL "..."` line. Auto-correct to the
            // canonical target and warn.
            if (head.Equals("SERIES", StringComparison.OrdinalIgnoreCase))
            {
                var peek = PeekToken(rest);
                if (peek != null && !peek.Equals("TO", StringComparison.OrdinalIgnoreCase)
                    && !IsBindSourceKeyword(peek))
                {
                    seriesLabel = ConsumeToken(ref rest);
                }
                if (PeekToken(rest)?.Equals("TO", StringComparison.OrdinalIgnoreCase) == true)
                    ConsumeToken(ref rest);
                source = ConsumeToken(ref rest);
                reference = ConsumeToken(ref rest);
                if (string.IsNullOrEmpty(reference)) return;
                target = "VALUE";
                wasMalformed = true;
                malformedHint = "'BIND SERIES' is not a valid bind target. Auto-corrected to " +
                                $"'BIND VALUE TO {source?.ToUpperInvariant()} \"{reference}\"'. " +
                                "Put the legend on an indented 'SET SERIES_LABEL \"...\"' line under the BIND.";
            }
            // `BIND ROWS TOPIC "…"` — ROWS/RECORDS are not bind targets. Tables take BIND DATA.
            else if (head.Equals("ROWS", StringComparison.OrdinalIgnoreCase) ||
                     head.Equals("ROW", StringComparison.OrdinalIgnoreCase) ||
                     head.Equals("RECORDS", StringComparison.OrdinalIgnoreCase) ||
                     head.Equals("RECORD", StringComparison.OrdinalIgnoreCase))
            {
                // ROWS, ROW, RECORDS and RECORD all become a DATA binding, and TO is optional.
                if (PeekToken(rest)?.Equals("TO", StringComparison.OrdinalIgnoreCase) == true)
                    ConsumeToken(ref rest);
                source = ConsumeToken(ref rest);
                reference = ConsumeToken(ref rest);
                if (string.IsNullOrEmpty(reference)) return;
                target = "DATA";
                wasMalformed = true;
                malformedHint = $"'BIND {head.ToUpperInvariant()}' is not a valid bind target. Auto-corrected to " +
                                $"'BIND DATA TO {source?.ToUpperInvariant()} \"{reference}\"'. " +
                                "Tables take BIND DATA plus SET COLUMNS — never BIND ROWS or BIND VALUE.";
            }
            // Short-form: `BIND TOPIC "x"` / `BIND MODEL "y"` / `BIND QUERY "z"`
            // without an explicit target. Treated as VALUE-of-source binds.
            else if (IsBindSourceKeyword(head))
            {
                // The first word is a source keyword. Without TO, the next token is the reference,
                // so BIND TOPIC "x" becomes a VALUE binding on topic x. With TO, the keyword
                // itself is taken as the target, and the known-target check below reports it.
                var peek = PeekToken(rest);
                if (peek == null || !peek.Equals("TO", StringComparison.OrdinalIgnoreCase))
                {
                    // No `TO` follows: the reference comes directly after the source
                    // keyword, e.g. `BIND TOPIC "factory/line"`. Auto-correct to the
                    // canonical `BIND VALUE TO TOPIC "..."` and warn.
                    reference = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(reference)) return;
                    target = "VALUE";
                    source = head;
                    wasMalformed = true;
                    malformedHint = $"'BIND {head.ToUpperInvariant()} \"{reference}\"' is shorthand that used to " +
                                    $"silently drop the binding. Auto-corrected to canonical " +
                                    $"'BIND VALUE TO {head.ToUpperInvariant()} \"{reference}\"'. " +
                                    $"Please update the source — the canonical form makes the bind target explicit.";
                }
                else
                {
                    target = head;
                    ConsumeToken(ref rest); // consume TO
                    source = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(source)) return;
                    reference = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(reference)) return;
                }
            }
            else
            {
                target = head;
                // next is the TO position. If it is a source keyword instead, TO was left out
                // (BIND VALUE TOPIC "x") and the line is accepted with a warning. Otherwise next
                // is consumed without a spelling check, and the two tokens after it are the source
                // and the reference.
                var next = ConsumeToken(ref rest);
                if (next == null) return;

                // BIND VALUE TOPIC "x" — missing `TO` between target and source.
                // Accept the malformed formation and warn.
                if (IsBindSourceKeyword(next) && !next.Equals("TO", StringComparison.OrdinalIgnoreCase))
                {
                    source = next;
                    reference = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(reference)) return;
                    wasMalformed = true;
                    malformedHint = $"'BIND {target.ToUpperInvariant()} {next.ToUpperInvariant()} \"{reference}\"' " +
                                    $"is missing the mandatory 'TO' keyword. Auto-corrected to " +
                                    $"'BIND {target.ToUpperInvariant()} TO {next.ToUpperInvariant()} \"{reference}\"'. " +
                                    "Please update the source.";
                }
                else
                {
                    source = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(source)) return;
                    reference = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(reference)) return;
                }
            }

            // These checks only warn: ParseBindTarget and ParseBindSource still map unknown words
            // to VALUE and TOPIC. At most one of the two warnings is issued per line, and the
            // target warning takes precedence.
            if (!IsKnownBindTarget(target))
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}' uses unknown BIND target '{target}'. " +
                    $"Valid targets: VALUE, STATE, CONTENT, COLOR, TITLE, LABEL, MAX, MIN, VISIBLE, DATA, SPEED, LOCATION, MARKERS, " +
                    $"TRACE. Falling back to VALUE — the binding will almost certainly subscribe to the wrong topic.");
            }
            else if (!IsBindSourceKeyword(source))
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}' BIND statement expected TOPIC, MODEL, or QUERY after 'TO' but found '{source}'. " +
                    $"Falling back to TOPIC.");
            }
            if (wasMalformed && !string.IsNullOrEmpty(malformedHint))
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': {malformedHint}");
            }

            var binding = new DataBinding
            {
                Target = ParseBindTarget(target),
                Source = ParseBindSource(source),
                Reference = reference,
                SeriesLabel = seriesLabel
            };
            // Trailing clauses must be read before the AS check, because AS is one of them. The
            // table remap comes after, once the target is settled.
            ParseBindTrailingClauses(ref rest, binding);
            // WITH AS <type> accepts only the known coerce types — anything else is dropped with a warning.
            NormalizeAsType(binding, comp, result);
            // Tables and lists receive their rows through BIND DATA, so a VALUE binding on them is remapped.
            RemapTableValueBinding(binding, comp, result);
            comp.Bindings.Add(binding);
        }

        private static void NormalizeAsType(DataBinding binding, ComponentDefinition comp, LoTVParseResult result)
        {
            // Known coerce types are kept, with BOOL spelled out as BOOLEAN. Any other type is
            // removed so the binding has no AsType at all, and the warning adds a hint for
            // length-like and JSON requests.
            if (string.IsNullOrEmpty(binding.AsType)) return;
            if (KnownAsTypes.Contains(binding.AsType))
            {
                // 'WITH AS BOOL' is a common short form; normalise to BOOLEAN.
                if (binding.AsType.Equals("BOOL", StringComparison.OrdinalIgnoreCase))
                    binding.AsType = "BOOLEAN";
                return;
            }
            var original = binding.AsType;
            // Drop the bogus AS clause.
            binding.AsType = null;
            var hint = original.Equals("LENGTH", StringComparison.OrdinalIgnoreCase)
                || original.Equals("COUNT", StringComparison.OrdinalIgnoreCase)
                || original.Equals("SIZE", StringComparison.OrdinalIgnoreCase)
                    ? " LoTV cannot take the length of a JSON array. Bind a scalar count "
                        + "topic (prefer an already-projected metric) or use WITH JSON_PATH to a numeric field."
                    : original.Equals("JSON", StringComparison.OrdinalIgnoreCase)
                        ? " JSON objects use WITH JSON_PATH \"field\" (gauge/indicator) or "
                            + "BIND DATA (table/chart) — not AS JSON."
                        : "";
            result.Warnings.Add(
                $"Component '{comp.Id ?? comp.Type}': 'AS {original}' is not a valid coerce type. " +
                $"Valid suffixes: AS NUMBER, AS BOOLEAN, AS STRING." + hint);
        }

        /// <summary>
        /// Tables and lists receive their records through `props.data`, which only
        /// BIND DATA fills. Coerce a VALUE binding on a table/list to DATA and warn.
        /// </summary>
        private static void RemapTableValueBinding(DataBinding binding, ComponentDefinition comp, LoTVParseResult result)
        {
            // Only VALUE bindings on a table or list change; other targets, such as STATE, are
            // left alone.
            if (!string.Equals(comp.Type, "table", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(comp.Type, "list", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (binding.Target != BindTarget.Value) return;
            binding.Target = BindTarget.Data;
            result.Warnings.Add(
                $"Component '{comp.Id ?? comp.Type}': tables bind DATA, not VALUE. " +
                $"Auto-corrected this binding to BIND DATA. " +
                $"Add SET COLUMNS with the JSON field names.");
        }

        private static void ParseBindText(ref string rest, ComponentDefinition comp, LoTVParseResult result)
        {
            // rest expected: `"element-id" TO TOPIC "topic-ref"`. The `TO` separator is mandatory.
            var elementId = ConsumeToken(ref rest);
            // SVG form: the quoted element id comes first, then a mandatory TO, then the source
            // and the reference. Example: BIND TEXT "lbl-temp" TO TOPIC "boiler/temp" drives the
            // text of element lbl-temp.
            if (string.IsNullOrEmpty(elementId))
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': 'BIND TEXT' missing element id. Expected 'BIND TEXT \"element-id\" TO TOPIC \"...\"'.");
                return;
            }
            if (!ExpectToKeyword(ref rest, result, comp, "BIND TEXT"))
            {
                return;
            }
            // The source word is not checked here; ParseBindSource maps any word other than MODEL
            // or QUERY to TOPIC.
            var sourceTok = ConsumeToken(ref rest);
            var firstRef = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(firstRef))
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': 'BIND TEXT \"{elementId}\" TO' missing topic. " +
                    "Expected 'TO TOPIC \"...\"'.");
                return;
            }
            var refValue = firstRef;

            var binding = new DataBinding
            {
                Target = BindTarget.SvgText,
                Source = ParseBindSource(sourceTok),
                Reference = refValue,
                ElementId = elementId
            };
            ParseBindTrailingClauses(ref rest, binding);
            NormalizeAsType(binding, comp, result);
            comp.Bindings.Add(binding);
        }

        /// <summary>
        /// Parses `BIND ELEMENT "&lt;selector&gt;" SET PROPERTY "&lt;prop&gt;" TO TOPIC "&lt;topic&gt;"`
        /// and the bareword form `BIND ELEMENT "&lt;selector&gt;" FILL TO TOPIC "&lt;topic&gt;"`.
        /// Selector may be `#id`, `.class`, `tag#id` or a bare identifier — the renderer resolves it
        /// against the panel's SVG canvas at apply time.
        /// </summary>
        private static void ParseBindElement(ref string rest, ComponentDefinition comp, LoTVParseResult result)
        {
            var selector = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(selector))
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': 'BIND ELEMENT' missing selector. Expected 'BIND ELEMENT \"#id\" SET PROPERTY \"prop\" TO TOPIC \"...\"' or " +
                                    $"'BIND ELEMENT \"#id\" FILL TO TOPIC \"...\"'.");
                return;
            }
            string propName = null;
            // Property keywords:
            //   `BIND ELEMENT "#x" FILL TO TOPIC …`         (bareword property)
            //   `BIND ELEMENT "#x" SET PROPERTY "fill" TO …` (quoted form)
            var peek = PeekToken(rest);
            // Two property forms are accepted: SET PROPERTY "stroke-width", or a bare word such as
            // FILL. When TO follows the selector directly, no property is read and the line is
            // rejected below with a warning.
            if (peek != null && peek.Equals("SET", StringComparison.OrdinalIgnoreCase))
            {
                ConsumeToken(ref rest); // consume SET
                var propKw = ConsumeToken(ref rest);
                if (propKw == null || !propKw.Equals("PROPERTY", StringComparison.OrdinalIgnoreCase))
                {
                    result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': 'BIND ELEMENT \"{selector}\" SET …' expected " +
                                        $"the keyword PROPERTY next. Got '{propKw ?? "<end>"}'.");
                    return;
                }
                propName = ConsumeToken(ref rest);
            }
            else if (peek != null && !peek.Equals("TO", StringComparison.OrdinalIgnoreCase))
            {
                // bareword property keyword (FILL, STROKE, HEIGHT, …)
                propName = ConsumeToken(ref rest);
            }
            if (string.IsNullOrEmpty(propName))
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': 'BIND ELEMENT \"{selector}\"' missing property. Expected " +
                                    $"either 'SET PROPERTY \"prop\"' or a bareword property keyword (FILL, STROKE, HEIGHT, ROTATION, TEXT, VISIBLE, …).");
                return;
            }
            if (!ExpectToKeyword(ref rest, result, comp, "BIND ELEMENT"))
            {
                return;
            }
            var sourceTok = ConsumeToken(ref rest);
            var refValue = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(refValue))
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': 'BIND ELEMENT \"{selector}\" … TO' missing topic.");
                return;
            }
            // The property name is lowercased. A TEXT property turns the binding into an SVG text
            // binding whose element id is the selector without a leading # or ., so BIND ELEMENT
            // "#lbl" TEXT TO TOPIC "t" sets ElementId to lbl. Any other property keeps the full
            // selector along with the property name.
            var propNameLc = propName.ToLowerInvariant();
            var isText = string.Equals(propNameLc, "text", StringComparison.Ordinal);
            var binding = new DataBinding
            {
                Target = isText ? BindTarget.SvgText : BindTarget.SvgElement,
                Source = ParseBindSource(sourceTok),
                Reference = refValue,
                Selector = selector,
                // Store the lowercased property name (e.g. "fill", "stroke-width", "data-foo").
                Property = isText ? null : propNameLc,
                ElementId = isText ? StripSelectorPrefix(selector) : null
            };
            ParseBindTrailingClauses(ref rest, binding);
            NormalizeAsType(binding, comp, result);
            comp.Bindings.Add(binding);
        }

        /// <summary>
        /// Parses `BIND CSS "&lt;var&gt;" TO TOPIC "&lt;topic&gt;"`. The variable name carries the
        /// leading `--` if present (we never auto-add it so authors keep full CSS-custom-property
        /// vocabulary control).
        /// </summary>
        private static void ParseBindCss(ref string rest, ComponentDefinition comp, LoTVParseResult result)
        {
            // Example: BIND CSS "--accent-color" TO TOPIC "factory/color" drives that custom
            // property, with the name stored exactly as written.
            var cssVar = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(cssVar))
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': 'BIND CSS' missing variable name. Expected 'BIND CSS \"--var\" TO TOPIC \"...\"'.");
                return;
            }
            if (!ExpectToKeyword(ref rest, result, comp, "BIND CSS"))
            {
                return;
            }
            var sourceTok = ConsumeToken(ref rest);
            var refValue = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(refValue))
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': 'BIND CSS \"{cssVar}\" TO' missing topic.");
                return;
            }
            var binding = new DataBinding
            {
                Target = BindTarget.CssVar,
                Source = ParseBindSource(sourceTok),
                Reference = refValue,
                CssVar = cssVar
            };
            ParseBindTrailingClauses(ref rest, binding);
            NormalizeAsType(binding, comp, result);
            comp.Bindings.Add(binding);
        }

        /// <summary>
        /// Mandatory `TO` keyword check between an SVG-bind property and its source.
        /// Logs a warning and bails when the next token is missing or isn't `TO`
        /// instead of silently misreading the next two tokens as (target,source).
        /// Returns true when the TO keyword was found (and consumed) and parsing may resume.
        /// </summary>
        private static bool ExpectToKeyword(ref string rest, LoTVParseResult result, ComponentDefinition comp, string ctx)
        {
            // The token is consumed whether or not it is TO. Callers stop reading the line when
            // this returns false, so the consumed token is never needed again.
            var next = ConsumeToken(ref rest);
            if (next == null || !next.Equals("TO", StringComparison.OrdinalIgnoreCase))
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': '{ctx}' missing mandatory 'TO' keyword before the source. " +
                                    $"Got '{next ?? "<end>"}'.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// LoTV selectors come with optional `#id` / `.class` prefixes. The leading `#` or `.`
        /// is stripped so the renderer can resolve the bare name from the panel SVG canvas.
        /// </summary>
        private static string StripSelectorPrefix(string selector)
        {
            // Only one leading # or . is removed; tag#id and bare names come back unchanged.
            if (string.IsNullOrEmpty(selector)) return selector;
            if (selector[0] == '#' || selector[0] == '.') return selector.Substring(1);
            return selector;
        }

        private static void ParseBindTrailingClauses(ref string rest, DataBinding binding)
        {
            // Reads clause keywords in any order until the line ends. Words that are not clause
            // keywords are consumed and skipped, and a repeated scalar clause overwrites the
            // earlier value. Example: RANGE FROM 4 TO 20 OUTPUT FROM 0 TO 100 UNIT "%" DECIMALS 1
            // fills the input range, output range, unit and decimal count.
            while (!string.IsNullOrEmpty(rest.TrimStart()))
            {
                var tok = ConsumeToken(ref rest);
                if (tok == null) break;
                switch (tok.ToUpperInvariant())
                {
                    case "MAPPING":
                        ParseMappingClause(ref rest, binding);
                        break;
                    case "RANGE":
                        ParseRangeClause(ref rest, binding);
                        break;
                    case "OUTPUT":
                        ParseOutputClause(ref rest, binding);
                        break;
                    case "UNIT":
                        binding.OutputUnit = ConsumeToken(ref rest);
                        break;
                    case "SUFFIX":
                        binding.Suffix = ConsumeToken(ref rest);
                        break;
                    case "DECIMALS":
                        if (int.TryParse(ConsumeToken(ref rest), out var decs)) binding.Decimals = decs;
                        break;
                    case "FORMAT":
                        binding.Format = ConsumeToken(ref rest);
                        break;
                    case "AS":
                        binding.AsType = ConsumeToken(ref rest);
                        break;
                    case "WITH":
                    {
                        // Accept `WITH MAPPING …` and `WITH JSON_PATH "…"`.
                        var sub = ConsumeToken(ref rest);
                        // WITH followed by nothing ends the clause list. WITH followed by any
                        // sub-keyword other than MAPPING or JSON_PATH consumes that sub-keyword
                        // and does nothing with it.
                        if (sub == null) return;
                        switch (sub.ToUpperInvariant())
                        {
                            case "MAPPING":
                                ParseMappingClause(ref rest, binding);
                                break;
                            case "JSON_PATH":
                                binding.JsonPath = ConsumeToken(ref rest);
                                break;
                        }
                        break;
                    }
                }
            }
        }

        private static void ParseMappingClause(ref string rest, DataBinding binding)
        {
            // The dictionary is created on first use and kept across calls, so pairs from the BIND
            // line and from later captured lines merge into one mapping, with a later duplicate
            // key winning. Example: ON -> "green", OFF -> "red" adds two entries.
            binding.Mapping ??= new Dictionary<string, string>(StringComparer.Ordinal);
            // One or more `LEFT -> "RIGHT"` pairs separated by `,` or whitespace;
            // a trailing BIND clause keyword ends the run.
            while (!string.IsNullOrEmpty(rest.TrimStart()))
            {
                var peek = PeekToken(rest);
                // Stopping at a bind clause keyword means that MAPPING … UNIT "x" leaves UNIT for
                // the trailing-clause loop. Because PeekToken strips quotes, a quoted key equal to
                // one of those keywords also ends the run.
                if (peek == null || IsBindTrailingKeyword(peek)) break;
                var key = ConsumeToken(ref rest);
                if (string.IsNullOrEmpty(key)) break;
                // Dashes and > between key and value are stripped, which removes an arrow written
                // with a space before it. A bare key written right against the arrow, as in
                // ON->"x", is read as ON- because - is an identifier character.
                rest = rest.TrimStart('-', '>', ' ', '\t').TrimStart();
                var value = ConsumeToken(ref rest);
                if (value == null) break;
                binding.Mapping[key] = value;
                // Strip the pair separator and loop until we hit a real bind-clause keyword.
                rest = rest.TrimStart(',', ' ', '\t').TrimStart();
            }
        }

        private static void ParseRangeClause(ref string rest, DataBinding binding)
        {
            // `RANGE FROM 0 TO 60` (canonical) or `RANGE 0 60` (shorthand).
            if (PeekToken(rest)?.Equals("FROM", StringComparison.OrdinalIgnoreCase) == true) ConsumeToken(ref rest);
            if (TryParseInvariantDouble(ConsumeToken(ref rest), out var rMin)) binding.RangeMin = rMin;
            if (PeekToken(rest)?.Equals("TO", StringComparison.OrdinalIgnoreCase) == true) ConsumeToken(ref rest);
            if (TryParseInvariantDouble(ConsumeToken(ref rest), out var rMax)) binding.RangeMax = rMax;
        }

        private static void ParseOutputClause(ref string rest, DataBinding binding)
        {
            // `OUTPUT FROM 0 TO 110 UNIT "PSI"` (canonical) or shorthand `OUTPUT 0 110 ...`.
            // The leading `FROM` and `TO` are optional.
            if (PeekToken(rest)?.Equals("FROM", StringComparison.OrdinalIgnoreCase) == true) ConsumeToken(ref rest);
            if (TryParseInvariantDouble(ConsumeToken(ref rest), out var oMin)) binding.OutputMin = oMin;
            if (PeekToken(rest)?.Equals("TO", StringComparison.OrdinalIgnoreCase) == true) ConsumeToken(ref rest);
            if (TryParseInvariantDouble(ConsumeToken(ref rest), out var oMax)) binding.OutputMax = oMax;
            if (PeekToken(rest)?.Equals("UNIT", StringComparison.OrdinalIgnoreCase) == true)
            {
                ConsumeToken(ref rest);
                binding.OutputUnit = ConsumeToken(ref rest);
            }
        }

        private static bool TryParseInvariantDouble(string s, out double value)
        {
            // Invariant culture makes 1.5 parse the same on every machine locale.
            // NumberStyles.Float also accepts quoted tokens such as "1e3".
            if (string.IsNullOrEmpty(s)) { value = 0; return false; }
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static bool IsNumericLiteral(string s)
        {
            return TryParseInvariantDouble(s, out _);
        }

        /// <summary>
        /// Splits a single numeric pair written as `a,b`, `a-b`, `a/b`, etc. Used to recover
        /// a quoted CSV `"0,120"` passed to `WITH RANGE` — without this, the entire
        /// string was stored as `min` and the gauge then rendered as NaN.
        /// </summary>
        private static bool TrySplitNumericPair(string token, out string min, out string max)
        {
            min = null;
            max = null;
            // Tries the separators , ; / : - in that order and accepts the first one that occurs
            // exactly once with a number on each side. Examples: "0,120" and "0-120" give 0 and
            // 120, "-100,0" gives -100 and 0, "-10-20" skips the leading minus when looking for
            // the dash and gives -10 and 20, and "1,2,3" is rejected.
            if (string.IsNullOrEmpty(token)) return false;
            if (IsNumericLiteral(token)) return false; // already a clean number

            foreach (var sep in new[] { ',', ';', '/', ':', '-' })
            {
                // Allow a leading '-' on the first number ("-100,0") by skipping the first char.
                var startIdx = sep == '-' && token.Length > 0 && token[0] == '-' ? 1 : 0;
                var sepIdx = token.IndexOf(sep, startIdx);
                // A separator at the very start or end cannot split a pair.
                if (sepIdx <= 0 || sepIdx >= token.Length - 1) continue;
                if (token.IndexOf(sep, sepIdx + 1) >= 0) continue; // more than one separator - not a pair

                var left = token.Substring(0, sepIdx).Trim();
                var right = token.Substring(sepIdx + 1).Trim();
                if (left.Length == 0 || right.Length == 0) continue;
                if (!IsNumericLiteral(left) || !IsNumericLiteral(right)) continue;

                min = left;
                max = right;
                return true;
            }
            return false;
        }

        private static bool IsBindMappingHeader(string line)
        {
            // Matches MAPPING or WITH MAPPING as a whole word at the start of the line, so
            // MAPPINGS and MAPPING_X do not count.
            if (string.IsNullOrEmpty(line)) return false;
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("WITH MAPPING", StringComparison.OrdinalIgnoreCase))
                return trimmed.Length == "WITH MAPPING".Length || char.IsWhiteSpace(trimmed["WITH MAPPING".Length]);
            if (trimmed.StartsWith("MAPPING", StringComparison.OrdinalIgnoreCase))
                return trimmed.Length == "MAPPING".Length || char.IsWhiteSpace(trimmed["MAPPING".Length]);
            return false;
        }

        private static string StripMappingHeaderPrefix(string line)
        {
            // Returns whatever pairs follow the header on the same line, which may be an empty
            // string.
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("WITH MAPPING", StringComparison.OrdinalIgnoreCase))
                return trimmed.Substring("WITH MAPPING".Length).TrimStart();
            if (trimmed.StartsWith("MAPPING", StringComparison.OrdinalIgnoreCase))
                return trimmed.Substring("MAPPING".Length).TrimStart();
            return trimmed;
        }

        private static bool EndsWithMappingKeyword(string line)
        {
            // Ignores trailing commas and whitespace, then checks that the last word is MAPPING on
            // its own. A BIND line ending in MAPPING , gives true, while one ending in XMAPPING
            // gives false because the character before the keyword is not whitespace.
            if (string.IsNullOrEmpty(line)) return false;
            var trimmed = line.TrimEnd();
            int end = trimmed.Length;
            while (end > 0 && (trimmed[end - 1] == ',' || char.IsWhiteSpace(trimmed[end - 1]))) end--;
            if (end < "MAPPING".Length) return false;
            const int len = 7; // "MAPPING".Length
            var kw = trimmed.Substring(end - len, len);
            if (!kw.Equals("MAPPING", StringComparison.OrdinalIgnoreCase)) return false;
            if (end - len == 0) return true;
            return char.IsWhiteSpace(trimmed[end - len - 1]);
        }

        private static bool IsBindTrailingKeyword(string s)
        {
            // Clause words that end a mapping run and are never read as mapping keys.
            return s != null &&
                   (s.Equals("WITH", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("RANGE", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("OUTPUT", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("UNIT", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("SUFFIX", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("DECIMALS", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("FORMAT", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("AS", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("MAPPING", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsBindSourceKeyword(string s)
        {
            return s != null && (s.Equals("TOPIC", StringComparison.OrdinalIgnoreCase)
                                 || s.Equals("MODEL", StringComparison.OrdinalIgnoreCase)
                                 || s.Equals("QUERY", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsKnownBindTarget(string s)
        {
            return s != null && KnownBindTargets.Contains(s);
        }

        private static BindTarget ParseBindTarget(string s)
        {
            // Unknown words fall back to Value; callers warn separately through IsKnownBindTarget.
            return s.ToUpperInvariant() switch
            {
                "VALUE" => BindTarget.Value,
                "STATE" => BindTarget.State,
                "CONTENT" => BindTarget.Content,
                "COLOR" => BindTarget.Color,
                "TITLE" => BindTarget.Title,
                "LABEL" => BindTarget.Label,
                "MAX" => BindTarget.Max,
                "MIN" => BindTarget.Min,
                "VISIBLE" => BindTarget.Visible,
                "DATA" => BindTarget.Data,
                "SPEED" => BindTarget.Speed,
                "LOCATION" => BindTarget.Location,
                "MARKERS" => BindTarget.Markers,
                "TRACE" => BindTarget.Trace,
                // SVG / CSS display-widget bind targets.
                "TEXT" => BindTarget.SvgText,
                "ELEMENT" => BindTarget.SvgElement,
                "CSS" => BindTarget.CssVar,
                _ => BindTarget.Value
            };
        }

        private static BindSource ParseBindSource(string s)
        {
            return s.ToUpperInvariant() switch
            {
                "MODEL" => BindSource.Model,
                "QUERY" => BindSource.Query,
                _ => BindSource.Topic
            };
        }

        /// <summary>
        /// Canonical LoTV bind targets (used to flag unknown drift — see
        /// <see cref="ParseBindTarget"/>, which falls back to <see cref="BindTarget.Value"/>
        /// for anything not in this set).
        /// </summary>
        private static readonly HashSet<string> KnownBindTargets = new(StringComparer.OrdinalIgnoreCase)
        {
            "VALUE", "STATE", "CONTENT", "COLOR", "TITLE", "LABEL",
            "MAX", "MIN", "VISIBLE", "DATA", "SPEED", "LOCATION",
            "MARKERS", "TRACE", "TEXT", "ELEMENT", "CSS"
        };

        /// <summary>
        /// Coerce types accepted after AS on a binding, compared case-insensitively; BOOL is later
        /// rewritten to BOOLEAN.
        /// </summary>
        private static readonly HashSet<string> KnownAsTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "NUMBER", "BOOLEAN", "BOOL", "STRING"
        };

        // ------------------------------------------------------------------
        // ON handlers and actions
        // ------------------------------------------------------------------

        /// <summary>
        /// `ON &lt;event&gt; [modifier [modifier]] DO &lt;actions&gt;`. A missing `DO` before an
        /// inline action verb is tolerated with a warning.
        /// </summary>
        private static void ParseEventHandler(string line, ComponentDefinition comp, LoTVParseResult result)
        {
            // Example: ON CLICK DO PUBLISH TOPIC "cmd" WITH "start" stores event CLICK and one
            // publish action, and ON VALUE ABOVE LIMIT DO … stores event VALUE with the modifier
            // ABOVE LIMIT. The event name is uppercased.
            var rest = line.Substring("ON ".Length).TrimStart();
            var eventName = ConsumeToken(ref rest);
            if (eventName == null) return;
            var handler = new VisuEventHandler { Event = eventName.ToUpperInvariant() };

            var next = PeekToken(rest);
            // Up to two words between the event and DO, or the first action verb, form the
            // modifier and are joined by a space. A third such word stays in rest, where the
            // action parser consumes it and stops.
            if (next != null && !next.Equals("DO", StringComparison.OrdinalIgnoreCase) && !IsActionVerb(next))
            {
                handler.EventModifier = ConsumeToken(ref rest);
                var second = PeekToken(rest);
                if (second != null && !second.Equals("DO", StringComparison.OrdinalIgnoreCase) && !IsActionVerb(second))
                    handler.EventModifier = handler.EventModifier + " " + ConsumeToken(ref rest);
            }

            var doTok = PeekToken(rest);
            bool missingDo = false;
            // When neither DO nor an action verb follows, the rest is still handed to the action
            // parser, which stops at the first non-verb.
            if (doTok != null && doTok.Equals("DO", StringComparison.OrdinalIgnoreCase))
                ConsumeToken(ref rest);
            else if (doTok != null && IsActionVerb(doTok))
                missingDo = true;

            rest = rest.TrimStart();
            if (!string.IsNullOrEmpty(rest))
                ParseActionsInline(rest, handler.Actions, result);

            // The missing-DO warning is only issued if an action was actually parsed.
            if (missingDo && handler.Actions.Count > 0)
            {
                result.Warnings.Add(
                    $"Component '{comp.Id ?? comp.Type}': 'ON {handler.Event}' is missing the " +
                    "mandatory 'DO' keyword. Auto-corrected so the inline action still runs. Rewrite as 'ON " +
                    handler.Event + " DO PUBLISH TOPIC \"…\"' (or NAVIGATE / INVOKE / TRIGGER).");
            }
            // The handler is added even with no actions. The main loop relies on this to begin
            // block capture for ON … DO lines with an empty body.
            comp.EventHandlers.Add(handler);
        }

        private static void ParseActionsInline(string line, List<VisuAction> actions, LoTVParseResult result)
        {
            // Parses actions one after another from the same line. The first token that starts no
            // action, or an action parser that returns null, ends the list, and the rest of the
            // line is dropped.
            var rest = line.TrimStart();
            while (!string.IsNullOrEmpty(rest))
            {
                var action = TryParseNextAction(ref rest, result);
                if (action == null) break;
                actions.Add(action);
            }
        }

        internal static VisuAction TryParseNextAction(ref string rest, LoTVParseResult result)
        {
            // The verb is only peeked so that each action parser can consume it itself. ELSE
            // counts as an action verb elsewhere but has no case here, so on its own it is
            // consumed and yields null; conditionals read ELSE themselves.
            rest = rest.TrimStart();
            var verb = PeekToken(rest);
            if (verb == null) return null;
            switch (verb.ToUpperInvariant())
            {
                case "PUBLISH":
                    return ParsePublishAction(ref rest, result);
                case "NAVIGATE":
                    return ParseNavigateAction(ref rest, result);
                case "INVOKE":
                    return ParseInvokeAction(ref rest, result);
                case "TRIGGER":
                    return ParseTriggerRouteAction(ref rest, result);
                case "SET":
                    return ParseSetModelAction(ref rest, result);
                case "IF":
                    return ParseConditionalAction(ref rest, result);
                default:
                    ConsumeToken(ref rest);
                    return null;
            }
        }

        /// <summary>`PUBLISH TOPIC "x" WITH &lt;value…&gt;` — the value runs up to the next action verb.</summary>
        private static VisuAction ParsePublishAction(ref string rest, LoTVParseResult result)
        {
            // Token positions are fixed: the second and fourth tokens are taken as TOPIC and WITH
            // without being checked. The value is every following token up to the next action
            // verb, joined with single spaces and with quotes removed. Example: PUBLISH TOPIC
            // "pump/cmd" WITH "start" NAVIGATE BACK publishes start and leaves NAVIGATE BACK as
            // the next action.
            ConsumeToken(ref rest); // PUBLISH
            ConsumeToken(ref rest); // TOPIC
            var topic = ConsumeToken(ref rest);
            ConsumeToken(ref rest); // WITH
            var firstValue = ConsumeToken(ref rest);
            var value = new StringBuilder(firstValue ?? "");
            while (!string.IsNullOrEmpty(rest.TrimStart()))
            {
                var next = PeekToken(rest);
                // A token PeekToken cannot read, such as an unquoted { or =, also ends the value.
                if (next == null || IsActionVerb(next)) break;
                value.Append(" ").Append(ConsumeToken(ref rest));
            }
            return new VisuAction
            {
                Kind = ActionKind.Publish,
                Topic = topic,
                PublishValue = value.ToString().Trim()
            };
        }

        /// <summary>`NAVIGATE BACK` or `NAVIGATE TO PANEL "x" [WITH TRANSITION "t" | WITH key=value …]`.</summary>
        private static VisuAction ParseNavigateAction(ref string rest, LoTVParseResult result)
        {
            ConsumeToken(ref rest); // NAVIGATE
            var next = PeekToken(rest);
            // NAVIGATE BACK needs no target. Otherwise the two words after NAVIGATE are taken as
            // TO and PANEL without being checked, and the token after them is the target panel.
            if (next != null && next.Equals("BACK", StringComparison.OrdinalIgnoreCase))
            {
                ConsumeToken(ref rest);
                return new VisuAction { Kind = ActionKind.NavigateBack };
            }
            ConsumeToken(ref rest); // TO
            ConsumeToken(ref rest); // PANEL
            var targetPanel = ConsumeToken(ref rest);
            var action = new VisuAction { Kind = ActionKind.Navigate, TargetPanel = targetPanel };
            if (PeekToken(rest)?.Equals("WITH", StringComparison.OrdinalIgnoreCase) == true)
            {
                ConsumeToken(ref rest);
                var option = PeekToken(rest);
                // After WITH, TRANSITION "fade" sets the transition and any other word starts
                // key=value parameters; only one of the two is read per action.
                if (option != null && option.Equals("TRANSITION", StringComparison.OrdinalIgnoreCase))
                {
                    ConsumeToken(ref rest);
                    action.Transition = ConsumeToken(ref rest);
                }
                else
                {
                    ParseKeyValuePairs(ref rest, action.ActionParameters, result);
                }
            }
            return action;
        }

        /// <summary>`INVOKE ACTION "x" [WITH key=value …]`.</summary>
        private static VisuAction ParseInvokeAction(ref string rest, LoTVParseResult result)
        {
            // Positional like PUBLISH: INVOKE ACTION "name" WITH key=value …, where the ACTION
            // word is not checked.
            ConsumeToken(ref rest); // INVOKE
            ConsumeToken(ref rest); // ACTION
            var actionName = ConsumeToken(ref rest);
            var action = new VisuAction { Kind = ActionKind.InvokeLotAction, ActionName = actionName };
            if (PeekToken(rest)?.Equals("WITH", StringComparison.OrdinalIgnoreCase) == true)
            {
                ConsumeToken(ref rest);
                ParseKeyValuePairs(ref rest, action.ActionParameters, result);
            }
            return action;
        }

        /// <summary>`TRIGGER ROUTE "r" EVENT "e" [WITH key=value …]`.</summary>
        private static VisuAction ParseTriggerRouteAction(ref string rest, LoTVParseResult result)
        {
            // Example: TRIGGER ROUTE "backup" EVENT "start" WITH mode=full sets route backup,
            // event start and the route parameter mode=full. The ROUTE and EVENT words are skipped
            // by position.
            ConsumeToken(ref rest); // TRIGGER
            ConsumeToken(ref rest); // ROUTE
            var routeName = ConsumeToken(ref rest);
            ConsumeToken(ref rest); // EVENT
            var eventName = ConsumeToken(ref rest);
            var action = new VisuAction
            {
                Kind = ActionKind.TriggerRouteEvent,
                RouteName = routeName,
                EventName = eventName
            };
            if (PeekToken(rest)?.Equals("WITH", StringComparison.OrdinalIgnoreCase) == true)
            {
                ConsumeToken(ref rest);
                ParseKeyValuePairs(ref rest, action.RouteParameters, result);
            }
            return action;
        }

        /// <summary>`SET MODEL "path" TO "value"`. Any other SET form is skipped up to the next action verb.</summary>
        private static VisuAction ParseSetModelAction(ref string rest, LoTVParseResult result)
        {
            // SET MODEL "path" TO "value" is the only SET action, and its TO word is skipped by
            // position. Any other SET form is skipped up to the next action verb and yields null,
            // which ends the caller's action list.
            ConsumeToken(ref rest); // SET
            var next = PeekToken(rest);
            if (next != null && next.Equals("MODEL", StringComparison.OrdinalIgnoreCase))
            {
                ConsumeToken(ref rest);
                var modelPath = ConsumeToken(ref rest);
                ConsumeToken(ref rest); // TO
                var modelValue = ConsumeToken(ref rest);
                return new VisuAction
                {
                    Kind = ActionKind.SetModelField,
                    ModelPath = modelPath,
                    ModelValue = modelValue
                };
            }
            while (!string.IsNullOrEmpty(rest.TrimStart()))
            {
                var tok = PeekToken(rest);
                if (tok == null || IsActionVerb(tok)) break;
                ConsumeToken(ref rest);
            }
            return null;
        }

        /// <summary>`IF &lt;source&gt; &lt;op&gt; &lt;value&gt; THEN &lt;action&gt; [ELSE &lt;action&gt;]`.</summary>
        private static VisuAction ParseConditionalAction(ref string rest, LoTVParseResult result)
        {
            // Example: IF GET TOPIC "tank/level" >= 90 THEN PUBLISH TOPIC "alarm" WITH "on" ELSE
            // PUBLISH TOPIC "alarm" WITH "off" gives topic tank/level, operator >=, value 90 and
            // one action in each branch. The inline form holds at most one THEN and one ELSE
            // action, and the THEN word is skipped by position; multi-action branches use the
            // indented block form that ParsePanel captures.
            ConsumeToken(ref rest); // IF
            var conditionTopic = ParseConditionSource(ref rest);
            var conditionOperator = ConsumeConditionOperator(ref rest);
            var conditionValue = ConsumeConditionValue(ref rest);
            ConsumeToken(ref rest); // THEN
            var action = new VisuAction
            {
                Kind = ActionKind.Conditional,
                ConditionTopic = conditionTopic,
                ConditionOperator = conditionOperator,
                ConditionValue = conditionValue,
                ThenActions = new List<VisuAction>(),
                ElseActions = new List<VisuAction>()
            };
            var thenAction = TryParseNextAction(ref rest, result);
            if (thenAction != null) action.ThenActions.Add(thenAction);
            if (PeekToken(rest)?.Equals("ELSE", StringComparison.OrdinalIgnoreCase) == true)
            {
                ConsumeToken(ref rest);
                var elseAction = TryParseNextAction(ref rest, result);
                if (elseAction != null) action.ElseActions.Add(elseAction);
            }
            return action;
        }

        /// <summary>`key=value` or `key value` pairs up to the next action verb.</summary>
        private static void ParseKeyValuePairs(ref string rest, Dictionary<string, string> dict, LoTVParseResult result)
        {
            // Accepts key=value and key value, mixed freely, until an action verb. For example,
            // mode=full retries 3 gives mode full and retries 3. A key with no readable value is
            // dropped, and a repeated key keeps its last value.
            while (!string.IsNullOrEmpty(rest.TrimStart()))
            {
                var peek = PeekToken(rest);
                if (peek == null || IsActionVerb(peek)) break;
                var key = ConsumeToken(ref rest);
                if (key == null) break;
                rest = rest.TrimStart();
                if (rest.StartsWith("="))
                    rest = rest.Substring(1).TrimStart();
                var value = ConsumeToken(ref rest);
                if (value != null) dict[key] = value;
            }
        }

        /// <summary>
        /// Parses `[THRESHOLD] AT &lt;value&gt; WITH COLOR "&lt;name&gt;" [LABEL "&lt;text&gt;"]`,
        /// reached from `ADD THRESHOLD …` and `SET THRESHOLD …` lines under a gauge /
        /// indicator / chart component. Both forms produce the same entry in
        /// `comp.thresholds`.
        /// </summary>
        private static void ParseGaugeThresholdClause(ref string rest, ComponentDefinition comp, LoTVParseResult result)
        {
            // Example: ADD THRESHOLD AT 90 WITH COLOR "red" LABEL "High" and SET THRESHOLD AT 90
            // WITH COLOR "red" LABEL "High" add the same entry. A missing or non-numeric AT value,
            // or a WITH COLOR with no value, warns and adds nothing. If WITH or COLOR is absent
            // altogether, the line adds nothing and no warning is issued.
            if (PeekToken(rest)?.Equals("THRESHOLD", StringComparison.OrdinalIgnoreCase) == true)
            {
                ConsumeToken(ref rest);
                rest = rest.TrimStart();
            }
            var atTok = ConsumeToken(ref rest);
            if (!string.Equals(atTok, "AT", StringComparison.OrdinalIgnoreCase))
            {
                result?.Warnings.Add($"Component '{comp.Id ?? comp.Type}': malformed threshold — expected AT <value>.");
                return;
            }
            var atStr = ConsumeToken(ref rest);
            if (atStr == null || !double.TryParse(atStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var atVal))
            {
                result?.Warnings.Add($"Component '{comp.Id ?? comp.Type}': THRESHOLD AT requires numeric value, got '{atStr}'.");
                return;
            }
            var withTok = ConsumeToken(ref rest);
            if (!string.Equals(withTok, "WITH", StringComparison.OrdinalIgnoreCase)) return;
            var colorTok = ConsumeToken(ref rest);
            if (!string.Equals(colorTok, "COLOR", StringComparison.OrdinalIgnoreCase)) return;
            var colorVal = ConsumeToken(ref rest);
            if (colorVal == null)
            {
                result?.Warnings.Add($"Component '{comp.Id ?? comp.Type}': THRESHOLD requires WITH COLOR \"<name>\".");
                return;
            }
            string label = null;
            if (string.Equals(PeekToken(rest), "LABEL", StringComparison.OrdinalIgnoreCase))
            {
                ConsumeToken(ref rest);
                label = ConsumeToken(ref rest);
            }
            AppendGaugeThreshold(comp, atVal, colorVal, label);
        }

        private static void AppendGaugeThreshold(ComponentDefinition comp, double atVal, string color, string label)
        {
            // Each threshold is recorded twice: as a dictionary in props["thresholds"] and as a
            // typed entry in Thresholds. The props list is reused only when it already has exactly
            // the list-of-dictionaries type; any other value under that key is replaced by a new
            // list.
            List<Dictionary<string, object>> list;
            if (comp.Props.TryGetValue("thresholds", out var existing) &&
                existing is List<Dictionary<string, object>> typed)
            {
                list = typed;
            }
            else
            {
                list = new List<Dictionary<string, object>>();
                comp.Props["thresholds"] = list;
            }
            var entry = new Dictionary<string, object>
            {
                ["value"] = atVal,
                ["color"] = color
            };
            // An empty label is left out of the prop dictionary but is kept as is on the typed
            // entry.
            if (!string.IsNullOrEmpty(label)) entry["label"] = label;
            list.Add(entry);
            comp.Thresholds.Add(new VisuThreshold
            {
                Value = atVal,
                Color = color,
                Label = label
            });
        }

        /// <summary>
        /// Parses `ON_VALUE &lt;pattern&gt; WITH COLOR &lt;c&gt;`, which drives an indicator /
        /// gauge color per observed payload. Entries land in `comp.Props["stateColors"]`
        /// keyed by the normalised pattern.
        /// </summary>
        private static void ParseOnValueStateColor(ref string rest, ComponentDefinition comp)
        {
            // Example: SET ON_VALUE TRUE WITH COLOR "green" stores stateColors["true"] = green.
            // Other patterns are kept verbatim, so "Offline" and "OFFLINE" become separate keys.
            // Without WITH COLOR the line adds nothing.
            var pattern = ConsumeToken(ref rest);
            if (pattern == null) return;
            if (!string.Equals(ConsumeToken(ref rest), "WITH", StringComparison.OrdinalIgnoreCase)) return;
            if (!string.Equals(ConsumeToken(ref rest), "COLOR", StringComparison.OrdinalIgnoreCase)) return;
            var color = ConsumeToken(ref rest);
            if (color == null) return;
            // An existing stateColors value of any other type is replaced, not merged.
            if (!comp.Props.TryGetValue("stateColors", out var existing) ||
                existing is not Dictionary<string, string> colors)
            {
                colors = new Dictionary<string, string>();
                comp.Props["stateColors"] = colors;
            }
            colors[NormalizeStateColorKey(pattern)] = color;
            // Drop any raw `on_value` prop so only `stateColors` carries the mapping.
            comp.Props.Remove("on_value");
        }

        /// <summary>
        /// Lowercases boolean sentinels so `ON_VALUE TRUE` and
        /// `ON_VALUE true` collapse to the same key. JSON booleans serialise
        /// to lowercase `true`/`false`, so storing `TRUE` would miss every
        /// payload match.
        /// </summary>
        private static string NormalizeStateColorKey(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            return raw.ToUpperInvariant() switch
            {
                "TRUE" => "true",
                "FALSE" => "false",
                _ => raw
            };
        }

        /// <summary>
        /// Maps canonical LoTV `SET X "v"` property keys (also reached through the
        /// WITH form, e.g. `ADD COMPONENT gauge AT … WITH ON_VALUE "OFFLINE" WITH COLOR "red"`)
        /// onto component props. Returns false for keys it does not know.
        /// </summary>
        private static bool TryApplyCanonicalSetKey(string key, ref string rest, ComponentDefinition comp)
        {
            // Returns true for every key it knows, even when the value is missing, so the caller
            // stops looking. Whether a missing value stores an empty default or nothing at all
            // depends on the key.
            switch (key.ToUpperInvariant())
            {
                case "LABEL":
                    comp.Props["label"] = ConsumeToken(ref rest) ?? "";
                    return true;
                case "UNIT":
                    comp.Props["unit"] = ConsumeToken(ref rest) ?? "";
                    return true;
                case "PLACEHOLDER":
                    comp.Props["placeholder"] = ConsumeToken(ref rest) ?? "";
                    return true;
                case "STYLE":
                    comp.Props["style"] = ConsumeToken(ref rest) ?? "";
                    return true;
                case "VISIBLE":
                {
                    var vis = ConsumeToken(ref rest);
                    if (vis != null) comp.Props["visible"] = vis;
                    return true;
                }
                case "RANGE":
                {
                    // `RANGE FROM 0 TO 120` — gauge value range.
                    ConsumeToken(ref rest); // FROM
                    var minVal = ConsumeToken(ref rest);
                    ConsumeToken(ref rest); // TO
                    var maxVal = ConsumeToken(ref rest);
                    if (minVal != null) comp.Props["min"] = minVal;
                    if (maxVal != null) comp.Props["max"] = maxVal;
                    return true;
                }
                case "ON_VALUE":
                    ParseOnValueStateColor(ref rest, comp);
                    return true;
                case "POSITION":
                    // `POSITION X n Y m [Z k]`, or the bare pair `POSITION n m`.
                    while (!string.IsNullOrEmpty(rest.TrimStart()))
                    {
                        var posTok = PeekToken(rest);
                        if (posTok == null) break;
                        if (posTok.Equals("X", StringComparison.OrdinalIgnoreCase))
                        {
                            ConsumeToken(ref rest);
                            var v = ConsumeToken(ref rest);
                            if (v != null) comp.Props["x"] = v;
                        }
                        else if (posTok.Equals("Y", StringComparison.OrdinalIgnoreCase))
                        {
                            ConsumeToken(ref rest);
                            var v = ConsumeToken(ref rest);
                            if (v != null) comp.Props["y"] = v;
                        }
                        else if (posTok.Equals("Z", StringComparison.OrdinalIgnoreCase))
                        {
                            ConsumeToken(ref rest);
                            var v = ConsumeToken(ref rest);
                            if (v != null) comp.Props["z"] = v;
                        }
                        else
                        {
                            var posX = ConsumeToken(ref rest);
                            var posY = ConsumeToken(ref rest);
                            if (posX != null) comp.Props["x"] = posX;
                            if (posY != null) comp.Props["y"] = posY;
                            break;
                        }
                    }
                    return true;
                case "X":
                {
                    var v = ConsumeToken(ref rest);
                    if (v != null) comp.Props["x"] = v;
                    return true;
                }
                case "Y":
                {
                    var v = ConsumeToken(ref rest);
                    if (v != null) comp.Props["y"] = v;
                    return true;
                }
                case "WIDTH":
                {
                    var v = ConsumeToken(ref rest);
                    if (v != null) comp.Props["width"] = v;
                    return true;
                }
                case "HEIGHT":
                {
                    var v = ConsumeToken(ref rest);
                    if (v != null) comp.Props["height"] = v;
                    return true;
                }
                case "Z_INDEX":
                case "ZINDEX":
                {
                    // Both spellings store the camelCase zIndex prop.
                    var v = ConsumeToken(ref rest);
                    if (v != null) comp.Props["zIndex"] = v;
                    return true;
                }
                case "ROTATION":
                {
                    var v = ConsumeToken(ref rest);
                    if (v != null) comp.Props["rotation"] = v;
                    return true;
                }
                case "DECIMALS":
                    // DECIMALS defaults to "0" and CLUSTER to "false" when the value is missing;
                    // most other keys here default to an empty string.
                    comp.Props["decimals"] = ConsumeToken(ref rest) ?? "0";
                    return true;
                case "CHART_TYPE":
                    comp.Props["chartType"] = ConsumeToken(ref rest) ?? "";
                    return true;
                case "X_AXIS":
                    comp.Props["xAxis"] = ConsumeToken(ref rest) ?? "";
                    return true;
                case "Y_AXIS":
                    comp.Props["yAxis"] = ConsumeToken(ref rest) ?? "";
                    return true;
                case "ZOOM":
                    comp.Props["zoom"] = ConsumeToken(ref rest) ?? "";
                    return true;
                case "CENTER_LAT":
                    comp.Props["centerLat"] = ConsumeToken(ref rest) ?? "";
                    return true;
                case "CENTER_LON":
                    comp.Props["centerLon"] = ConsumeToken(ref rest) ?? "";
                    return true;
                case "CLUSTER":
                    comp.Props["cluster"] = ConsumeToken(ref rest) ?? "false";
                    return true;
                case "TILE_URL":
                    comp.Props["tileUrl"] = ConsumeToken(ref rest) ?? "";
                    return true;
                case "Y_MIN":
                    comp.Props["yMin"] = ConsumeToken(ref rest) ?? "";
                    return true;
                case "Y_MAX":
                    comp.Props["yMax"] = ConsumeToken(ref rest) ?? "";
                    return true;
                case "TYPE":
                    // SET TYPE sets the input type prop, not the component type. WITH TYPE never
                    // reaches this case, because ParseComponentWith handles TYPE first.
                    comp.Props["inputType"] = ConsumeToken(ref rest) ?? "";
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Binding-scoped settings (`SET LAT_FIELD …`, `SET SERIES_LABEL …`, `SET JSON_PATH …`, …),
        /// also accepted in WITH form. They are applied to the most recently declared
        /// binding so the bind itself keeps its target and source.
        /// </summary>
        private static bool TryParseBindingSet(string key, ref string rest, ComponentDefinition comp)
        {
            // Applies to the last binding declared on the component, so order matters: SET
            // SERIES_LABEL has to come after the BIND it labels. With no binding yet, this returns
            // false and the key falls through to the caller's other handlers.
            if (comp.Bindings.Count == 0) return false;
            var latest = comp.Bindings[^1];
            switch (key.ToUpperInvariant())
            {
                case "LAT_FIELD":
                    latest.LatField = ConsumeToken(ref rest);
                    return true;
                case "LNG_FIELD":
                    latest.LngField = ConsumeToken(ref rest);
                    return true;
                case "MARKER_ID_FIELD":
                    latest.MarkerIdField = ConsumeToken(ref rest);
                    return true;
                case "MARKER_LABEL_FIELD":
                    latest.MarkerLabelField = ConsumeToken(ref rest);
                    return true;
                case "MARKER_ICON_FIELD":
                    latest.MarkerIconField = ConsumeToken(ref rest);
                    return true;
                case "TRACE_DEPTH":
                    // Integer settings consume their value even when it does not parse, and still
                    // return true with the field left unchanged.
                    if (int.TryParse(ConsumeToken(ref rest), out var traceDepth)) latest.TraceDepth = traceDepth;
                    return true;
                case "TRACE_COLOR":
                    latest.TraceColor = ConsumeToken(ref rest);
                    return true;
                case "TRACE_WIDTH":
                    if (int.TryParse(ConsumeToken(ref rest), out var traceWidth)) latest.TraceWidth = traceWidth;
                    return true;
                case "SERIES_LABEL":
                    latest.SeriesLabel = ConsumeToken(ref rest);
                    return true;
                case "SERIES_COLOR":
                    latest.SeriesColor = ConsumeToken(ref rest);
                    return true;
                // Series-label projection + staleness window.
                case "SERIES_LABEL_FIELD":
                    latest.SeriesLabelField = ConsumeToken(ref rest);
                    return true;
                case "STALE_AFTER":
                    if (int.TryParse(ConsumeToken(ref rest), out var staleSec)) latest.StaleAfter = staleSec;
                    return true;
                case "JSON_PATH":
                    // Applies to the latest binding on this component.
                    latest.JsonPath = ConsumeToken(ref rest);
                    return true;
                default:
                    return false;
            }
        }

        private static void ParseSet(string line, ComponentDefinition comp, LoTVParseResult result)
        {
            // Resolution order: binding-scoped keys first, then JSON_PATH with no binding (warned
            // and dropped), then THRESHOLD, then component property keys, then a generic
            // lowercased prop. For example, SET FOO "bar" stores props["foo"] = bar, while SET FOO
            // with no value stores nothing.
            var rest = line.Substring("SET ".Length).TrimStart();
            var key = ConsumeToken(ref rest);
            if (key == null) return;

            if (TryParseBindingSet(key, ref rest, comp))
            {
                return;
            }

            if (key.Equals("JSON_PATH", StringComparison.OrdinalIgnoreCase))
            {
                result?.Warnings.Add($"Component '{comp.Id ?? comp.Type}': SET JSON_PATH has no BIND above it to apply to, so it was ignored. Put it after the BIND line, or write BIND … WITH JSON_PATH \"…\".");
                return;
            }

            if (key.Equals("THRESHOLD", StringComparison.OrdinalIgnoreCase))
            {
                ParseGaugeThresholdClause(ref rest, comp, result);
                return;
            }

            if (TryApplyCanonicalSetKey(key, ref rest, comp))
            {
                return;
            }

            var value = ConsumeToken(ref rest);
            if (value != null)
            {
                comp.Props[key.ToLowerInvariant()] = value;
            }
        }

        private static bool IsElseOnlyLine(string content)
        {
            // Matches only a line that is exactly ELSE, in any letter case.
            return content.Trim().Equals("ELSE", StringComparison.OrdinalIgnoreCase);
        }

        private static PositionForm DetectPositionForm(string rest)
        {
            // Classifies by the first token and then by counting up to four leading numbers,
            // skipping commas and blanks between them. Examples: X 10 Y 20 gives XYPair, 10, 20
            // gives TwoNumbers, 1, 0, 2, 1 gives FourNumbers, and 10, 20, 30 gives Unknown.
            // Counting stops at the first non-number, so clauses after two numbers do not change
            // the result.
            if (string.IsNullOrEmpty(rest?.TrimStart())) return PositionForm.Unknown;
            // Tokens are consumed from this local copy only; the caller's string is unchanged.
            var trimmed = rest;
            var tok = PeekToken(trimmed);
            if (tok == null) return PositionForm.Unknown;
            if (tok.Equals("X", StringComparison.OrdinalIgnoreCase) ||
                tok.Equals("Y", StringComparison.OrdinalIgnoreCase))
            {
                return PositionForm.XYPair;
            }
            int numbers = 0;
            while (numbers < 4)
            {
                trimmed = trimmed.TrimStart(',', ' ', '\t').TrimStart();
                if (string.IsNullOrEmpty(trimmed)) break;
                var next = ConsumeToken(ref trimmed);
                if (next == null || !double.TryParse(next, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) break;
                numbers++;
            }
            return numbers switch
            {
                >= 4 => PositionForm.FourNumbers,
                2    => PositionForm.TwoNumbers,
                _    => PositionForm.Unknown,
            };
        }

        private static string PeekToken(string rest)
        {
            // Same precedence as ConsumeToken, but without advancing. It returns null for an
            // unterminated quote or for punctuation, where ConsumeToken would drop one character.
            rest = rest.TrimStart();
            if (string.IsNullOrEmpty(rest)) return null;
            if (rest[0] == '"')
            {
                var m = _reString.Match(rest);
                return m.Success ? m.Groups[1].Value : null;
            }
            var im = _reIdent.Match(rest);
            if (im.Success) return im.Groups[1].Value;
            var nm = _reNumber.Match(rest);
            return nm.Success ? nm.Groups[1].Value : null;
        }

        private static bool IsActionVerb(string token)
        {
            // ELSE is included so that a PUBLISH value or a key/value list stops before an inline
            // ELSE, and so that ON modifiers never take it.
            return token != null && token.ToUpperInvariant() switch
            {
                "PUBLISH" => true,
                "TRIGGER" => true,
                "NAVIGATE" => true,
                "INVOKE" => true,
                "SET" => true,
                "IF" => true,
                "ELSE" => true,
                _ => false
            };
        }

        /// <summary>True when <paramref name="content"/> ends with a naked <c>WITH</c>
        /// token — used to start an indented continuation of an action's
        /// key=value pairs.</summary>
        private static bool EndsWithBareWithClause(string content)
        {
            // WITH has to be a separate final word, as in "… WITH" or a line containing only WITH;
            // a longer word that merely ends in those letters does not match.
            if (string.IsNullOrWhiteSpace(content)) return false;
            var trimmed = content.TrimEnd();
            return trimmed.EndsWith(" WITH", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("WITH", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Returns the action's <c>ActionParameters</c> /
        /// <c>RouteParameters</c> dictionary if its kind accepts trailing
        /// <c>key=value</c> pairs, or null otherwise.</summary>
        private static Dictionary<string, string> GetActionParamDictionary(VisuAction action)
        {
            // Navigate and Invoke share ActionParameters and Trigger uses RouteParameters.
            // Publish, set-model and conditional actions return null, so a trailing WITH on them
            // opens no parameter continuation.
            return action?.Kind switch
            {
                ActionKind.InvokeLotAction => action.ActionParameters,
                ActionKind.TriggerRouteEvent => action.RouteParameters,
                ActionKind.Navigate => action.ActionParameters,
                _ => null
            };
        }

        private static int CountUnescapedQuotes(string line)
        {
            // A quote preceded by a backslash is not counted, so "say \"hi\"" counts 2. Only the
            // immediately preceding character is checked.
            int count = 0;
            for (int k = 0; k < line.Length; k++)
            {
                if (line[k] == '"' && (k == 0 || line[k - 1] != '\\')) count++;
            }
            return count;
        }
    }
}
