using System.Text;

namespace TalroTix.Agents.Skills;

/// <summary>
/// Resolves a bundled skill's body against a requested section: the whole body when
/// small enough to read, otherwise an outline, and one section's text when asked for.
/// </summary>
public static class SkillSections
{
    /// <summary>
    /// Past this an unscoped read returns an outline instead of the whole body, so a
    /// large skill does not flood a small model's limited context in one go.
    /// </summary>
    public const int OutlineThresholdBytes = 16 * 1024;

    /// <summary>
    /// The text returned from <c>load_skill</c>. With <paramref name="section"/> it is
    /// that section alone, else matched exactly then by substring; an unknown section
    /// answers with its name plus every title the skill does have, so the tool call can
    /// be corrected in one retry rather than a probing loop. With no section it is the
    /// body whole when it fits, else the outline.
    /// </summary>
    /// <param name="toolName">
    /// The name of the skill tool this body will be returned to the model through
    /// (<c>load_skill</c> by default). Used only to phrase the outline's "call X for
    /// another section" hint, so a model that follows it calls a tool that exists.
    /// </param>
    public static SkillLoadResult Present(string name, string body, string? section, string toolName = "load_skill")
    {
        // A null section is allowed and means an unscoped read; only the body must be present.
        ArgumentNullException.ThrowIfNull(body);

        // A whitespace-only section counts as no section, so it falls through to the whole body or
        // the outline.
        if (!string.IsNullOrWhiteSpace(section))
        {
            return TryGetSection(body, section, out string found)
                ? new SkillLoadResult(false, found)
                : new SkillLoadResult(true, UnknownSection(name, body, section));
        }

        // Measured in UTF-8 bytes, not chars, so text with many multi-byte characters reaches the
        // threshold sooner than its length suggests.
        if (Encoding.UTF8.GetByteCount(body) <= OutlineThresholdBytes)
            return new SkillLoadResult(false, body);

        return new SkillLoadResult(false, Outline(name, body, toolName));
    }

    /// <summary>
    /// The level 2 and 3 ATX headings, each spanning up to the next heading of the same
    /// or a higher level. A heading only counts at the start of a line and never inside
    /// a fenced code block, so a shell comment in a sample is not taken for one.
    /// </summary>
    public static IReadOnlyList<SkillHeading> Headings(string body)
    {
        ArgumentNullException.ThrowIfNull(body);

        var all = AllHeadings(body);
        var headings = new List<SkillHeading>();

        // Every heading level is kept in the list so a level 1 heading can still end a ## or ###
        // section even though it is never one itself.
        for (int i = 0; i < all.Count; i++)
        {
            var (level, text, start) = all[i];

            // Only ## and ### headings form sections.
            if (level is < 2 or > 3)
                continue;

            int end = body.Length;

            for (int j = i + 1; j < all.Count; j++)
            {
                // A deeper heading stays inside the section: a ### under a ## belongs to the ##
                // span, while the next ## or any # ends it.
                if (all[j].Level <= level)
                {
                    end = all[j].Start;
                    break;
                }
            }

            headings.Add(new SkillHeading(level, text, start, end));
        }

        return headings;
    }

    /// <summary>The text under the section matching <paramref name="section"/>, exact before substring.</summary>
    public static bool TryGetSection(string body, string section, out string text)
    {
        ArgumentNullException.ThrowIfNull(body);

        text = string.Empty;

        // A leading "##" is stripped, so "## Setup", "Setup" and " setup " all ask for the same
        // section.
        string wanted = (section?.Trim() ?? string.Empty).TrimStart('#').Trim();

        if (wanted.Length == 0)
            return false;

        var headings = Headings(body);

        // Exact matching runs over all headings before any substring match, so "Install" picks
        // "Install" over an earlier "Uninstall"; within each pass the first heading in body order
        // wins.
        var match = Find(headings, h => h.Text.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                  ?? Find(headings, h => h.Text.Contains(wanted, StringComparison.OrdinalIgnoreCase));

        if (match == null)
            return false;

        // The span begins at the heading line itself, so the returned text carries its own title;
        // trailing blank lines become a single newline.
        text = body[match.Start..match.End].TrimEnd() + "\n";

        return true;
    }

    private static string Outline(string name, string body, string toolName)
    {
        var headings = Headings(body);

        // With no ## or ### headings there is nothing to outline, so the large body is returned
        // whole.
        if (headings.Count == 0)
            return body;

        // The size is whole kilobytes rounded down; a 40,000-byte body reads as 39 KB.
        var sb = new StringBuilder()
            .Append("Skill '").Append(name)
            .Append("' is ").Append(Encoding.UTF8.GetByteCount(body) / 1024)
            .AppendLine(" KB, too large to return whole. Its sections:");

        foreach (var h in headings)
            sb.Append(h.Level == 2 ? "- " : "  - ").AppendLine(h.Text);

        // Only a level 2 heading is inlined as a preview, so a skill whose sections are all ###
        // gets the list and the hint but no section text.
        var first = Find(headings, h => h.Level == 2);

        if (first != null)
        {
            sb.AppendLine();

            var firstBody = body[first.Start..first.End].TrimEnd();

            // The preview is capped at half the outline threshold, so the outline stays well below
            // a full unscoped read.
            if (Encoding.UTF8.GetByteCount(firstBody) <= 8 * 1024)
                sb.AppendLine(firstBody);
            else
                sb.Append("(The first section, '").Append(first.Text).AppendLine("', is too large to include here.)");
        }

        sb.AppendLine();
        sb.Append("Call ").Append(toolName).Append("(name=\"").Append(name)
          .AppendLine("\", section=\"<heading>\") for another section.");

        return sb.ToString();
    }

    private static string UnknownSection(string name, string body, string section)
    {
        var headings = Headings(body);

        // No headings means any section request fails, so the reply points at an unscoped read
        // instead of listing titles.
        if (headings.Count == 0)
            return "Skill '" + name + "' has no sections; call it without section to read it whole.";

        var titles = new List<string>(headings.Count);

        foreach (var h in headings)
            titles.Add(h.Text);

        return $"Skill '{name}' has no section matching '{section.Trim()}'. Available sections: {string.Join("; ", titles)}";
    }

    private static SkillHeading? Find(IReadOnlyList<SkillHeading> headings, Func<SkillHeading, bool> predicate)
    {
        foreach (var h in headings)
        {
            if (predicate(h))
                return h;
        }

        return null;
    }

    private static List<(int Level, string Text, int Start)> AllHeadings(string body)
    {
        var all = new List<(int Level, string Text, int Start)>();
        string? fence = null;
        int position = 0;

        while (position < body.Length)
        {
            // Lines are split on '\n' with a trailing '\r' removed, so both LF and CRLF bodies
            // give the same headings and offsets.
            int newline = body.IndexOf('\n', position);
            int end = newline < 0 ? body.Length : newline;
            var line = body.AsSpan(position, end - position).TrimEnd('\r');
            var trimmed = line.TrimStart();

            if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal))
            {
                // A fence closes only on the marker that opened it, so "~~~" inside a ``` block is
                // treated as content.
                string marker = new string(trimmed[..3]);
                if (fence is null) fence = marker;
                else if (fence == marker) fence = null;
            }
            else if (fence is null && line.Length > 0 && line[0] == '#')
            {
                int level = 0;
                while (level < line.Length && line[level] == '#') level++;
                // A space after the hashes is required, so "#tag" and seven or more hashes are not
                // headings.
                if (level <= 6 && level < line.Length && line[level] == ' ')
                {
                    // Closing hashes are dropped, so "## Setup ##" has the title "Setup"; a
                    // heading left empty is skipped.
                    var text = line[(level + 1)..].Trim().TrimEnd('#').Trim();
                    // The recorded start is the line's start offset, which Headings uses as the
                    // section boundary.
                    if (text.Length > 0) all.Add((level, text.ToString(), position));
                }
            }

            position = newline < 0 ? body.Length : newline + 1;
        }
        return all;
    }
}
