using System.Text.RegularExpressions;
using TalroTix.LOT;

namespace TalroTix.Capabilities;

/// <summary>
/// Breaks a LoT definition into its top-level entities without altering the text of any
/// of them.
/// </summary>
public static class LotEntitySplitter
{
    private static readonly Regex DefineLine = new(
        $@"^DEFINE\s+(ACTION|MODEL|{RouteKeywords.Alternation}|RULE|AGENT)\s+(?:""([^""]+)""|(\S+))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex ThingLine = new(
        @"^DEFINE\s+THING\s+(?:TEMPLATE\s+)?(?:""([^""]+)""|(\S+))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Returns the members of <paramref name="source"/> in document order,
    /// each carrying its slice of text.
    /// </summary>
    /// <remarks>
    /// A member runs from its <c>DEFINE</c> line up to the next member's, with trailing blank
    /// lines dropped. Consecutive thing definitions form one member, named after the first.
    /// Empty when the source defines nothing recognised.
    /// </remarks>
    public static IReadOnlyList<LotEntity> Split(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return [];
        }

        var lines = source.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var starts = new List<(int Line, LotEntityKind Kind, string Name)>();

        for (var i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].Trim();

            // Thing lines are tested before the general pattern so they are tagged as things.
            if (ThingLine.Match(trimmed) is { Success: true } thing)
            {
                var name = thing.Groups[1].Success ? thing.Groups[1].Value : thing.Groups[2].Value;
                starts.Add((i, LotEntityKind.Thing, name));
                continue;
            }

            if (DefineLine.Match(trimmed) is not { Success: true } match)
            {
                continue;
            }

            var keyword = match.Groups[1].Value;

            // Every route keyword maps to one Route kind; other keywords parse to the enum name of
            // the same spelling.
            var kind = RouteKeywords.IsKeyword(keyword)
                ? LotEntityKind.Route
                : Enum.Parse<LotEntityKind>(keyword, ignoreCase: true);

            // Group 2 is the quoted name without quotes; group 3 is a bare name up to the first
            // whitespace.
            var value = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            starts.Add((i, kind, value));
        }

        // Text before the first DEFINE line belongs to no member and is dropped.
        if (starts.Count == 0)
        {
            return [];
        }

        var entities = new List<LotEntity>(starts.Count);

        for (var i = 0; i < starts.Count;)
        {
            var next = i + 1;
            if (starts[i].Kind == LotEntityKind.Thing)
            {
                // A run of thing definitions is one member.
                while (next < starts.Count && starts[next].Kind == LotEntityKind.Thing)
                {
                    next++;
                }
            }

            var (line, kind, name) = starts[i];
            // A member ends where the next collected start begins, or at the end of the text for
            // the last one.
            var end = next < starts.Count ? starts[next].Line : lines.Length;

            entities.Add(new LotEntity
            {
                Kind = kind,
                Name = name,
                Source = Slice(lines, line, end),
                AddToken = AddToken(kind),
                RemoveToken = RemoveToken(kind),
            });

            i = next;
        }

        return entities;
    }

    /// <summary>
    /// Joins the member's lines, leaving out the blank lines that trail it.
    /// </summary>
    private static string Slice(string[] lines, int start, int end)
    {
        var trimmedEnd = end;

        // Only trailing blank lines are removed; leading and inner lines stay exactly as written.
        while (trimmedEnd > start && string.IsNullOrWhiteSpace(lines[trimmedEnd - 1]))
        {
            trimmedEnd--;
        }

        return string.Join('\n', lines.AsSpan(start, trimmedEnd - start).ToArray());
    }

    private static string AddToken(LotEntityKind kind) => kind switch
    {
        LotEntityKind.Action => "-addAction",
        LotEntityKind.Model => "-addModel",
        LotEntityKind.Route => "-addRoute",
        LotEntityKind.Rule => "-addRule",
        LotEntityKind.Agent => "-addAgent",
        LotEntityKind.Thing => "-addThing",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown LoT entity kind."),
    };

    private static string RemoveToken(LotEntityKind kind) => kind switch
    {
        LotEntityKind.Action => "-removeAction",
        LotEntityKind.Model => "-removeModel",
        LotEntityKind.Route => "-removeRoute",
        LotEntityKind.Rule => "-removeRule",
        LotEntityKind.Agent => "-removeAgent",
        LotEntityKind.Thing => "-removeThing",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown LoT entity kind."),
    };
}
