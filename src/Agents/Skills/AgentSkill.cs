namespace TalroTix.Agents.Skills;

/// <summary>One skill card: its catalogue name, its one-line description, and its Markdown body.</summary>
public sealed record AgentSkill(string Name, string Description, string Content);
