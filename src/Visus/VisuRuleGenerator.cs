/*
 * Turns a panel definition into permission rule scripts and installs them: each group or user the
 * panel is shared with may subscribe to the panel's topic and publish to its Interact subtopics,
 * and the rule denies everyone else. GenerateAndInstallRules first calls RemoveRules to drop the
 * panel's existing rules, then builds and adds the new set, so a rebuild replaces rules instead of
 * piling them up. Rule names encode panel and principal through EscapeName plus hex, and
 * RemoveRules parses them back to find the panel's own rules.
 */
using TalroTix.Commands;
using TalroTix.Rules;
using TalroTix.Station;
using System.Text;
using System.Text.RegularExpressions;

namespace TalroTix.Visus;

public static class VisuRuleGenerator
{
    /// <summary>
    /// Every generated rule name begins with this prefix, and RemoveRules relies on it to recognise
    /// them.
    /// </summary>
    public const string RuleNamePrefix = "Visu_";

    public static void GenerateAndInstallRules(PanelDefinition panel)
    {
        RemoveRules(panel.Name);

        List<string> rules = BuildRulesForPanel(panel);
        foreach (string ruleScript in rules)
        {
            // A rejected script is logged and skipped, and the remaining rules are still added.
            CommandResult result = PermissionRules.AddRule(ruleScript);
            if (!result.Success)
            {
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "VisuRuleGenerator",
                    "Failed to install rule for panel '" + panel.Name + "': " + result.Message,
                    "Panel: {PanelName}",
                    panel.Name);
            }
        }
    }

    public static void RemoveRules(string panelName)
    {
        List<string> toRemove = new();
        // A rule of the panel is named "Visu_<panel>_<U|G>_<principal>_<hex of principal>_<View|Interact>";
        // the principal must be the escaped hex, so panel "A" does not match the rules of panel "A_B".
        Regex own = new Regex("^" + RuleNamePrefix + Regex.Escape(EscapeName(panelName)) + "_[UG]_(\\w*)_((?:[0-9A-F]{2})*)_(?:View|Interact)$", RegexOptions.IgnoreCase);
        foreach (string ruleName in PermissionRules.CompiledScripts.Keys)
        {
            Match m = own.Match(ruleName);
            // Group 1 is the escaped principal and group 2 its hex. The greedy \w* can swallow
            // part of a longer panel name, so the decoded hex is escaped again and compared with
            // group 1. Example: for panel "A", the rule "Visu_A_U_U_x_78_View" of panel "A_U"
            // gives group 1 "U_x", but 78 decodes to "x", so the rule is kept.
            if (m.Success && string.Equals(EscapeName(Encoding.UTF8.GetString(Convert.FromHexString(m.Groups[2].Value))), m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                toRemove.Add(ruleName);
        }

        // Names are removed only after the scan so that the key collection is not changed while it
        // is being enumerated.
        foreach (string ruleName in toRemove)
            PermissionRules.RemoveRule(ruleName);
    }

    internal static List<string> BuildRulesForPanel(PanelDefinition panel)
    {
        var rules = new List<string>();
        string panelEsc = EscapeName(panel.Name);
        // A panel name containing a quote, backslash, line break, '+' or '#' yields no rules at
        // all.
        if (!IsSafeName(panel.Name))
            return rules;

        // Public and unrecognised modes produce no rules. Private reads only SharedUsers and
        // ignores SharedGroups.
        switch (panel.Visibility)
        {
            case VisibilityMode.Shared:
                foreach (string group in panel.SharedGroups)
                {
                    if (!IsSafeName(group))
                        continue;
                    // Topics and conditions use the raw name, but the rule name uses PrincipalId
                    // so that it fits the pattern RemoveRules matches.
                    string groupEsc = PrincipalId("G", group);
                    rules.Add(BuildRule($"{RuleNamePrefix}{panelEsc}_{groupEsc}_View", 100, "Subscribe",
                        $"$Visu/Groups/{group}/{panel.Name}", $"USER IN GROUP \"{group}\"", null));
                    rules.Add(BuildRule($"{RuleNamePrefix}{panelEsc}_{groupEsc}_Interact", 100, "Publish",
                        $"$Visu/Groups/{group}/{panel.Name}/Interact/+", $"USER IN GROUP \"{group}\"", null));
                }
                foreach (string user in panel.SharedUsers)
                {
                    if (!IsSafeName(user))
                        continue;
                    string userEsc = PrincipalId("U", user);
                    rules.Add(BuildRule($"{RuleNamePrefix}{panelEsc}_{userEsc}_View", 100, "Subscribe",
                        $"$Visu/Users/{user}/{panel.Name}", $"USER EQUALS \"{user}\"", null));
                    rules.Add(BuildRule($"{RuleNamePrefix}{panelEsc}_{userEsc}_Interact", 100, "Publish",
                        $"$Visu/Users/{user}/{panel.Name}/Interact/+", $"USER EQUALS \"{user}\"", null));
                }
                break;

            case VisibilityMode.Private:
                foreach (string user in panel.SharedUsers)
                {
                    if (!IsSafeName(user))
                        continue;
                    string userEsc = PrincipalId("U", user);
                    rules.Add(BuildRule($"{RuleNamePrefix}{panelEsc}_{userEsc}_View", 100, "Subscribe",
                        $"$Visu/Users/{user}/{panel.Name}", $"USER EQUALS \"{user}\"", null));
                    rules.Add(BuildRule($"{RuleNamePrefix}{panelEsc}_{userEsc}_Interact", 100, "Publish",
                        $"$Visu/Users/{user}/{panel.Name}/Interact/+", $"USER EQUALS \"{user}\"", null));
                }
                break;

            case VisibilityMode.Public:
            default:
                break;
        }

        return rules;
    }

    private static string BuildRule(string name, int priority, string operation,
        string topicPattern, string condition, string? allowOrDeny)
    {
        var sb = new StringBuilder();
        sb.Append($"DEFINE RULE {name} WITH PRIORITY {priority} FOR {operation} TO TOPIC \"{topicPattern}\"\n");
        // With allowOrDeny null, as every caller here passes it, the script is the header followed
        // by IF condition THEN ALLOW ELSE DENY. If both arguments are empty, only the header
        // remains.
        if (!string.IsNullOrEmpty(allowOrDeny))
            sb.Append($"    {allowOrDeny}\n");
        else if (!string.IsNullOrEmpty(condition))
            sb.Append($"    IF {condition} THEN\n        ALLOW\n    ELSE\n        DENY\n");
        // TrimEnd drops the final newline.
        return sb.ToString().TrimEnd();
    }

    private static string EscapeName(string name)
    {
        // Example: "a.b" and "a-b" both become "a_b", which is why PrincipalId appends the hex of
        // the raw name.
        return string.IsNullOrEmpty(name)
            ? "Unknown"
            : Regex.Replace(name, "[^A-Za-z0-9_]", "_");
    }

    private static string PrincipalId(string kind, string name)
    {
        // Example: PrincipalId("U", "bob") gives "U_bob_626F62". A null name gives "U_Unknown_"
        // with empty hex.
        return kind + "_" + EscapeName(name) + "_" + Convert.ToHexString(Encoding.UTF8.GetBytes(name ?? string.Empty));
    }

    private static bool IsSafeName(string name)
    {
        // Null passes this check. Quotes, backslashes and line breaks would end the quoted strings
        // in the script, and '+' and '#' would act as topic wildcards.
        return name == null || name.IndexOfAny(new[] { '"', '\\', '\r', '\n', '+', '#' }) < 0;
    }
}
