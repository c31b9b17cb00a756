/*
 * Assembles a read-only snapshot of every MCP tool, without registering or calling anything. Build
 * gathers hand-written, registry command and capability tools, drops deprecated aliases and merges
 * duplicate names. It then turns each tool into a catalog entry through Describe and sorts the
 * entries. Describe finds the tool's command descriptor, which drives both the display group
 * (GroupOf) and the destructive flag (IsSensitive). The current configuration's gate sets each
 * entry's enabled state. RevisionOf hashes the finished list so a reader can tell when any listed
 * value changed. The static Groups list is the only shared state.
 */
using System.Text;
using TalroTix.Commands;
using TalroTix.Rules;
using ModelContextProtocol.Server;

namespace TalroTix.MCP
{
    /// <summary>
    /// Builds the UI-facing MCP tool catalog: every tool the broker
    /// advertises (hand-written delegates, BrokerCommand descriptors,
    /// capability tools, deprecated aliases) as one structured view with
    /// its effective enabled state. Pure read: nothing is registered,
    /// dispatched or advertised by calling this.
    /// </summary>
    public static class McpToolCatalog
    {
        public const string Topic = "$SYS/Calrorel/MCP/Catalog";
        public const int SchemaVersion = 1;

        /// <summary>
        /// Display groups, in the order the UI shows them.
        /// </summary>
        public static readonly IReadOnlyList<McpCatalogGroup> Groups =
        [
            // Read-only discovery a fresh LLM needs first: capabilities,
            // available commands, status, validation.
            new("discovery", "Broker information and discovery"),
            new("connectors", "Connectors"),
            new("lists", "Lists and status"),
            new("lot", "LoT entities"),
            new("agents", "Agents, skills and memory"),
            new("things", "Things"),
            new("visu", "Panels and themes"),
            new("python-users", "Python, env, secrets, users"),
            new("trace-audit", "Trace, audit, data, certificates"),
            new("projects", "Projects and rules"),
            new("bulk", "Bulk remove"),
            new("capability", "Capability tools"),
            new("other", "Other")
        ];

        /// <summary>Builds the catalog document.</summary>
        public static McpCatalogDocument Build(McpConfiguration? config)
        {
            // A null configuration is treated as MCP disabled with no tools named, so the gate
            // below reports every tool as not enabled.
            config ??= new McpConfiguration { Enabled = false };
            // This gate reflects the real policy and only sets each entry's Enabled flag. The
            // separate all-enabled gate decides which hand-written tools appear at all.
            var gate = new McpToolGate(config);
            // A gate with every tool enabled, so the catalog lists every
            // hand-written tool whatever the current policy.
            var universe = new McpToolGate(new McpConfiguration { EnableAllTools = true });

            // Order matters: the sources are concatenated hand-written first, then commands, then
            // capabilities. GroupBy keeps groups in first-seen order and g.First() takes the
            // earliest entry. So a name offered by two sources, compared case-insensitively, keeps
            // the earlier source's kind. The final ordinal sort makes the list order, and
            // therefore the revision, independent of source order.
            var all = McpToolGate.CreateHandWrittenTools(universe).Select(t => (Tool: t, Kind: "builtin"))
                .Concat(RegistryToolProvider.BuildTools(null).Select(t => (Tool: t, Kind: "command")))
                .Concat(CapabilityToolProvider.BuildTools(null).Select(t => (Tool: t, Kind: "capability")))
                .Where(x => !McpToolNames.IsDeprecatedAlias(x.Tool.ProtocolTool.Name))
                .GroupBy(x => x.Tool.ProtocolTool.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Select(x => Describe(x.Tool, x.Kind, gate))
                .OrderBy(t => t.Name, StringComparer.Ordinal)
                .ToList();

            // Action and agent tools are only known at run time, so they appear as name patterns
            // instead of entries. After the ??= above, config is non-null here.
            return new McpCatalogDocument
            {
                Revision = RevisionOf(all),
                BrokerVersion = Station.StationRuntime.Version,
                McpEnabled = config?.Enabled ?? false,
                EnableAllTools = config.EnableAllTools,
                Groups = Groups,
                Tools = all,
                DynamicTools =
                [
                    new McpCatalogDynamicTools(
                        "action_<name>",
                        "One tool per callable action (DEFINE ACTION with INPUT); enabled by EnableAllTools or by naming it."),
                    new McpCatalogDynamicTools(
                        "agent__<name>__ask",
                        "One tool per online agent the caller may delegate to; always listed for those callers.")
                ]
            };
        }

        /// <summary>
        /// Turns one protocol tool into a catalog entry. The descriptor lookup is done once and
        /// shared by the grouping and sensitivity checks.
        /// </summary>
        private static McpCatalogTool Describe(McpServerTool tool, string kind, McpToolGate gate)
        {
            var name = tool.ProtocolTool.Name;
            // A tool without annotations or without a read-only hint counts as writable, which
            // lets IsSensitive consider it.
            var readOnly = tool.ProtocolTool.Annotations?.ReadOnlyHint ?? false;
            var descriptor = FindDescriptor(name);
            return new McpCatalogTool
            {
                Name = name,
                Title = tool.ProtocolTool.Title,
                Group = GroupOf(name, kind, descriptor),
                Description = FirstSentence(tool.ProtocolTool.Description),
                ReadOnly = readOnly,
                Sensitive = IsSensitive(name, readOnly, descriptor),
                Aliases = McpToolNames.AliasesOf(name),
                Enabled = gate.IsEnabled(name),
                Kind = kind
            };
        }

        /// <summary>
        /// Primary advertised name → descriptor. Covers Tier-2 descriptors
        /// and the Tier-1 hand-written tools that delegate to one.
        /// </summary>
        private static BrokerCommandDescriptor? FindDescriptor(string advertised)
        {
            // First pass: a registry command on the MCP surface whose advertised tool name equals
            // the name exactly (ordinal, case-sensitive).
            foreach (var descriptor in BrokerCommandRegistry.ForSurface(CommandSurfaces.Mcp))
            {
                if (string.Equals(McpToolNames.Advertised(descriptor.ToolName), advertised, StringComparison.Ordinal))
                {
                    return descriptor;
                }
            }
            // Second pass: hand-written tools that stand for a registry command under another
            // name, resolved through the command token.
            foreach (var (token, mcpName) in RegistryToolProvider.HandWrittenPrimaryTokenToMcpName)
            {
                if (string.Equals(mcpName, advertised, StringComparison.Ordinal)
                    && BrokerCommandRegistry.ByToken.TryGetValue(token, out var descriptor))
                {
                    return descriptor;
                }
            }
            // Tools with no matching command, such as most capability tools, get null, which sends
            // grouping to the name heuristics and makes IsSensitive rely on the name alone.
            return null;
        }

        /// <summary>
        /// Destructive tools: bulk removes, rule restore, and tools that are
        /// not read-only and whose descriptor needs a destructive permission.
        /// </summary>
        internal static bool IsSensitive(string name, bool readOnly, BrokerCommandDescriptor? descriptor)
        {
            // Bulk removes and restore_rules are sensitive even if annotated read-only.
            if (name.StartsWith("remove_all_", StringComparison.Ordinal) || name == "restore_rules")
            {
                return true;
            }
            // A null descriptor makes the pattern test false, so an unmatched tool is sensitive
            // only through the name check above.
            return !readOnly && descriptor?.RequiredPermission is
                OperationType.Remove or OperationType.Clear or OperationType.Shutdown or OperationType.Import;
        }

        /// <summary>
        /// Display group: explicit names and tool family keywords first,
        /// then the descriptor's required permission.
        /// </summary>
        internal static string GroupOf(string name, string kind, BrokerCommandDescriptor? descriptor)
        {
            // Checks run top to bottom and the first hit wins. So "remove_all_connectors" goes to
            // bulk, not connectors.
            if (name.StartsWith("remove_all_", StringComparison.Ordinal))
            {
                return "bulk";
            }
            // Checked before the kind, so a capability tool whose name contains "connector" lands
            // in connectors.
            if (name.Contains("connector", StringComparison.Ordinal))
            {
                return "connectors";
            }
            if (kind == "capability")
            {
                return "capability";
            }
            // Check discovery names before the generic keyword heuristics so
            // read-only build/validation/identity flows stay together.
            if (name is "get_broker_info"
                or "get_available_commands"
                or "list_action_tools"
                or "validate_notebook"
                or "discover_ai_providers"
                or "lot_diagnostic"
                or "validate_lotnb"
                or "validate_lot"
                or "list_entities")
            {
                return "discovery";
            }
            // Keyword checks are plain substring tests. "list_things" lands in things before the
            // list_ prefix check below is ever reached.
            if (name.Contains("thing", StringComparison.Ordinal))
            {
                return "things";
            }
            if (name.Contains("panel", StringComparison.Ordinal)
                || name.Contains("theme", StringComparison.Ordinal)
                || name.Contains("visu", StringComparison.Ordinal))
            {
                return "visu";
            }
            if (name.Contains("agent", StringComparison.Ordinal)
                || name.Contains("skill", StringComparison.Ordinal)
                || name.Contains("memory", StringComparison.Ordinal))
            {
                return "agents";
            }
            // "restore_rules" lands here, because the "rule" substring test runs before the later
            // families.
            if (name.Contains("project", StringComparison.Ordinal)
                || name.Contains("rule", StringComparison.Ordinal)
                || name == "load_folder")
            {
                return "projects";
            }
            if (name.Contains("trace", StringComparison.Ordinal)
                || name.Contains("audit", StringComparison.Ordinal)
                || name.Contains("certificate", StringComparison.Ordinal)
                || name == "update_data")
            {
                return "trace-audit";
            }
            // "env" and "user" match anywhere in a name, so any name containing them that reaches
            // this point is grouped here.
            if (name.Contains("python", StringComparison.Ordinal)
                || name.Contains("env", StringComparison.Ordinal)
                || name.Contains("secret", StringComparison.Ordinal)
                || name.Contains("user", StringComparison.Ordinal)
                || name.Contains("license", StringComparison.Ordinal))
            {
                return "python-users";
            }
            // Only names that matched no family keyword above reach these prefix and suffix
            // checks.
            if (name.StartsWith("list_", StringComparison.Ordinal)
                || name.EndsWith("_status", StringComparison.Ordinal)
                || name.StartsWith("check_", StringComparison.Ordinal)
                || name == "my_permissions")
            {
                return "lists";
            }
            // Model-runtime tools sit next to the LoT entities they
            // execute against.
            if (name.Contains("action", StringComparison.Ordinal)
                || name.Contains("model", StringComparison.Ordinal)
                || descriptor?.RequiredPermission is OperationType.Execute or OperationType.Evaluate
                    or OperationType.Invoke or OperationType.Run)
            {
                // Action and model names, and commands whose permission is Execute, Evaluate,
                // Invoke or Run, are grouped with the LoT entities.
                return "lot";
            }
            // Every remaining name falls back to "other", so each tool always gets one of the
            // Groups ids.
            return "other";
        }

        /// <summary>
        /// Shortens a tool description for display. Null or blank input gives an empty string.
        /// </summary>
        private static string FirstSentence(string? description)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                return string.Empty;
            }
            var text = description.Trim();
            // Only a period followed by a space ends the first sentence. For "Lists tools. Use it
            // first.", stop is 11, so the text becomes "Lists tools.".
            var stop = text.IndexOf(". ", StringComparison.Ordinal);
            // stop > 0 ignores a match at position 0. A text with no ". " (a single sentence) is
            // kept whole.
            if (stop > 0)
            {
                text = text[..(stop + 1)];
            }
            // Longer results are cut to 237 characters plus "...", giving exactly 240.
            return text.Length > 240 ? string.Concat(text.AsSpan(0, 237), "...") : text;
        }

        /// <summary>
        /// Builds a short fingerprint of the finished, sorted entry list. Title, description and
        /// kind are left out, so changing only those keeps the same revision.
        /// </summary>
        private static string RevisionOf(IReadOnlyList<McpCatalogTool> tools)
        {
            var builder = new StringBuilder();
            foreach (var tool in tools)
            {
                // One line per tool with fields separated by '|'. Booleans append as "True" or
                // "False", and aliases are joined with commas.
                builder.Append(tool.Name).Append('|')
                    .Append(tool.Group).Append('|')
                    .Append(tool.ReadOnly).Append('|')
                    .Append(tool.Sensitive).Append('|')
                    .Append(tool.Enabled).Append('|')
                    .AppendJoin(',', tool.Aliases).Append('\n');
            }
            // SHA-256 yields 32 bytes, which is 64 lowercase hex characters. Keeping the first 16
            // characters leaves 8 bytes of the hash.
            var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
            return Convert.ToHexStringLower(hash)[..16];
        }
    }
}
