using System.Text.RegularExpressions;

namespace TalroTix.LOT;

/// <summary>
/// The accepted spellings of the word that opens a DEFINE block. <c>ROUTE</c> is primary; <c>CONNECTOR</c> is an
/// accepted synonym, and the two are interchangeable — every DEFINE block must be matched by a CREATE /
/// REMOVE / RESTART call of the same spelling. Nothing else about the grammar changes: <c>GetRoute</c>,
/// <c>GET ROUTE</c> and the <c>ROUTE_STATUS_*</c> events keep <c>ROUTE</c>.
/// </summary>
public static class RouteKeywords
{
    /// <summary>The accepted spellings, <c>ROUTE</c> first — it is the primary spelling, the one every shipped rule and the documentation use.</summary>
    public static readonly string[] Words = ["ROUTE", "CONNECTOR"];

    /// <summary>Regex alternation of the accepted spellings, for use inside a pattern — <c>ROUTE|CONNECTOR</c>.</summary>
    public static readonly string Alternation = string.Join('|', Words);

    /// <summary>Matches a <c>DEFINE &lt;spelling&gt;</c> block opener at the start of a line. Case-insensitive, like the tokenizer.</summary>
    public static readonly Regex BlockStart = new(pattern: @"^[ \t]*DEFINE[ \t]+(?:" + Alternation + @")\b",
        options: RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Alternation of the route spellings followed by any other entity keywords given.</summary>
    public static string EntityAlternation(params string[] otherKeywords)
    {
        if (otherKeywords.Length != 0)
            return Alternation + "|" + string.Join('|', otherKeywords);

        return Alternation;
    }

    /// <summary>Is this a route / connector keyword at all?</summary>
    public static bool IsKeyword(string word)
    {
        // Null or empty input is never a keyword, so callers do not need to check for it first.
        if (string.IsNullOrEmpty(value: word)) return false;
        foreach (var known in Words)
        {
            if (string.Equals(a: known, b: word, comparisonType: System.StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>Does this text open a DEFINE block with either spelling? Leading whitespace and case are forgiven.</summary>
    public static bool StartsWithDefine(string text)
    {
        // Null text gives false instead of an exception. Unlike BlockStart, this form only matches
        // at the very start of the text, and its \s also skips leading newlines.
        return text != null && TextStart.IsMatch(input: text);
    }

    /// <summary>Anchored form of <see cref="BlockStart" />, for matching against a whole block's text.</summary>
    private static readonly Regex TextStart = new(pattern: @"\A\s*DEFINE\s+(?:" + Alternation + @")\b",
        options: RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
