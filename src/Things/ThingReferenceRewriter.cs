/*
 * Finds the references a script makes to other entities and lets a resolver rename or reject them.
 * The script is tokenized with LOT.Lexer, and each Site pattern is tried at every token position.
 * A matching site sends the reference text, kind and member to the resolver through Apply. Local
 * renames are collected as edits, and errors become issues with a line and column. A SiteContext
 * carries state across the scan: the tokens, whether the script is a DEFINE MODEL, and the tool
 * named by the latest ADD TOOL seen. The edits are applied only after the scan ends.
 */
using System.Text.RegularExpressions;

namespace TalroTix.Things;

/// <summary>Rewrites the references a script makes to other entities, as the resolver decides.</summary>
public static class ThingReferenceRewriter
{
    /// <summary>
    /// The word sequences that precede a reference. The <c>@</c> entry marks the reference itself;
    /// <c>"</c> matches any string, <c>*</c> any word or string, and <c>A|B</c> any of the given words.
    /// </summary>
    private static readonly Site[] Sites =
    [
        new(Pattern: ["CALL", "ACTION", "@"], Kind: ThingClauseKind.Action),
        new(Pattern: ["CALL", "AGENT", "@\""], Kind: ThingClauseKind.Agent, Member: ThingReferenceMember.Required),
        new(Pattern: ["CALL", "LLM|MCP", "@\""], Kind: ThingClauseKind.Route, Member: ThingReferenceMember.Required, Refine: LlmOrMcpMember),
        new(Pattern: ["PUBLISH|SEND|BROADCAST", "MODEL", "@"], Kind: ThingClauseKind.Model),
        new(Pattern: ["GET", "MODEL", "@"], Kind: ThingClauseKind.Model),
        new(Pattern: ["GET", "MODEL", "*", "FROM", "@"], Kind: ThingClauseKind.Route),
        new(Pattern: ["STORE", "IN", "@"], Kind: ThingClauseKind.Route),
        new(Pattern: ["FETCH", "FROM", "@"], Kind: ThingClauseKind.Route),
        new(Pattern: ["FROM", "@"], Kind: ThingClauseKind.Model, Guard: OnModelHeader),
        new(Pattern: ["ADD", "MODEL", "@"], Kind: ThingClauseKind.Model),
        new(Pattern: ["TRIGGER", "\"", "TO", "@"], Kind: ThingClauseKind.Route),
        new(Pattern: ["TRIGGER", "ROUTE|CONNECTOR", "@"], Kind: ThingClauseKind.Route),
        new(Pattern: ["USES", "LLM", "ROUTE|CONNECTOR", "@"], Kind: ThingClauseKind.Route),
        new(Pattern: ["WITH", "AGENTS", "@\""], Kind: ThingClauseKind.Agent, Shape: SiteShape.List),
        new(Pattern: ["WITH", "TARGET", "@\""], Kind: null, Shape: SiteShape.List, Refine: ToolTarget),
        new(Pattern: ["INVOKE", "ACTION", "@"], Kind: ThingClauseKind.Action),
        new(Pattern: ["NAVIGATE", "TO", "PANEL", "@\""], Kind: ThingClauseKind.Panel),
        // These two only count after a BIND on the same line.
        new(Pattern: ["TO", "MODEL", "@\""], Kind: ThingClauseKind.Model, Member: ThingReferenceMember.Required, Guard: AfterBindOnLine),
        new(Pattern: ["TO", "QUERY", "@\""], Kind: ThingClauseKind.Route, Guard: AfterBindOnLine),
    ];

    /// <summary>What counts as a bare word.</summary>
    private static readonly Regex WordPattern = new("^[A-Za-z_][A-Za-z0-9_.]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Kind keywords that may appear as list entries instead of names.</summary>
    private static readonly HashSet<string> KindWords = new(StringComparer.OrdinalIgnoreCase) { "action", "model", "route", "connector", "rule", "panel", "agent", "thing" };

    /// <summary>
    /// Start is an offset into the original code and Line is the lexer's line number, so tokens can
    /// be mapped back to text and grouped by line.
    /// </summary>
    private sealed record Token(string Text, bool IsString, int Start, int Length, int Line)
    {
        /// <summary>
        /// A string token is never a word, and dots are allowed after the first character, so "a.b"
        /// counts as one word.
        /// </summary>
        public bool IsWord => !IsString && WordPattern.IsMatch(Text);

        /// <summary>
        /// Alternatives are separated by '|' and compared without regard to case, so
        /// IsWordAny("ROUTE|CONNECTOR") accepts "connector".
        /// </summary>
        public bool IsWordAny(string alternatives)
        {
            if (!IsWord) return false;
            foreach (var part in alternatives.Split('|'))
            {
                if (string.Equals(Text, part, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    private sealed class SiteContext
    {
        public SiteContext(IReadOnlyList<Token> tokens)
        {
            Tokens = tokens;
            // Only a script whose first two tokens are DEFINE MODEL counts as a model definition.
            IsModelDefinition = tokens.Count >= 2 && tokens[0].IsWordAny("DEFINE") && tokens[1].IsWordAny("MODEL");
        }

        public IReadOnlyList<Token> Tokens { get; }
        public bool IsModelDefinition { get; }
        /// <summary>
        /// Rewrite sets this at each ADD TOOL "name" as the scan passes it, and it stays set until
        /// the next one, so WITH TARGET sees the closest preceding declaration.
        /// </summary>
        public string? CurrentTool { get; set; }
    }

    private enum SiteShape { Single, List }

    /// <summary>
    /// The reference token sits at the match start plus ReferenceIndex, which is the first pattern
    /// entry beginning with '@'.
    /// </summary>
    private sealed record Site(
        string[] Pattern,
        ThingClauseKind? Kind,
        ThingReferenceMember Member = ThingReferenceMember.None,
        SiteShape Shape = SiteShape.Single,
        Func<SiteContext, int, bool>? Guard = null,
        Func<SiteContext, int, (ThingClauseKind? Kind, ThingReferenceMember Member)?>? Refine = null)
    {
        /// <summary>The index of the <c>@</c> entry in the pattern.</summary>
        public int ReferenceIndex { get; } = Array.FindIndex(Pattern, p => p.StartsWith('@'));
    }

    /// <summary>
    /// Passes every reference in the script to the resolver. References the resolver renames are
    /// rewritten, and those it rejects are reported as issues. When nothing is rewritten the original
    /// text is returned unchanged.
    /// </summary>
    public static ThingRewriteResult Rewrite(string code, ThingReferenceResolver resolve, IReadOnlyList<ThingTextSpan> protectedSpans = null)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        // A null or empty script returns an empty or unchanged result with no issues, and the
        // resolver is never called. A null resolver still throws first.
        if (string.IsNullOrEmpty(code)) return new ThingRewriteResult(code ?? string.Empty, Array.Empty<ThingRewriteIssue>());

        var lineStarts = LineStarts(code);
        var tokens = Tokenize(code, lineStarts);
        var context = new SiteContext(tokens);
        var edits = new List<(int Start, int Length, string Text)>();
        var issues = new List<ThingRewriteIssue>();

        // Start and length are offsets into the code. A reference in a protected span is skipped
        // before the resolver runs, so it is neither rewritten nor reported.
        void Apply(int start, int length, string reference, ThingClauseKind? kind, ThingReferenceMember member)
        {
            // A reference inside a protected span is left alone.
            if (protectedSpans != null && protectedSpans.Any(s => s.Overlaps(start, length))) return;

            var resolution = resolve(reference, kind, member);
            switch (resolution.Outcome)
            {
                case ThingReferenceOutcome.Local:
                    // An edit is recorded only when the resolved text differs ordinally. Outcomes
                    // other than Local and Error change nothing and report nothing.
                    if (!string.Equals(resolution.Text, reference, StringComparison.Ordinal))
                        edits.Add((start, length, resolution.Text));
                    break;

                case ThingReferenceOutcome.Error:
                    var (line, column) = Position(lineStarts, start);
                    // If the resolver gives no message, a generic one naming the reference is
                    // used.
                    issues.Add(new ThingRewriteIssue(line, column, resolution.Error ?? $"reference '{reference}' does not resolve"));
                    break;
            }
        }

        // Holds the token indices already claimed. Once a site handles a token, later sites and
        // later start positions that point at the same token skip it.
        var consumed = new HashSet<int>();
        for (var i = 0; i < tokens.Count; i++)
        {
            // Remember the tool being declared, for WITH TARGET.
            if (i + 2 < tokens.Count && tokens[i].IsWordAny("ADD") && tokens[i + 1].IsWordAny("TOOL") && tokens[i + 2].IsString)
                context.CurrentTool = Unquote(tokens[i + 2].Text);

            foreach (var site in Sites)
            {
                if (!Matches(site, tokens, i)) continue;

                var referenceIndex = i + site.ReferenceIndex;
                // This check comes before the guard and refine steps, so the first site in scan
                // and table order that accepts a token wins.
                if (consumed.Contains(referenceIndex)) continue;
                if (site.Guard != null && !site.Guard(context, i)) continue;

                var kind = site.Kind;
                var member = site.Member;
                if (site.Refine != null)
                {
                    var overridden = site.Refine(context, referenceIndex);
                    // A null result, such as an unknown tool for WITH TARGET, skips this site
                    // without consuming the token, so another site may still claim it.
                    if (overridden == null) continue;
                    kind = overridden.Value.Kind;
                    member = overridden.Value.Member;
                }

                consumed.Add(referenceIndex);
                var reference = tokens[referenceIndex];
                if (site.Shape == SiteShape.List)
                {
                    foreach (var (start, length) in ListEntries(reference))
                    {
                        // Only sites with a Refine step, which here means WITH TARGET, skip kind
                        // keywords. WITH AGENTS resolves every entry.
                        var name = code.Substring(start, length);
                        // A kind keyword is not a name and is not resolved.
                        if (site.Refine != null && KindWords.Contains(name)) continue;
                        Apply(start, length, name, kind, member);
                    }
                }
                else
                {
                    // The reference without its quotes: a string is the explicit name, a word is its own.
                    int start, length, tokenLength = reference.Length;
                    // For a string, the span drops the two quote characters. An empty "" gives a
                    // length of 0 and is never resolved.
                    if (reference.IsString) { start = reference.Start + 1; length = reference.Length - 2; tokenLength = length; }
                    else { start = reference.Start; length = reference.Length; }

                    if (tokenLength > 0) Apply(start, length, code.Substring(start, length), kind, member);
                }
            }
        }

        // With no edits, the original string is returned even when issues were found.
        if (edits.Count == 0) return new ThingRewriteResult(code, issues);

        var text = new System.Text.StringBuilder(code);
        // Edits are applied from the highest offset down, so replacing text of a different length
        // never shifts the offsets of edits not yet applied.
        foreach (var (start, length, replacement) in edits.OrderByDescending(e => e.Start))
            text.Remove(start, length).Insert(start, replacement);

        return new ThingRewriteResult(text.ToString(), issues);
    }

    private static bool Matches(Site site, IReadOnlyList<Token> tokens, int start)
    {
        // A pattern that would run past the last token cannot match.
        if (start + site.Pattern.Length > tokens.Count) return false;

        for (var i = 0; i < site.Pattern.Length; i++)
        {
            var token = tokens[start + i];
            // "\"" and "@\"" need a string, "*" and "@" accept a string or a word, and any other
            // entry is a list of keywords.
            var matches = site.Pattern[i] switch
            {
                "\"" or "@\"" => token.IsString,
                "*" or "@" => token.IsString || token.IsWord,
                { } word => token.IsWordAny(word),
            };
            if (!matches) return false;
        }
        return true;
    }

    // FROM names a model only on the header line of a DEFINE MODEL script.
    private static bool OnModelHeader(SiteContext context, int index)
        => context.IsModelDefinition && context.Tokens[index].Line == context.Tokens[0].Line;

    private static bool AfterBindOnLine(SiteContext context, int index)
    {
        var line = context.Tokens[index].Line;
        // Walks backward from the match start while tokens stay on the same line. A BIND anywhere
        // earlier on that line is enough.
        for (var i = index - 1; i >= 0 && context.Tokens[i].Line == line; i--)
        {
            if (context.Tokens[i].IsWordAny("BIND")) return true;
        }
        return false;
    }

    // A METHOD or TOOL after the name leaves the member open; without one the route is required.
    private static (ThingClauseKind? Kind, ThingReferenceMember Member)? LlmOrMcpMember(SiteContext context, int referenceIndex)
    {
        // If the reference is the last token, there is no METHOD or TOOL after it, and the route
        // member is Required.
        var next = referenceIndex + 1 < context.Tokens.Count ? context.Tokens[referenceIndex + 1] : null;
        var isTool = next != null && next.IsWordAny("METHOD|TOOL");
        return (ThingClauseKind.Route, isTool ? ThingReferenceMember.None : ThingReferenceMember.Required);
    }

    // The tool being declared decides what WITH TARGET names; an unknown tool yields no references.
    private static (ThingClauseKind? Kind, ThingReferenceMember Member)? ToolTarget(SiteContext context, int referenceIndex) => context.CurrentTool switch
    {
        "execute_actions" => (ThingClauseKind.Action, ThingReferenceMember.None),
        "execute_routes" => (ThingClauseKind.Route, ThingReferenceMember.Optional),
        "read_lot" => (null, ThingReferenceMember.None),
        _ => null,
    };

    // A comma separated reference list such as WITH AGENTS "a,b": each entry is its own reference.
    private static IEnumerable<(int Start, int Length)> ListEntries(Token token)
    {
        // Offsets are computed against the content inside the quotes, so each yielded span points
        // straight into the code.
        var contentStart = token.Start + 1;
        var content = token.Text[1..^1];
        var offset = 0;
        foreach (var part in content.Split(','))
        {
            // Example: a token "a, b" starting at 10 has content starting at 11. Part "a" gives
            // (11,1). Part " b" has one leading space and gives (11+2+1=14,1), which is where b
            // sits.
            var leading = part.Length - part.TrimStart().Length;
            var name = part.Trim();
            if (name.Length > 0) yield return (contentStart + offset + leading, name.Length);
            // Adding 1 accounts for the comma that Split removed.
            offset += part.Length + 1;
        }
    }

    private static List<Token> Tokenize(string code, List<int> lineStarts)
    {
        var tokens = new List<Token>();
        var lexer = new LOT.Lexer();
        var raw = lexer.Tokenize(code);

        // Tokens reported at the same position are joined into one.
        for (var i = 0; i < raw.Count; i++)
        {
            var token = raw[i];
            // Missing, invalid and empty tokens are dropped, so they can never match a pattern.
            if (token.Type is LOT.TokenType.MISSING or LOT.TokenType.INVALID) continue;
            if (string.IsNullOrEmpty(token.Value)) continue;

            var value = token.Value;
            // Tokens reported at the same line and column are joined into one value, and its
            // length becomes the token's length in the code.
            while (i + 1 < raw.Count && raw[i + 1].Line == token.Line && raw[i + 1].Column == token.Column
                && raw[i + 1].Type is not (LOT.TokenType.MISSING or LOT.TokenType.INVALID))
            {
                value += raw[++i].Value;
            }

            // Treats the lexer's line and column as 1-based and turns them into an offset in the
            // code.
            var start = lineStarts[token.Line - 1] + token.Column - 1;
            tokens.Add(new Token(value, token.Type == LOT.TokenType.STRING, start, value.Length, token.Line));
        }
        return tokens;
    }

    private static List<int> LineStarts(string code)
    {
        var starts = new List<int> { 0 };
        for (var i = 0; i < code.Length; i++)
        {
            // Only '\n' starts a line, so a '\r' stays at the end of the line before it.
            if (code[i] == '\n') starts.Add(i + 1);
        }
        return starts;
    }

    private static (int Line, int Column) Position(List<int> lineStarts, int offset)
    {
        var line = lineStarts.BinarySearch(offset);
        if (line < 0) line = ~line - 1;
        return (line + 1, offset - lineStarts[line] + 1);
    }

    /// <summary>
    /// Strips the first and last character, which are the quotes around the ADD TOOL name. Shorter
    /// text is returned as it is.
    /// </summary>
    private static string Unquote(string text) => text.Length >= 2 ? text[1..^1] : text;
}
