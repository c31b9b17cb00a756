using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.ComponentModel;
using TalroTix.Commands;
using TalroTix.Station;
using McpServerTool = ModelContextProtocol.Server.McpServerTool;
using McpServerToolCreateOptions = ModelContextProtocol.Server.McpServerToolCreateOptions;

namespace TalroTix.MCP;

/// <summary>
/// Single source of truth for MCP tool advertisement.
///
/// Each command registered in BrokerCommandRegistry for <c>CommandSurfaces.Mcp</c> becomes an
/// MCP tool, unless a hand-written tool already covers it.
///
/// TOOL SCHEMA — each tool takes an optional string "argument" (the raw argument forwarded to
/// the LOT command). Commands return <see cref="McpCommandToolResult"/>; list-shaped commands
/// return <see cref="McpPagedToolResult"/> and also accept limit, cursor and response_format.
/// </summary>
public static class RegistryToolProvider
{
    /// <summary>
    /// Commands that already have a hand-written MCP tool are not auto-generated.
    /// </summary>
    internal static bool ShouldSkipDescriptor(BrokerCommandDescriptor descriptor)
        => HandWrittenToolNames.Contains(descriptor.ToolName)
            || HandWrittenPrimaryTokens.Contains(descriptor.PrimaryToken);

    /// <summary>
    /// Whether a tool returns a list and is therefore advertised with a paged result.
    /// An unknown or empty tool name is not list-shaped.
    /// </summary>
    internal static bool IsListShapedTool(string? toolName)
    {
        // Null or empty names are rejected first, so the StartsWith and Equals calls below never
        // see null.
        if (string.IsNullOrEmpty(toolName))
            return false;

        // connection_status is never list-shaped.
        if (string.Equals(toolName, "connection_status", StringComparison.OrdinalIgnoreCase))
            return false;

        // Any list_ prefix is enough, so the list_ names repeated in the list below are already
        // covered here.
        if (toolName.StartsWith("list_", StringComparison.OrdinalIgnoreCase))
            return true;

        // Names without the list_ prefix that still return lists, such as audit_query,
        // get_available_commands and get_pending_status, are matched one by one, ignoring case.
        return toolName.Equals("audit_query", StringComparison.OrdinalIgnoreCase)
            || toolName.Equals("get_available_commands", StringComparison.OrdinalIgnoreCase)
            || toolName.Equals("get_pending_status", StringComparison.OrdinalIgnoreCase)
            || toolName.Equals("list_action_tools", StringComparison.OrdinalIgnoreCase)
            || toolName.Equals("list_connector_templates", StringComparison.OrdinalIgnoreCase)
            || toolName.Equals("list_route_templates", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Build all MCP tools from the command registry.
    ///
    /// Each tool forwards its argument to <c>McpServerTools.ExecuteCommandAsync</c> with the
    /// command's primary token.
    /// </summary>
    public static IEnumerable<McpServerTool> BuildTools(McpConfiguration? config = null)
    {
        // Collects the canonical tool and its alias tools for every descriptor that passes both
        // filters.
        var tools = new List<McpServerTool>();

        // With no configuration there is no gate, so every registry command that is not skipped
        // gets a tool.
        var gate = config is not null ? new McpToolGate(config) : null;

        foreach (var descriptor in BrokerCommandRegistry.ForSurface(CommandSurfaces.Mcp))
        {
            // Commands covered by a hand-written tool are dropped before the gate, so a name is
            // never advertised twice.
            if (ShouldSkipDescriptor(descriptor))
                continue;

            // If the registry name is itself a deprecated alias, the gate is asked about the
            // canonical name, and the aliases are derived from that canonical name.
            var canonicalToolName = McpToolNames.Advertised(descriptor.ToolName);
            // The gate is checked only for the canonical name; a disabled canonical tool also
            // hides all of its aliases.
            if (gate is not null && !gate.IsEnabled(canonicalToolName))
                continue;

            // A failure in one descriptor is logged and skipped, so the remaining commands still
            // become tools.
            try
            {
                // A null result happens only for an empty name and adds nothing.
                var canonicalTool = CreateToolForDescriptor(descriptor, canonicalToolName);
                if (canonicalTool is not null)
                    tools.Add(canonicalTool);

                // Deprecated aliases are advertised as tools that dispatch to the same command.
                foreach (var alias in McpToolNames.AliasesOf(canonicalToolName))
                {
                    // Each alias tool has its own name but runs the same primary token as the
                    // canonical tool.
                    var aliasTool = CreateToolForDescriptor(descriptor, alias, aliasOf: canonicalToolName);
                    if (aliasTool is not null)
                        tools.Add(aliasTool);
                }
            }
            catch (Exception ex)
            {
                // The log call is not awaited, so building tools never waits on logging.
                _ = Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "RegistryToolProvider",
                    "BuildTools",
                    $"Failed to create tool for '{descriptor.ToolName}': {ex.Message}");
            }
        }

        // Tools keep registry order, and each canonical tool comes before its aliases.
        return tools;
    }

    /// <summary>
    /// Create one McpServerTool for a descriptor at <paramref name="toolName"/>.
    /// Called for the canonical name and, with a non-null <paramref name="aliasOf"/>, once per
    /// deprecated alias. An alias runs the same primary token; only its description differs.
    /// </summary>
    private static McpServerTool? CreateToolForDescriptor(BrokerCommandDescriptor descriptor, string? toolName, string? aliasOf = null)
    {
        // An empty name yields no tool instead of registering a nameless one.
        if (string.IsNullOrEmpty(toolName))
            return null;

        var primaryToken = descriptor.PrimaryToken;

        // Closure-captured for the lambda below.
        var token = primaryToken;

        // Alias descriptions are prefixed so an agent can see which canonical name to move to,
        // e.g. "Deprecated alias of list_connectors. ...".
        var description = aliasOf is null
            ? descriptor.Description
            : $"Deprecated alias of {aliasOf}. {descriptor.Description}";

        // The registered command spec decides read-only; without one, a command is read-only
        // unless it mutates state.
        var registeredSpec = LotCommandDispatcher.GetCommandSpecs();
        // A registered spec's ReadOnly wins even if the descriptor says the command mutates state.
        bool readOnly = registeredSpec.TryGetValue(primaryToken, out var candidateSpec)
            ? candidateSpec.ReadOnly
            : !descriptor.MutatesState;

        // List-shaped commands return a paged result.
        if (IsListShapedTool(toolName))
        {
            // The paged variant adds limit, cursor and response_format and passes the full command
            // result to McpPagedToolResult for slicing.
            return McpJsonSchema.Advertise(
                McpServerTool.Create(
                    async (
                        [Description("Argument passed to the command, verbatim.")]
                        string? argument = null,

                        [Description("Page size. Default 50, maximum 200.")]
                        int? limit = null,

                        [Description("Opaque pagination cursor from the previous page's next_cursor.")]
                        string? cursor = null,

                        [Description("concise (default) or detailed.")]
                        string? response_format = null) =>
                        McpPagedToolResult.FromCommand(
                            await McpServerTools.ExecuteCommandAsync(token, argument ?? ""),
                            limit,
                            cursor,
                            response_format),
                    new McpServerToolCreateOptions
                    {
                        Name = toolName,
                        Title = descriptor.CommandName,
                        Description = description,
                        ReadOnly = readOnly,
                        UseStructuredContent = true,
                        OutputSchema = McpJsonSchema.PagedResult
                    }));
        }

        // Every other command returns the raw command result under the CommandResult schema.
        return McpJsonSchema.Advertise(
            McpServerTool.Create(
                async ([Description("Argument passed to the command, verbatim.")] string? argument = null) =>
                    await McpServerTools.ExecuteCommandAsync(token, argument ?? ""),
                new McpServerToolCreateOptions
                {
                    Name = toolName,
                    Title = descriptor.CommandName,
                    Description = description,
                    ReadOnly = readOnly,
                    UseStructuredContent = true,
                    OutputSchema = McpJsonSchema.CommandResult
                }));
    }

    /// <summary>
    /// Tool names that have a hand-written MCP tool and must therefore not be auto-generated.
    /// </summary>
    internal static readonly FrozenSet<string> HandWrittenToolNames = new[]
    {
        "get_broker_info",
        "get_available_commands",
        "get_connector_template",
        "list_connector_templates",
        "list_action_tools",
        "get_panel_code",
        "add_trace_log",
        "load_skill",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Primary tokens served by hand-written MCP tools; the registry pipeline does not generate tools for them.
    /// </summary>
    internal static readonly FrozenSet<string> HandWrittenPrimaryTokens = new[]
    {
        "-routeCode",
        "-listTemplates",
        "-panelCode",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// The MCP tool name of the hand-written tool for each hand-written primary token.
    /// </summary>
    internal static readonly FrozenDictionary<string, string> HandWrittenPrimaryTokenToMcpName =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["-routeCode"] = "get_connector_template",
            ["-listTemplates"] = "list_connector_templates",
            ["-panelCode"] = "get_panel_code",
        }.ToFrozenDictionary(StringComparer.Ordinal);

}

/// <summary>
/// MCP tool names and the deprecated-tool-alias map.
/// </summary>
public static class McpToolNames
{
    /// <summary>
    /// Tool name kept as a constant so every reference uses the same spelling.
    /// </summary>
    public const string RenderSurface = "render_surface";

    /// <summary>
    /// Tool name kept as a constant so every reference uses the same spelling.
    /// </summary>
    public const string GetSurfaceValues = "get_surface_values";

    /// <summary>
    /// Deprecated tool name → canonical tool name.
    /// </summary>
    public static readonly FrozenDictionary<string, string> DeprecatedAliases = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        // routes → connectors.
        ["add_route"] = "add_connector",
        ["remove_route"] = "remove_connector",
        ["enable_route"] = "enable_connector",
        ["disable_route"] = "disable_connector",
        ["remove_all_routes"] = "remove_all_connectors",
        ["list_routes"] = "list_connectors",
        ["check_route_connection"] = "check_connector_connection",
        ["route_certificates"] = "connector_certificates",

        // route templates → connector templates.
        ["get_route_template"] = "get_connector_template",
        ["list_route_templates"] = "list_connector_templates",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>Inverse view: canonical name → its deprecated alias names.</summary>
    private static readonly FrozenDictionary<string, string[]> AliasesOfAdvertised =
        (from pair in DeprecatedAliases
         group pair.Key by pair.Value into aliasGroup   // pair.Key = alias, pair.Value = canonical
         select new { Canonical = aliasGroup.Key, Aliases = aliasGroup.ToArray() })
        .ToFrozenDictionary(g => g.Canonical, g => g.Aliases, StringComparer.Ordinal);

    // OrdinalIgnoreCase, so an alias resolves under any casing an agent might send.
    private static readonly FrozenDictionary<string, string> AliasesByLowerName =
        DeprecatedAliases.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>The advertised name for a command: the input unchanged unless it
    /// is a deprecated alias, in which case its canonical name.</summary>
    public static string Advertised(string name)
        => AliasesByLowerName.TryGetValue(name, out var canonical) ? canonical : name;

    /// <summary>True iff <paramref name="name"/> is a deprecated alias, in any casing.</summary>
    public static bool IsDeprecatedAlias(string name) => AliasesByLowerName.ContainsKey(name);

    /// <summary>The deprecated names that resolve to
    /// <paramref name="advertised"/>; empty if none.</summary>
    public static IReadOnlyList<string> AliasesOf(string advertised)
        => AliasesOfAdvertised.TryGetValue(advertised, out var aliases) ? aliases : Array.Empty<string>();
}
