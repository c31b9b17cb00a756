/*
 * Turns Lot text that arrived with literal escape sequences back into real newlines, tabs, quotes
 * and backslashes. It rewrites only text that starts with DEFINE after leading whitespace, in any
 * case, and holds a literal backslash-n but no real newline; any other input is returned
 * unchanged.
 */
using System;
using System.Text;

namespace TalroTix.MCP
{
    /// <summary>
    /// Unescapes JSON string escapes in Broker Lot text when the payload still
    /// contains literal backslash sequences (e.g. <c>\n</c> between statements).
    /// </summary>
    public static class McpLotArgument
    {
        public static string Normalize(string argument)
        {
            if (string.IsNullOrEmpty(argument))
                return argument;
            // A real newline means the text is already unescaped, so its backslashes are left
            // alone.
            if (argument.Contains('\n'))
                return argument;
            if (!argument.Contains("\\n") || !argument.TrimStart().StartsWith("DEFINE ", StringComparison.OrdinalIgnoreCase))
                return argument;

            var sb = new StringBuilder(argument.Length);
            for (var i = 0; i < argument.Length; i++)
            {
                var ch = argument[i];
                // A backslash in the last position has nothing to escape and is copied as-is.
                if (ch != '\\' || i + 1 >= argument.Length)
                {
                    sb.Append(ch);
                    continue;
                }

                var next = argument[i + 1];
                switch (next)
                {
                    case 'n':
                        sb.Append('\n');
                        i++;
                        break;
                    case 'r':
                        sb.Append('\n');
                        i++;
                        // For "a\r\nb" the \r gives one newline and the following \n pair is
                        // skipped, so a CRLF pair becomes a single newline.
                        if (i + 2 < argument.Length && argument[i + 1] == '\\' && argument[i + 2] == 'n')
                            i += 2;
                        break;
                    case 't':
                        sb.Append('\t');
                        i++;
                        break;
                    case '"':
                    case '\\':
                        sb.Append(next);
                        i++;
                        break;
                    // Unknown escapes keep their backslash, and i is not advanced, so the next
                    // character is copied on the following pass.
                    default:
                        sb.Append(ch);
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
