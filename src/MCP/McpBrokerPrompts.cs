/*
 * Builds the body of the lot_authoring MCP prompt. The requested entity type is reduced to a key
 * of SkillCatalog.EntityCards, with "action" as the fallback. That key's skill name is looked up,
 * fixed headless authoring instructions are written, and then the lot-core skill and the entity's
 * skill are appended as full text under headings.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Text;
using TalroTix.Agents.Skills;

namespace TalroTix.MCP
{
    /// <summary>
    /// MCP prompts over the same LoT and deployment tools as -aiChat - headless, with no UI
    /// approval step.
    /// </summary>
    /// <remarks>
    /// Prompt bodies concatenate the <c>lot-core</c> skill with the per-entity skill from
    /// <see cref="SkillCatalog"/>.
    /// </remarks>
    [McpServerPromptType]
    public sealed class McpBrokerPrompts
    {
        [McpServerPrompt(Name = "lot_authoring")]
        [Description("Author LoT (Language of Things) for the Calrorel broker over MCP. Headless — deploy with tools, not a UI.")]
        public static string LotAuthoring(
            // Deliberately not named `type`.
            [Description("LoT entity type: action (default), model, rule, connector (or route), panel (or lotv), thing, agent, or theme.")] string entity_type = "action")
        {
            // Normalize first so the EntityCards lookup on the next line only receives a key that
            // ContainsKey accepted or the "action" fallback. For example, "widget" or an empty
            // string becomes "action".
            var entity = NormalizeEntity(entity_type);
            var entityCard = SkillCatalog.EntityCards[entity];

            var sb = new StringBuilder();
            sb.AppendLine("You are authoring LoT (Language of Things) for a Calrorel MQTT broker over MCP.");
            sb.AppendLine("This session is headless: call tools directly. There is no UI approval step.");
            sb.AppendLine();
            sb.AppendLine("Prefer these workflows:");
            sb.AppendLine("- validate_lot — check LoT before deploying it; fix every error and lint warning it reports.");
            sb.AppendLine("- deploy_lot — atomically add DEFINE ACTION / MODEL / ROUTE (or CONNECTOR) / AGENT / RULE blocks (one DEFINE per add). Consecutive DEFINE THING blocks are one -addThing.");
            sb.AppendLine("- provision_data_source — fetch a connector template or deploy a DEFINE ROUTE (or DEFINE CONNECTOR).");
            sb.AppendLine("- explore_topics — inspect the MQTT topic tree before wiring triggers.");
            sb.AppendLine("- diagnose — connection status, action errors, and pending work.");
            sb.AppendLine("- load_skill — read another skill, or one section of a *-reference skill.");
            sb.AppendLine();
            // The prompt names the normalized entity key, while the skills appended below are
            // named by entityCard, the value looked up for that key.
            sb.Append("Entity type for this prompt: ").Append(entity).AppendLine(".");
            sb.Append("The ").Append("lot-core").Append(" and ").Append(entityCard).AppendLine(" skills are below. For detail they leave out, call load_skill with a *-reference skill and a section.");
            sb.AppendLine();
            sb.AppendLine("Universal syntax:");
            sb.AppendLine("- Indent with 4 spaces per level. Never tabs.");
            sb.AppendLine("- Keywords UPPERCASE. String literals double-quoted.");
            sb.AppendLine("- SET / PUBLISH / KEEP require WITH (or TO / AS).");
            sb.AppendLine("- One DEFINE per add. Consecutive DEFINE THING blocks are one -addThing. Do not bundle multiple DEFINE ACTION blocks in one deploy_lot entity.");
            sb.AppendLine("- Trigger lines sit flush with DEFINE ACTION (do not indent ON …).");
            sb.AppendLine("- Credentials: GET ENV / GET SECRET. Never hardcode passwords.");
            sb.AppendLine("- Strip ADD METADATA from deployed connectors (templates only).");

            // The lot-core skill always comes first, followed by the entity's own skill, matching
            // the order announced earlier in the text.
            AppendSkill(sb, "lot-core");
            AppendSkill(sb, entityCard);
            return sb.ToString();
        }

        private static void AppendSkill(StringBuilder sb, string name)
        {
            // Each skill gets a blank line, a "## Skill:" heading and another blank line. Its body
            // has trailing whitespace trimmed and then ends with exactly one newline, so
            // consecutive skills stay separated.
            sb.AppendLine();
            sb.Append("## Skill: ").AppendLine(name);
            sb.AppendLine();
            sb.Append(SkillCatalog.LoadSkill(name).TrimEnd()).AppendLine();
        }

        internal static string NormalizeEntity(string? entityType)
        {
            // Null, empty or whitespace input falls back to "action" before Trim is called on it.
            if (string.IsNullOrWhiteSpace(entityType)) return "action";
            // Trimming and lowercasing mean " Rule " is looked up as "rule". Any value that is
            // still not a key also falls back to "action".
            var k = entityType.Trim().ToLowerInvariant();
            return SkillCatalog.EntityCards.ContainsKey(k) ? k : "action";
        }
    }
}
