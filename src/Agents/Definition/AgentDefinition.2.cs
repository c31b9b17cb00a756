using System.Globalization;
using TalroTix.Agents.Bus;
using TalroTix.LOT;
using TalroTix.Routes;

namespace TalroTix.Agents.Definition;

/// <summary>
/// An Agent's configuration in code form.
/// </summary>
/// <param name="Name">The Agent's name.</param>
/// <param name="LlmRoute">The name of the LLM Route the Agent uses.</param>
/// <param name="Description">What the Agent does.</param>
/// <param name="DefaultUser">The user messages run as when none says otherwise.</param>
/// <param name="SystemPrompt">The rules that always apply.</param>
/// <param name="Guardrails">The boundaries that always apply.</param>
/// <param name="Peers">The Agents this one may delegate work to.</param>
/// <param name="CollabMode">How a delegation runs; only "delegate" today.</param>
/// <param name="MaxChainDepth">How many Agents deep one unit of work may nest.</param>
/// <param name="MaxIterations">How many turns one task may take.</param>
/// <param name="MaxTokens">The most tokens one task may spend.</param>
/// <param name="TaskTimeout">The wall-clock limit on one task.</param>
/// <param name="MaxInFlight">How many tasks may run at once.</param>
/// <param name="Memory">How the Agent remembers: "individual" or "none".</param>
/// <param name="InteractionTopic">The topic interaction events publish to.</param>
/// <param name="HubVisible">Whether the Hub should show this Agent's own topic subtree.</param>
/// <param name="Mode">How the Agent runs; only "agent" today.</param>
/// <param name="ToolExecution">How tools are run; only "auto" today.</param>
/// <param name="ExternalAccess">Whether the Agent may reach outside the broker.</param>
/// <param name="Tools">What the Agent is granted, in order.</param>
public sealed record AgentDefinition(
    string Name,
    string LlmRoute,
    string Description,
    string DefaultUser,
    string? SystemPrompt,
    string? Guardrails,
    IReadOnlyList<string> Peers,
    string CollabMode,
    int MaxChainDepth,
    int MaxIterations,
    long MaxTokens,
    TimeSpan TaskTimeout,
    int MaxInFlight,
    string Memory,
    string? InteractionTopic,
    bool HubVisible,
    string Mode,
    string ToolExecution,
    bool ExternalAccess,
    IReadOnlyList<AgentToolGrant> Tools)
{
    /// <summary>
    /// How many tasks one Agent's queue may hold. Defaults to 64.
    /// </summary>
    public int QueueSize { get; init; } = 64;

    /// <summary>
    /// How long a submission may wait for a slot. Defaults to
    /// <see cref="AgentConcurrencyLimiter.DefaultQueueTimeout"/>.
    /// </summary>
    public TimeSpan QueueTimeout { get; init; } = AgentConcurrencyLimiter.DefaultQueueTimeout;

    /// <summary>
    /// The most tokens of conversation history the Agent carries. Defaults to 12 000.
    /// </summary>
    public int MaxHistoryTokens { get; init; } = 12_000;

    private const string QueueSizeClause = "QUEUE_SIZE";
    private const string MaxHistoryTokensClause = "MAX_HISTORY_TOKENS";
    private const string QueueTimeoutClause = "QUEUE_TIMEOUT";
    private const string LlmRouteClause = "LLM_ROUTE";
    private const string DescriptionClause = "DESCRIPTION";
    private const string DefaultUserClause = "DEFAULT_USER";
    private const string SystemPromptClause = "SYSTEM_PROMPT";
    private const string GuardrailsClause = "GUARDRAILS";
    private const string AgentsClause = "AGENTS";
    private const string CollabModeClause = "AGENT_COLLAB_MODE";
    private const string MaxChainDepthClause = "MAX_CHAIN_DEPTH";
    private const string MaxIterationsClause = "MAX_ITERATIONS";
    private const string MaxTokensClause = "MAX_TOKENS";
    private const string TaskTimeoutClause = "TASK_TIMEOUT";
    private const string MaxInFlightClause = "MAX_IN_FLIGHT";
    private const string MemoryClause = "MEMORY";
    private const string InteractionTopicClause = "INTERACTION_TOPIC";
    private const string HubVisibleClause = "HUB_VISIBLE";
    private const string AgentModeClause = "AGENT_MODE";
    private const string ToolExecutionModeClause = "TOOL_EXECUTION_MODE";
    private const string ExternalAccessClause = "EXTERNAL_ACCESS";

    // Settings of one ADD TOOL grant.
    private const string ToolNameSetting = "NAME";
    private const string TopicsSetting = "TOPICS";
    private const string TargetSetting = "TARGET";
    private const string LevelSetting = "LEVEL";

    /// <summary>
    /// Reads a <see cref="RouteProvider"/> as an Agent.
    /// </summary>
    /// <param name="route">The Route, which must be typed AGENT.</param>
    /// <returns>The Agent's configuration.</returns>
    /// <exception cref="ArgumentException">
    /// The Route has no AGENT config, one of its clauses is not carried over, is
    /// gated until its agent-flow slice, or is malformed.
    /// </exception>
    public static AgentDefinition FromRoute(RouteProvider route)
    {
        ArgumentNullException.ThrowIfNull(route);

        // Checked before the AGENT config is looked up, so a bad name is reported ahead of a
        // missing config.
        string name = route.Name ?? throw new ArgumentException("Agent has no name.");
        AgentNames.EnsureValidAgentName(name);

        // Only the first AGENT config is read; any later one is ignored.
        RouteConfig config = route.Configs.FirstOrDefault(c => c.ConfigType == "AGENT")
                             ?? throw new ArgumentException(
                                 $"Agent '{name}' has no AGENT config.");

        var settings = config.Settings;
        // Runs before any value is read, so a route with a retired or unknown clause fails on that
        // clause even when a required clause is also missing or a value is malformed.
        RejectUnsupportedClauses(name, settings);

        string llmRoute = GetRequired(settings, LlmRouteClause, name);
        string defaultUser = GetRequired(settings, DefaultUserClause, name);

        // A missing description defaults to "Agent <name>.", so Description is never null.
        string description = RouteHandler.GetResolvedSetting(settings, DescriptionClause,
            $"Agent {name}.")!;

        string? systemPrompt = RouteHandler.GetResolvedSetting(settings, SystemPromptClause);
        string? guardrails = RouteHandler.GetResolvedSetting(settings, GuardrailsClause);
        string? interactionTopic = RouteHandler.GetResolvedSetting(settings, InteractionTopicClause);

        IReadOnlyList<string> peers = ParsePeers(settings, name);
        string collabMode = ParseRestrictedValue(settings, CollabModeClause, "delegate", "delegate", "S4");
        string memory = ParseMemory(settings);
        string mode = ParseRestrictedValue(settings, AgentModeClause, "agent", "agent", "S1");
        string toolExecution = ParseRestrictedValue(settings, ToolExecutionModeClause, "auto", "auto", "S1");
        bool externalAccess = ParseGatedBool(settings, ExternalAccessClause,
            defaultValue: false, gatedValue: true, slice: "S7");
        bool hubVisible = ParseBool(settings, HubVisibleClause, defaultValue: false);

        int maxChainDepth = GetPositiveInt(settings, MaxChainDepthClause, 4);
        int maxIterations = GetPositiveInt(settings, MaxIterationsClause, 10);
        // Read as long, so token budgets above int.MaxValue are accepted.
        long maxTokens = GetPositiveLong(settings, MaxTokensClause, 50_000);
        int maxInFlight = GetPositiveInt(settings, MaxInFlightClause, 4);
        // The clause is in whole seconds; the default 600 is ten minutes.
        var taskTimeout = TimeSpan.FromSeconds(GetPositiveInt(settings,
            TaskTimeoutClause, 600));

        // Grants keep the order of their TOOL configs. Two grants for the same tool are both kept,
        // not merged.
        var tools = route.Configs
            .Where(c => c.ConfigType == "TOOL")
            .Select(c => ParseToolGrant(name, c.Settings))
            .ToList();

        // QueueSize, QueueTimeout and MaxHistoryTokens accept 0, unlike the limits above, which
        // must be at least 1.
        return new AgentDefinition(name, llmRoute, description, defaultUser, systemPrompt,
            guardrails, peers, collabMode, maxChainDepth, maxIterations, maxTokens,
            taskTimeout, maxInFlight, memory, interactionTopic, hubVisible, mode,
            toolExecution, externalAccess, tools)
        {
            QueueSize = GetNonNegativeInt(settings, QueueSizeClause, 64),
            QueueTimeout = TimeSpan.FromSeconds(GetNonNegativeInt(settings,
                QueueTimeoutClause, (int)AgentConcurrencyLimiter.DefaultQueueTimeout.TotalSeconds)),
            MaxHistoryTokens = GetNonNegativeInt(settings, MaxHistoryTokensClause, 12_000)
        };
    }

    // Every recognized clause, for the rejection message. Add new clauses
    // here and to FromRoute together.
    private static readonly IReadOnlyList<string> AcceptedClauses =
    [
        LlmRouteClause, DescriptionClause, DefaultUserClause, SystemPromptClause,
        GuardrailsClause,

        AgentsClause, CollabModeClause, MaxChainDepthClause, MaxIterationsClause,
        MaxTokensClause, TaskTimeoutClause, MaxInFlightClause, MemoryClause,
        InteractionTopicClause, HubVisibleClause, AgentModeClause,
        ToolExecutionModeClause, ExternalAccessClause,

        QueueSizeClause, QueueTimeoutClause, MaxHistoryTokensClause
    ];

    /// <summary>
    /// Lookups ignore case, so "llm_route" is accepted as LLM_ROUTE; AcceptedClauses keeps the
    /// upper-case spelling for the message.
    /// </summary>
    private static readonly HashSet<string> AcceptedClauseSet =
        new(AcceptedClauses, StringComparer.OrdinalIgnoreCase);

    // The line-driven grammar's old names. Recognized only to name their typed
    // replacement in the error; they are not carried over.
    private static readonly IReadOnlyDictionary<string, string> LegacyClauses =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["INTERACTION_MODE"] = "ADD TOOL / USES LLM ROUTE",
            ["ENABLED_COMMANDS"] = "ADD TOOL / USES LLM ROUTE",
            ["ACTIONS"] = "ADD TOOL / USES LLM ROUTE",
            ["MCP_ROUTES"] = "ADD TOOL / USES LLM ROUTE",
            ["BROKER_TOOLS"] = "ADD TOOL / USES LLM ROUTE",
            ["TOOLS"] = "ADD TOOL / USES LLM ROUTE",
            ["PROVIDER"] = "ADD TOOL / USES LLM ROUTE",
            ["MODEL"] = "ADD TOOL / USES LLM ROUTE"
        };

    // Clauses that no Agent contract has yet, gated to the S-slice that owns them,
    // so the error can say where the feature arrives.
    private static readonly IReadOnlyDictionary<string, string> AlwaysGatedClauses =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SKILLS"] = "S2",
            ["LONG_TERM_MEMORY"] = "S3",
            ["OUTPUT_MODEL"] = "S8",
            ["EXTERNAL_WRITES"] = "S7"
        };

    /// <summary>
    /// The order here is the order listed in the create_lot TARGET error message.
    /// </summary>
    private static readonly IReadOnlyList<string> CreateLotTargetKinds =
        ["action", "model", "route", "rule", "panel", "skill", "agent"];

    // Legacy and gated clauses are named with their replacement or slice; any
    // other unknown clause lists the accepted ones.
    private static void RejectUnsupportedClauses(string agentName,
        Dictionary<string, string> settings)
    {
        foreach (string clause in settings.Keys)
        {
            // Legacy names are tested before gated and unknown ones, so a retired clause always
            // gets the message naming its replacement. When several bad clauses are present, the
            // one reported depends on the settings' key order.
            if (LegacyClauses.TryGetValue(clause, out string? replacement))
                throw new ArgumentException(
                    $"Agent '{agentName}': {clause} is not carried over; use {replacement}.");

            if (AlwaysGatedClauses.TryGetValue(clause, out string? slice))
                throw new ArgumentException(
                    $"Agent '{agentName}': {clause} is not available yet (PB-70 slice {slice}).");

            if (!AcceptedClauseSet.Contains(clause))
                throw new ArgumentException(
                    $"Agent '{agentName}': unknown clause '{clause}'. Accepted clauses: " +
                    $"{string.Join(", ", AcceptedClauses)}.");
        }
    }

    private static string GetRequired(Dictionary<string, string> settings, string clause,
        string agentName)
    {
        string? value = RouteHandler.GetResolvedSetting(settings, clause);
        // A blank value counts as missing, so a required clause set to spaces is rejected.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"Agent '{agentName}': {clause} is required.");

        return value;
    }

    // Comma-separated Agent names. An invalid name is rejected when the grant is
    // declared; duplicates collapse to one entry and the Agent's own name is dropped.
    private static IReadOnlyList<string> ParsePeers(Dictionary<string, string> settings,
        string agentName)
    {
        string? raw = RouteHandler.GetResolvedSetting(settings, AgentsClause);
        if (string.IsNullOrWhiteSpace(raw))
            return [];

        var peers = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (string entry in SplitList(raw))
        {
            // Validity is checked before the self-name and duplicate filters, so an invalid entry
            // fails even when it repeats.
            if (!AgentNames.IsValidAgentName(entry))
                throw new ArgumentException(
                    $"Agent '{agentName}': {AgentsClause} names '{entry}', which is not a " +
                    "valid agent name.");

            // Ordinal comparison: a peer that differs from the Agent's own name only in case is
            // kept as a separate entry.
            if (string.Equals(entry, agentName, StringComparison.Ordinal))
                continue;          // A peer of oneself is always the same Agent.

            // The first occurrence wins, so peers keep the order they were declared in.
            if (seen.Add(entry))
                peers.Add(entry);
        }

        return peers;
    }

    // A clause whose only accepted value is fixed today. Any other value is gated
    // and named with the slice that owns it, not rejected as malformed.
    private static string ParseRestrictedValue(Dictionary<string, string> settings,
        string clause, string defaultValue, string s0Value, string slice)
    {
        string value = RouteHandler.GetResolvedSetting(settings, clause, defaultValue)!;

        // The stored value is always the fixed spelling, not the caller's: "DELEGATE" passes the
        // case-insensitive check and comes back as "delegate", so later code can compare
        // ordinally.
        if (!string.Equals(value, s0Value, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                $"{clause} is not available yet (PB-70 slice {slice}).");

        return s0Value;
    }

    private static string ParseMemory(Dictionary<string, string> settings)
    {
        // Only "individual" and "none" are accepted; other modes arrive with S3.
        string value = RouteHandler.GetResolvedSetting(settings, MemoryClause, "individual")!;

        if (string.Equals(value, "individual", StringComparison.OrdinalIgnoreCase))
            return "individual";

        if (string.Equals(value, "none", StringComparison.OrdinalIgnoreCase))
            return "none";

        throw new ArgumentException("MEMORY is not available yet (PB-70 slice S3).");
    }

    private static bool ParseGatedBool(Dictionary<string, string> settings, string clause,
        bool defaultValue, bool gatedValue, string slice)
    {
        string value = RouteHandler.GetResolvedSetting(settings, clause,
            defaultValue ? "true" : "false")!;

        // bool.TryParse ignores case and surrounding whitespace, so "TRUE" is accepted; "1" and
        // "yes" are not.
        if (!bool.TryParse(value, out bool result))
            throw new ArgumentException(
                $"{clause} must be \"true\" or \"false\", got \"{value}\".");

        // With gatedValue true, the only value that gets through is false, so ExternalAccess is
        // always false today. A malformed value is reported as malformed, not as gated.
        if (result == gatedValue)
            throw new ArgumentException($"{clause} is not available yet (PB-70 slice {slice}).");

        return result;
    }

    private static bool ParseBool(Dictionary<string, string> settings, string clause,
        bool defaultValue)
    {
        string value = RouteHandler.GetResolvedSetting(settings, clause,
            defaultValue ? "true" : "false")!;

        if (!bool.TryParse(value, out bool result))
            throw new ArgumentException(
                $"{clause} must be \"true\" or \"false\", got \"{value}\".");

        return result;
    }

    // Zero is a valid value here.
    private static int GetNonNegativeInt(Dictionary<string, string> settings, string clause,
        int defaultValue)
    {
        string? value = RouteHandler.GetResolvedSetting(settings, clause);
        // Only a missing setting takes the default. A present but empty or blank value still goes
        // to TryParse and fails.
        if (value == null)
            return defaultValue;

        // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " +5 " reads
        // as 5. A value beyond int range fails TryParse and is reported like any malformed number.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)
            || result < 0)
            throw new ArgumentException(
                $"{clause} must be a whole number of 0 or more, got \"{value}\".");

        return result;
    }

    private static int GetPositiveInt(Dictionary<string, string> settings, string clause,
        int defaultValue)
    {
        string? value = RouteHandler.GetResolvedSetting(settings, clause);
        if (value == null)
            return defaultValue;

        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)
            || result <= 0)
            throw new ArgumentException(
                $"{clause} must be a positive whole number, got \"{value}\".");

        return result;
    }

    private static long GetPositiveLong(Dictionary<string, string> settings, string clause,
        long defaultValue)
    {
        string? value = RouteHandler.GetResolvedSetting(settings, clause);
        if (value == null)
            return defaultValue;

        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long result)
            || result <= 0)
            throw new ArgumentException(
                $"{clause} must be a positive whole number, got \"{value}\".");

        return result;
    }

    private static AgentToolGrant ParseToolGrant(string agentName,
        Dictionary<string, string> settings)
    {
        string? nameSetting = RouteHandler.GetResolvedSetting(settings, ToolNameSetting);
        if (string.IsNullOrWhiteSpace(nameSetting))
            throw new ArgumentException($"Agent '{agentName}': ADD TOOL is missing its name.");

        if (!AgentToolGrant.Vocabulary.Contains(nameSetting))
            throw new ArgumentException(
                $"Agent '{agentName}': ADD TOOL \"{nameSetting}\" is not a known tool. " +
                $"Accepted tools: {string.Join(", ", AgentToolGrant.Vocabulary)}.");

        // run_lot_once goes over the Hub's run-once path, which is still open, so
        // the grant is refused for now.
        if (nameSetting == "run_lot_once")
            throw new ArgumentException(
                $"Agent '{agentName}': ADD TOOL \"run_lot_once\" is not available yet — it runs " +
                "over the run-once path the Hub uses, which is still open (spec §15.2).");

        bool isMqttTool = nameSetting is "read_mqtt" or "write_mqtt";
        // Topics, then targets, then level are validated in this order, so a grant with several
        // faults reports the first of these.
        IReadOnlyList<string> topics = ParseTopics(agentName, nameSetting, settings, isMqttTool);
        IReadOnlyList<string> targets = ParseTargets(agentName, nameSetting, settings,
            requiredTargetTool: nameSetting is "execute_routes"
                                 or "execute_actions" or "create_lot",
            isMqttTool);
        AgentToolLevel level = ParseLevel(agentName, nameSetting, settings);

        // create_lot with a skill or agent target may never declare LEVEL "write":
        // authoring a skill or agent always defaults to confirm.
        if (nameSetting == "create_lot" && level == AgentToolLevel.Write)
        {
            foreach (string target in targets)
            {
                if (string.Equals(target, "skill", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(target, "agent", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException(
                        $"Agent '{agentName}': ADD TOOL \"create_lot\" WITH TARGET \"{target}\" " +
                        "cannot be LEVEL \"write\" — authoring a skill or agent always " +
                        "defaults to confirm (spec §11).");
            }
        }

        // Every write_confirm grant is refused, and that includes a write tool with no LEVEL,
        // since ParseLevel defaults it to write_confirm. So a write tool is accepted only with
        // LEVEL "write".
        if (level == AgentToolLevel.WriteConfirm)
            throw new ArgumentException(
                ConfirmedWriteUnavailable(agentName, nameSetting, targets));

        return new AgentToolGrant(nameSetting, topics, targets, level);
    }

    // Message for a write_confirm grant, which cannot run until confirmed writes
    // are available. A create_lot target of skill or agent always needs
    // confirmation, so its message says to remove that target.
    private static string ConfirmedWriteUnavailable(string agentName, string tool,
        IReadOnlyList<string> targets)
    {
        // Only create_lot gets the remove-the-target message, and the first skill or agent target
        // decides it; every other tool gets the generic message.
        foreach (string target in targets)
        {
            if (tool == "create_lot"
                && (string.Equals(target, "skill", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(target, "agent", StringComparison.OrdinalIgnoreCase)))
                return $"Agent '{agentName}': ADD TOOL \"create_lot\" WITH TARGET \"{target}\" " +
                       "always needs confirmation, and confirmed writes are not available yet — " +
                       "remove that target.";
        }

        return $"Agent '{agentName}': ADD TOOL \"{tool}\" needs WITH LEVEL \"write\". Confirmed " +
               "writes (LEVEL \"write_confirm\", the default for a write tool) are not available " +
               "yet, so the grant could never run.";
    }

    // TOPICS is required for the two MQTT tools and meaningless on the rest,
    // rejected there so a grant never carries a filter it does not use.
    private static IReadOnlyList<string> ParseTopics(string agentName, string tool,
        Dictionary<string, string> settings, bool isMqttTool)
    {
        string? raw = RouteHandler.GetResolvedSetting(settings, TopicsSetting);

        // Any non-blank TOPICS on a non-MQTT tool is an error, even when it would split into no
        // entries.
        if (!isMqttTool)
        {
            if (!string.IsNullOrWhiteSpace(raw))
                throw new ArgumentException(
                    $"Agent '{agentName}': ADD TOOL \"{tool}\" does not accept WITH TOPICS.");
            return [];
        }

        if (string.IsNullOrWhiteSpace(raw))
            throw new ArgumentException(
                $"Agent '{agentName}': ADD TOOL \"{tool}\" requires WITH TOPICS.");

        IReadOnlyList<string> topics = SplitList(raw);
        foreach (string topic in topics)
        {
            if (!Agents.ToolSurface.AgentTopicScope.IsValidFilter(topic))
                throw new ArgumentException(
                    $"Agent '{agentName}': ADD TOOL \"{tool}\" WITH TOPICS \"{topic}\" is not a " +
                    "valid MQTT topic filter — '+' and '#' must fill a whole level, and '#' " +
                    "must be the last one.");
        }

        return topics;
    }

    // TARGET is required for the three tools that name something to act on, and
    // meaningless on the two MQTT tools (whose TOPICS already names the surface).
    private static IReadOnlyList<string> ParseTargets(string agentName, string tool,
        Dictionary<string, string> settings, bool requiredTargetTool, bool isMqttTool)
    {
        string? raw = RouteHandler.GetResolvedSetting(settings, TargetSetting);

        if (isMqttTool)
        {
            if (!string.IsNullOrWhiteSpace(raw))
                throw new ArgumentException(
                    $"Agent '{agentName}': ADD TOOL \"{tool}\" does not accept WITH TARGET.");
            return [];
        }

        // A blank TARGET is treated as absent; for the three required-target tools that is an
        // error.
        if (string.IsNullOrWhiteSpace(raw))
        {
            if (requiredTargetTool)
                throw new ArgumentException(
                    $"Agent '{agentName}': ADD TOOL \"{tool}\" requires WITH TARGET.");
            return [];
        }

        IReadOnlyList<string> targets = SplitList(raw);

        // create_lot names what to author, which must be one of the known kinds.
        if (tool == "create_lot")
        {
            foreach (string target in targets)
            {
                // Kinds are matched ignoring case, but the targets keep their original spelling.
                // That is why the skill/agent checks in ParseToolGrant also ignore case.
                if (!CreateLotTargetKinds.Contains(target, StringComparer.OrdinalIgnoreCase))
                    throw new ArgumentException(
                        $"Agent '{agentName}': ADD TOOL \"create_lot\" WITH TARGET \"{target}\" " +
                        $"must be one of {string.Join(", ", CreateLotTargetKinds)}.");
            }
        }

        return targets;
    }

    // A read tool takes no LEVEL at all; a write tool defaults to write_confirm.
    private static AgentToolLevel ParseLevel(string agentName, string tool,
        Dictionary<string, string> settings)
    {
        string? raw = RouteHandler.GetResolvedSetting(settings, LevelSetting);

        // Read tools are fixed at Read and cannot be raised by a LEVEL setting.
        if (!AgentToolGrant.IsWriteTool(tool))
        {
            if (!string.IsNullOrWhiteSpace(raw))
                throw new ArgumentException(
                    $"Agent '{agentName}': ADD TOOL \"{tool}\" is read-only and does not " +
                    "accept WITH LEVEL.");
            return AgentToolLevel.Read;
        }

        if (string.IsNullOrWhiteSpace(raw))
            return AgentToolLevel.WriteConfirm;

        if (string.Equals(raw, "write", StringComparison.OrdinalIgnoreCase))
            return AgentToolLevel.Write;

        if (string.Equals(raw, "write_confirm", StringComparison.OrdinalIgnoreCase))
            return AgentToolLevel.WriteConfirm;

        throw new ArgumentException(
            $"Agent '{agentName}': ADD TOOL \"{tool}\" WITH LEVEL must be \"write\" or " +
            $"\"write_confirm\", got \"{raw}\".");
    }

    /// <summary>
    /// Entries are trimmed and empty ones dropped: "a, ,b," yields ["a", "b"]. A value of only
    /// commas yields an empty list.
    /// </summary>
    private static IReadOnlyList<string> SplitList(string raw) =>
        raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
