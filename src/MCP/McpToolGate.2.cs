/*
 * Decides which MCP tools an MCP configuration exposes, and builds the hand-written tools that
 * pass that decision. The constructor snapshots the enable-all flag and turns ENABLED_TOOLS into a
 * frozen, case-insensitive set of canonical names. IsEnabled first rejects blank and CLI-only
 * names. In enable-all mode it accepts any name recognised as an action, hand-written, capability
 * or MCP-surface registry tool; otherwise it tests the canonical name against the set.
 * ValidateEnabledTools reports the entries that the set builder silently drops, and
 * CountEnabledTools reuses the gate to size the tool list.
 */
using System.Collections.Frozen;
using System.Reflection;
using TalroTix.Capabilities;
using TalroTix.Commands;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TalroTix.Station;

namespace TalroTix.MCP;

/// <summary>
/// Decides which MCP tools are enabled for a given <see cref="McpConfiguration"/>.
/// </summary>
public sealed class McpToolGate
{
    /// <summary>
    /// Copied from the configuration once; later changes to the configuration object do not affect
    /// this gate.
    /// </summary>
    private readonly bool _enableAll;
    private readonly FrozenSet<string> _allowed;

    public McpToolGate(McpConfiguration config)
    {
        ArgumentNullException.ThrowIfNull(config);
        _enableAll = config.EnableAllTools;
        // In enable-all mode this set is empty, and IsEnabled never consults it.
        _allowed = BuildAllowedSet(config);
        // The public view is the same frozen instance as _allowed.
        EnabledMcpToolNames = _allowed;
    }

    /// <summary>Canonical names of the explicitly enabled tools; empty when all tools are enabled.</summary>
    public IReadOnlySet<string> EnabledMcpToolNames { get; }

    /// <summary>
    /// Number of tools enabled for <paramref name="config"/>: the explicit set's size, or,
    /// when all tools are enabled, the distinct names across hand-written, registry,
    /// capability and action tools.
    /// </summary>
    public static int CountEnabledTools(McpConfiguration config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // A throwaway gate, used both for the explicit count and to filter the hand-written tools
        // below.
        var gate = new McpToolGate(config);
        if (!config.EnableAllTools)
            return gate.EnabledMcpToolNames.Count;

        // Builds every tool from the four sources and counts distinct names ignoring case, so a
        // name produced by two sources counts once. RegistryToolProvider.BuildTools builds its own
        // gate from the same config.
        return CreateHandWrittenTools(gate)
            .Concat(RegistryToolProvider.BuildTools(config))
            .Concat(CapabilityToolProvider.BuildTools(config))
            .Concat(DynamicActionToolProvider.CreateActionTools(config))
            .Select(t => t.ProtocolTool.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    public bool IsEnabled(string toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName))
            return false;

        // Runs before the enable-all branch, so a command whose descriptor lacks the MCP surface
        // stays hidden even when all tools are enabled.
        if (IsCliOnlyToolName(toolName))
            return false;

        if (_enableAll)
        {
            // Any name with the "action_" prefix passes here without checking that such an action
            // exists.
            return IsActionToolName(toolName)
                || IsHandWrittenToolName(toolName)
                || IsCapabilityToolName(toolName)
                || TryFindMcpDescriptor(toolName) is not null;
        }

        // Canonical turns a primary token into its tool name, so both the token and the tool name
        // hit the same set entry.
        var canonical = Canonical(toolName);
        return _allowed.Contains(canonical);
    }

    public bool IsCommandEnabled(string commandToken)
    {
        if (string.IsNullOrWhiteSpace(commandToken))
            return false;

        // Unknown tokens are disabled; ByToken lookups also accept tokens, never tool names.
        if (!BrokerCommandRegistry.ByToken.TryGetValue(commandToken, out var descriptor))
            return false;

        if (!descriptor.Surfaces.HasFlag(CommandSurfaces.Mcp))
            return false;

        // A primary token is also enabled through the hand-written tool that shadows it
        // (e.g. "-routeCode" is served by get_route_template).
        if (RegistryToolProvider.HandWrittenPrimaryTokenToMcpName.TryGetValue(commandToken, out var mcpName) && IsEnabled(mcpName))
            return true;

        // Otherwise the command is enabled exactly when its advertised tool name is.
        return IsEnabled(descriptor.ToolName);
    }

    /// <summary>
    /// Hand-written MCP tools respecting the gate.
    /// </summary>
    public static IEnumerable<McpServerTool> CreateHandWrittenTools(McpToolGate gate)
    {
        ArgumentNullException.ThrowIfNull(gate);
        var tools = new List<McpServerTool>();
        // Only public static methods are scanned, which is why the tools are later created with a
        // null target.
        var methods = typeof(McpServerTools).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

        foreach (var method in methods)
        {
            var attr = method.GetCustomAttribute<McpServerToolAttribute>();
            if (attr is null)
                continue;

            var name = attr.Name;
            // An attribute without a Name gives the gate nothing to check, so the method is
            // skipped.
            if (string.IsNullOrEmpty(name))
                continue;
            if (!gate.IsEnabled(name))
                continue;

            // The method's own [McpServerToolAttribute] Name is IGNORED by
            // McpServerTool.Create(MethodInfo, target, options) — options must carry it.
            // attr.UseStructuredContent likewise must be forwarded or the supplied
            // OutputSchema never reaches the tool.
            try
            {
                // Carries the attribute's name explicitly, since Create ignores it otherwise.
                var options = new McpServerToolCreateOptions { Name = name };
                if (attr.UseStructuredContent)
                    options.UseStructuredContent = true;

                // Tools returning a paged or command result advertise that envelope's schema.
                if (ReturnsPagedToolResult(method))
                    options.OutputSchema = McpJsonSchema.PagedResult;
                else if (ReturnsCommandToolResult(method))
                    options.OutputSchema = McpJsonSchema.CommandResult;

                tools.Add(McpJsonSchema.Advertise(McpServerTool.Create(method, target: null, options)));
            }
            catch (Exception ex)
            {
                // The log task is not awaited; one failing method is skipped and the remaining
                // tools are still built.
                _ = TalroTix.Station.Logger.LogEventAsync(level: TalroTix.Station.Logger.Level.Warning, outcome: TalroTix.Station.Logger.Outcome.Fail, module: "McpToolGate", function: "CreateHandWrittenTools", message: $"Failed to create hand-written tool '{name}': {ex.Message}");
            }
        }

        return tools;
    }

    public static void ValidateEnabledTools(McpConfiguration config, ICollection<string> errors)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(errors);

        // Enable-all mode ignores ENABLED_TOOLS entirely, so nothing there is validated.
        if (config.EnableAllTools)
            return;

        // A list holding only blank strings counts as missing.
        if (config.EnabledTools is null || config.EnabledTools.Count == 0 ||
            config.EnabledTools.All(string.IsNullOrWhiteSpace))
        {
            errors.Add("ENABLED_TOOLS is required when ENABLE_ALL_TOOLS is false.");
            return;
        }

        foreach (var tool in config.EnabledTools)
        {
            if (string.IsNullOrWhiteSpace(tool))
                continue;

            var name = tool.Trim();
            // These three categories are accepted without a registry check, matching what
            // BuildAllowedSet admits.
            if (IsActionToolName(name) || IsHandWrittenToolName(name) || IsCapabilityToolName(name))
                continue;

            // Searches all surfaces, so a CLI-only command yields "cannot be enabled" with its
            // exclusion reason instead of "not a known MCP tool".
            var descriptor = TryFindAnyDescriptor(name);
            if (descriptor is null)
            {
                errors.Add($"ENABLED_TOOLS entry '{name}' is not a known MCP tool.");
                continue;
            }

            if (!descriptor.Surfaces.HasFlag(CommandSurfaces.Mcp))
            {
                var reason = string.IsNullOrWhiteSpace(descriptor.ExclusionReason)
                    ? "not exposed on the MCP surface"
                    : descriptor.ExclusionReason;
                errors.Add($"ENABLED_TOOLS entry '{name}' cannot be enabled ({reason}).");
            }
        }
    }

    // ---------------------------------------------------------------- helpers

    static FrozenSet<string> BuildAllowedSet(McpConfiguration config)
    {
        // Empty by design; enable-all decisions never use this set.
        if (config.EnableAllTools)
            return FrozenSet.Create<string>(StringComparer.OrdinalIgnoreCase);

        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (config.EnabledTools is not null)
        {
            foreach (var raw in config.EnabledTools)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                var name = raw.Trim();
                if (IsActionToolName(name) || IsHandWrittenToolName(name) || IsCapabilityToolName(name))
                {
                    // For names that are not tokens, Canonical only trims and lower-cases, for
                    // example " Get_Broker_Info " becomes "get_broker_info".
                    set.Add(Canonical(name));
                    continue;
                }

                // Names matching no MCP-surface descriptor are dropped silently;
                // ValidateEnabledTools is what reports them.
                var descriptor = TryFindMcpDescriptor(name);
                if (descriptor is not null)
                    set.Add(descriptor.ToolName);
            }
        }

        return set.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the name as a primary token first, then scans MCP-surface descriptors for a tool name
    /// equal to its canonical form.
    /// </summary>
    static BrokerCommandDescriptor? TryFindMcpDescriptor(string name)
    {
        // Accept primary token (case-insensitive via ByToken) or advertised tool name.
        if (BrokerCommandRegistry.ByToken.TryGetValue(name, out var byToken) &&
            byToken.Surfaces.HasFlag(CommandSurfaces.Mcp))
            return byToken;

        var canonical = Canonical(name);
        foreach (var d in BrokerCommandRegistry.ForSurface(CommandSurfaces.Mcp))
        {
            if (string.Equals(d.ToolName, canonical, StringComparison.OrdinalIgnoreCase))
                return d;
        }

        return null;
    }

    /// <summary>
    /// Same two-step lookup as TryFindMcpDescriptor, but over every surface and without the
    /// MCP-surface check on the token match.
    /// </summary>
    static BrokerCommandDescriptor? TryFindAnyDescriptor(string name)
    {
        if (BrokerCommandRegistry.ByToken.TryGetValue(name, out var byToken))
            return byToken;

        var canonical = Canonical(name);
        foreach (var d in BrokerCommandRegistry.All)
        {
            if (string.Equals(d.ToolName, canonical, StringComparison.OrdinalIgnoreCase))
                return d;
        }

        return null;
    }

    /// <summary>
    /// Trims, maps a known primary token to its tool name, and otherwise lower-cases invariantly.
    /// </summary>
    static string Canonical(string name)
    {
        name = name.Trim();
        if (BrokerCommandRegistry.ByToken.TryGetValue(name, out var byToken))
            return byToken.ToolName;

        return name.ToLowerInvariant();
    }

    /// <summary>
    /// Action tools are recognised only by this case-insensitive prefix.
    /// </summary>
    static bool IsActionToolName(string name) =>
        name.StartsWith("action_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Linear scan with an ignore-case comparison, since the frozen set's own lookup uses its
    /// default comparer.
    /// </summary>
    static bool IsHandWrittenToolName(string name)
    {
        foreach (var h in RegistryToolProvider.HandWrittenToolNames)
        {
            if (string.Equals(h, name, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    static bool IsCapabilityToolName(string name)
    {
        foreach (var cap in BrokerCapabilityRegistry.Names)
        {
            if (string.Equals(cap, name, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A tool is CLI-ONLY for this gate regardless of an <c>ENABLED_TOOLS</c> entry when its
    /// descriptor exists but does NOT carry the MCP surface. Tools without a registry
    /// descriptor are never CLI-only.
    /// </summary>
    static bool IsCliOnlyToolName(string toolName)
    {
        // Names with no descriptor, such as action, hand-written or capability names, are never
        // CLI-only.
        var descriptor = TryFindAnyDescriptor(toolName);
        return descriptor is not null && !descriptor.Surfaces.HasFlag(CommandSurfaces.Mcp);
    }

    static bool ReturnsPagedToolResult(System.Reflection.MethodInfo method)
    {
        var returnType = method.ReturnType;

        // Matches either the result type itself or Task of it; any other wrapper does not match.
        if (returnType == typeof(McpPagedToolResult))
            return true;

        return returnType.IsGenericType &&
               returnType.GetGenericTypeDefinition() == typeof(Task<>) &&
               returnType.GetGenericArguments()[0] == typeof(McpPagedToolResult);
    }

    static bool ReturnsCommandToolResult(System.Reflection.MethodInfo method)
    {
        var returnType = method.ReturnType;

        if (returnType == typeof(McpCommandToolResult))
            return true;

        return returnType.IsGenericType &&
               returnType.GetGenericTypeDefinition() == typeof(Task<>) &&
               returnType.GetGenericArguments()[0] == typeof(McpCommandToolResult);
    }
}
