using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace TalroTix.Routes.Base
{
    /// <summary>
    /// Raised when the value for a {name} placeholder cannot be placed safely into raw SQL text.
    /// Raised before the value is substituted, so nothing half-formed reaches the database.
    /// </summary>
    public sealed class SqlPlaceholderRefusedException : Exception
    {
        public SqlPlaceholderRefusedException(string message) : base(message) { }
    }

    /// <summary>
    /// Substitutes {name} placeholders in raw SQL. The SQL is read with SqlLexer, and every value
    /// is escaped for what surrounds it:
    ///  - a quoted string or identifier: its closing delimiter doubled (and backslashes doubled
    ///    where the literal honours backslash escapes)
    ///  - a dollar-quoted body: refused when the value contains '$'
    ///  - nothing: only operator references and numbers, lists of numbers, true, false or null
    ///    are accepted; anything else is refused.
    /// </summary>
    public static class SqlParameterReplacer
    {
        public static SqlDialect DialectOf(string? databaseType) =>
            (databaseType ?? string.Empty).ToUpperInvariant() switch
            {
                "MYSQL" or "MARIADB" => SqlDialect.MySql,
                "SQLSERVER" or "MSSQL" => SqlDialect.SqlServer,
                "SNOWFLAKE" => SqlDialect.Snowflake,
                _ => SqlDialect.Postgres
            };

        /// <summary>
        /// Matches a brace pair on one line with no nested braces, e.g. "{user.id}". "{a{b}"
        /// matches only "{b}".
        /// </summary>
        private static readonly Regex PlaceholderPattern = new(@"\{[^{}\r\n]+\}", RegexOptions.Compiled);

        // The opening brace of a {name} inside a value: a brace followed by a letter or '_'.
        private static readonly Regex PlaceholderOpening = new(@"\{(?=[A-Za-z_])", RegexOptions.Compiled);

        // Private-use marker the value bodies carry IN PLACE OF a placeholder opening; Place
        // maps it back on the way out.
        internal const char MaskedBrace = '\uE000';

        public static string ReplaceParameters(string query, Dictionary<string, object> parameters, SqlDialect dialect)
        {
            // Null or empty queries are returned unchanged. A null parameter map is treated as
            // empty.
            if (string.IsNullOrEmpty(query)) return query;
            parameters ??= new Dictionary<string, object>();
            // Values are masked up front so a value cannot bring in a placeholder of its own.
            parameters = Masked(parameters);

            var sb = new StringBuilder(query.Length + 32);
            // Tokens cover the whole query, so everything but placeholders is copied through byte
            // for byte.
            foreach (var token in SqlLexer.Tokenize(query, dialect, PlaceholderPattern))
            {
                if (token.Kind == SqlTokenKind.Placeholder)
                    sb.Append(Place(token.Text(query), parameters, token));
                else
                    sb.Append(query, token.Start, token.Length);
            }

            return sb.ToString();
        }

        private static string Place(string placeholder, Dictionary<string, object> parameters, SqlToken token)
        {
            // An unchanged result means the parameter was not found. The placeholder is then left
            // in the query as written.
            string value = ParameterReplacer.ReplaceParameters(placeholder, parameters, false, false);
            if (string.Equals(value, placeholder, StringComparison.Ordinal))
                return placeholder;

            // Masked braces are restored only after the substituted value has been produced, so
            // the expansion above never sees a {name} brought in by the value.
            string restore = value.Replace(MaskedBrace, '{');
            switch (token.Quote)
            {
                case SqlQuote.Single:
                    return EscapeLiteral(restore, token.BackslashEscapes);
                case SqlQuote.Double:
                    {
                        // Quotes are doubled before backslashes are doubled. Doing it the other
                        // way round would leave the escape for the quote unbalanced.
                        var dq = restore.Replace("\"", "\"\"", StringComparison.Ordinal);
                        return token.BackslashEscapes ? dq.Replace("\\", "\\\\", StringComparison.Ordinal) : dq;
                    }
                case SqlQuote.Backtick:
                    return restore.Replace("`", "``", StringComparison.Ordinal);
                case SqlQuote.Bracket:
                    return restore.Replace("]", "]]", StringComparison.Ordinal);
                case SqlQuote.Dollar:
                    // a $ in the value could end the $tag$ quote it is inside
                    if (restore.Contains('$', StringComparison.Ordinal))
                        throw new SqlPlaceholderRefusedException(
                            $"The value for {placeholder} contains '$', which could end the {token.DollarTag}…{token.DollarTag} " +
                            $"string it is in. Put the placeholder in single quotes instead.");
                    return restore;
                default:
                    // Outside any quote only operator references and values that are safe
                    // unquoted pass.
                    if (IsOperatorConfiguration(placeholder) || SafeUnquoted.IsMatch(restore.Trim()))
                        return restore;
                    throw new SqlPlaceholderRefusedException(
                        $"The value for {placeholder} cannot go into the query unquoted: only a number, a list of " +
                        $"numbers, true, false or null can. Put the placeholder in quotes ('{placeholder}') to store " +
                        $"it as text, or in identifier quotes to use it as a name.");
            }
        }

        // Copies the parameters with the opening brace of every {name} inside a string value masked.
        internal static Dictionary<string, object> Masked(Dictionary<string, object> parameters)
        {
            // The copy uses ordinal keys, so any comparer the caller's dictionary had (e.g.
            // case-insensitive) is dropped.
            var masked = new Dictionary<string, object>(parameters.Count, StringComparer.Ordinal);
            foreach (var (key, value) in parameters)
                masked[key] = value is string text && text.Contains('{', StringComparison.Ordinal)
                    ? PlaceholderOpening.Replace(text, MaskedBrace.ToString())
                    : value;
            return masked;
        }

        private static string EscapeLiteral(string value, bool backslashEscapes)
        {
            string escaped = value.Replace("'", "''", StringComparison.Ordinal);
            // Under NO_BACKSLASH_ESCAPES (or PostgreSQL's standard_conforming_strings) a single
            // doubling is right and doubling the backslash as well would append a second
            // backslash for every one in the value.
            return backslashEscapes ? escaped.Replace("\\", "\\\\", StringComparison.Ordinal) : escaped;
        }

        /// <summary>
        /// Placeholders for secrets and environment settings count as operator configuration and go
        /// in unquoted without the value check.
        /// </summary>
        internal static bool IsOperatorConfiguration(string placeholder) =>
            placeholder.StartsWith("{secret.", StringComparison.Ordinal)
            || placeholder.StartsWith("{env.", StringComparison.Ordinal);

        /// <summary>
        /// Safe to land UNQUOTED in a query: a number, a comma-separated list of numbers, or a
        /// boolean/null keyword - exactly the set that cannot break the query's structure.
        /// </summary>
        private static readonly Regex SafeUnquoted = new(
            @"^(?:-?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?(?:\s*,\s*-?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)*|true|false|null)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
