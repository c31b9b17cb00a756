using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TalroTix.Routes.Base
{
    /// <summary>
    /// What {name} placeholder substitution needs to know from the SQL it is editing: which tokens
    /// are string literals, which quote character ends them, and whether they honour backslash
    /// escapes.
    /// </summary>
    public enum SqlQuote
    {
        None,       // not quoted
        Single,     // '...'
        Double,     // "..."
        Backtick,   // `...`
        Bracket,    // [...]   - SQL Server identifiers
        Dollar      // $tag$...$tag$
    }

    public enum SqlTokenKind
    {
        Whitespace,
        LineComment,    // -- ... and, where the vendor has them, # ... and // ...
        BlockComment,   // /* ... */ (nesting on PostgreSQL and SQL Server)
        Literal,        // a quoted string or identifier
        Word,           // identifier, keyword, or a $dollar-quote tag
        Number,
        Symbol,         // - . , ( ) = etc.
        Semicolon,
        Placeholder     // {name}
    }

    /// <summary>
    /// One lexical element of a raw SQL string. Start and Length are offsets into that string, so
    /// callers can rebuild it around the tokens they rewrite without moving anything else.
    /// </summary>
    public readonly record struct SqlToken(
        SqlTokenKind Kind,
        int Start,
        int Length,
        SqlQuote Quote,
        bool BackslashEscapes,
        string DollarTag,
        bool Unterminated,
        /// <summary>A MySQL /*! ... */ / /*!nnnnn ... */ version comment MySQL executes rather than
        /// comments away - {name}s inside it are not the driver's to substitute.</summary>
        bool Executable)
    {
        public string Text(string sql) => sql.Substring(Start, Length);

        /// <summary>The index just past the token.</summary>
        public int End => Start + Length;

        /// <summary>Whitespace and comments, except a MySQL executable comment, which the server runs.</summary>
        public bool IsTrivia => Kind is SqlTokenKind.Whitespace or SqlTokenKind.LineComment
            || (Kind == SqlTokenKind.BlockComment && !Executable);
    }

    /// <summary>The SQL dialects this codebase speaks, with the lexical rules each of them shares.</summary>
    public enum SqlDialect { Postgres, MySql, SqlServer, Snowflake }

    /// <summary>
    /// A single-pass scanner for SQL text. It exists for one job:
    /// knowing which parts of a query are code and which are literal text, so that substituted
    /// values land in the right place and get escaped for the quote that surrounds them.
    /// Backslash escapes apply inside single-quoted strings on MySQL and Snowflake, inside
    /// double-quoted strings on MySQL, and inside PostgreSQL E'...' strings.
    /// </summary>
    public static class SqlLexer
    {
        /// <summary>
        /// The \G anchor pins the match to the offset passed to Match, so "$tag$" is only
        /// recognised exactly where the scan stands. An empty tag matches too, giving the bare "$$"
        /// form.
        /// </summary>
        private static readonly Regex DollarTagPattern =
            new(@"\G\$(?:[A-Za-z_\u0080-\uFFFF][A-Za-z0-9_\u0080-\uFFFF]*)?\$", RegexOptions.Compiled);

        /// <summary>
        /// Returns tokens that cover the whole string, each starting where the one before it ended,
        /// so joining their texts in order gives back the input unchanged. With no placeholder
        /// regex, no Placeholder tokens are produced.
        /// </summary>
        public static List<SqlToken> Tokenize(string sql, SqlDialect dialect, Regex? placeholder = null)
        {
            var tokens = new List<SqlToken>();
            int i = 0, n = sql.Length;

            while (true)
            {
                if (i >= n) break;
                char c = sql[i];
                char next = i + 1 < n ? sql[i + 1] : '\0';

                // --- white space: SQL Server's parser weighs \t \n \v \f \r and space ---
                if (IsSpace(c))
                {
                    int start = i;
                    while (i < n && IsSpace(sql[i])) i++;
                    tokens.Add(new SqlToken(SqlTokenKind.Whitespace, start, i - start, SqlQuote.None, false, null, false, false));
                    continue;
                }

                // --- {name} outside a literal, comment or quoted identifier ---
                if (c == '{' && placeholder != null
                    && TryPlaceholder(sql, i, placeholder, SqlQuote.None, false, null, out int outLen))
                {
                    tokens.Add(new SqlToken(SqlTokenKind.Placeholder, i, outLen, SqlQuote.None, false, null, false, false));
                    i += outLen;
                    continue;
                }

                // --- comments ---
                if (IsLineCommentStart(sql, i, dialect))
                {
                    int start = i;
                    while (i < n && !IsLineEnd(sql[i])) i++;
                    tokens.Add(new SqlToken(SqlTokenKind.LineComment, start, i - start, SqlQuote.None, false, null, false, false));
                    continue;
                }
                if (c == '/' && next == '*')
                {
                    i = ReadBlockComment(sql, i, dialect, tokens);
                    continue;
                }

                // --- string literals: the points where {name} can land ---
                if (c == '\'')
                {
                    // Whether backslash escapes apply is fixed per dialect here, so a server
                    // running with backslash escapes switched off is not reflected in the token.
                    bool backslashes = dialect == SqlDialect.MySql || dialect == SqlDialect.Snowflake;
                    i = ReadQuoted(sql, i, i + 1, '\'', SqlQuote.Single, backslashes, placeholder, tokens);
                    continue;
                }
                if (c == '"')
                {
                    // MySQL leaves " outside ANSI_QUOTES a plain string delimiter (backslashes apply);
                    // PostgreSQL does not (that is a delimited identifier, \" not a thing).
                    i = ReadQuoted(sql, i, i + 1, '"', SqlQuote.Double, dialect == SqlDialect.MySql, placeholder, tokens);
                    continue;
                }
                // --- quoted identifiers ---
                if (c == '`' && dialect == SqlDialect.MySql)
                { i = ReadQuoted(sql, i, i + 1, '`', SqlQuote.Backtick, false, placeholder, tokens); continue; }
                // For SQL Server brackets the closing delimiter is ']', and a doubled "]]" inside
                // stays part of the identifier.
                if (c == '[' && dialect == SqlDialect.SqlServer)
                { i = ReadQuoted(sql, i, i + 1, ']', SqlQuote.Bracket, false, placeholder, tokens); continue; }

                // --- $tag$...$tag$ : $body$, $$body$$, $a1b2$body$a1b2$ ---
                if (c == '$' && (dialect is SqlDialect.Postgres or SqlDialect.Snowflake)
                    && TryDollarTag(sql, i, dialect, out string tag))
                { i = ReadDollarQuoted(sql, i, tag, placeholder, tokens); continue; }

                // --- words: identifiers, keywords, E'...' prefixes ---
                if (IsWordStart(c, dialect))
                {
                    int start = i;
                    while (i < n && IsWordPart(sql[i], dialect)) i++;
                    // A one-character word E followed by a quote is a PostgreSQL escape-string
                    // prefix. The escape rule belongs to the literal, not the prefix.
                    bool escape = dialect == SqlDialect.Postgres && i - start == 1
                                  && (sql[start] is 'E' or 'e');
                    if (escape && i < n && sql[i] == '\'')
                        i = ReadQuoted(sql, start, i + 1, '\'', SqlQuote.Single, true, placeholder, tokens);
                    else
                        tokens.Add(new SqlToken(SqlTokenKind.Word, start, i - start, SqlQuote.None, false, null, false, false));
                    continue;
                }

                // --- numbers ---
                if (IsAsciiDigit(c))
                {
                    int start = i;
                    i = ReadNumber(sql, i);
                    tokens.Add(new SqlToken(SqlTokenKind.Number, start, i - start, SqlQuote.None, false, null, false, false));
                    continue;
                }

                // A semicolon gets its own kind so callers can tell statement boundaries apart
                // from other symbols.
                if (c == ';') { tokens.Add(new SqlToken(SqlTokenKind.Semicolon, i, 1, SqlQuote.None, false, null, false, false)); i++; continue; }
                tokens.Add(new SqlToken(SqlTokenKind.Symbol, i, 1, SqlQuote.None, false, null, false, false));
                i++;
            }

            return tokens;
        }

        /// <summary>The literal token's body with its delimiters removed (prefix and all).</summary>
        public static string Body(string sql, SqlToken token)
        {
            string text = token.Text(sql);
            // For E'...' the prefix is two characters (E and the quote). Any other quote is one.
            // For a dollar quote it is the whole tag, e.g. 5 for "$fn$".
            int prefix = token.Quote == SqlQuote.Dollar
                ? token.DollarTag.Length
                : (text.Length > 0 && text[0] is 'E' or 'e' ? 2 : 1);
            // An unterminated literal has no closing delimiter, so nothing is cut from its end.
            int suffix = token.Unterminated ? 0 : (token.Quote == SqlQuote.Dollar ? token.DollarTag.Length : 1);
            // A text shorter than its delimiters, such as a lone "'", gives an empty body rather
            // than an exception.
            return text.Length >= prefix + suffix ? text.Substring(prefix, text.Length - prefix - suffix) : string.Empty;
        }

        private static bool IsWordStart(char c, SqlDialect d) =>
            IsAsciiLetter(c) || c == '_' || (HighCharsAreWordParts(d) ? c >= 0x80 : char.IsLetter(c));

        private static bool HighCharsAreWordParts(SqlDialect d) =>
            d is SqlDialect.Postgres or SqlDialect.Snowflake;

        private static bool IsAsciiLetter(char c) => c is >= 'a' and <= 'z' || c is >= 'A' and <= 'Z';
        private static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';
        private static bool IsHexDigit(char c) => IsAsciiDigit(c) || c is >= 'a' and <= 'f' || c is >= 'A' and <= 'F';

        private static int ReadNumber(string sql, int start)
        {
            int i = start;
            // 0x.. / 0o.. / 0b.. literals, with _ separators between their digits
            if (sql[i] == '0' && i + 2 < sql.Length)
            {
                // Picks the digit test for the radix; a null result means this is not a prefixed
                // literal.
                Func<char, bool>? hex = sql[i + 1] switch
                {
                    'x' or 'X' => IsHexDigit,
                    'o' or 'O' => c => c is >= '0' and <= '7',
                    'b' or 'B' => c => c is '0' or '1',
                    _ => null
                };
                // At least one valid digit must follow the prefix. Otherwise "0x" is read as the
                // number 0 followed by the word "x".
                if (hex != null && hex(sql[i + 2]))
                {
                    i += 2;
                    while (i < sql.Length && (hex(sql[i]) || (sql[i] == '_' && i + 1 < sql.Length && hex(sql[i + 1])))) i++;
                    return i;
                }
            }

            i = ReadDigits(sql, i);
            // A dot after the digits is consumed even with no digits after it, so "1." is one
            // number token.
            if (i < sql.Length && sql[i] == '.') i = ReadDigits(sql, i + 1);

            // exponent: e/E, optional sign, digits - only when digits follow: 1e10 vs 1em10
            if (i < sql.Length && sql[i] is 'E' or 'e')
            {
                int j = i + 1;
                if (j < sql.Length && sql[j] is '+' or '-') j++;
                // An e with no digits after it (and its sign) is left unread. "1em10" therefore
                // yields the number 1 and then the word "em10".
                if (j < sql.Length && IsAsciiDigit(sql[j])) i = ReadDigits(sql, j);
            }
            return i;
        }

        /// <summary>Digits with the _ separator allowed between them (MySQL, PostgreSQL 16).</summary>
        private static int ReadDigits(string sql, int i)
        {
            while (i < sql.Length)
            {
                if (IsAsciiDigit(sql[i])) { i++; continue; }
                if (sql[i] == '_')
                {
                    // only a separator when a digit follows it
                    if (i + 1 < sql.Length && IsAsciiDigit(sql[i + 1])) { i += 2; continue; }
                }
                break;
            }
            return i;
        }

        public static bool IsLineEnd(char c) => c == '\n' || c == '\r';

        /// <summary>The lexical separators SQL Server's parser recognises:
        /// SP \t \n \v \f \r. Narrower than char.IsWhiteSpace, which additionally takes
        /// U+0085, NBSP and the Unicode space separators.</summary>
        public static bool IsSpace(char c) =>
            c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ';

        private static bool IsWordPart(char c, SqlDialect d) =>
            IsWordStart(c, d) || IsAsciiDigit(c) || c == '$' || (!HighCharsAreWordParts(d) && char.IsDigit(c));

        private static bool IsLineCommentStart(string sql, int i, SqlDialect dialect)
        {
            char c = sql[i], next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            if (c == '-' && next == '-')
            {
                // MySQL requires whitespace, a control character (< 0x20) or DEL after the second
                // dash; anything else is two ordinary operators forming a unary minus chain.
                if (dialect != SqlDialect.MySql) return true;
                // Any char at or below ' ' after the two dashes, or end of input, starts a
                // comment. "--1" is two minus signs.
                return i + 2 >= sql.Length || sql[i + 2] <= ' ' || sql[i + 2] == 0x7f;
            }
            if (c == '#' && dialect == SqlDialect.MySql) return true;
            return c == '/' && next == '/' && dialect == SqlDialect.Snowflake;
        }

        private static int ReadBlockComment(string sql, int start, SqlDialect dialect, List<SqlToken> tokens)
        {
            bool nests = dialect is SqlDialect.Postgres or SqlDialect.SqlServer;

            // /*!12345 ... */ and /*M! ... */ are not comments on MySQL: the server executes them.
            bool executable = dialect == SqlDialect.MySql && start + 2 < sql.Length &&
                (sql[start + 2] == '!' || ((sql[start + 2] is 'M' or 'm') && start + 3 < sql.Length && sql[start + 3] == '!'));

            int depth = 1, i = start + 2;
            while (i < sql.Length)
            {
                if (sql[i] == '*' && i + 1 < sql.Length && sql[i + 1] == '/')
                {
                    i += 2;
                    if (--depth == 0)
                    {
                        tokens.Add(new SqlToken(SqlTokenKind.BlockComment, start, i - start, SqlQuote.None, false, null, false, executable));
                        return i;
                    }
                }
                else if (nests && sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { depth++; i += 2; }
                else i++;
            }
            // An unclosed comment runs to the end of input and is flagged Unterminated.
            tokens.Add(new SqlToken(SqlTokenKind.BlockComment, start, sql.Length - start, SqlQuote.None, false, null, true, executable));
            return sql.Length;
        }

        // bodyStart is the index right behind the opening quote; start is the first character of
        // the literal, which for E'...' is the prefix.
        private static int ReadQuoted(string sql, int start, int bodyStart, char close, SqlQuote quote,
                                      bool backslash, Regex? placeholder, List<SqlToken> tokens)
        {
            int seg = start;
            int turn = bodyStart;
            while (turn < sql.Length)
            {
                char c = sql[turn];
                // A backslash skips the next character, including an escaped quote. Near the end,
                // this can push turn past the length, and the Math.Min below clamps it.
                if (backslash && c == '\\') { turn += 2; continue; }
                if (c == close)
                {
                    // A doubled closing delimiter is part of the body, not its end.
                    if (turn + 1 < sql.Length && sql[turn + 1] == close) { turn += 2; continue; }   // doubled quote
                    turn++;
                    // The token runs from seg, the start of the last piece, so after a placeholder
                    // it holds only the trailing body and the closing quote.
                    tokens.Add(new SqlToken(SqlTokenKind.Literal, seg, turn - seg, quote, backslash, null, false, false));
                    return turn;
                }
                if (c == '{' && placeholder != null
                    && TryPlaceholder(sql, turn, placeholder, quote, backslash, close.ToString(), out int phLen))
                {
                    // The literal is split around each placeholder, and an empty piece before it
                    // is not emitted. All pieces carry the same quote and escape flags, so each
                    // value is escaped for the same literal.
                    if (turn > seg) tokens.Add(new SqlToken(SqlTokenKind.Literal, seg, turn - seg, quote, backslash, null, false, false));
                    tokens.Add(new SqlToken(SqlTokenKind.Placeholder, turn, phLen, quote, backslash, null, false, false));
                    turn += phLen;
                    seg = turn;
                    continue;
                }
                turn++;
            }
            int end = Math.Min(turn, sql.Length);
            tokens.Add(new SqlToken(SqlTokenKind.Literal, seg, end - seg, quote, backslash, null, true, false));
            return end;
        }

        private static bool TryDollarTag(string sql, int i, SqlDialect dialect, out string tag)
        {
            tag = string.Empty;
            // a $ inside an identifier or a number is not a delimiter
            if (i > 0 && IsWordPart(sql[i - 1], dialect)) return false;
            var m = DollarTagPattern.Match(sql, i);
            if (!m.Success) return false;
            // Snowflake only knows the bare $$...$$ form
            if (dialect == SqlDialect.Snowflake && m.Length != 2) return false;
            tag = m.Value;
            return true;
        }

        private static int ReadDollarQuoted(string sql, int start, string tag, Regex? placeholder, List<SqlToken> tokens)
        {
            int seg = start;
            int i = start + tag.Length;
            while (i < sql.Length)
            {
                // The closing tag must match exactly, case included. "$A$" does not close "$a$".
                if (sql[i] == '$' && string.CompareOrdinal(sql, i, tag, 0, tag.Length) == 0)
                {
                    i += tag.Length;
                    tokens.Add(new SqlToken(SqlTokenKind.Literal, seg, i - seg, SqlQuote.Dollar, false, tag, false, false));
                    return i;
                }
                if (sql[i] == '{' && placeholder != null
                    && TryPlaceholder(sql, i, placeholder, SqlQuote.Dollar, false, "$", out int phLen))
                {
                    if (i > seg) tokens.Add(new SqlToken(SqlTokenKind.Literal, seg, i - seg, SqlQuote.Dollar, false, tag, false, false));
                    tokens.Add(new SqlToken(SqlTokenKind.Placeholder, i, phLen, SqlQuote.Dollar, false, tag, false, false));
                    i += phLen;
                    seg = i;
                    continue;
                }
                i++;
            }
            tokens.Add(new SqlToken(SqlTokenKind.Literal, seg, sql.Length - seg, SqlQuote.Dollar, false, tag, true, false));
            return sql.Length;
        }

        /// <summary>Whether the {name} at i is a placeholder here: outside quotes it must hold no
        /// quote, comment or statement characters; inside quotes it must not hold the closing
        /// delimiter, nor a backslash where backslashes escape.</summary>
        private static bool TryPlaceholder(string sql, int i, Regex placeholder, SqlQuote quote, bool backslash,
                                           string? close, out int length)
        {
            length = 0;
            var m = placeholder.Match(sql, i);
            // The match must begin at i itself. A later {name} found by the regex does not count.
            if (!m.Success || m.Index != i) return false;
            string name = m.Value;

            if (quote == SqlQuote.None)
            {
                // Outside quotes the name must not contain anything that could open a literal, a
                // comment or a new statement. Otherwise the braces are lexed as ordinary symbols.
                if (name.IndexOfAny(new[] { '\'', '"', '`', '#', '$', ';' }) >= 0
                    || name.Contains("--", StringComparison.Ordinal)
                    || (name.Contains("/*", StringComparison.Ordinal) || name.Contains("//", StringComparison.Ordinal)))
                    return false;
            }
            else if ((close != null && name.Contains(close, StringComparison.Ordinal))
                || (backslash && name.Contains('\\')))
                return false;

            length = m.Length;
            return true;
        }
    }
}
