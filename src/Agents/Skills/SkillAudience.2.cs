using System;

namespace TalroTix.Agents.Skills;

/// <summary>
/// The question a skill answers, orthogonal to the sensitivity tiers (ADR-013 U4).
/// Sensitivity is "what does calling this destroy"; audience is "who is this skill for" - a
/// skill is about, KNOWS, or OPERATES some part of the platform, TWICE over: one platform, two
/// consumers.
/// </summary>
/// <remarks>
/// BROKER = the agent operates/knows the broker: Windows, the CLI vocabulary, LOT, the
/// discipline the skill describes. EXTERNAL = the agent operates OTHER systems with that
/// platform's own MCP tools (an external system's MCP), and the skill is the DOMAIN KNOWLEDGE
/// the MCP carries no words for. THE SHAPE FOLLOWS FROM THE NATURE OF THE MCP, it is never
/// imposed: a broker skill's subtractive pair is the COMMAND NOUN (CLI/MCP reference); an
/// external skill's is a MANIFEST DECLARATION of the upstream's named tools mapped to domain
/// terms, NOT a reference, because an external MCP is added to the project as an MCP server
/// and its tools are discovered at load.
/// </remarks>
[Flags]
public enum SkillAudience
{
    /// <summary>No declared audience: every surface-neutral fact (where a command lives, what
    /// its result looks like) applies whoever asks.</summary>
    None = 0,

    /// <summary>The skill is about the Calrorel broker and its command surface; consulted
    /// through <c>GET_SKILL</c> and by audience-blind tooling.</summary>
    Broker = 1 << 0,

    /// <summary>The skill is domain knowledge for operating another system alongside
    /// Calrorel; consulted through the public <c>READ_RESOURCE(CALROREL_SKILL_PATH)</c>
    /// retrieval of <c>AgentSkillResult.TextualRepresentation</c>, which any MCP client
    /// performs with no toolset visibility.</summary>
    External = 1 << 1,
}
