using System.Collections.Frozen;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using TalroTix.Commands;
using ModelContextProtocol.Server;

namespace TalroTix.MCP
{
    /// <summary>
    /// The <c>ENABLE_ALL_TOOLS</c> / <c>ENABLED_TOOLS</c> policy for the MCP
    /// tool surface.
    ///
    /// <para>
    /// With <c>ENABLE_ALL_TOOLS</c> on, every tool exposed on the MCP surface
    /// is enabled; otherwise only the tools named in <c>ENABLED_TOOLS</c> are
    /// advertised and callable. Commands that are not on the MCP surface are
    /// never enabled.
    /// </para>
    ///
    /// <para>
    /// Tools come from hand-written delegates, registry command descriptors,
    /// capabilities and the LoT action tools (<c>action_&lt;name&gt;</c>),
    /// all named by their advertised name.
    /// </para>
    /// </summary>
    public sealed class McpToolGate
    {
        /// <summary>
        /// The gate is immutable once built. The allowed set is computed once from the
        /// configuration and frozen.
        /// </summary>
        private readonly bool _enableAll;
        private readonly FrozenSet<string> _allowed;

        public McpToolGate(McpConfiguration config)
        {
            ArgumentNullException.ThrowIfNull(config);
            _enableAll = config.EnableAllTools;
            _allowed = BuildAllowedSet(config);
            EnabledMcpToolNames = _allowed;
        }

        /// <summary>
        /// Advertised names enabled through <c>ENABLED_TOOLS</c>; empty when
        /// <c>ENABLE_ALL_TOOLS</c> is on.
        /// </summary>
        public IReadOnlySet<string> EnabledMcpToolNames { get; }

        /// <summary>Effective toolset size for startup logging and stdio tools/list count.</summary>
        public static int CountEnabledTools(McpConfiguration config)
        {
            ArgumentNullException.ThrowIfNull(config);
            var gate = new McpToolGate(config);
            // Without enable-all, the count is the number of distinct resolved allowed names.
            // Entries that resolved to nothing are not counted.
            if (!config.EnableAllTools)
            {
                return gate.EnabledMcpToolNames.Count;
            }
            // With all tools enabled, this counts the tools of every source
            // without deprecated aliases; duplicates across the sources are
            // counted once.
            return CreateHandWrittenTools(gate)
                .Concat(RegistryToolProvider.BuildTools(config))
                .Concat(CapabilityToolProvider.BuildTools(config))
                .Concat(DynamicActionToolProvider.CreateActionTools(config))
                .Select(t => t.ProtocolTool.Name)
                .Where(n => !McpToolNames.IsDeprecatedAlias(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        /// <summary>
        /// Whether a tool may be called (and advertised). Names are trimmed,
        /// normalized to their advertised form and matched case-insensitively.
        /// </summary>
        public bool IsEnabled(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName))
            {
                return false;
            }
            // Matching uses the advertised form, so a deprecated alias name resolves to its
            // primary tool's enabled state.
            toolName = McpToolNames.Advertised(toolName.Trim());
            // A command that exists but is not on the MCP surface stays disabled even when
            // ENABLE_ALL_TOOLS is on, or when it is named in ENABLED_TOOLS.
            if (IsCliOnlyToolName(toolName))
            {
                return false;
            }
            if (_enableAll)
            {
                // With enable-all, an unknown name is still rejected. Only names that resolve to
                // an action, a hand-written tool, a capability or an MCP descriptor pass.
                return IsActionToolName(toolName)
                    || IsHandWrittenToolName(toolName)
                    || IsCapabilityToolName(toolName)
                    // Any registry descriptor on the MCP surface.
                    || TryFindMcpDescriptor(toolName) is not null;
            }
            if (IsActionToolName(toolName))
            {
                // Action names are taken on their name alone here. An action_ entry only needs to
                // be in the allowed set.
                return _allowed.Contains(Canonical(toolName));
            }
            return _allowed.Contains(Canonical(toolName));
        }

        /// <summary>
        /// Whether a registry descriptor's effective name is currently
        /// enabled through ENABLED_TOOLS.
        /// </summary>
        public bool IsCommandEnabled(string commandToken)
        {
            if (string.IsNullOrWhiteSpace(commandToken))
            {
                return false;
            }
            // A token that is unknown or not on the MCP surface is rejected before any name
            // lookup.
            if (!BrokerCommandRegistry.ByToken.TryGetValue(commandToken, out var descriptor)
                || !descriptor.Surfaces.HasFlag(CommandSurfaces.Mcp))
            {
                return false;
            }
            // A few hand-written tools are the same operation surface as one
            // registry command under a different exposed name. Accept either
            // spelling.
            if (RegistryToolProvider.HandWrittenPrimaryTokenToMcpName.TryGetValue(commandToken, out var handWrittenName)
                && IsEnabled(handWrittenName))
            {
                return true;
            }
            return IsEnabled(descriptor.ToolName);
        }

        // -------------------------------------------------------------
        // Hand-written tool filtering.
        // -------------------------------------------------------------

        /// <summary>
        /// Create <see cref="McpServerTool"/> wrappers for the hand-written
        /// methods whose advertised name passes the gate, plus their
        /// deprecated aliases. A method that cannot be wrapped is skipped
        /// and logged.
        /// </summary>
        public static IEnumerable<McpServerTool> CreateHandWrittenTools(McpToolGate gate)
        {
            ArgumentNullException.ThrowIfNull(gate);

            var tools = new List<McpServerTool>();
            foreach (var method in typeof(McpServerTools).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (method.GetCustomAttribute<McpServerToolAttribute>() is not { } attr)
                {
                    continue;
                }
                // The attribute name is the primary advertised name; each
                // alias dispatches to the SAME method as a deprecated tool.
                var primary = attr.Name;
                // The gate is checked on the primary name only. Aliases follow their primary in or
                // out and are never gated on their own.
                if (string.IsNullOrEmpty(primary) || !gate.IsEnabled(primary))
                {
                    continue;
                }
                try
                {
                    // If creating an alias throws, the primary that was already added stays in the
                    // list, and the remaining aliases of that method are skipped.
                    tools.Add(CreateHandWrittenTool(method, attr, primary));
                    foreach (var alias in McpToolNames.AliasesOf(primary))
                    {
                        tools.Add(CreateHandWrittenTool(method, attr, alias, aliasOf: primary));
                    }
                }
                catch (Exception ex)
                {
                    // One bad hand-written method must not abort the whole
                    // provider scan; skip the tool and log the failure.
                    Station.Logger.LogEventAsync(
                        Station.Logger.Level.Warning,
                        Station.Logger.Outcome.Fail,
                        nameof(McpToolGate),
                        nameof(CreateHandWrittenTools),
                        $"Failed to create hand-written tool '{primary}': {ex.Message}");
                }
            }

            return tools;
        }

        /// <summary>
        /// Create one hand-written tool under an explicit advertised
        /// name. Descriptions keep the original wording; an alias
        /// name is prefixed with a pointer to the canonical tool.
        /// </summary>
        private static McpServerTool CreateHandWrittenTool(MethodInfo method, McpServerToolAttribute attr, string name, string? aliasOf = null)
        {
            var options = new McpServerToolCreateOptions
            {
                Name = name
            };
            // Structured content is switched on only when the attribute asks for it. Otherwise the
            // SDK default stays.
            if (attr.UseStructuredContent)
            {
                options.UseStructuredContent = true;
            }
            // Paged read tools advertise their paged result shape.
            if (ReturnsPagedToolResult(method))
            {
                options.OutputSchema = McpJsonSchema.PagedResult;
            }
            // Broker commands return a structured envelope; its outputSchema
            // makes it legible to the client instead of an opaque object.
            else if (ReturnsCommandToolResult(method))
            {
                options.OutputSchema = McpJsonSchema.CommandResult;
            }
            // Only an alias gets its description overridden. A primary keeps the description the
            // SDK reads from the method.
            if (aliasOf is not null)
            {
                var description = method.GetCustomAttribute<DescriptionAttribute>()?.Description;
                options.Description = $"Deprecated alias of {aliasOf}. {description}";
            }
            return McpJsonSchema.Advertise(McpServerTool.Create(method, target: null, options));
        }

        // -------------------------------------------------------------
        // Startup validation.
        // -------------------------------------------------------------

        /// <summary>
        /// Validate that every <c>ENABLED_TOOLS</c> entry that is NOT an
        /// action naming can resolve to a MCP-exposed descriptor (a command
        /// advertised by registry tools, a hand-written tool, or a capability).
        /// Action tools are config-agnostic — their names are discovered
        /// live at list time.
        /// </summary>
        public static void ValidateEnabledTools(McpConfiguration config, ICollection<string> errors)
        {
            ArgumentNullException.ThrowIfNull(config);
            ArgumentNullException.ThrowIfNull(errors);

            // With every tool enabled there is nothing to check.
            if (config.EnableAllTools)
            {
                return;
            }

            // A list that holds only blank entries counts as missing. Otherwise such a config
            // would enable nothing and raise no error.
            if (config.EnabledTools is null || config.EnabledTools.Count == 0
                || config.EnabledTools.All(string.IsNullOrWhiteSpace))
            {
                errors.Add("ENABLED_TOOLS is required when ENABLE_ALL_TOOLS is false.");
                return;
            }

            foreach (var entry in config.EnabledTools)
            {
                if (string.IsNullOrWhiteSpace(entry))
                {
                    continue;
                }
                var name = entry.Trim();
                // These names are accepted without checking the surface. Action names are found at
                // list time, so they cannot be checked here.
                if (IsActionToolName(name) || IsHandWrittenToolName(name) || IsCapabilityToolName(name))
                {
                    // Action, hand-written or capability tool; name is always allowed.
                    continue;
                }
                // The lookup covers any surface, so a command hidden from MCP gets its exclusion
                // reason instead of "not a known MCP tool".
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

        // -------------------------------------------------------------
        // Internal helpers.
        // -------------------------------------------------------------

        private static FrozenSet<string> BuildAllowedSet(McpConfiguration config)
        {
            if (config.EnableAllTools)
            {
                // With enable-all on, the set is empty and IsEnabled never reads it. That is why
                // EnabledMcpToolNames is empty in this mode.
                return FrozenSet.Create<string>(StringComparer.OrdinalIgnoreCase);
            }

            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (config.EnabledTools is null)
            {
                return set.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
            }

            foreach (var entry in config.EnabledTools)
            {
                if (string.IsNullOrWhiteSpace(entry))
                {
                    continue;
                }
                var name = entry.Trim();
                // All three kinds store the same canonical form. The separate branches only fix
                // the precedence before the descriptor fallback.
                if (IsActionToolName(name))
                {
                    set.Add(Canonical(name));
                }
                else if (IsHandWrittenToolName(name))
                {
                    set.Add(Canonical(name));
                }
                else if (IsCapabilityToolName(name))
                {
                    set.Add(Canonical(name));
                }
                else
                {
                    // An entry that resolves to no MCP descriptor is dropped here without a word.
                    // ValidateEnabledTools is what reports it.
                    var descriptor = TryFindMcpDescriptor(name);
                    if (descriptor is not null)
                    {
                        set.Add(McpToolNames.Advertised(descriptor.ToolName));
                    }
                }
            }
            return set.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        }

        private static BrokerCommandDescriptor? TryFindMcpDescriptor(string name)
        {
            // A direct command token lookup comes first. The advertised-name scan follows, and its
            // comparison ignores case.
            if (BrokerCommandRegistry.ByToken.TryGetValue(name, out var byToken)
                && byToken.Surfaces.HasFlag(CommandSurfaces.Mcp))
            {
                return byToken;
            }
            var target = Canonical(name);
            foreach (var d in BrokerCommandRegistry.ForSurface(CommandSurfaces.Mcp))
            {
                if (string.Equals(McpToolNames.Advertised(d.ToolName), target, StringComparison.OrdinalIgnoreCase))
                {
                    return d;
                }
            }
            return null;
        }

        /// <summary>
        /// Find ANY matching descriptor (any surface). Used to produce a
        /// helpful "exists but not on MCP surface" message rather than a
        /// "not found" error for commands intentionally hidden from this
        /// surface.
        /// </summary>
        private static BrokerCommandDescriptor? TryFindAnyDescriptor(string name)
        {
            if (BrokerCommandRegistry.ByToken.TryGetValue(name, out var byToken))
            {
                return byToken;
            }
            var target = Canonical(name);
            foreach (var d in BrokerCommandRegistry.All)
            {
                if (string.Equals(McpToolNames.Advertised(d.ToolName), target, StringComparison.OrdinalIgnoreCase))
                {
                    return d;
                }
            }

            return null;
        }

        /// <summary>
        /// Canonicalize an ENABLED_TOOLS entry to its advertised tool name. A
        /// command token resolves through its descriptor's tool name; any
        /// other name is trimmed, lower-cased and normalized to its
        /// advertised form.
        /// </summary>
        private static string Canonical(string name)
        {
            name = name.Trim();
            // A command token maps to its descriptor's advertised name, so a token and a tool name
            // both reach the same set entry.
            if (BrokerCommandRegistry.ByToken.TryGetValue(name, out var d))
            {
                return McpToolNames.Advertised(d.ToolName);
            }
            // The name is lower-cased before normalizing, so canonical names are lower-case unless
            // Advertised changes that.
            return McpToolNames.Advertised(name.ToLowerInvariant());
        }

        private static bool IsActionToolName(string name) =>
            name.StartsWith("action_", StringComparison.OrdinalIgnoreCase);

        private static bool IsHandWrittenToolName(string name)
        {
            name = McpToolNames.Advertised(name.Trim());
            foreach (var t in RegistryToolProvider.HandWrittenToolNames)
            {
                if (string.Equals(t, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Capability names are compared as given. They are not normalized to the advertised form,
        /// unlike hand-written names.
        /// </summary>
        private static bool IsCapabilityToolName(string name)
        {
            foreach (var t in Capabilities.BrokerCapabilityRegistry.Names)
            {
                if (string.Equals(t, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsCliOnlyToolName(string toolName)
        {
            var descriptor = TryFindAnyDescriptor(toolName);
            return descriptor is not null && !descriptor.Surfaces.HasFlag(CommandSurfaces.Mcp);
        }

        /// <summary>True when the method declares a paged broker read result
        /// (<see cref="McpPagedToolResult"/> sync or Task). Drives the
        /// advertised outputSchema.</summary>
        private static bool ReturnsPagedToolResult(MethodInfo method)
        {
            var returnType = method.ReturnType;
            if (returnType == typeof(McpPagedToolResult))
            {
                return true;
            }
            // Only Task<T> is recognized. A ValueTask return gets no paged output schema.
            return returnType.IsGenericType
                && returnType.GetGenericTypeDefinition() == typeof(Task<>)
                && returnType.GetGenericArguments()[0] == typeof(McpPagedToolResult);
        }

        /// <summary>True when the method declares a registry-backed command
        /// result (<see cref="McpCommandToolResult"/> sync or Task). Drives the
        /// advertised outputSchema for the registry command tools.</summary>
        private static bool ReturnsCommandToolResult(MethodInfo method)
        {
            var returnType = method.ReturnType;
            if (returnType == typeof(McpCommandToolResult))
            {
                return true;
            }
            return returnType.IsGenericType
                && returnType.GetGenericTypeDefinition() == typeof(Task<>)
                && returnType.GetGenericArguments()[0] == typeof(McpCommandToolResult);
        }
    }
}
