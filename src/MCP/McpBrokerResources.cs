using System.Collections.Frozen;
using System.ComponentModel;
using System.Text.Json;
using TalroTix.Capabilities;
using TalroTix.LOT;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Things;
using ModelContextProtocol.Server;

namespace TalroTix.MCP;

[McpServerResourceType]
public sealed class McpBrokerResources
{
    private const string SchemePrefix = "calrorel://";

    /// <summary>
    /// Valid first segments after lot/; the ignore-case comparer lets lot/Rules pass, and ReadLot
    /// lowercases the kind it echoes back.
    /// </summary>
    private static readonly FrozenSet<string>
        LotKinds = new[]
        {
            "actions",
            "models",
            "routes",
            "agents",
            "rules",
            "things"
        }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These are static, not per request, so once set they replace the live topic catalog,
    /// inventory and caller identity for every read in the process.
    /// </summary>
    internal static ITopicCatalog OverrideTopics;
    internal static ILotInventory OverrideLot;
    internal static string OverrideUser;

    /// <summary>
    /// OverrideUser wins over the ambient MCP caller; with neither set the acting user is null and
    /// goes on as null to the permission check and the topic catalog.
    /// </summary>
    private static string ActingUser => OverrideUser ?? McpCallerContext.Current?.UserName;

    /// <summary>
    /// A new wrapper is built on each access, so the acting user is read at call time rather than
    /// captured once.
    /// </summary>
    private static ITopicCatalog Topics =>
        new PermittedTopicCatalog(OverrideTopics ?? new ScriptManagerTopicCatalog(), ActingUser);

    private static ILotInventory Lot => OverrideLot ?? LiveLotInventory.Instance;

    [McpServerResource(
        UriTemplate = SchemePrefix + "topics",
        Name = "topics",
        MimeType = "application/json"),
     Description("MQTT topic tree known to the broker (first page of 50, concise).")]
    public static string TopicsTree() => Read(SchemePrefix + "topics");

    [McpServerResource(
        UriTemplate = SchemePrefix + "topics/{topic}",
        Name = "topic",
        MimeType = "application/json"),
     Description("A single MQTT topic snapshot. The topic segment is URI-escaped (slashes become %2F).")]
    public static string Topic(
        [Description("MQTT topic, URI-escaped.")] string topic) =>
        Read(SchemePrefix + "topics/" + Uri.EscapeDataString(topic ?? ""));

    /// <summary>
    /// The kind is appended unescaped; an unknown kind is rejected by the LotKinds check in
    /// ReadLot.
    /// </summary>
    [McpServerResource(
        UriTemplate = SchemePrefix + "lot/{kind}",
        Name = "lot-kind",
        MimeType = "application/json"),
     Description("LoT inventory for actions, models, routes, agents, rules, or things (first page of 50, concise). " +
                 "An agent's type is the LLM route it uses. A thing's type is root or template.")]
    public static string LotKindList(
        [Description("One of actions, models, routes, agents, rules, things.")] string kind) =>
        Read(SchemePrefix + "lot/" + kind);

    /// <summary>
    /// A null or empty name leaves a trailing slash that Read trims, so the call returns the kind's
    /// list instead of one entity.
    /// </summary>
    [McpServerResource(
        UriTemplate = SchemePrefix + "lot/{kind}/{name}",
        Name = "lot-entity",
        MimeType = "application/json"),
     Description("A single LoT entity definition.")]
    public static string LotEntity(
        [Description("One of actions, models, routes, agents, rules, things.")] string kind,
        [Description("Entity name.")] string name) =>
        Read(SchemePrefix + "lot/" + kind + "/" + Uri.EscapeDataString(name ?? ""));

    [McpServerResource(
        UriTemplate = SchemePrefix + "skills",
        Name = "skills",
        MimeType = "application/json"),
     Description("Agent skill catalogue (names and descriptions).")]
    public static string SkillsList() => Read(SchemePrefix + "skills");

    /// <summary>
    /// As with Topic, a null or empty name trims down to skills and returns the catalogue.
    /// </summary>
    [McpServerResource(
        UriTemplate = SchemePrefix + "skills/{name}",
        Name = "skill",
        MimeType = "text/markdown"),
     Description("Full markdown body of an Agent skill.")]
    public static string Skill(
        [Description("Skill name, e.g. lot-actions.")] string name) =>
        Read(SchemePrefix + "skills/" + Uri.EscapeDataString(name ?? ""));

    /// <summary>
    /// Reads any calrorel:// resource by URI, templated ones included.
    /// </summary>
    public static string Read(string uri)
    {
        // Null, empty and whitespace URIs all report a missing resource, with null turned into an
        // empty string for the error.
        if (string.IsNullOrWhiteSpace(uri))
            throw McpProtocolErrors.MissingResource(uri ?? "");
        if (!uri.StartsWith(SchemePrefix, StringComparison.OrdinalIgnoreCase))
            throw McpProtocolErrors.MissingResource(uri);

        ReadOnlySpan<char> path = uri.AsSpan(SchemePrefix.Length);
        int cut = path.IndexOfAny("?#".AsSpan());
        if (cut >= 0) path = path[..cut];
        path = path.TrimEnd('/');
        // Only the scheme, or the scheme followed by slashes, was given.
        if (path.Length == 0) throw McpProtocolErrors.MissingResource(uri);

        // Shape checks run before this, so a malformed URI reports missing even to a user who
        // would be denied; every well-formed read, whatever its target, needs CommandCall
        // permission.
        if (!BrokerSurfaceAuthorization.IsPermitted(ActingUser, OperationType.CommandCall, out var denyReason))
            throw McpProtocolErrors.AccessDenied(uri, denyReason);

        if (path.Equals("topics", StringComparison.OrdinalIgnoreCase))
            return ReadTopicTree();
        // The 7 skips "topics/" and the rest is unescaped once, so topics/a%2Fb reads topic a/b.
        if (path.StartsWith("topics/", StringComparison.OrdinalIgnoreCase))
            return ReadOneTopic(uri, Uri.UnescapeDataString(path[7..].ToString()));
        if (path.Equals("skills", StringComparison.OrdinalIgnoreCase))
            return ReadSkillCatalogue();
        // 7 is also the length of "skills/".
        if (path.StartsWith("skills/", StringComparison.OrdinalIgnoreCase))
            return ReadOneSkill(uri, Uri.UnescapeDataString(path[7..].ToString()));
        // The remainder stays escaped here; ReadLot splits kind from name first and unescapes only
        // the name, so an escaped slash inside a name does not split it.
        if (path.StartsWith("lot/", StringComparison.OrdinalIgnoreCase))
            return ReadLot(uri, path[4..].ToString());

        throw McpProtocolErrors.MissingResource(uri);
    }

    private static string ReadTopicTree()
    {
        // Execute gets a null first argument and a default ListQuery, so paging and detail follow
        // ListQuery's defaults.
        var result = new ExploreTopicsCapability(Topics).Execute(null, new ListQuery());
        return JsonSerializer.Serialize(result);
    }

    private static string ReadOneTopic(string uri, string topic)
    {
        var snap = Topics.Get(topic);
        // A topic the wrapped catalog returns null for becomes a missing-resource error carrying
        // the original URI.
        if (snap == null) throw McpProtocolErrors.MissingResource(uri);
        return JsonSerializer.Serialize(new
        {
            topic = snap.Topic,
            payload = snap.Payload,
            source = snap.Source,
            last_seen_utc = snap.LastSeenUtc
        });
    }

    private static string ReadSkillCatalogue()
    {
        var skills = new List<object>();
        // Only names and descriptions are listed; skill bodies are served by ReadOneSkill.
        foreach (var s in Agents.Skills.SkillCatalog.GetAll().Values)
            skills.Add(new { name = s.Name, description = s.Description });
        // First page of 50, detailed.
        return ListPresentation.Apply(JsonSerializer.Serialize(skills), ListQuery.Parse(50, null, "detailed")).Json;
    }

    private static string ReadOneSkill(string uri, string name)
    {
        // A name made only of whitespace, such as from skills/%20, counts as missing; otherwise
        // surrounding whitespace is trimmed before the lookup, whose case rules are the catalogue
        // dictionary's own.
        if (string.IsNullOrWhiteSpace(name)) throw McpProtocolErrors.MissingResource(uri);
        var lookup = name.Trim();
        var skills = Agents.Skills.SkillCatalog.GetAll();
        if (!skills.TryGetValue(lookup, out var skill)) throw McpProtocolErrors.MissingResource(uri);
        // Return the markdown body unchanged.
        return skill.Content;
    }

    private static string ReadLot(string uri, string remainder)
    {
        // Read never passes an empty remainder, since lot/ trims to lot and then fails the lot/
        // prefix test.
        if (string.IsNullOrEmpty(remainder)) throw McpProtocolErrors.MissingResource(uri);

        // Only the first slash splits, so things/a/b gives kind things and name a/b; lot//x gives
        // an empty kind, which LotKinds rejects.
        int slash = remainder.IndexOf('/');
        string kind, name;
        if (slash < 0)
        {
            kind = remainder;
            name = null;
        }
        else
        {
            kind = remainder[..slash];
            // For example, rules/My%20Rule gives kind rules and name My Rule.
            name = Uri.UnescapeDataString(remainder[(slash + 1)..]);
        }
        // The kind is validated before any inventory call is made.
        if (!LotKinds.Contains(kind)) throw McpProtocolErrors.MissingResource(uri);

        // No name after the kind means the list for that kind.
        if (string.IsNullOrEmpty(name))
            return ReadLotKind(kind);

        // Get receives the kind as typed, while the response lowercases it, so lot/Rules/x answers
        // with kind rules.
        var record = Lot.Get(kind, name);
        if (record == null) throw McpProtocolErrors.MissingResource(uri);
        return JsonSerializer.Serialize(new
        {
            kind = kind.ToLowerInvariant(),
            name = record.Name,
            type = record.Type,
            definition = record.Definition
        });
    }

    private static string ReadLotKind(string kind)
    {
        // Rows carry only name and type; definitions are left to the single-entity read.
        var records = Lot.List(kind);
        var entries = new List<object>(records.Count);
        foreach (var r in records)
            entries.Add(new { name = r.Name, type = r.Type });
        // One page of 50 (first), not the full inventory dump.
        return ListPresentation.Apply(JsonSerializer.Serialize(entries), new ListQuery()).Json;
    }

    /// <summary>An inventory row. <c>Type</c> is whatever describes it: action trigger,
    /// model behaviour, route protocol, agent LLM route, rule operation, thing root/template.</summary>
    internal sealed class LotRecord
    {
        /// <summary>
        /// Name must be set at construction; Type and Definition may stay null when a source has
        /// nothing for them.
        /// </summary>
        public required string Name { get; init; }
        public string Type { get; init; }
        public string Definition { get; init; }
    }

    /// <summary>Per-kind list with (Name, Type), single lookup for the
    /// full body by kind/name.</summary>
    internal interface ILotInventory
    {
        /// <summary>
        /// List may return an empty list; Get returns null when no row matches.
        /// </summary>
        IReadOnlyList<LotRecord> List(string kind);
        LotRecord Get(string kind, string name);
    }

    /// <summary>
    /// Holds no state, so every call rebuilds rows from the live handlers: results reflect current
    /// definitions and nothing is cached.
    /// </summary>
    private sealed class LiveLotInventory : ILotInventory
    {
        internal static readonly LiveLotInventory Instance = new();

        public IReadOnlyList<LotRecord> List(string kind) => Snapshot(kind);

        /// <summary>
        /// Scans a fresh snapshot case-insensitively and returns the first match, so each lookup
        /// costs a full snapshot of that kind.
        /// </summary>
        public LotRecord Get(string kind, string name)
        {
            foreach (var record in Snapshot(kind))
                if (string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase))
                    return record;
            return null;
        }

        private static IReadOnlyList<LotRecord> Snapshot(string kind)
        {
            if (kind.Equals("actions", StringComparison.OrdinalIgnoreCase))
            {
                // Route events are skipped here, and unnamed entries are skipped in every kind,
                // since a row without a name could not be looked up by Get.
                var actions = Actions.ActionHandler.SnapshotActions();
                if (actions == null || actions.Count == 0) return Array.Empty<LotRecord>();
                var result = new List<LotRecord>();
                foreach (var a in actions)
                {
                    if (a.IsRouteEvent || string.IsNullOrWhiteSpace(a.Name)) continue;
                    result.Add(new LotRecord { Name = a.Name, Type = a.Trigger.ToString(), Definition = a.OriginalCode });
                }
                return result;
            }

            if (kind.Equals("models", StringComparison.OrdinalIgnoreCase))
            {
                var models = Models.ModelHandler.SnapshotModels();
                if (models == null || models.Count == 0) return Array.Empty<LotRecord>();
                var result = new List<LotRecord>(models.Count);
                foreach (var m in models)
                {
                    if (string.IsNullOrWhiteSpace(m.Name)) continue;
                    result.Add(new LotRecord { Name = m.Name, Type = m.Behaviour.ToString(), Definition = m.OriginalCode });
                }
                return result;
            }

            if (kind.Equals("routes", StringComparison.OrdinalIgnoreCase))
            {
                // Plain wiring routes only - agent definitions have their own kind.
                var routes = Routes.RouteHandler.SnapshotRoutes();
                if (routes == null || routes.Count == 0) return Array.Empty<LotRecord>();
                var result = new List<LotRecord>(routes.Count);
                foreach (var r in routes)
                {
                    // IsAgentDefinition splits the same route snapshot between routes and agents,
                    // so each named route lands in exactly one of the two kinds.
                    if (string.IsNullOrWhiteSpace(r.Name) || Routes.RouteHandler.IsAgentDefinition(r)) continue;
                    result.Add(new LotRecord { Name = r.Name, Type = r.Type, Definition = r.OriginalCode });
                }
                return result;
            }

            if (kind.Equals("agents", StringComparison.OrdinalIgnoreCase))
            {
                var routes = Routes.RouteHandler.SnapshotRoutes();
                if (routes == null || routes.Count == 0) return Array.Empty<LotRecord>();
                var result = new List<LotRecord>();
                foreach (var r in routes)
                {
                    if (string.IsNullOrWhiteSpace(r.Name) || !Routes.RouteHandler.IsAgentDefinition(r)) continue;
                    // type is the LLM route the agent uses.
                    result.Add(new LotRecord { Name = r.Name, Type = AgentDefinitionLowering.LlmRouteOf(r), Definition = r.OriginalCode });
                }
                return result;
            }

            if (kind.Equals("rules", StringComparison.OrdinalIgnoreCase))
            {
                // Rules are grouped by operation, and the same name can appear under several
                // operations.
                var rules = Rules.PermissionRules.RulesByOperation;
                if (rules == null || rules.Count == 0) return Array.Empty<LotRecord>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var result = new List<LotRecord>();
                foreach (var kvp in rules)
                {
                    if (kvp.Value == null) continue;
                    foreach (var rule in kvp.Value)
                    {
                        // seen keeps only the first occurrence, so a rule listed under two
                        // operations appears once, typed with whichever operation the dictionary
                        // enumerates first.
                        if (string.IsNullOrWhiteSpace(rule.Name) || !seen.Add(rule.Name)) continue;
                        result.Add(new LotRecord { Name = rule.Name, Type = kvp.Key.ToString(), Definition = rule.OriginalCode });
                    }
                }
                return result;
            }

            if (kind.Equals("things", StringComparison.OrdinalIgnoreCase))
            {
                // No workspace bound -> no things to inventory.
                if (string.IsNullOrWhiteSpace(StationRuntime.CFBasePath))
                    return Array.Empty<LotRecord>();
                // Stored things; type is root/template.
                ThingListResult all;
                // A thrown exception and an unsuccessful result both yield an empty list, so a
                // failing store reads as having no things.
                try { all = ThingManager.Shared.ListThings(); }
                catch (Exception) { return Array.Empty<LotRecord>(); }
                if (!all.Success || all.Things.Count == 0) return Array.Empty<LotRecord>();

                var result = new List<LotRecord>(all.Things.Count);
                foreach (var thing in all.Things)
                {
                    if (string.IsNullOrWhiteSpace(thing.Name)) continue;
                    // Each thing's source is fetched separately: listing costs one GetSource call
                    // per thing, even though ReadLotKind keeps only name and type.
                    result.Add(new LotRecord
                    {
                        Name = thing.Name,
                        Type = thing.Kind,
                        Definition = ThingManager.Shared.GetSource(thing.Name)
                    });
                }
                return result;
            }

            // Unknown kinds give an empty list; ReadLot never gets here because it checks LotKinds
            // first.
            return Array.Empty<LotRecord>();
        }
    }
}
