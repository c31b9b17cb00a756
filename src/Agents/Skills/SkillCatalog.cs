namespace TalroTix.Agents.Skills;

using Serilog;

using System.Collections.Frozen;
using System.Reflection;
using System.Text;

/// <summary>
/// Holds the bundled skill cards, merges in broker custom skills, and resolves load requests,
/// including legacy aliases and connector cards.
/// </summary>
public static class SkillCatalog
{
    /// <summary>
    /// Only embedded resources whose manifest name contains this segment and ends in ".md" are read
    /// as cards.
    /// </summary>
    private const string ResourceSuffixMarker = ".Agents.Skills.";

    /// <summary>
    /// Card-name suffix marking a skill as one section of the complete LOT reference
    /// (<c>lot-actions-reference</c>, <c>lot-models-reference</c>, ...). References stay out of the card lines of
    /// <c>GetSkillList()</c> - they are a large, token-heavy wall of source - and are loaded on demand instead:
    /// whole (<c>load_skill</c> with no <c>section</c>) or one section at a time. This is what stops a small model
    /// choking when it loads the entire reference just to make one type mapping. Naming convention rather than a
    /// code-side list: adding a reference means shipping a resource ending in this suffix.
    /// </summary>
    public const string ReferenceSuffix = "-reference";

    /// <summary>
    /// The single card a scripted DEFINE AGENT gets EXTRA, on top of <c>GetSkillList()</c>: a concise guide to the
    /// script's own syntax (<c>lot-core.md</c>). Nothing for an advisory MCP/VS Code/chat agent, which teaches itself
    /// through the tool schemas.
    /// </summary>
    public const string CoreCard = "lot-core";

    /// <summary>
    /// Codes for the curated skills (curated cards + per-section references). The standalone generated
    /// connector family (<c>rest-api-connectors/{code}</c>) is not part of this set but resolves through
    /// <see cref="TryLoadSkill(string, IReadOnlyDictionary{string, AgentSkill}, out string)"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, AgentSkill> GetAll() => Skills;

    /// <summary>
    /// The match is case-sensitive, so a name ending in "-Reference" is treated as an ordinary
    /// card.
    /// </summary>
    public static bool IsReference(string name) => name.EndsWith(ReferenceSuffix, StringComparison.Ordinal);

    /// <summary>
    /// The skill's Markdown body, or a message listing what IS available when the name is unknown: what a scripted
    /// agent sees, so a mistyped name self-corrects instead of erroring opaquely.
    /// </summary>
    public static string LoadSkill(string name)
    {
        if (!TryLoadSkill(name, Skills, out string body))
        {
            // Names are listed in order so the message is stable; this overload sees only the
            // bundled cards, never custom ones.
            return $"Unknown skill '{name}'. Available skills: {string.Join(", ", Skills.Keys.Order())}";
        }

        return body;
    }

    /// <summary>
    /// The skill's Markdown body from the supplied catalogue, honouring <see cref="LegacyAliases"/>, or <c>false</c>
    /// for unknown names. This is the FULL load of a card.
    ///
    /// The connector family resolves AFTER the catalogue and the alias table: a <c>rest-api-connectors/{code}</c>
    /// name is rendered from the bundled route template.
    /// </summary>
    public static bool TryLoadSkill(string name, IReadOnlyDictionary<string, AgentSkill> catalogue, out string body)
    {
        ArgumentNullException.ThrowIfNull(catalogue);

        body = string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Lookup is ordinal after trimming, so "lot-core " resolves but "LOT-CORE" does not.
        string key = name.Trim();
        // A direct catalogue hit wins over an alias, so a card actually named like a legacy alias
        // shadows the mapping.
        if (catalogue.TryGetValue(key, out AgentSkill? skill) ||
            (LegacyAliases.TryGetValue(key, out string? mapped) && catalogue.TryGetValue(mapped, out skill)))
        {
            body = skill.Content;
            return true;
        }

        // Connector names are tried last, so a catalogue entry carrying a connector-style name
        // takes precedence over the generated card.
        if (RestApiConnectorSkill.TryLoadConnector(key, out string? connectorBody))
        {
            // TryLoadConnector always sets content when it returns true, so the null-forgiving
            // operator holds here.
            body = connectorBody!;
            return true;
        }

        return false;
    }

    /// <summary>
    /// <c>load_skill</c>'s read path with BOTH the custom catalogue and the optional <c>section</c> argument
    /// resolved. With no <c>section</c> it is the whole-skill load above; with one it returns that section of the
    /// body. Unknown skills always list the full available set, custom included.
    /// </summary>
    public static SkillLoadResult LoadSkill(string name, string? section, BrokerSkillStore? store = null)
    {
        IReadOnlyDictionary<string, AgentSkill> catalogue = GetCatalogue(store);
        if (!TryLoadSkill(name, catalogue, out string body))
        {
            return new SkillLoadResult(true, $"Unknown skill '{name}'. Available skills: {string.Join(", ", catalogue.Keys.Order(StringComparer.Ordinal))}");
        }

        // The trimmed name is passed on because the lookup above also used the trimmed name.
        return SkillSections.Present(name.Trim(), body, section, "load_skill");
    }

    /// <summary>
    /// Whether <paramref name="name"/> is a SOURCE-BUNDLED curated card, either directly or through
    /// <see cref="LegacyAliases"/>: a mapped old name (<c>lot-panels</c> → <c>lot-panels-reference</c>) IS that card.
    /// </summary>
    public static bool IsBuiltIn(string name) =>
        Skills.ContainsKey(name) ||
        (LegacyAliases.TryGetValue(name, out string? mapped) && Skills.ContainsKey(mapped));

    /// <summary>
    /// The catalogue a loading agent resolves skills against: the static <c>.agents/skills</c> cards plus the
    /// BROKER's own custom library, so a skill added to the running broker resolves exactly like a shipped card,
    /// with no per-agent redeploy. A custom skill sharing a name overrides the static card (the library is the
    /// newer authority). Built per call.
    /// </summary>
    public static IReadOnlyDictionary<string, AgentSkill> GetCatalogue(BrokerSkillStore? store = null)
    {
        // Copying the bundled cards first and assigning custom skills afterwards makes a custom
        // skill with the same name replace the bundled card.
        Dictionary<string, AgentSkill> merged = new(Skills, StringComparer.Ordinal);
        foreach (StoredSkill custom in (store ?? BrokerSkillStore.Shared).All)
        {
            merged[custom.Name] = new AgentSkill(custom.Name, custom.Current.Description, custom.Current.Body);
        }

        return merged;
    }

    /// <summary>
    /// The skill's Markdown body for a custom library skill attached to the agent, or for a built-in name (or its
    /// <see cref="LegacyAliases"/> name); otherwise a message explaining why it did not load. Names match
    /// case-sensitively.
    /// </summary>
    public static string LoadSkill(string name, IReadOnlyCollection<string>? attached, BrokerSkillStore? store = null) =>
        LoadSkill(name, null, attached ?? Array.Empty<string>(), store).Text;

    /// <summary>
    /// The MCP meta-tools' read path: an attached custom library skill wins, then the built-in cards. A custom skill
    /// stored on the broker but not attached is reported as such; an unknown name lists the built-in cards plus the
    /// attached custom skills.
    /// </summary>
    /// <param name="section">null = whole card; otherwise heading name/prefix (the meta-tool's <c>section</c> argument).</param>
    public static SkillLoadResult LoadSkill(string name, string? section, IReadOnlyCollection<string> attached, BrokerSkillStore? store = null, string toolName = "broker__load_skill")
    {
        ArgumentNullException.ThrowIfNull(attached);

        store ??= BrokerSkillStore.Shared;
        name = name?.Trim() ?? string.Empty;
        // An attached custom skill is checked before the bundled cards, so it overrides a bundled
        // card with the same name for this agent only.
        if (attached.Contains(name, StringComparer.Ordinal) && store.TryGet(name, out StoredSkill? custom))
        {
            return SkillSections.Present(name, custom.Current.Body, section, toolName);
        }

        if (TryLoadSkill(name, Skills, out string body))
        {
            return SkillSections.Present(name, body, section, toolName);
        }

        // A custom skill that exists but is not attached gets its own message, so the agent learns
        // to attach it rather than seeing it as a typo.
        if (store.TryGet(name, out _))
        {
            return new SkillLoadResult(true, $"Skill '{name}' is stored on this broker but is not attached to this agent (WITH SKILLS).");
        }

        return new SkillLoadResult(true, $"Unknown skill '{name}'. Available skills: {string.Join(", ", AvailableNames(attached, store))}");
    }

    /// <summary>
    /// The skill overview: one line per curated non-reference card and per attached custom library skill, plus one
    /// line naming the complete references. An attached custom skill overrides a card of the same name; zero side
    /// effects.
    /// </summary>
    /// <returns>The <c>- name: description</c> lines, one per line, in deterministic order.</returns>
    public static string GetSkillList(IReadOnlyCollection<string>? attached, BrokerSkillStore? store = null)
    {
        SortedDictionary<string, string> cards = new(StringComparer.Ordinal);
        SortedSet<string> references = new(StringComparer.Ordinal);

        foreach (AgentSkill skill in Skills.Values)
        {
            // References are listed separately below; an attached custom skill of the same name is promoted to an
            // ordinary card.
            if (IsReference(skill.Name))
            {
                _ = references.Add(skill.Name);
            }
            else
            {
                cards[skill.Name] = skill.Description;
            }
        }

        // Custom skills only reach the list when they are attached and still found in the store;
        // attached names missing from the store are skipped silently.
        if (attached is not null && attached.Count > 0)
        {
            store ??= BrokerSkillStore.Shared;
            foreach (string candidate in attached)
            {
                if (store.TryGet(candidate, out StoredSkill? custom))
                {
                    // If an attached custom skill shares a reference's name, it is moved from the
                    // references line to an ordinary card line, so it is not listed twice.
                    _ = references.Remove(candidate);
                    cards[candidate] = custom.Current.Description;
                }
            }
        }

        StringBuilder text = new();
        foreach ((string name, string description) in cards)
        {
            text.AppendLine($"- {name}: {description}");
        }

        if (references.Count > 0)
        {
            // All references go on one line, so the overview stays short however many sections are
            // shipped.
            _ = text.Append("Complete references, for detail the cards leave out (load one section at a time): ").AppendJoin(", ", references).AppendLine();
        }

        return text.ToString();
    }

    public static string GetSkillList() => GetSkillList(null);

    private static IEnumerable<string> AvailableNames(IReadOnlyCollection<string> attached, BrokerSkillStore store)
    {
        // Bundled names, including references, plus attached custom skills found in the store; the
        // set removes duplicates and keeps ordinal order.
        SortedSet<string> names = new(Skills.Keys, StringComparer.Ordinal);
        foreach (string candidate in attached)
        {
            if (store.TryGet(candidate, out _))
            {
                _ = names.Add(candidate);
            }
        }

        return names;
    }

    /// <summary>
    /// Loads the curated cards from the embedded <c>.agents/skills</c> Markdown resources, then REPLACES the
    /// connector-family prose card with a rendering that appends the bundled connector catalogue (or drops it when
    /// no connector templates are bundled).
    /// </summary>
    private static Dictionary<string, AgentSkill> Load()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        Dictionary<string, AgentSkill> loaded = new(StringComparer.Ordinal);
        foreach (string resource in assembly.GetManifestResourceNames())
        {
            if (!resource.Contains(ResourceSuffixMarker, StringComparison.Ordinal) ||
                !resource.EndsWith(".md", StringComparison.Ordinal))
            {
                continue;
            }

            using Stream? stream = assembly.GetManifestResourceStream(resource);
            if (stream is null)
            {
                continue;
            }

            using StreamReader reader = new(stream);
            // Cards without valid frontmatter come back null and are skipped without a warning.
            AgentSkill? skill = Parse(reader.ReadToEnd(), out SkillAudience audience, out IReadOnlyList<string> unknownAudience);
            if (skill is not null && unknownAudience.Count > 0)
            {
                // An unknown audience token is reported rather than silently ignored.
                Log.Warning(
                    "Skill {Skill} declares unknown audience value(s) {Unknown}; expected broker and/or external",
                    skill.Name,
                    string.Join(", ", unknownAudience));
            }

            // Only skills meant for broker agents join the catalogue; an unset audience defaults to broker.
            if (skill is not null && audience.HasFlag(SkillAudience.Broker))
            {
                // Where two resources share a card name, the one read last wins, and resource
                // order is not sorted here.
                loaded[skill.Name] = skill;
            }
        }

        // This runs after all cards are read, so the connector catalogue always replaces the card
        // as it was parsed.
        if (loaded.TryGetValue(RestApiConnectorSkill.Name, out AgentSkill? apps))
        {
            AgentSkill? rendered = RestApiConnectorSkill.WithCatalogue(apps);
            if (rendered is not null)
            {
                loaded[rendered.Name] = rendered;
            }
            else
            {
                // No bundled connector templates in this catalogue: a list of app codes that cannot compile would
                // only mislead the model, so the family is not advertised at all.
                _ = loaded.Remove(RestApiConnectorSkill.Name);
            }
        }

        return loaded;
    }

    /// <summary>
    /// Filled once, when the type is first used; GetAll and the other readers see this same
    /// dictionary.
    /// </summary>
    private static readonly Dictionary<string, AgentSkill> Skills = Load();

    /// <summary>
    /// Category-family legacy names still accepted: <c>lot-connectors</c> / <c>lot-models</c> / … resolve to their
    /// split successor (<c>…-reference</c>) rather than erroring, so a custom agent authored against the old names
    /// self-corrects. A genuinely unknown name still lists the available skills.
    /// </summary>
    public static readonly FrozenDictionary<string, string> LegacyAliases = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["lot-actions"] = "lot-actions-reference",
        ["lot-models"] = "lot-models-reference",
        ["lot-rules"] = "lot-rules-reference",
        ["lot-connectors"] = "lot-connectors-reference",
        ["lot-panels"] = "lot-panels-reference",
        ["lot-things"] = "lot-things-reference",
        ["lot-agents"] = "lot-agents-reference",
        ["lot-themes"] = "lot-themes-reference",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Entity noun → curated card. Case-insensitive nouns: "panel" is canonical for panels, "visu" and "lotv" are
    /// accepted as synonyms, "route" is the scripted BUILD term for a REST API route while "connector" is the general
    /// advisory term - both map to <c>lot-connector</c>. Curated cards only: an entity's card is never a generated
    /// app card.
    /// </summary>
    public static readonly FrozenDictionary<string, string> EntityCards = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["action"] = "lot-action",
        ["model"] = "lot-model",
        ["rule"] = "lot-rule",
        ["connector"] = "lot-connector",
        ["route"] = "lot-connector",
        ["panel"] = "lot-panel",
        ["visu"] = "lot-panel",
        ["lotv"] = "lot-panel",
        ["thing"] = "lot-thing",
        ["agent"] = "lot-agent",
        ["theme"] = "lot-theme",
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    internal static AgentSkill? Parse(string raw, out SkillAudience audience) =>
        Parse(raw, out audience, out _);

    /// <summary>
    /// The audience-aware parse of a card's frontmatter (<c>name</c>, <c>description</c>, optional
    /// <c>audience</c>). A frontmatter-less document, or one without name or description, is rejected. Unknown
    /// audience tokens are reported through <paramref name="unknownAudience"/> - not silently swallowed - so the
    /// loader can warn.
    /// </summary>
    internal static AgentSkill? Parse(string raw, out SkillAudience audience, out IReadOnlyList<string> unknownAudience)
    {
        // A card with no audience line defaults to broker.
        audience = SkillAudience.Broker;
        unknownAudience = [];
        string normalized = raw.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (!normalized.StartsWith("---\n", StringComparison.Ordinal))
        {
            return null;
        }

        // The search starts at index 4, just past the opening fence, so the opening "---" cannot
        // be mistaken for the closing one. An empty block ("---\n---\n") is therefore not found
        // and the card is rejected.
        int end = normalized.IndexOf("\n---\n", 4, StringComparison.Ordinal);
        if (end < 0)
        {
            return null;
        }

        string? name = null;
        string? description = null;
        foreach (string line in normalized[4..end].Split('\n'))
        {
            // Lines with no colon, or that start with one, are ignored. Only the first colon
            // splits the line, so a value may contain colons.
            int colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            string key = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();
            if (key.Equals("name", StringComparison.Ordinal))
            {
                name = value;
            }
            else if (key.Equals("description", StringComparison.Ordinal))
            {
                description = value;
            }
            else if (key.Equals("audience", StringComparison.Ordinal))
            {
                // If "audience" appears more than once, the last line wins, including its list of
                // unknown tokens.
                audience = ParseAudience(value, out unknownAudience);
            }
        }

        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        // Skipping end + 5 drops the "\n---\n" closing fence; leading blank lines of the body are
        // trimmed as well.
        return new AgentSkill(name, description, normalized[(end + 5)..].TrimStart('\n'));
    }

    /// <summary>
    /// Parses an <c>audience</c> value ('broker' and/or 'external', case-insensitive, optionally in brackets and
    /// comma-separated). Known tokens combine; when none is known the audience is broker.
    /// </summary>
    internal static SkillAudience ParseAudience(string value, out IReadOnlyList<string> unknown)
    {
        SkillAudience audience = SkillAudience.None;
        List<string> unrecognised = [];
        // For example, "[Broker, external]" gives Broker | External, and "[foo]" gives Broker with
        // foo reported as unknown.
        foreach (string token in value.Trim('[', ']').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (token.Equals("broker", StringComparison.OrdinalIgnoreCase))
            {
                audience |= SkillAudience.Broker;
            }
            else if (token.Equals("external", StringComparison.OrdinalIgnoreCase))
            {
                audience |= SkillAudience.External;
            }
            else
            {
                unrecognised.Add(token);
            }
        }

        unknown = unrecognised;
        // If no token is recognised, including an empty value, the card falls back to broker, so
        // it still loads.
        return audience != SkillAudience.None ? audience : SkillAudience.Broker;
    }
}
