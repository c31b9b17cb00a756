using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.AI;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;
using TalroTix.Capabilities;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Users;

namespace TalroTix.Agents.ToolSurface.BrokerTools;

/// <summary>
/// Seams the broker tools reach the rest of the broker through. In production
/// every seam defaults to the broker's own type; a unit test replaces one
/// without starting the broker.
/// </summary>
public sealed record BrokerToolServices(string? AgentName = null)
{
    public Func<string, OperationType, string, bool> TopicPermission { get; init; } = IsTopicPermitted;

    /// <summary>The topics a principal may actually READ, judged by the read
    /// gate that opens them instead of by a single operation.</summary>
    public Func<string, ITopicCatalog> TopicCatalog { get; init; } =
        static principal => new PermittedTopicCatalog(new ScriptManagerTopicCatalog(), principal);

    public Action<string, string, string, bool> Publish { get; init; } = (topic, payload, clientId, retain) =>
        StationRuntime.SendPublishOfTopic(topic, payload, clientId, retain: retain);

    public Func<string, string, Dictionary<string, object?>, bool> TriggerRouteEvent { get; init; } =
        Routes.RouteEventController.TryExecuteEvent;

    public Func<string, bool> IsAgentRoute { get; init; } = Routes.RouteHandler.IsAgentRoute;

    /// <summary>A tool's principal is the user behind the conversation: the
    /// broker's own ACL grant decides, exactly as for any direct MQTT request.</summary>
    private static bool IsTopicPermitted(string principal, OperationType operation, string topic)
    {
        MQTTUser? user = BrokerSurfaceAuthorization.ResolveUser(principal);
        // An unknown principal resolves to no user and is denied every operation.
        return user != null && PermissionRules.CheckPermission(operation, user, topic);
    }
}

/// <summary>The calrorel_create_lot tool: deploy one LoT entity.</summary>
internal static class CreateLotTool
{
    public const string Name = "create_lot";

    public static AIFunction Create(AgentToolGrant live, string principal, IBrokerCommandExecutor executor) =>
        AgentToolSurface.CreateFunction(
            ([Description("Kind of entity the LoT defines: action, model, route, rule, panel or agent.")] string? target,
             [Description("The complete LoT block, starting with DEFINE.")] string? lot) => Deploy(target, lot, principal, executor),
            Name,
            "Create or replace one LoT entity. Granted kinds: " + string.Join(", ", live.Targets) + ".",
            live, "target", "calrorel.command_token_by_target", AgentToolSurface.CreateLotCommandTokens);

    private static string Deploy(string? target, string? lot, string principal, IBrokerCommandExecutor executor)
    {
        // Checked before the token lookup, so "skill" gets this explanation instead of the generic
        // unknown-kind message below.
        if (string.Equals(target, "skill", StringComparison.OrdinalIgnoreCase))
        {
            return AgentToolSurface.Outcome(false, "create_lot cannot author a skill yet: skills arrive in S2.");
        }

        if (string.IsNullOrWhiteSpace(target)
            || !AgentToolSurface.CreateLotCommandTokens.TryGetValue(target, out string? token))
        {
            return AgentToolSurface.Outcome(false,
                $"'{target}' is not a LoT kind create_lot can deploy: use one of {string.Join(", ", AgentToolSurface.CreateLotCommandTokens.Keys)}.");
        }

        // The command runs as the user behind the conversation, not with this
        // process's own identity.
        return AgentToolSurface.Serialize(AgentToolSurface.RunCommand(executor, token, lot ?? string.Empty, principal));
    }
}

/// <summary>The calrorel_execute_actions tool: run a LoT action.</summary>
internal static class ExecuteActionsTool
{
    public const string Name = "execute_actions";
    private const string Token = "-runAction";

    public static AIFunction Create(AgentToolGrant live, string principal, IBrokerCommandExecutor executor) =>
        AgentToolSurface.CreateFunction(
            ([Description("Name of the action to run.")] string? target,
             [Description("Optional JSON input for the action.")] JsonElement? arguments = default) =>
                Run(target, AgentToolSurface.TextOf(arguments), principal, executor),
            Name,
            "Run a LoT action. Granted actions: " + string.Join(", ", live.Targets) + ".",
            live, "target", "calrorel.command_token", Token);

    private static string Run(string? target, string? arguments, string principal, IBrokerCommandExecutor executor)
    {
        // target is not null-checked here. Whitespace-only arguments are dropped so the command
        // line is just the action name.
        string line = string.IsNullOrWhiteSpace(arguments) ? target! : target + " " + arguments;
        return AgentToolSurface.Serialize(AgentToolSurface.RunCommand(executor, Token, line, principal));
    }
}

/// <summary>The calrorel_execute_routes tool: trigger one route event.</summary>
internal static class ExecuteRoutesTool
{
    public const string Name = "execute_routes";

    public static AIFunction Create(AgentToolGrant live, string principal, BrokerToolServices services) =>
        AgentToolSurface.CreateFunction(
            ([Description("The event to trigger, as <route>.<event>.")] string? target,
             [Description("Optional JSON object of event parameters.")] JsonElement? parameters = default) =>
                Trigger(target, AgentToolSurface.TextOf(parameters), principal, services),
            Name,
            "Trigger a route event. Granted: " + string.Join(", ", live.Targets) + " (a route name grants all its events).",
            live, "target", "calrorel.acl_checked", true);

    private static string Trigger(string? target, string? parameters, string principal, BrokerToolServices services)
    {
        int dot = target is null ? -1 : target.IndexOf('.');
        // Rejects a missing dot, a leading dot (empty route) and a trailing dot (empty event).
        // "a.b.c" splits at the first dot, giving route "a" and event "b.c".
        if (dot <= 0 || dot == target!.Length - 1)
        {
            return AgentToolSurface.Refusal("unknown_tool", "name the event as <route>.<event>");
        }

        string route = target[..dot];
        string evt = target[(dot + 1)..];
        // MQTT separators and wildcards in either part would let the trigger topic built below
        // name a different or wider topic than the one event asked for.
        if (route.AsSpan().IndexOfAny(['/', '+', '#']) >= 0 || evt.AsSpan().IndexOfAny(['/', '+', '#']) >= 0)
        {
            return AgentToolSurface.Outcome(false, $"'{target}' is not a route event name.");
        }

        // evt is never empty here: the dot check above already refused an empty event.
        if (evt[0] == '_')
        {
            return AgentToolSurface.Refusal("out_of_scope", $"'{target}': internal events cannot be triggered.");
        }

        if (services.IsAgentRoute(route))
        {
            return AgentToolSurface.Refusal("out_of_scope", $"'{route}' is an agent: agents are reached through delegation, not by triggering its events.");
        }

        string trigger = AgentTopics.RouteEventTrigger(route, evt);
        // The tool's principal is the user behind the conversation, and the
        // broker's own publish grant must allow the exact trigger before the
        // route event is asked at all.
        foreach (string actor in AgentToolSurface.Principals(principal))
        {
            if (!services.TopicPermission(actor, OperationType.PublishSys, trigger))
            {
                return AgentToolSurface.Refusal("unauthorized", $"Permission denied: user '{actor}' may not trigger '{target}' (PublishSys on {trigger}).");
            }
        }

        // A null parameters text is parsed as an empty string.
        bool triggered = services.TriggerRouteEvent(route, evt, Visus.VisuInteractionHandler.ParseJsonParameters(parameters ?? string.Empty));
        return triggered ? AgentToolSurface.Outcome(true, $"Triggered '{target}'.") : AgentToolSurface.Outcome(false, $"Route '{route}' has no event '{evt}'.");
    }
}

/// <summary>The calrorel_read_lot tool: the loaded LoT entities behind the manifest.</summary>
internal static class ReadLotTool
{
    public const string Name = "read_lot";
    private const string Token = "-listEntities";

    private static readonly HashSet<string> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "action", "model", "route", "rule", "panel", "agent", "python", "thing"
    };

    /// <summary>Whether a grant entry names an entity kind rather than an entity
    /// name.</summary>
    public static bool IsKind(string target) => Kinds.Contains(target);

    public static AIFunction Create(AgentToolGrant live, string principal, IBrokerCommandExecutor executor) =>
        AgentToolSurface.CreateFunction(
            ([Description("Optional entity kind (action, model, route, rule, panel, agent, python, thing) or exact entity name to narrow the list to.")] string? target = null) =>
                Read(target, principal, executor),
            Name,
            live.Targets.Count == 0
                ? "List the loaded LoT entities (kind and name), optionally narrowed to one kind or name."
                : "List the loaded LoT entities of a granted kind or name. Granted: " + string.Join(", ", live.Targets) + ".",
            live, "target", "calrorel.command_token", Token);

    private static string Read(string? target, string principal, IBrokerCommandExecutor executor)
    {
        // Read as the user behind the conversation.
        CommandResultView result = AgentToolSurface.RunCommand(executor, Token, string.Empty, principal);
        // A failed command is returned unchanged, before any narrowing, so it exposes no manifest.
        if (!result.Success)
        {
            return AgentToolSurface.Serialize(result);
        }

        // A model-supplied name or kind narrows the listing here, in the tool:
        // the command always returns the whole manifest.
        bool narrow = !string.IsNullOrWhiteSpace(target);
        try
        {
            // A manifest that is not a JSON object with an "entities" array cannot be narrowed.
            // Without a narrowing request the command's own result is passed back unchanged.
            if (JsonNode.Parse(result.Message ?? string.Empty) is not JsonObject manifest
                || manifest["entities"] is not JsonArray entities)
            {
                return narrow ? CannotNarrow(target!) : AgentToolSurface.Serialize(result);
            }

            JsonArray kept = new();
            foreach (JsonNode? entity in entities)
            {
                if (!narrow || Matches(entity, target!))
                {
                    // Cloned because a JsonNode can belong to only one parent, and each entity
                    // still belongs to the parsed manifest.
                    kept.Add(entity?.DeepClone());
                }
            }

            return JsonSerializer.Serialize(new { success = true, project = manifest["project"]?.DeepClone(), entities = kept });
        }
        catch (JsonException)
        {
            return narrow ? CannotNarrow(target!) : AgentToolSurface.Serialize(result);
        }
    }

    // Never hand back the unnarrowed manifest for a narrowing request: that
    // would quietly export names outside the caller's scope.
    private static string CannotNarrow(string target) =>
        AgentToolSurface.Outcome(false, $"The entity manifest could not be read, so it was not narrowed to '{target}'.");

    private static bool Matches(JsonNode? entity, string target)
    {
        // A target that is also a kind word, such as "route", is always taken as a kind, so an
        // entity with that exact name cannot be selected by name alone.
        if (!IsKind(target))
        {
            // Names match case-sensitively, kinds ignore case.
            return string.Equals(Text(entity?["name"]), target, StringComparison.Ordinal);
        }

        return string.Equals(Text(entity?["type"]), target, StringComparison.OrdinalIgnoreCase);
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out string? text) ? text : null;
}

/// <summary>The calrorel_read_mqtt tool: page the broker's topic catalog.</summary>
internal static class ReadMqttTool
{
    public const string Name = "read_mqtt";

    // An exact-topic read always returns the whole payload. A wildcard listing
    // cuts each payload longer than this to a preview, so a page of retained
    // payloads stays small; the full payload stays in the catalog and each
    // shortened item says so.
    internal const int WildcardPayloadPreviewChars = 1024;

    public static AIFunction Create(AgentToolGrant live, string principal, BrokerToolServices services) =>
        AgentToolSurface.CreateFunction(
            ([Description("MQTT topic filter to read, e.g. 'lines/+/temp' or 'lines/#'. It must lie inside the granted topics.")] string? topic,
             [Description("Page size. Default 50, maximum 200.")] int? limit = default,
             [Description("Opaque pagination cursor from the previous page's next_cursor.")] string? cursor = null) =>
                Read(topic, limit, cursor, principal, services),
            Name,
            "Read the latest payload of every known topic matching an MQTT filter. With a wildcard filter, "
            + $"payloads longer than {WildcardPayloadPreviewChars} characters are cut to a preview marked payload_truncated; "
            + "read that exact topic for the whole payload. Granted topics: " + string.Join(", ", live.Topics) + ".",
            live, "topic", "calrorel.acl_checked", true);

    private static string Read(string? topic, int? limit, string? cursor, string principal, BrokerToolServices services)
    {
        string filter = topic ?? string.Empty;
        // The read gate: an agent learns only the topics every principal behind
        // it may read, narrowed to the filter.
        FilterCatalog catalog = new(ReadableByAll(AgentToolSurface.Principals(principal), services), filter);
        PagedResult<ExploredTopic> page = new ExploreTopicsCapability(catalog).Execute(Prefix(filter), ListQuery.Parse(limit, cursor, "detailed"));
        return Serialize(page, filter);
    }

    /// <summary>The page the model sees. On an exact topic the payload is
    /// returned whole; on a wildcard listing it is cut to a preview and each
    /// item says that, and says how big the payload really is, so the caller can
    /// re-read the one topic it turned out to need in full.</summary>
    internal static string Serialize(PagedResult<ExploredTopic> page, string filter)
    {
        // An exact topic (no wildcard) returns a single item whose payload is
        // wanted whole; only a listing is previewed.
        if (filter.AsSpan().IndexOfAny(['+', '#']) < 0)
        {
            return JsonSerializer.Serialize(page);
        }

        // The page is rebuilt item by item so Total, NextCursor and ResponseFormat carry over
        // unchanged and only the payloads are previewed.
        List<ReadMqttItem> items = new(page.Items.Count);
        foreach (ExploredTopic topic in page.Items)
        {
            items.Add(ReadMqttItem.Preview(topic));
        }

        return JsonSerializer.Serialize(
            new PagedResult<ReadMqttItem> { Items = items, Total = page.Total, NextCursor = page.NextCursor, ResponseFormat = page.ResponseFormat });
    }

    /// <summary>
    /// The part of an MQTT filter a concrete topic must literally start with -
    /// everything before its first wildcard, with any trailing separator
    /// dropped. 'lines/+/temp' reads under 'lines'; '#' reads everywhere the
    /// broker knows.
    /// </summary>
    private static string? Prefix(string filter)
    {
        // Example: "lines/+/temp" has its wildcard at index 6, giving "lines/", which is trimmed
        // to "lines". For "#" nothing remains, so the result is null.
        int wildcard = filter.AsSpan().IndexOfAny(['+', '#']);
        string exact = wildcard < 0 ? filter : filter[..wildcard];
        // Trimming every trailing '/' also turns "a//" into "a". The prefix only widens the
        // candidate list, because FilterCatalog still applies the full filter to each topic.
        exact = exact.TrimEnd('/');
        // Null rather than an empty string stands for no prefix.
        return exact.Length == 0 ? null : exact;
    }

    /// <summary>
    /// The intersection across every principal: a topic is listed only when
    /// ALL of them may read it.
    /// </summary>
    private static ITopicCatalog ReadableByAll(IReadOnlyList<string> principals, BrokerToolServices services)
    {
        // Indexes the first principal without a check, so this relies on Principals returning at
        // least one entry.
        ITopicCatalog catalog = services.TopicCatalog(principals[0]);
        for (int i = 1; i < principals.Count; i++)
        {
            // Each added principal wraps the catalog so far. With three principals the chain is
            // (p0 ∩ p1) ∩ p2, and each Get walks the whole chain.
            catalog = new IntersectCatalog(catalog, services.TopicCatalog(principals[i]));
        }

        return catalog;
    }

    /// <summary>One item of a returned wildcard page. A payload longer than the
    /// preview cap is cut and the item says so through payload_truncated and
    /// payload_chars - the signal to re-read that topic on its own.</summary>
    internal sealed class ReadMqttItem
    {
        [JsonPropertyName("topic")]
        public required string Topic { get; init; }

        [JsonPropertyName("payload")]
        public string? Payload { get; init; }

        [JsonPropertyName("payload_truncated")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool PayloadTruncated { get; init; }

        [JsonPropertyName("payload_chars")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? PayloadChars { get; init; }

        [JsonPropertyName("source")]
        public required string Source { get; init; }

        [JsonPropertyName("last_seen_utc")]
        public string? LastSeenUtc { get; init; }

        [JsonPropertyName("schema")]
        public required object? Schema { get; init; }

        public static ReadMqttItem Preview(ExploredTopic topic)
        {
            string? payload = topic.Payload;
            // The cap is measured in UTF-16 chars, not bytes. Example: a 3000-char payload keeps
            // its first 1024 chars, PayloadTruncated is true and PayloadChars is 3000.
            bool truncated = payload is not null && payload.Length > WildcardPayloadPreviewChars;

            return new ReadMqttItem
            {
                Topic = topic.Topic,
                Payload = truncated ? payload![..WildcardPayloadPreviewChars] : payload,
                PayloadTruncated = truncated,
                PayloadChars = truncated ? payload!.Length : null,
                Source = topic.Source,
                LastSeenUtc = topic.LastSeenUtc,
                Schema = topic.Schema,
            };
        }
    }

    /// <summary>Entries both inner catalogs know, in the first one's order.</summary>
    private sealed class IntersectCatalog(ITopicCatalog first, ITopicCatalog second) : ITopicCatalog
    {
        public IReadOnlyList<TopicSnapshot> List(string? prefix)
        {
            IReadOnlyList<TopicSnapshot> left = first.List(prefix);
            List<TopicSnapshot> kept = new(left.Count);
            foreach (TopicSnapshot snapshot in left)
            {
                // Membership in the second catalog is tested per topic with Get instead of listing
                // it, so order and prefix come from the first catalog only.
                if (second.Get(snapshot.Topic) != null)
                {
                    kept.Add(snapshot);
                }
            }

            return kept;
        }

        /// <summary>
        /// Both catalogs must know the topic, but the snapshot returned is always the first one's.
        /// </summary>
        public TopicSnapshot? Get(string topic) => second.Get(topic) != null ? first.Get(topic) : null;
    }

    /// <summary>
    /// The inner catalog narrowed to the filter.
    /// </summary>
    private sealed class FilterCatalog(ITopicCatalog inner, string filter) : ITopicCatalog
    {
        public IReadOnlyList<TopicSnapshot> List(string? prefix)
        {
            IReadOnlyList<TopicSnapshot> snapshots = inner.List(prefix);
            List<TopicSnapshot> matched = new(snapshots.Count);
            foreach (TopicSnapshot snapshot in snapshots)
            {
                // Filtering happens after the inner List call, so a page never holds a topic
                // outside the filter even if the prefix passed in was broader.
                if (AgentTopicScope.Matches(filter, snapshot.Topic))
                {
                    matched.Add(snapshot);
                }
            }

            return matched;
        }

        /// <summary>
        /// A topic outside the filter is reported as unknown without asking the inner catalog.
        /// </summary>
        public TopicSnapshot? Get(string topic) => AgentTopicScope.Matches(filter, topic) ? inner.Get(topic) : null;
    }
}
