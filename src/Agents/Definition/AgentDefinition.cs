using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using TalroTix.Agents.Bus;
using TalroTix.LOT;
using TalroTix.Routes;

namespace TalroTix.Agents.Definition;

/// <summary>
/// A Lot Agent's static definition: its identity, persona, LLM route, grants and
/// limits, parsed once at definition load from the AGENT and TOOL Configs that its LOT Route's
/// "CREATE Agent &lt;name&gt;" statement produced.
/// </summary>
// Equality is by value (spec §15.5) so a hot-reload can tell "the definition changed" (replace
// the running agent) from "the same definition, reloaded" (leave it alone). The Equals below
// covers every field, the queue and history settings included, and compares the Peers, Tools
// (with each grant's Topics and Targets) and Skills lists element by element.
public sealed record AgentDefinition(
    /// <summary>The agent's name — its FQN, `agent/&lt;Name&gt;`.</summary>
    string Name,
    /// <summary>The LLM route the agent reasons over.</summary>
    string LlmRoute,
    /// <summary>DESCRIPTION — the one-liner the roster mirror carries.</summary>
    string Description,
    /// <summary>DEFAULT_USER — the interaction-history attribution when neither the message nor REPLY TO names one.</summary>
    string DefaultUser,
    /// <summary>SYSTEM_PROMPT.</summary>
    string? SystemPrompt,
    /// <summary>GUARDRAILS — operator policy, prepended to the persona at conversation assembly (spec §15.4.1).</summary>
    string? Guardrails,
    /// <summary>AGENTS — the agents this one may name at an agent.send gate; validated as agent names, never required to exist.</summary>
    IReadOnlyList<string> Peers,
    /// <summary>AGENT_COLLAB_MODE — the collaboration pattern the permit grants: "delegate", "orchestrate" or "handoff".</summary>
    string CollabMode,
    /// <summary>MAX_CHAIN_DEPTH — how deep a chain of agent calls may go before the Executor fails it.</summary>
    int MaxChainDepth,
    /// <summary>MAX_ITERATIONS — reasoning-loop rounds for one run.</summary>
    int MaxIterations,
    /// <summary>MAX_TOKENS — the token budget for one run's reasoning.</summary>
    long MaxTokens,
    /// <summary>TASK_TIMEOUT.</summary>
    System.TimeSpan TaskTimeout,
    /// <summary>MAX_IN_FLIGHT.</summary>
    int MaxInFlight,
    /// <summary>MEMORY — "individual", "none" or "shared:&lt;store&gt;".</summary>
    string Memory,
    /// <summary>INTERACTION_TOPIC — the MQTT topic conversations mirror to/from; null when unset.</summary>
    string? InteractionTopic,
    /// <summary>HUB_VISIBLE — whether the static roster mirror creates/updates this agent's row.</summary>
    bool HubVisible,
    /// <summary>AGENT_MODE — "agent" or "insight".</summary>
    string Mode,
    /// <summary>TOOL_EXECUTION_MODE — "auto" or "confirm" default for write_confirm tools.</summary>
    string ToolExecution,
    /// <summary>EXTERNAL_ACCESS — only false is accepted until slice S7.</summary>
    bool ExternalAccess,
    /// <summary>Tool grants authored on the agent.</summary>
    IReadOnlyList<AgentToolGrant> Tools)
{
   public bool Equals(AgentDefinition? other) =>
      other is not null
      && string.Equals(Name, other.Name, StringComparison.Ordinal)
      && string.Equals(LlmRoute, other.LlmRoute, StringComparison.Ordinal)
      && string.Equals(Description, other.Description, StringComparison.Ordinal)
      && string.Equals(DefaultUser, other.DefaultUser, StringComparison.Ordinal)
      && string.Equals(SystemPrompt, other.SystemPrompt, StringComparison.Ordinal)
      && string.Equals(Guardrails, other.Guardrails, StringComparison.Ordinal)
      && SameList(Peers, other.Peers)
      && string.Equals(CollabMode, other.CollabMode, StringComparison.Ordinal)
      && MaxChainDepth == other.MaxChainDepth
      && MaxIterations == other.MaxIterations
      && MaxTokens == other.MaxTokens
      && TaskTimeout == other.TaskTimeout
      && MaxInFlight == other.MaxInFlight
      && string.Equals(Memory, other.Memory, StringComparison.Ordinal)
      && string.Equals(InteractionTopic, other.InteractionTopic, StringComparison.Ordinal)
      && HubVisible == other.HubVisible
      && string.Equals(Mode, other.Mode, StringComparison.Ordinal)
      && string.Equals(ToolExecution, other.ToolExecution, StringComparison.Ordinal)
      && ExternalAccess == other.ExternalAccess
      && Tools.Count == other.Tools.Count && Tools.Zip(other.Tools).All(pair => SameGrant(pair.First, pair.Second))
      && QueueSize == other.QueueSize
      && QueueTimeout == other.QueueTimeout
      && MaxHistoryTokens == other.MaxHistoryTokens
      && SameList(Skills, other.Skills)
      && string.Equals(LongTermMemory, other.LongTermMemory, StringComparison.Ordinal)
      && string.Equals(OutputModel, other.OutputModel, StringComparison.Ordinal);

   public override int GetHashCode() =>
      HashCode.Combine(Name, LlmRoute, Description, DefaultUser, CollabMode, Memory, Mode, ToolExecution);

   private static bool SameList<T>(IReadOnlyList<T>? a, IReadOnlyList<T>? b) =>
      ReferenceEquals(a, b) || (a is not null && b is not null && a.SequenceEqual(b));

   // A grant record compares its Topics and Targets lists by reference, so they are compared here by content.
   private static bool SameGrant(AgentToolGrant a, AgentToolGrant b) =>
      a with { Topics = b.Topics, Targets = b.Targets } == b && SameList(a.Topics, b.Topics) && SameList(a.Targets, b.Targets);

   /// <summary>
   /// Recomputed on every read from Tools, Mode and ToolExecution, so the stored Tools list always
   /// keeps the grants as authored.
   /// </summary>
   public IReadOnlyList<AgentToolGrant> EffectiveTools => EffectiveGrants(Tools, Mode, ToolExecution);

   /// <summary>
   /// The grants as the mode allows them: insight mode drops every write grant, confirm mode turns
   /// each write grant into write_confirm. The parsed grant list itself is left unchanged.
   /// </summary>
   internal static IReadOnlyList<AgentToolGrant> EffectiveGrants(
      IReadOnlyList<AgentToolGrant> grants, string? mode, string? toolExecution)
   {
      // Ordinal comparison is enough because FromRoute stores the canonical lower-case spelling
      // that ParseChoice returns.
      var insight = string.Equals(mode, ModeInsight, StringComparison.Ordinal);
      var confirm = string.Equals(toolExecution, ToolExecutionConfirm, StringComparison.Ordinal);
      // With neither restriction active, the parsed list itself is returned, so no copy is made in
      // the common case.
      if (!insight && !confirm)
      {
         return grants;
      }
      var effective = new List<AgentToolGrant>(grants.Count);
      foreach (var grant in grants)
      {
         if (!AgentToolGrant.IsWriteGrant(grant))
         {
            effective.Add(grant);
            continue;
         }
         // Insight mode drops the write grant outright rather than lowering it, so an insight
         // agent keeps only its read grants, whatever TOOL_EXECUTION_MODE says.
         if (insight)
         {
            continue;
         }
         // Confirm mode upgrades only plain write; a grant already at write_confirm passes through
         // as the same instance. For example, a write grant for create_lot becomes write_confirm
         // and a read grant stays read.
         effective.Add(grant.Level == AgentToolLevel.Write ? grant with { Level = AgentToolLevel.WriteConfirm } : grant);
      }
      return effective;
   }

   /// <summary>QUEUE_SIZE — pending runs beyond MAX_IN_FLIGHT before admission refuses (spec §15.3).</summary>
   public int QueueSize { get; init; } = 64;

   /// <summary>QUEUE_TIMEOUT — how long a run may wait in the pending queue before it fails.</summary>
   public System.TimeSpan QueueTimeout { get; init; } = AgentConcurrencyLimiter.DefaultQueueTimeout;

   /// <summary>MAX_HISTORY_TOKENS — the interaction-history token window the assembly selects under.</summary>
   public int MaxHistoryTokens { get; init; } = 12000;

   /// <summary>SKILLS — the reusable routines this agent may invoke.
   /// Validated as skill names at definition load; it does not require the routines to exist yet.</summary>
   public IReadOnlyList<string> Skills { get; init; } = System.Array.Empty<string>();

   /// <summary>LONG_TERM_MEMORY — where durable distilled context lives: null (absent), "individual" or "shared:&lt;store&gt;".</summary>
   public string? LongTermMemory { get; init; }

   /// <summary>
   /// OUTPUT_MODEL — an optional per-agent model name; null when unset.
   /// </summary>
   public string? OutputModel { get; init; }

   /// <summary>The "shared:" store named by MEMORY, or null when the agent keeps its own recollection.</summary>
   public string? SharedMemoryStore => SharedStoreOf(Memory);

   /// <summary>The store name in a MEMORY/LONG_TERM_MEMORY value of the form "shared:&lt;store&gt;", else null.</summary>
   public static string? SharedStoreOf(string? value) =>
      value is not null && value.StartsWith(SharedMemoryPrefix, StringComparison.Ordinal)
         ? value[SharedMemoryPrefix.Length..]
         : null;

   /// <summary>AGENT_MODE value: reasoning agent (default).</summary>
   public const string ModeAgent = "agent";
   /// <summary>AGENT_MODE value: read-only insight mode.</summary>
   public const string ModeInsight = "insight";

   public const string ToolExecutionAuto = "auto";
   public const string ToolExecutionConfirm = "confirm";

   /// <summary>AGENT_COLLAB_MODE value: the caller blocks and receives the peer agent's result.</summary>
   public const string CollabDelegate = "delegate";

   /// <summary>AGENT_COLLAB_MODE value: published to the peer agent's INTERACTION_TOPIC (spec §15.4.2).</summary>
   public const string CollabOrchestrate = "orchestrate";

   /// <summary>AGENT_COLLAB_MODE value: ends the run and adopts the peer as author of the conversation's next message (spec §15.4.3).</summary>
   public const string CollabHandoff = "handoff";

   /// <summary>MEMORY value: this agent's own recollection.</summary>
   public const string MemoryIndividual = "individual";

   /// <summary>MEMORY value: no recollection.</summary>
   public const string MemoryNone = "none";

   /// <summary>Prefix of a shared memory value: "shared:&lt;store&gt;".</summary>
   public const string SharedMemoryPrefix = "shared:";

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
   private const string SkillsClause = "SKILLS";
   private const string LongTermMemoryClause = "LONG_TERM_MEMORY";
   private const string OutputModelClause = "OUTPUT_MODEL";

   // The clauses an AGENT config may carry; any other key is refused at definition load.
   private static readonly IReadOnlyList<string> AcceptedClauses =
   [
      LlmRouteClause, DescriptionClause, DefaultUserClause, SystemPromptClause, GuardrailsClause,
      AgentsClause, CollabModeClause, MaxChainDepthClause, MaxIterationsClause, MaxTokensClause,
      TaskTimeoutClause, MaxInFlightClause, MemoryClause, InteractionTopicClause, HubVisibleClause,
      AgentModeClause, ToolExecutionModeClause, ExternalAccessClause, QueueSizeClause, QueueTimeoutClause,
      MaxHistoryTokensClause, SkillsClause, LongTermMemoryClause, OutputModelClause,
      McpRoutesClause,
   ];
   private static readonly HashSet<string> AcceptedClauseSet =
      new(AcceptedClauses, StringComparer.OrdinalIgnoreCase);

   // Clauses of the first configuration format. Each is refused with a pointer
   // to the tool-grant model (ADD TOOL / USES LLM ROUTE) that replaced it, so a definition written
   // against the old format cannot silently drop a grant.
   private static readonly IReadOnlyDictionary<string, string> LegacyClauses =
      new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
      {
         ["INTERACTION_MODE"] = "ADD TOOL / USES LLM ROUTE",
         ["ENABLED_COMMANDS"] = "ADD TOOL / USES LLM ROUTE",
         ["ACTIONS"] = "ADD TOOL / USES LLM ROUTE",
         ["BROKER_TOOLS"] = "ADD TOOL / USES LLM ROUTE",
         ["TOOLS"] = "ADD TOOL / USES LLM ROUTE",
         ["PROVIDER"] = "ADD TOOL / USES LLM ROUTE",
         ["MODEL"] = "ADD TOOL / USES LLM ROUTE",
      };

   /// <summary>
   /// Grant words that aren't open yet: a definition naming one is refused at definition load
   /// rather than silently fixed. The value is the slice that opens the word.
   /// </summary>
   private static readonly IReadOnlyDictionary<string, string> AlwaysGatedClauses =
      new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
      {
         ["EXTERNAL_WRITES"] = "S7",
      };

   /// <summary>
   /// The tool part of an MCP grant target that stands for every tool of the connection.
   /// </summary>
   internal const string McpWildcard = "*";

   /// <summary>
   /// The target kinds a <c>create_lot</c> tool grant may name in WITH TARGET.
   /// </summary>
   private static readonly IReadOnlyList<string> CreateLotTargetKinds =
   [
      "action", "model", "route", "rule", "panel", "skill", "agent",
   ];

   /// <summary>
   /// MCP_ROUTES — the route-wide MCP grant clause, accepted as a migration spelling only.
   /// </summary>
   internal const string McpRoutesClause = "MCP_ROUTES";

   /// <summary>The one level a route-wide MCP grant could carry before per-grant CALL levels.</summary>
   internal const AgentToolLevel LegacyMcpRoutesLevel = AgentToolLevel.WriteConfirm;
   private const string ToolNameSetting = "NAME";
   private const string TopicsSetting = "TOPICS";
   private const string TargetSetting = "TARGET";
   private const string LevelSetting = "LEVEL";

   /// <summary>
   /// Builds the definition of the agent `route` materialises.
   /// </summary>
   /// <remarks>
   /// The clauses come from the route's one AGENT Config; absent clauses leave their defaults, and
   /// retired, gated or unknown clauses raise ArgumentException rather than being ignored silently.
   /// Tool grants come from the route's TOOL Configs, one per ADD TOOL. MCP_ROUTES is accepted only
   /// as a migration spelling and yields one MCP grant at write_confirm.
   /// </remarks>
   public static AgentDefinition FromRoute(RouteProvider route)
   {
      ArgumentNullException.ThrowIfNull(route);
      var name = route.Name ?? throw new ArgumentException("Agent has no name.");
      AgentNames.EnsureValidAgentName(name);

      // Only the first AGENT config is read; any further AGENT config on the route is not
      // consulted.
      var config = route.Configs.FirstOrDefault(c => c.ConfigType is "AGENT")
         ?? throw new ArgumentException($"Agent '{name}' has no AGENT config.");
      var settings = config.Settings;
      // Key checks run before any value is read, so a retired or gated clause is reported even
      // when a required clause is missing too.
      RejectUnsupportedClauses(name, settings);

      // Every value is read through RouteHandler.GetResolvedSetting, so it reaches the definition
      // resolved.
      var llmRoute = GetRequired(settings, LlmRouteClause, name);
      var defaultUser = GetRequired(settings, DefaultUserClause, name);
      // The null-forgiving operator relies on the supplied default being returned when DESCRIPTION
      // is unset.
      var description = RouteHandler.GetResolvedSetting(settings, DescriptionClause, $"Agent {name}.")!;
      var systemPrompt = RouteHandler.GetResolvedSetting(settings, SystemPromptClause);
      var guardrails = RouteHandler.GetResolvedSetting(settings, GuardrailsClause);
      var interactionTopic = RouteHandler.GetResolvedSetting(settings, InteractionTopicClause);
      var peers = ParsePeers(settings, name);
      var collabMode = ParseChoice(settings, CollabModeClause, CollabDelegate,
         CollabDelegate, CollabOrchestrate, CollabHandoff);
      var memory = ParseMemory(name, settings);
      var longTermMemory = ParseLongTermMemory(name, settings);
      var mode = ParseChoice(settings, AgentModeClause, ModeAgent, ModeAgent, ModeInsight);
      var toolExecution = ParseChoice(settings, ToolExecutionModeClause, ToolExecutionAuto,
         ToolExecutionAuto, ToolExecutionConfirm);
      var skills = ParseSkills(name, settings);
      var outputModel = RouteHandler.GetResolvedSetting(settings, OutputModelClause);
      // Only a plain name of up to 128 letters, digits, '-' or '_' is accepted, so "gpt 4" or
      // "a/b" is refused at load.
      if (outputModel is not null && !IsPlainName(outputModel))
      {
         throw new ArgumentException(
            $"Agent '{name}': {OutputModelClause} \"{outputModel}\" is not a model name.");
      }
      // Only false is accepted: true throws as not available yet, and a non-boolean throws as
      // malformed.
      var externalAccess = ParseGatedBool(settings, ExternalAccessClause, false, true, "S7");
      var hubVisible = ParseBool(settings, HubVisibleClause, false);
      var maxChainDepth = GetPositiveInt(settings, MaxChainDepthClause, 4);
      var maxIterations = GetPositiveInt(settings, MaxIterationsClause, 10);
      var maxTokens = GetPositiveLong(settings, MaxTokensClause, 50000L);
      var maxInFlight = GetPositiveInt(settings, MaxInFlightClause, 4);
      // TASK_TIMEOUT is in whole seconds; the default 600 gives ten minutes.
      var taskTimeout = TimeSpan.FromSeconds(GetPositiveInt(settings, TaskTimeoutClause, 600));
      // Each TOOL config becomes one grant, in config order; a single bad grant refuses the whole
      // definition.
      var tools = route.Configs
         .Where(c => c.ConfigType is "TOOL")
         .Select(c => ParseToolGrant(name, c.Settings))
         .ToList();
      // The MCP_ROUTES grant, when present, is appended after every ADD TOOL grant, so it sits
      // last in Tools.
      tools.AddRange(ParseLegacyMcpRoutes(name, settings));

      return new AgentDefinition(name, llmRoute, description, defaultUser,
            systemPrompt, guardrails, peers, collabMode, maxChainDepth, maxIterations, maxTokens,
            taskTimeout, maxInFlight, memory, interactionTopic, hubVisible, mode, toolExecution,
            externalAccess, tools)
         {
            // Queue depth, timeout and history
            // window are read here.
            QueueSize = GetNonNegativeInt(settings, QueueSizeClause, 64),
            QueueTimeout = TimeSpan.FromSeconds(GetNonNegativeInt(
               settings, QueueTimeoutClause, (int)AgentConcurrencyLimiter.DefaultQueueTimeout.TotalSeconds)),
            MaxHistoryTokens = GetNonNegativeInt(settings, MaxHistoryTokensClause, 12000),
            Skills = skills,
            LongTermMemory = longTermMemory,
            OutputModel = string.IsNullOrWhiteSpace(outputModel) ? null : outputModel,
         };
   }

   /// <summary>Refuses a clause this definition can't meaningfully accept (deployment rejection).</summary>
   private static void RejectUnsupportedClauses(string agentName, Dictionary<string, string> settings)
   {
      foreach (var key in settings.Keys)
      {
         // Retired keys are matched first so they get a pointer to the replacement rather than the
         // generic "unknown clause" message.
         if (LegacyClauses.TryGetValue(key, out var newName))
         {
            throw new ArgumentException(
               $"Agent '{agentName}': {key} is not carried over; use {newName}.");
         }

         // The gated check must precede the accepted-set check: a gated key is never in the
         // accepted set and would otherwise be reported as unknown.
         if (AlwaysGatedClauses.TryGetValue(key, out var slice))
         {
            // The definition is refused at definition load rather than silently given the grant.
            throw new ArgumentException(
               $"Agent '{agentName}': {key} is not available yet (PB-70 slice {slice}).");
         }

         // The lookup ignores case, so "llm_route" and "LLM_ROUTE" are both accepted; the message
         // lists the canonical spellings.
         if (!AcceptedClauseSet.Contains(key))
         {
            throw new ArgumentException(
               $"Agent '{agentName}': unknown clause '{key}'. Accepted clauses: "
               + $"{string.Join(", ", AcceptedClauses)}.");
         }
      }
   }

   /// <summary>
   /// A required clause the definition refuses to materialise without, resolved.
   /// </summary>
   private static string GetRequired(Dictionary<string, string> settings, string clause, string agentName)
   {
      var value = RouteHandler.GetResolvedSetting(settings, clause);
      if (string.IsNullOrWhiteSpace(value))
         throw new ArgumentException($"Agent '{agentName}': {clause} is required.");
      return value;
   }

   /// <summary>
   /// AGENTS — the peer agents this one may reach for collaboration (spec §15.2), comma-separated
   /// ("x, y"). Each must be a valid agent name; whether it exists is not checked. The agent's own
   /// name and repeated names are dropped.
   /// </summary>
   private static IReadOnlyList<string> ParsePeers(
      Dictionary<string, string> settings, string agentName)
   {
      var raw = RouteHandler.GetResolvedSetting(settings, AgentsClause);
      if (string.IsNullOrWhiteSpace(raw))
         return [];

      var result = new List<string>();
      var seen = new HashSet<string>(StringComparer.Ordinal);
      foreach (var part in SplitList(raw))
      {
         // Validation happens before the self and duplicate checks, so an invalid entry is refused
         // even if it repeats the agent's own name.
         if (!AgentNames.IsValidAgentName(part))
         {
            throw new ArgumentException(
               $"Agent '{agentName}': {AgentsClause} names '{part}', which is not a valid agent name.");
         }
         // Comparison is ordinal, so a peer differing from the agent's own name only by case is
         // kept, and "A, a" yields two peers.
         if (!string.Equals(part, agentName, StringComparison.Ordinal) && seen.Add(part))
         {
            result.Add(part);
         }
      }
      return result;
   }

   /// <summary>
   /// Parses a clause holding a single word out of a fixed set of allowed words,
   /// defaulted when unset.
   /// </summary>
   private static string ParseChoice(
      Dictionary<string, string> settings, string clause, string defaultValue, params string[] allowed)
   {
      // The null-forgiving operator relies on the supplied default being returned when the clause
      // is unset.
      var value = RouteHandler.GetResolvedSetting(settings, clause, defaultValue)!;
      foreach (var option in allowed)
      {
         // Matching ignores case but the allowed spelling is returned, so "Insight" is stored as
         // "insight" and later ordinal comparisons hold.
         if (string.Equals(value, option, StringComparison.OrdinalIgnoreCase))
         {
            return option;
         }
      }
      throw new ArgumentException(
         $"{clause} must be one of {string.Join(", ", allowed.Select(a => "\"" + a + "\""))}, got \"{value}\".");
   }

   /// <summary>
   /// MEMORY — "individual" (the default), "none" or "shared:&lt;store&gt;"; anything else is refused.
   /// </summary>
   private static string ParseMemory(string agentName, Dictionary<string, string> settings)
   {
      var value = RouteHandler.GetResolvedSetting(settings, MemoryClause, MemoryIndividual)!;
      if (string.Equals(value, MemoryIndividual, StringComparison.OrdinalIgnoreCase))
         return MemoryIndividual;
      if (string.Equals(value, MemoryNone, StringComparison.OrdinalIgnoreCase))
         return MemoryNone;

      // A null from ParseSharedStore means the value lacks the prefix, which turns into the
      // refusal below; a malformed store name throws inside it instead.
      var shared = ParseSharedStore(agentName, MemoryClause, value);
      return shared ?? throw new ArgumentException(
         $"Agent '{agentName}': {MemoryClause} must be \"individual\", \"none\" or \"shared:<store>\", got \"{value}\".");
   }

   /// <summary>
   /// LONG_TERM_MEMORY — where durable distilled context lives: absent, "individual"
   /// or "shared:&lt;store&gt;".
   /// </summary>
   private static string? ParseLongTermMemory(string agentName, Dictionary<string, string> settings)
   {
      var value = RouteHandler.GetResolvedSetting(settings, LongTermMemoryClause);
      // Unlike MEMORY, an unset or blank value means no long-term memory, and "none" is refused
      // rather than accepted.
      if (string.IsNullOrWhiteSpace(value))
         return null;
      if (string.Equals(value, MemoryIndividual, StringComparison.OrdinalIgnoreCase))
         return MemoryIndividual;

      return ParseSharedStore(agentName, LongTermMemoryClause, value)
         ?? throw new ArgumentException($"Agent '{agentName}': {LongTermMemoryClause} must be \"individual\" "
            + $"or \"shared:<store>\", got \"{value}\".");
   }

   /// <summary>
   /// The normalised "shared:&lt;store&gt;" value — or null if the value isn't of the
   /// "shared:" form at all. Throws if the name after the prefix isn't a single plain word
   /// (empty, spaces, punctuation…).
   /// </summary>
   private static string? ParseSharedStore(string agentName, string clause, string value)
   {
      // The prefix is matched ignoring case, but the result is rebuilt with the lower-case prefix,
      // so "SHARED: ops" is stored as "shared:ops".
      if (!value.StartsWith(SharedMemoryPrefix, StringComparison.OrdinalIgnoreCase))
         return null;

      // Spaces around the store name are trimmed before validation, so "shared: ops " is accepted
      // while "shared:o ps" is refused.
      var store = value[SharedMemoryPrefix.Length..].Trim();
      if (!IsPlainName(store))
      {
         throw new ArgumentException($"Agent '{agentName}': {clause} \"{value}\" needs a store name of "
            + "letters, digits, '-' or '_' after \"shared:\".");
      }
      // Returning the normalised form lets SharedStoreOf's ordinal prefix test find the store
      // later.
      return SharedMemoryPrefix + store;
   }

   /// <summary>
   /// SKILLS — the reusable routines this agent may invoke, comma-separated
   /// ("rounds, winding-up"). Validated as skill names at definition load; it does not require the
   /// routines to exist yet. Repeated names are kept once.
   /// </summary>
   private static IReadOnlyList<string> ParseSkills(string agentName, Dictionary<string, string> settings)
   {
      var raw = RouteHandler.GetResolvedSetting(settings, SkillsClause);
      if (string.IsNullOrWhiteSpace(raw))
         return [];

      var result = new List<string>();
      foreach (var part in SplitList(raw))
      {
         if (!TalroTix.Agents.Skills.SkillNames.IsValid(part))
         {
            throw new ArgumentException($"Agent '{agentName}': {SkillsClause} names '{part}', which is not a valid skill name.");
         }
         if (!result.Contains(part, StringComparer.Ordinal))
         {
            result.Add(part);
         }
      }
      return result;
   }

   /// <summary>
   /// True if <paramref name="value"/> is a single word of plain name characters (letters, digits, '-', '_').
   /// </summary>
   internal static bool IsPlainName(string value)
   {
      // The 128-character cap bounds connection, store and model names alike.
      if (string.IsNullOrEmpty(value) || value.Length > 128)
         return false;
      foreach (var ch in value)
         if (!char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '_')
            return false;
      return true;
   }

   /// <summary>
   /// A gated boolean clause: unset → <paramref name="defaultValue"/>, "true"/"false" → that
   /// value, a non-boolean → refused at definition load, and the gated value → refused
   /// (not available yet). The value is resolved through RouteHandler.GetResolvedSetting first.
   /// </summary>
   private static bool ParseGatedBool(
      Dictionary<string, string> settings, string clause, bool defaultValue, bool gatedValue, string slice)
   {
      // The default goes through the same parse, so a gated default would make every unset clause
      // throw.
      var raw = RouteHandler.GetResolvedSetting(settings, clause, defaultValue ? "true" : "false")!;
      // bool.TryParse ignores case and surrounding whitespace, so " TRUE " counts as true.
      if (bool.TryParse(raw, out var parsed))
      {
         if (parsed == gatedValue)
            throw new ArgumentException($"{clause} is not available yet (PB-70 slice {slice}).");
         return parsed;
      }
      throw new ArgumentException($"{clause} must be \"true\" or \"false\", got \"{raw}\".");
   }

   /// <summary>A plain boolean clause: unset → <paramref name="defaultValue"/>; "true"/"false"; non-boolean → refused.</summary>
   private static bool ParseBool(Dictionary<string, string> settings, string clause, bool defaultValue)
   {
      var raw = RouteHandler.GetResolvedSetting(settings, clause, defaultValue ? "true" : "false")!;
      if (bool.TryParse(raw, out var parsed))
      {
         return parsed;
      }
      throw new ArgumentException($"{clause} must be \"true\" or \"false\", got \"{raw}\".");
   }

   /// <summary>A non-negative integer clause, or <paramref name="defaultValue"/> when unset; an unparsable or negative value is refused.</summary>
   private static int GetNonNegativeInt(Dictionary<string, string> settings, string clause, int defaultValue)
   {
      // Only null means unset here; an empty or blank value fails the parse and is refused rather
      // than defaulted.
      var raw = RouteHandler.GetResolvedSetting(settings, clause);
      if (raw is null)
         return defaultValue;
      // NumberStyles.Integer allows a leading sign and surrounding whitespace, so "+5" and " 5 "
      // parse; values beyond int range fail and are refused.
      if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
      {
         throw new ArgumentException($"{clause} must be a whole number of 0 or more, got \"{raw}\".");
      }
      return parsed;
   }

   /// <summary>A positive integer clause, or <paramref name="defaultValue"/> when unset; an unparsable or non-positive value is refused.</summary>
   private static int GetPositiveInt(Dictionary<string, string> settings, string clause, int defaultValue)
   {
      var raw = RouteHandler.GetResolvedSetting(settings, clause);
      if (raw is null)
         return defaultValue;
      if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
      {
         throw new ArgumentException($"{clause} must be a positive whole number, got \"{raw}\".");
      }
      return parsed;
   }

   /// <summary>A positive 64-bit integer clause, or <paramref name="defaultValue"/> when unset; an unparsable or non-positive value is refused — the same as GetPositiveInt, for tokens.</summary>
   private static long GetPositiveLong(Dictionary<string, string> settings, string clause, long defaultValue)
   {
      var raw = RouteHandler.GetResolvedSetting(settings, clause);
      if (raw is null)
         return defaultValue;
      // MAX_TOKENS is long so budgets above int range are accepted, for example 5000000000.
      if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
      {
         throw new ArgumentException($"{clause} must be a positive whole number, got \"{raw}\".");
      }
      return parsed;
   }

   /// <summary>
   /// A mcp grant's TARGET — "<c>&lt;Conn&gt;.&lt;tool&gt;</c>" or "<c>&lt;Conn&gt;.*</c>" — normalised
   /// to the form the grant is keyed by. A bare "<c>&lt;Conn&gt;</c>" stands for all of its
   /// tools. Any other spelling is refused at definition load.
   /// </summary>
   /// <remarks>
   /// The connection must be a plain name; the tool part must be non-empty, and '*' may only
   /// stand on its own.
   /// </remarks>
   internal static string NormalizeMcpTarget(string agentName, string target)
   {
      // Only the first dot splits, so "Conn.ns.tool" gives connection "Conn" and tool "ns.tool".
      var dot = target.IndexOf('.', StringComparison.Ordinal);
      var connection = dot < 0 ? target : target[..dot];
      // A bare connection name is treated as "Conn.*", so "Conn" and "Conn.*" normalise to the
      // same key and are deduplicated together.
      var tool = dot < 0 ? McpWildcard : target[(dot + 1)..];
      if (!IsPlainName(connection))
      {
         throw new ArgumentException($"Agent '{agentName}': ADD TOOL \"mcp\" WITH TARGET \"{target}\" must be \"<Conn>.<tool>\" or \"<Conn>.*\", "
            + "where <Conn> is an MCP route name (letters, digits, '-' or '_').");
      }
      // "Conn." leaves an empty tool part, and "Conn.a*" puts '*' inside a name; both are refused,
      // while "Conn.*" passes.
      if (tool.Length == 0 || (tool != McpWildcard && tool.Contains('*', StringComparison.Ordinal)))
      {
         throw new ArgumentException($"Agent '{agentName}': ADD TOOL \"mcp\" WITH TARGET \"{target}\" names no tool. "
            + "Use \"<Conn>.<tool>\" for one tool or \"<Conn>.*\" for all of them ('*' only on its own).");
      }

      return connection + "." + tool;
   }

   /// <summary>
   /// MCP_ROUTES migration compatibility: a comma-separated list of MCP route names, each a plain
   /// name, turned into one MCP grant whose targets are "&lt;name&gt;.*" at write_confirm.
   /// Emits nothing when MCP_ROUTES is unset.
   /// </summary>
   private static IEnumerable<AgentToolGrant> ParseLegacyMcpRoutes(
      string agentName, Dictionary<string, string> settings)
   {
      var raw = RouteHandler.GetResolvedSetting(settings, McpRoutesClause);
      // The method is an iterator, so this check and any refusal below run only when the sequence
      // is enumerated, which AddRange does at once in FromRoute.
      if (string.IsNullOrWhiteSpace(raw))
         yield break;

      var targets = new List<string>();
      foreach (var part in SplitList(raw))
      {
         if (!IsPlainName(part))
            throw new ArgumentException(
               $"Agent '{agentName}': {McpRoutesClause} names '{part}', which is not an MCP route name.");

         var target = part + ".*";
         // Targets are deduplicated ordinally, so "plc, plc" yields one target but "plc, PLC"
         // yields two.
         if (!targets.Contains(target, StringComparer.Ordinal))
            targets.Add(target);
      }

      // All listed routes share one grant at write_confirm, the only level the old clause could
      // express.
      yield return new AgentToolGrant(
         "mcp",
         [],
         targets,
         LegacyMcpRoutesLevel);
   }

   /// <summary>
   /// An ADD TOOL Config's settings, resolved, as one tool grant: NAME must be a known tool, and
   /// TOPICS, TARGET and LEVEL are checked by the tool's shape. An "mcp" tool is parsed by
   /// <see cref="ParseMcpGrant"/>.
   /// </summary>
   private static AgentToolGrant ParseToolGrant(string agentName, Dictionary<string, string> settings)
   {
      var name = RouteHandler.GetResolvedSetting(settings, ToolNameSetting);
      if (string.IsNullOrWhiteSpace(name))
      {
         throw new ArgumentException($"Agent '{agentName}': ADD TOOL is missing its name.");
      }
      // IsKnown is checked on the name as written, before canonicalisation, so aliases are
      // accepted and the error lists only primary names.
      if (!AgentToolGrant.IsKnown(name))
      {
         throw new ArgumentException(
            $"Agent '{agentName}': ADD TOOL \"{name}\" is not a known tool. "
            + $"Accepted tools: {string.Join(", ", AgentToolGrant.PrimaryNames)}.");
      }

      // The spelling as written is kept for error messages and on the grant, while all rules below
      // use the canonical name.
      var writtenAs = name;
      name = AgentToolGrant.Canonical(name);
      // run_lot_once passes IsKnown but is refused here, so naming it fails at load instead of
      // granting a tool that cannot run.
      if (name == "run_lot_once")
      {
         throw new ArgumentException(
            $"Agent '{agentName}': ADD TOOL \"{writtenAs}\" is not available yet — "
            + "it runs over the run-once path the Hub uses, which is still open (spec §15.2).");
      }
      bool isMqttTool = (name == "read_mqtt") || (name == "write_mqtt");
      // MCP grants take their own path because they allow a read level and a connection-qualified
      // target that the generic parsers do not.
      if (name == "mcp")
      {
         return ParseMcpGrant(agentName, settings);
      }
      var topics = ParseTopics(agentName, name, writtenAs, settings, isMqttTool);
      var targets = ParseTargets(agentName, name, writtenAs, settings, isMqttTool);
      var level = ParseLevel(agentName, name, writtenAs, settings);
      // create_lot never grants plain write for a skill or agent target kind.
      if (name == "create_lot" && level == AgentToolLevel.Write)
      {
         foreach (var target in targets)
         {
            if (string.Equals(target, "skill", StringComparison.OrdinalIgnoreCase)
               || string.Equals(target, AgentDefinition.ModeAgent, StringComparison.OrdinalIgnoreCase))
            {
               throw new ArgumentException(
                  $"Agent '{agentName}': ADD TOOL \"{writtenAs}\" WITH TARGET \"{target}\" cannot be "
                  + $"LEVEL \"write\" — authoring a skill or agent always defaults to confirm (spec §11).");
            }
         }
      }
      // Topics, targets and level come from parsers that already refused the combinations this
      // tool does not accept.
      return new AgentToolGrant(name, topics, targets, level) { WrittenAs = writtenAs };
   }

   /// <summary>
   /// WITH TOPICS: required for the MQTT tools (read_mqtt, write_mqtt) and refused for every other
   /// tool. Split into the individual filters, each validated with AgentTopicScope's filter grammar
   /// (a malformed '#'/'+' is caught here, not at the tool's use).
   /// </summary>
   private static IReadOnlyList<string> ParseTopics(
      string agentName, string tool, string writtenAs, Dictionary<string, string> settings, bool isMqttTool)
   {
      var raw = RouteHandler.GetResolvedSetting(settings, TopicsSetting);
      // Non-MQTT tools must not carry TOPICS at all; the topics of a read_mqtt or write_mqtt grant
      // are their only scope.
      if (!isMqttTool)
      {
         if (!string.IsNullOrWhiteSpace(raw))
         {
            throw new ArgumentException(
               $"Agent '{agentName}': ADD TOOL \"{writtenAs}\" does not accept WITH TOPICS.");
         }
         return [];
      }
      if (string.IsNullOrWhiteSpace(raw))
      {
         throw new ArgumentException(
            $"Agent '{agentName}': ADD TOOL \"{writtenAs}\" requires WITH TOPICS.");
      }

      var filters = SplitList(raw);
      foreach (var filter in filters)
      {
         // Each filter is checked on its own after splitting, so one bad entry in "a/#, b/#/c"
         // refuses the grant.
         if (!ToolSurface.AgentTopicScope.IsValidFilter(filter))
         {
            throw new ArgumentException(
               $"Agent '{agentName}': ADD TOOL \"{writtenAs}\" WITH TOPICS \"{filter}\" is not a valid MQTT topic filter — "
               + "'+' and '#' must fill a whole level, and '#' must be the last one.");
         }
      }
      return filters;
   }

   /// <summary>
   /// WITH TARGET(s): refused for read_mqtt and write_mqtt, which name no target; required
   /// for execute_routes, execute_actions, create_lot and query_connector, optional otherwise.
   /// create_lot's target items name kinds, which must be among <see cref="CreateLotTargetKinds"/>.
   /// </summary>
   private static IReadOnlyList<string> ParseTargets(
      string agentName, string tool, string writtenAs, Dictionary<string, string> settings, bool isMqttTool)
   {
      var raw = RouteHandler.GetResolvedSetting(settings, TargetSetting);
      // MQTT tools are scoped by TOPICS alone, so a TARGET on them is refused rather than ignored.
      if (isMqttTool)
      {
         if (!string.IsNullOrWhiteSpace(raw))
         {
            throw new ArgumentException(
               $"Agent '{agentName}': ADD TOOL \"{writtenAs}\" does not accept WITH TARGET.");
         }
         return [];
      }
      var requires = (tool == "execute_routes") || (tool == "execute_actions") || (tool == "create_lot") || (tool == "query_connector");
      if (string.IsNullOrWhiteSpace(raw))
      {
         if (requires)
         {
            throw new ArgumentException(
               $"Agent '{agentName}': ADD TOOL \"{writtenAs}\" requires WITH TARGET.");
         }
         return [];
      }
      // Targets other than create_lot's are passed through unchecked and unnormalised, and
      // duplicates are kept.
      var targets = SplitList(raw);
      if (tool == "create_lot")
      {
         // TARGET items name kinds; an unknown kind is refused at definition load like an
         // unknown ADD TOOL name.
         foreach (var target in targets)
         {
            // Kind names match ignoring case but are stored as written, so "Route" is kept as
            // "Route".
            if (!CreateLotTargetKinds.Contains(target, StringComparer.OrdinalIgnoreCase))
            {
               throw new ArgumentException(
                  $"Agent '{agentName}': ADD TOOL \"{writtenAs}\" WITH TARGET \"{target}\" must be one of "
                  + $"{string.Join(", ", CreateLotTargetKinds)}.");
            }
         }
      }

      return targets;
   }

   /// <summary>
   /// LEVEL: write_confirm is the write default. Absent on the write tools ⇒ WriteConfirm. Read
   /// tools are always Read and refuse WITH LEVEL.
   /// </summary>
   private static AgentToolLevel ParseLevel(
      string agentName, string tool, string writtenAs, Dictionary<string, string> settings)
   {
      var raw = RouteHandler.GetResolvedSetting(settings, LevelSetting);
      // Read tools get Read regardless; query_connector gets its own message because it is
      // read-only for now rather than by nature.
      if (!AgentToolGrant.IsWriteTool(tool))
      {
         if (!string.IsNullOrWhiteSpace(raw))
         {
            throw new ArgumentException(tool == "query_connector"
               ? $"Agent '{agentName}': ADD TOOL \"{writtenAs}\" runs at read only; WITH LEVEL is not available for it yet."
               : $"Agent '{agentName}': ADD TOOL \"{writtenAs}\" is read-only and does not accept WITH LEVEL.");
         }
         return AgentToolLevel.Read;
      }
      if (string.IsNullOrWhiteSpace(raw))
      {
         // An absent LEVEL on a write tool yields write_confirm, so plain write needs an explicit
         // opt-in.
         return AgentToolLevel.WriteConfirm;
      }
      if (string.Equals(raw, "write", StringComparison.OrdinalIgnoreCase))
      {
         return AgentToolLevel.Write;
      }
      if (string.Equals(raw, "write_confirm", StringComparison.OrdinalIgnoreCase))
      {
         return AgentToolLevel.WriteConfirm;
      }
      throw new ArgumentException(
         $"Agent '{agentName}': ADD TOOL \"{writtenAs}\" WITH LEVEL must be \"write\" or \"write_confirm\", got \"{raw}\".");
   }

   /// <summary>
   /// An MCP grant's TOPICS / TARGET / LEVEL: TOPICS is refused; TARGET is required —
   /// one or more "&lt;Connection&gt;.&lt;tool&gt;" / "&lt;Connection&gt;.*", normalized per
   /// <see cref="NormalizeMcpTarget"/> and kept once each. LEVEL must be "read", "write" or
   /// "write_confirm" when written, defaulting to WriteConfirm.
   /// </summary>
   private static AgentToolGrant ParseMcpGrant(string agentName, Dictionary<string, string> settings)
   {
      var rawTopics = RouteHandler.GetResolvedSetting(settings, TopicsSetting);
      // Topics are refused for MCP because its scope lives in TARGET.
      if (!string.IsNullOrWhiteSpace(rawTopics))
      {
         throw new ArgumentException(
            $"Agent '{agentName}': ADD TOOL \"mcp\" does not accept WITH TOPICS.");
      }

      var rawTarget = RouteHandler.GetResolvedSetting(settings, TargetSetting);
      if (string.IsNullOrWhiteSpace(rawTarget))
      {
         throw new ArgumentException(
            $"Agent '{agentName}': ADD TOOL \"mcp\" requires WITH TARGET \"<Conn>.<tool>\" or \"<Conn>.*\".");
      }

      var targets = new List<string>();
      // Each entry is normalised before deduplication, so "plc" and "plc.*" collapse into one
      // target.
      foreach (var part in SplitList(rawTarget))
      {
         var target = NormalizeMcpTarget(agentName, part);
         if (!targets.Contains(target, StringComparer.Ordinal))
         {
            targets.Add(target);
         }
      }

      var rawLevel = RouteHandler.GetResolvedSetting(settings, LevelSetting);
      AgentToolLevel level;
      // Unlike other tools, MCP accepts "read", and an absent LEVEL defaults to write_confirm even
      // for read-only MCP tools.
      if (string.IsNullOrWhiteSpace(rawLevel))
      {
         level = AgentToolLevel.WriteConfirm;
      }
      else if (string.Equals(rawLevel, "read", StringComparison.OrdinalIgnoreCase))
      {
         level = AgentToolLevel.Read;
      }
      else if (string.Equals(rawLevel, "write", StringComparison.OrdinalIgnoreCase))
      {
         level = AgentToolLevel.Write;
      }
      else if (string.Equals(rawLevel, "write_confirm", StringComparison.OrdinalIgnoreCase))
      {
         level = AgentToolLevel.WriteConfirm;
      }
      else
         throw new ArgumentException(
            $"Agent '{agentName}': ADD TOOL \"mcp\" WITH LEVEL must be \"read\", \"write\" or \"write_confirm\", got \"{rawLevel}\".");
      // The grant carries no WrittenAs, unlike other ADD TOOL grants, since "mcp" has one
      // spelling.
      return new AgentToolGrant("mcp", [], targets, level);
   }

   /// <summary>Comma-separated names — whitespace around each, and empty entries, dropped.</summary>
   private static IReadOnlyList<string> SplitList(string raw) =>
      raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
