namespace TalroTix.LOT;

using System.Text.RegularExpressions;

/// <summary>
/// Single source of truth for the route keywords that take part in
/// word-boundary regex matches.
/// </summary>
public static class RouteKeywords
{
    /// <summary>
    /// The route-kind keywords: CONNECTOR and ROUTE.
    /// </summary>
    public static readonly string[] Words = new string[] { "CONNECTOR", "ROUTE" };

    /// <summary>
    /// The keywords joined as a regex alternation (CONNECTOR|ROUTE),
    /// without grouping; the regexes below add their own.
    /// </summary>
    public static readonly string Alternation = string.Join('|', Words);

    /// <summary>
    /// Matches a line that opens a `DEFINE CONNECTOR|ROUTE` block.
    /// </summary>
    public static readonly Regex BlockStart =
        new Regex(
            $@"^[ \t]*DEFINE[ \t]+(?:{Alternation})\b",
            RegexOptions.Compiled
            | RegexOptions.CultureInvariant
            | RegexOptions.Multiline
            | RegexOptions.IgnoreCase);

    /// <summary>Matches text that starts with a `DEFINE CONNECTOR|ROUTE` block.</summary>
    private static readonly Regex TextStart =
        new Regex(
            $@"\A\s*DEFINE\s+(?:{Alternation})\b",
            RegexOptions.Compiled
            | RegexOptions.CultureInvariant
            | RegexOptions.IgnoreCase);

    /// <summary>
    /// Whether the word is one of the route keywords, ignoring case.
    /// </summary>
    public static bool IsKeyword(string word)
    {
        // Null or empty input is never a keyword.
        if (string.IsNullOrEmpty(word)) { return false; }
        foreach (var candidate in Words)
        {
            if (string.Equals(candidate, word, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether the text starts with `DEFINE CONNECTOR|ROUTE`.
    /// </summary>
    public static bool StartsWithDefine(string text)
    {
        // Null text returns false instead of reaching the regex. Leading whitespace, including
        // newlines, is allowed before DEFINE.
        return text != null && TextStart.IsMatch(text);
    }

    /// <summary>
    /// The route keyword alternation, with <paramref name="otherKeywords"/>
    /// appended to the same alternation.
    /// </summary>
    public static string EntityAlternation(params string[] otherKeywords)
    {
        // With no extra keywords the result is the plain alternation, for example
        // "CONNECTOR|ROUTE|MODEL" for one extra word. No grouping is added.
        return otherKeywords.Length > 0 ? Alternation + "|" + string.Join('|', otherKeywords) : Alternation;
    }
}
