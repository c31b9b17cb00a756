/*
 * Builds the text of an MCP prompt that guides a headless client through authoring LoT. The
 * requested entity type is first normalized to one of four kinds, and the switch maps that kind to
 * a skill name. The skill's body is loaded from the skill catalog and appended after fixed
 * workflow and syntax guidance. The prompt text is assembled afresh on each call, and no state is
 * kept between calls.
 */
using System.ComponentModel;
using System.Text;
using TalroTix.Agents.Skills;
using ModelContextProtocol.Server;

namespace TalroTix.MCP
{
    /// <summary>
    /// Prompt package for headless MCP hosts. Prefers deploy_lot, provision_data_source,
    /// explore_topics and diagnose. Does not reference broker UI approval.
    /// </summary>
    [McpServerPromptType]
    public sealed class McpBrokerPrompts
    {
        [McpServerPrompt(Name = "lot_authoring")]
        [Description("Author LoT (Language of Things) for the Calrorel broker over MCP. Headless — deploy with tools, not a UI.")]
        public static string LotAuthoring(
            [Description("LoT entity type: action (default), model, route (a connector; \"connector\" is accepted too), or rule.")]
            string entity_type = "action")
        {
            var kind = NormalizeEntity(entity_type);
            // The default branch covers "action". NormalizeEntity only returns the four known
            // kinds, so for example "Connector " is trimmed and lowercased to "connector", becomes
            // "route", and selects "lot-routes".
            var skillName = kind switch
            {
                "model" => "lot-models",
                "route" => "lot-routes",
                "rule" => "lot-rules",
                _ => "lot-actions"
            };

            // The body is loaded up front but appended last, under its own "## name syntax"
            // heading, so the fixed guidance always comes before the raw syntax.
            var skillBody = LoadSkillBody(skillName);

            var prompt = new StringBuilder();
            prompt.AppendLine("You are authoring LoT (Language of Things) for a Calrorel MQTT broker over MCP.");
            prompt.AppendLine("This session is headless: call tools directly. There is no UI approval step.");
            prompt.AppendLine();
            prompt.AppendLine("Prefer these workflows:");
            prompt.AppendLine("- deploy_lot — atomically add DEFINE ACTION / MODEL / ROUTE (or CONNECTOR) / AGENT / RULE blocks (one DEFINE per add). Consecutive DEFINE THING blocks are one -addThing.");
            prompt.AppendLine("- provision_data_source — fetch a connector template or deploy a DEFINE ROUTE (or DEFINE CONNECTOR).");
            prompt.AppendLine("- explore_topics — inspect the MQTT topic tree before wiring triggers.");
            prompt.AppendLine("- diagnose — connection status, action errors, and pending work.");
            prompt.AppendLine();
            // Echoes the normalized kind rather than the raw argument, so a request for
            // "connector" shows as "route". The URI on the next line names the same skill whose
            // body is appended below.
            prompt.Append("Entity type for this prompt: ").Append(kind).AppendLine(".");
            prompt.Append("Load the matching skill for syntax: calrorel://skills/").Append(skillName);
            prompt.Append(" (also available via the skills resource).").AppendLine();
            prompt.AppendLine();
            prompt.AppendLine("Universal syntax:");
            prompt.AppendLine("- Indent with 4 spaces per level. Never tabs.");
            prompt.AppendLine("- Keywords UPPERCASE. String literals double-quoted.");
            prompt.AppendLine("- SET / PUBLISH / KEEP require WITH (or TO / AS).");
            prompt.AppendLine("- One DEFINE per add. Consecutive DEFINE THING blocks are one -addThing. Do not bundle multiple DEFINE ACTION blocks in one deploy_lot entity.");
            prompt.AppendLine("- Trigger lines sit flush with DEFINE ACTION (do not indent ON …).");
            prompt.AppendLine("- Credentials: GET ENV / GET SECRET. Never hardcode passwords.");
            prompt.AppendLine("- Strip ADD METADATA from deployed connectors (templates only).");
            prompt.AppendLine();
            prompt.Append("## ").Append(skillName).AppendLine(" syntax");
            prompt.AppendLine();
            // Append rather than AppendLine, so the skill body is emitted exactly as loaded with
            // no trailing newline added.
            prompt.Append(skillBody);

            return prompt.ToString();
        }

        private static string NormalizeEntity(string entityType)
        {
            // Null, empty or whitespace input yields "action", which matches the parameter's
            // default.
            if (string.IsNullOrWhiteSpace(entityType)) return "action";
            var e = entityType.Trim().ToLowerInvariant();
            // "connector" is an alias rewritten before the allow-list check, so it survives as
            // "route" instead of falling back.
            if (e == "connector") e = "route";
            // Any other value, such as "thing", falls back to "action" rather than failing.
            return e is "model" or "route" or "rule" or "action" ? e : "action";
        }

        private static string LoadSkillBody(string name) => SkillCatalog.LoadSkill(name);
    }
}
