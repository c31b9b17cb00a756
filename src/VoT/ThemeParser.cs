/*
 * Turns theme source text into ThemeDefinition and ThemeVariantDefinition objects, reporting
 * problems in a ThemeParseResult instead of throwing. SplitBlocks cuts multi-block text at each
 * header line, and Parse then handles one block at a time. Parse looks at the header keyword and
 * hands the block to ParseTheme or ParseVariant. Both walk the lines from GetLines and read SET
 * lines through ParseSetLine, ReadToken and ReadValue. ThemeHandler uses SplitBlocks and Parse for
 * both its file and command text, and uses ExtractName to match stored blocks by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalroTix.VoT
{
    /// <summary>
    /// Parses A2UI theme and component-variant source into <see cref="ThemeDefinition"/> /
    /// <see cref="ThemeVariantDefinition"/>: the header line gives block type, name and extends,
    /// then the body lines are walked.
    ///
    /// Grammar (whitespace-delimited, double-quoted strings, case-insensitive keywords):
    ///
    /// <code>
    ///   DEFINE THEME "Ocean"
    ///       MODE "light"                ;; meta
    ///       SET PRIMARY_COLOR      WITH "#3b5bdb"   ;; base token
    ///       WHEN MODE "dark"            ;; mode block
    ///           SET SURFACE_COLOR WITH "#202225"
    ///
    ///   DEFINE THEME_VARIANT "button:error"
    ///       SET BG WITH "#ffcccc"
    ///       SET COLOR WITH "#660000"
    /// </code>
    /// </summary>
    public static class ThemeParser
    {
        /// <summary>
        /// The variant keyword has to be tested before the theme keyword everywhere, because
        /// "DEFINE THEME_VARIANT" also starts with "DEFINE THEME".
        /// </summary>
        private const string KwDefineThemeVariant = "DEFINE THEME_VARIANT";
        private const string KwDefineTheme = "DEFINE THEME";

        /// <summary>Parses theme or variant source.</summary>
        public static ThemeParseResult Parse(string source)
        {
            var result = new ThemeParseResult();
            try
            {
                // The trimmed copy is used only to pick the block type; the untrimmed source goes
                // to the body parser and becomes SourceText.
                var trimmed = (source ?? string.Empty).TrimStart();

                if (trimmed.StartsWith(KwDefineThemeVariant, StringComparison.OrdinalIgnoreCase))
                {
                    result.IsVariant = true;
                    result.Variant = ParseVariant(source, result);
                    // Success simply mirrors whether the body parser returned an object; that
                    // parser has already added its own error when it returns null.
                    result.Success = result.Variant != null;
                }
                else if (trimmed.StartsWith(KwDefineTheme, StringComparison.OrdinalIgnoreCase))
                {
                    result.IsVariant = false;
                    result.Theme = ParseTheme(source, result);
                    result.Success = result.Theme != null;
                }
                else
                {
                    result.Errors.Add("Source must start with DEFINE THEME or DEFINE THEME_VARIANT.");
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing becomes an error entry, so callers only need to check
                // Success and Errors.
                result.Success = false;
                result.Errors.Add("Parser exception: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Splits multi-block source on lines starting with DEFINE THEME / DEFINE THEME_VARIANT.
        /// </summary>
        public static List<string> SplitBlocks(string text)
        {
            // Null, empty or whitespace-only text yields an empty list, which AddTheme reports as
            // "no blocks found".
            if (string.IsNullOrWhiteSpace(text)) return new List<string>();

            var blocks = new List<string>();
            var sb = new StringBuilder();

            foreach (var raw in text.Split('\n'))
            {
                var trimmed = raw.TrimStart();
                bool isDefineVariant = trimmed.StartsWith(KwDefineThemeVariant, StringComparison.OrdinalIgnoreCase);
                // Variant headers are excluded here so that each header line sets exactly one of
                // the two flags.
                bool isDefineTheme = trimmed.StartsWith(KwDefineTheme, StringComparison.OrdinalIgnoreCase)
                                     && !trimmed.StartsWith(KwDefineThemeVariant, StringComparison.OrdinalIgnoreCase);

                // A header line flushes whatever has been collected so far. Text before the first
                // header therefore becomes a block of its own; Parse rejects it, and ThemeHandler
                // keeps it in UnparsedBlocks. Whitespace-only leftovers trim to empty and are
                // dropped.
                if ((isDefineVariant || isDefineTheme) && sb.Length > 0)
                {
                    var block = sb.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(block)) blocks.Add(block);
                    sb.Clear();
                }
                // The header line itself goes into the fresh builder, so each block begins with
                // its DEFINE line.
                sb.AppendLine(raw);
            }

            var last = sb.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(last)) blocks.Add(last);
            return blocks;
        }

        /// <summary>Extracts the authored name from a block: theme name, or "component:variant" for variants.</summary>
        public static string ExtractName(string source)
        {
            try
            {
                // The whole block is parsed again just to get its name. Failure gives null, and a
                // null never matches a name in ThemeHandler's case-insensitive comparisons.
                var parsed = Parse(source);
                if (!parsed.Success) return null;
                return parsed.IsVariant ? parsed.Variant?.FullKey : parsed.Theme?.Name;
            }
            catch
            {
                return null;
            }
        }

        // ── Theme body ────────────────────────────────────────────────────

        private static ThemeDefinition ParseTheme(string source, ThemeParseResult result)
        {
            var lines = GetLines(source);
            if (lines.Count == 0)
            {
                result.Errors.Add("Empty theme source.");
                return null;
            }

            var theme = new ThemeDefinition { SourceText = source };

            // Example: the header DEFINE THEME "Ocean" EXTENDS Base gives Name "Ocean"; the
            // remaining text "EXTENDS Base" then sets Extends to "Base". Names may be quoted or
            // bare words.
            var first = SkipKeyword(lines[0].Text, KwDefineTheme);
            theme.Name = ReadToken(ref first);
            if (string.IsNullOrEmpty(theme.Name))
            {
                result.Errors.Add("No theme name found after DEFINE THEME.");
                return null;
            }

            first = first.TrimStart();
            if (first.StartsWith("EXTENDS", StringComparison.OrdinalIgnoreCase))
            {
                first = first.Substring("EXTENDS".Length).TrimStart();
                theme.Extends = ReadToken(ref first);
            }

            // bodyIndent is the reference point for leaving a WHEN MODE block and for accepting
            // bare meta lines.
            var bodyIndent = GetBodyIndent(lines);
            string currentMode = null; // null = base; non-null = inside WHEN MODE "x"

            for (int i = 1; i < lines.Count; i++)
            {
                var (indent, content) = lines[i];

                if (content.StartsWith("WHEN ", StringComparison.OrdinalIgnoreCase))
                {
                    // WHEN MODE "dark" — other WHEN forms are ignored
                    var rest = content.Substring("WHEN ".Length).TrimStart();
                    if (rest.StartsWith("MODE", StringComparison.OrdinalIgnoreCase))
                    {
                        rest = rest.Substring("MODE".Length).TrimStart();
                        // Mode names are lowercased. A WHEN MODE with no readable name sets
                        // currentMode to null, so the SET lines after it go to the base tokens.
                        currentMode = ReadToken(ref rest)?.ToLowerInvariant();
                        if (currentMode != null && !theme.ModeTokens.ContainsKey(currentMode))
                            theme.ModeTokens[currentMode] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    continue;
                }

                // A SET back at body indent leaves the mode block
                if (currentMode != null && indent <= bodyIndent && content.StartsWith("SET ", StringComparison.OrdinalIgnoreCase))
                    currentMode = null;

                // Example with the header at indent 0: WHEN MODE "dark" at 4 sets the body indent
                // to 4. SET X at 8 goes into ModeTokens["dark"], and SET Y at 4 has already
                // dropped back to base Tokens.
                if (content.StartsWith("SET ", StringComparison.OrdinalIgnoreCase))
                {
                    var (key, value) = ParseSetLine(content);
                    if (key == null) continue;

                    // Meta keys are checked before the mode, so SET MODE inside a WHEN block still
                    // changes the theme-wide Mode rather than a mode token.
                    if (IsMetaKey(key))
                    {
                        ApplyMeta(theme, key, value);
                    }
                    else if (currentMode != null)
                    {
                        theme.ModeTokens[currentMode][key] = value ?? string.Empty;
                    }
                    else
                    {
                        theme.Tokens[key] = value ?? string.Empty;
                    }
                }
                else if (currentMode == null && indent >= bodyIndent)
                {
                    // Bare lines without SET are read only outside mode blocks and at or deeper
                    // than the body indent. ApplySubSetting ignores any first word that is not a
                    // meta key.
                    ApplySubSetting(theme, content);
                }
            }

            return theme;
        }

        // ── Variant body ──────────────────────────────────────────────────

        private static ThemeVariantDefinition ParseVariant(string source, ThemeParseResult result)
        {
            var lines = GetLines(source);
            if (lines.Count == 0)
            {
                result.Errors.Add("Empty variant source.");
                return null;
            }

            var first = SkipKeyword(lines[0].Text, KwDefineThemeVariant);
            var fullKey = ReadToken(ref first);
            if (string.IsNullOrEmpty(fullKey))
            {
                result.Errors.Add("No variant key found after DEFINE THEME_VARIANT.");
                return null;
            }

            // "button:error" splits into component "button" and variant "error". "button" alone
            // gets variant "default". A leading colon, as in ":x", gives index 0, so the whole key
            // becomes the component.
            var colonIdx = fullKey.IndexOf(':');
            var component = colonIdx > 0 ? fullKey.Substring(0, colonIdx) : fullKey;
            var variant = colonIdx > 0 ? fullKey.Substring(colonIdx + 1) : "default";

            var v = new ThemeVariantDefinition { Component = component, Variant = variant, SourceText = source };

            for (int i = 1; i < lines.Count; i++)
            {
                var content = lines[i].Text;
                // Variant bodies support neither WHEN blocks nor meta keys, and indentation is
                // ignored; every line other than SET is skipped.
                if (!content.StartsWith("SET ", StringComparison.OrdinalIgnoreCase)) continue;

                var (key, value) = ParseSetLine(content);
                if (key == null) continue;
                // Keys arrive uppercased from ParseSetLine, so a later SET of the same key
                // overwrites an earlier one; a missing value is stored as an empty string.
                v.Tokens[key] = value ?? string.Empty;
            }

            return v;
        }

        // ── Line utilities ────────────────────────────────────────────────

        /// <summary>Returns trimmed non-empty non-comment lines with their leading indent.</summary>
        private static List<(int Indent, string Text)> GetLines(string source)
        {
            var result = new List<(int, string)>();
            foreach (var raw in source.Split('\n'))
            {
                // The carriage return is removed so CRLF text behaves like LF. Indent counts
                // characters, so a tab counts as one.
                var line = raw.TrimEnd('\r');
                var trimmed = line.TrimStart();
                // Blank lines and lines starting with // are dropped, so index 0 is always the
                // header line that Parse matched.
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("//", StringComparison.Ordinal)) continue;
                result.Add((line.Length - trimmed.Length, trimmed));
            }
            return result;
        }

        /// <summary>Indent of the first line indented deeper than the header; 4 if there is none.</summary>
        private static int GetBodyIndent(List<(int Indent, string Text)> lines)
        {
            // Example: header at indent 0 and first body line at 2 gives a body indent of 2, even
            // if later lines use 4.
            for (int i = 1; i < lines.Count; i++)
                if (lines[i].Indent > lines[0].Indent) return lines[i].Indent;
            // A header with no deeper line, such as a single-line block, falls back to 4.
            return 4;
        }

        private static string SkipKeyword(string line, string keyword)
        {
            // Without the keyword, the line comes back unchanged rather than trimmed.
            if (!line.StartsWith(keyword, StringComparison.OrdinalIgnoreCase)) return line;
            return line.Substring(keyword.Length).TrimStart();
        }

        /// <summary>Reads one token from the front of <paramref name="rest"/>: a quoted string or a bare word.</summary>
        private static string ReadToken(ref string rest)
        {
            rest = (rest ?? string.Empty).TrimStart();
            if (string.IsNullOrEmpty(rest)) return null;

            if (rest[0] == '"')
            {
                int end = rest.IndexOf('"', 1);
                // An unclosed quote yields no token, and rest is left trimmed but otherwise
                // unconsumed.
                if (end < 1) return null;
                var token = rest.Substring(1, end - 1);
                rest = rest.Substring(end + 1).TrimStart();
                return token;
            }

            // A bare word ends at the first space or tab, or at the end of the text.
            int space = rest.IndexOfAny(new[] { ' ', '\t' });
            if (space < 0) { var t = rest; rest = string.Empty; return t; }

            var bare = rest.Substring(0, space);
            rest = rest.Substring(space).TrimStart();
            return bare;
        }

        /// <summary>Reads a value: quoted string (with escaped quotes) or a bare word/number.</summary>
        private static string ReadValue(ref string rest)
        {
            rest = (rest ?? string.Empty).TrimStart();
            if (string.IsNullOrEmpty(rest)) return null;

            if (rest[0] == '"')
            {
                // The scan stops at the first quote not preceded by a backslash, and escaped
                // quotes are then unescaped: "say \"hi\"" reads as say "hi". With no closing
                // quote, the value runs to the end of the line.
                int end = 1;
                while (end < rest.Length && (rest[end] != '"' || rest[end - 1] == '\\')) end++;
                var value = rest.Substring(1, end - 1).Replace("\\\"", "\"");
                // Whatever follows the closing quote stays in rest; the callers ignore it.
                rest = end + 1 < rest.Length ? rest.Substring(end + 1).TrimStart() : string.Empty;
                return value;
            }

            int space = rest.IndexOfAny(new[] { ' ', '\t' });
            if (space < 0) { var t = rest; rest = string.Empty; return t; }

            var bare = rest.Substring(0, space);
            rest = rest.Substring(space).TrimStart();
            return bare;
        }

        /// <summary>
        /// Parses <c>SET KEY WITH "value"</c> / <c>SET KEY WITH 42px</c> — also tolerates
        /// <c>SET KEY "value"</c>. Returns (key, value).
        /// </summary>
        private static (string Key, string Value) ParseSetLine(string line)
        {
            // Callers call this only on lines already known to start with "SET ", so the substring
            // cannot fail.
            var rest = line.Substring("SET ".Length).TrimStart();
            var key = ReadToken(ref rest)?.ToUpperInvariant();
            if (key == null) return (null, null);

            // WITH is optional, which lets SET KEY "value" and SET KEY WITH "value" produce the
            // same result.
            if (rest.TrimStart().StartsWith("WITH", StringComparison.OrdinalIgnoreCase))
                rest = rest.TrimStart().Substring("WITH".Length).TrimStart();

            // The value is null when nothing follows the key; ParseTheme and ParseVariant store
            // that as an empty string.
            var value = ReadValue(ref rest);
            return (key, value);
        }

        /// <summary>
        /// Keys reach this check already uppercased, so MODE, mode and Mode are all meta.
        /// </summary>
        private static bool IsMetaKey(string key) =>
            key == "MODE" || key == "SYSTEM_PREFERENCE" || key == "TIME_BASED"
            || key == "DARK_START" || key == "DARK_END" || key == "TIMEZONE";

        private static void ApplyMeta(ThemeDefinition theme, string key, string value)
        {
            switch (key)
            {
                // Boolean meta is true only for the text "true" in any case; anything else,
                // including a missing value, gives false. The time and timezone values are stored
                // as written.
                case "MODE": theme.Mode = value?.ToLowerInvariant(); break;
                case "SYSTEM_PREFERENCE": theme.SystemPreference = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase); break;
                case "TIME_BASED": theme.TimeBased = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase); break;
                case "DARK_START": theme.DarkStart = value; break;
                case "DARK_END": theme.DarkEnd = value; break;
                case "TIMEZONE": theme.Timezone = value; break;
            }
        }

        /// <summary>Applies a theme-level <c>KEY "value"</c> meta line (no SET).</summary>
        private static void ApplySubSetting(ThemeDefinition theme, string content)
        {
            // This handles a line such as MODE "light" written without SET; it is read like the
            // key and value of a SET line.
            var rest = content;
            var key = ReadToken(ref rest)?.ToUpperInvariant();
            if (key == null || !IsMetaKey(key)) return;
            var value = ReadValue(ref rest);
            ApplyMeta(theme, key, value);
        }
    }
}
