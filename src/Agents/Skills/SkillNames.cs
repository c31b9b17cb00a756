namespace TalroTix.Agents.Skills;

/// Skill NAME syntax - the one definition shared by the skill definition ruler (SkillDefinition) and the custom
/// skill library (BrokerSkillStore): 64 characters, ASCII letter/digit/dash/underscore start to end.
public static class SkillNames
{
    /// <summary>
    /// 64 is an inclusive bound: a name of exactly 64 characters passes.
    /// </summary>
    public const int MaxLength = 64;

    /// <summary>Ordinal shape check only - case-/hyphen-insensitive DUPLICATE rules stay with the store.</summary>
    public static bool IsValid(string name) =>
        !string.IsNullOrEmpty(name) && name.Length <= MaxLength && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}

/// One encountered heading: its level, its text, and the body span it covers.
public sealed record SkillHeading(int Level, string Text, int Start, int End);

public sealed record SkillLoadResult(bool IsError, string Text);
