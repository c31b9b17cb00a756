/*
 * Bit flags for skill audiences, so Broker and External combine to 3.
 */
namespace TalroTix.Agents.Skills;

[Flags]
public enum SkillAudience
{
    None = 0,
    Broker = 1,
    External = 2,
}
