using System.Collections.Frozen;
using System.ComponentModel;
using TalroTix.Commands;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TalroTix.Station;

namespace TalroTix.MCP;

/// <summary>
/// Generates MCP tool definitions from <see cref="BrokerCommandRegistry"/>.
///
/// Filters:
///   - Only descriptors with <c>CommandSurfaces.Mcp</c>.
///   - Skips hand-written tools by match on <c>ToolName</c> OR <c>PrimaryToken</c> (FrozenSet lookups).
/// </summary>
public static class RegistryToolProvider
{
    /// <summary>
    /// Tool names already declared by hand-written <c>[McpServerTool]</c> methods.
    /// Stored in a frozen set so duplicate lookups are O(1).
    /// </summary>
    internal static readonly FrozenSet<string> HandWrittenToolNames = FrozenSet.ToFrozenSet(new[]
    {
        "get_broker_info", "get_available_commands", "get_route_template",
        "list_route_templates", "list_action_tools", "get_panel_code",
        "add_trace_log"
    });

    /// <summary>
    /// Primary tokens already declared by hand-written <c>[McpServerTool]</c> methods.
    /// The matching MCP tool names are in <see cref="HandWrittenPrimaryTokenToMcpName"/>,
    /// which <see cref="McpToolGate.IsCommandEnabled"/> consults.
    /// </summary>
    internal static readonly FrozenSet<string> HandWrittenPrimaryTokens = FrozenSet.ToFrozenSet(new[]
    {
        "-routeCode",      // get_route_template
        "-listTemplates",  // list_route_templates
        "-panelCode",      // get_panel_code
    });

    /// <summary>
    /// Primary token → MCP tool name override (set explicitly here because the
    /// hand-written tool's <c>Name</c> doesn't match the registry token's
    /// underlying descriptor name).
    /// </summary>
    internal static readonly FrozenDictionary<string, string> HandWrittenPrimaryTokenToMcpName =
        FrozenDictionary.ToFrozenDictionary(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["-routeCode"]     = "get_route_template",
            ["-listTemplates"] = "list_route_templates",
            ["-panelCode"]     = "get_panel_code",
        });

    /// <summary>
    /// True when a descriptor's MCP-side advertisement would duplicate an existing
    /// hand-written tool. Uses frozen-set lookups so the per-request
    /// <c>GetTools</c> path stays O(1) per descriptor.
    /// </summary>
    internal static bool ShouldSkipDescriptor(BrokerCommandDescriptor descriptor)
        => HandWrittenToolNames.Contains(descriptor.ToolName)
           || HandWrittenPrimaryTokens.Contains(descriptor.PrimaryToken);

    /// <summary>
    /// True when a registry tool should be MCP-advertised with the paged envelope:
    /// the <c>list_*</c> family (except <c>connection_status</c>), <c>audit_query</c>,
    /// <c>get_available_commands</c> and <c>get_pending_status</c>.
    /// </summary>
    internal static bool IsListShapedTool(string toolName)
    {
        // Null or empty names are never list-shaped.
        if (string.IsNullOrEmpty(toolName))
            return false;

        // Single-snapshot counter command, not a list view.
        if (string.Equals(toolName, "connection_status", StringComparison.OrdinalIgnoreCase))
            return false;

        // The connection_status exclusion above must stay before this prefix test for its false
        // result to take effect.
        if (toolName.StartsWith("list_", StringComparison.OrdinalIgnoreCase))
            return true;

        return toolName.Equals("audit_query", StringComparison.OrdinalIgnoreCase)
               || toolName.Equals("get_available_commands", StringComparison.OrdinalIgnoreCase)
               || toolName.Equals("get_pending_status", StringComparison.OrdinalIgnoreCase)
               || toolName.Equals("list_action_tools", StringComparison.OrdinalIgnoreCase)
               || toolName.Equals("list_route_templates", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Build all MCP tools generated from the descriptor registry (Mcp surface only).</summary>
    public static IEnumerable<McpServerTool> BuildTools(McpConfiguration? config = null)
    {
        var tools = new List<McpServerTool>();
        // With a null config no gate is built, and every MCP-surface descriptor that is not
        // hand-written is produced.
        var gate = config is null ? null : new McpToolGate(config);

        foreach (var descriptor in BrokerCommandRegistry.ForSurface(CommandSurfaces.Mcp))
        {
            // Hand-written duplicates are skipped before the gate is checked. An enabled
            // hand-written name therefore never gets a second registry tool.
            if (ShouldSkipDescriptor(descriptor))
                continue;

            if (gate is not null && !gate.IsEnabled(descriptor.ToolName))
                continue;

            try
            {
                // A null result means the descriptor has no ToolName. It is skipped without a log
                // entry.
                var tool = CreateToolForDescriptor(descriptor);
                if (tool is not null)
                    tools.Add(tool);
            }
            catch (Exception ex)
            {
                _ = TalroTix.Station.Logger.LogEventAsync(level: TalroTix.Station.Logger.Level.Warning, outcome: TalroTix.Station.Logger.Outcome.Fail, module: "RegistryToolProvider", function: "BuildTools", message: $"Failed to create tool for '{descriptor.ToolName}': {ex.Message}");
            }
        }

        return tools;
    }

    static McpServerTool? CreateToolForDescriptor(BrokerCommandDescriptor descriptor)
    {
        if (string.IsNullOrEmpty(descriptor.ToolName))
            return null;

        var token = descriptor.PrimaryToken;
        var toolName = descriptor.ToolName;
        var description = descriptor.Description;

        // Read-only classification comes from CommandSpec.ReadOnly; commands without a
        // CommandSpec fall back to the descriptor's MutatesState flag.
        var specs = LotCommandDispatcher.GetCommandSpecs();
        // Example: a command with no CommandSpec and MutatesState = false is advertised as
        // read-only.
        var readOnly = specs.TryGetValue(token, out var spec)
            ? spec.ReadOnly
            : !descriptor.MutatesState;

        // List-shaped tools take paging arguments and return the paged envelope;
        // all other tools return the command result.
        if (IsListShapedTool(toolName))
        {
            // All the parameters have defaults, so each one is optional in the generated input
            // schema. Paging bounds are applied by FromCommand, not here.
            Func<string, int?, string?, string?, Task<McpPagedToolResult>> listAction =
                async ([Description("Argument passed to the command, verbatim.")] string? argument = null,
                       [Description("Page size. Default 50, maximum 200.")] int? limit = null,
                       [Description("Opaque pagination cursor from the previous page's next_cursor.")] string? cursor = null,
                       [Description("concise (default) or detailed.")] string? response_format = null) =>
                {
                    // Every page request runs the whole command again and then slices its result.
                    // The cursor therefore only refers to the output of that run.
                    var result = await McpServerTools.ExecuteCommandAsync(token, argument ?? string.Empty);
                    return McpPagedToolResult.FromCommand(result, limit, cursor, response_format);
                };

            return McpJsonSchema.Advertise(McpServerTool.Create(listAction, new McpServerToolCreateOptions
            {
                Name = toolName,
                Title = descriptor.CommandName,
                Description = description,
                ReadOnly = readOnly,
                UseStructuredContent = true,
                OutputSchema = McpJsonSchema.PagedResult,
            }));
        }

        Func<string, Task<McpCommandToolResult>> action =
            async ([Description("Argument passed to the command, verbatim.")] string? argument = null) =>
            {
                // A missing argument is passed to the command as an empty string, never as null.
                return await McpServerTools.ExecuteCommandAsync(token, argument ?? string.Empty);
            };

        return McpJsonSchema.Advertise(McpServerTool.Create(action, new McpServerToolCreateOptions
        {
            Name = toolName,
            Title = descriptor.CommandName,
            Description = description,
            ReadOnly = readOnly,
            UseStructuredContent = true,
            OutputSchema = McpJsonSchema.CommandResult,
        }));
    }
}
