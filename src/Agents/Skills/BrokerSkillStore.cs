using System.Globalization;
using System.Text;
using System.Text.Json;
using TalroTix.Agents.Runtime;
using TalroTix.Station;
using Serilog;

namespace TalroTix.Agents.Skills;

/// <summary>
/// A stored skill: a named set of instructions an agent can attach and an administrator can
/// version without restarting the broker.
///
/// <para>
/// Every save is a new version; older ones are kept so that a change can be shown and
/// reverted. Skills that no agent references are still stored and published--an administrator
/// may be staging one for an agent about to be attached.
/// </para>
/// </summary>
public sealed class BrokerSkillStore
{
    /// <summary>
    /// Retained metadata for every stored skill:
    /// <c>$SYS/Calrorel/Skills/{name}</c> carries the current version's description, so skills
    /// can be listed without reading the file. The body is not published.
    /// </summary>
    public const string TopicRoot = "$SYS/Calrorel/Skills";

    /// <summary>
    /// Versions kept per skill. A skill is a little markdown; an unbounded history is not
    /// protection against losing work, it is a file growing until it is never written again.
    /// </summary>
    public const int MaxVersions = 20;

    /// <summary>
    /// The largest stored body, in characters.
    /// </summary>
    public const int MaxBodyLength = 64_000;

    public static BrokerSkillStore Shared { get; } = new(
        path: () => StationRuntime.ConfigPathAgentSkills,
        publishRetained: PublishThroughStation);

    public BrokerSkillStore(
        Func<string?>? path = null,
        Action<string, string>? publishRetained = null,
        Func<string, bool>? isBuiltIn = null)
    {
        // With no path the store runs in memory only; with no publisher, metadata goes nowhere.
        _path = path ?? (() => null);
        _publishRetained = publishRetained ?? ((_, _) => { });
        _isBuiltIn = isBuiltIn ?? SkillCatalog.IsBuiltIn;
    }

    /// <summary>
    /// The agents currently deployed and what each attaches, in execution order. Supplied by
    /// whoever deploys: the store cannot ask the agent controller itself without a reference
    /// cycle, and a function keeps that dependency pointing the right way.
    /// </summary>
    public Func<IReadOnlyDictionary<string, IReadOnlyList<string>>> AgentSkills { get; set; } =
        () => new Dictionary<string, IReadOnlyList<string>>();

    public void EnsureLoaded()
    {
        lock (_gate)
        {
            // The flag is set before the file is read, so a failed or empty read is not retried.
            if (_loaded) return;
            _loaded = true;

            var path = PathOrNull();
            if (path == null) return;

            var file = AgentStateFile.Read<SkillFileData>(path, What);
            foreach (var stored in file?.Skills ?? [])
            {
                // Entries with an invalid name or no versions are skipped, which keeps Current
                // from ever indexing an empty list.
                if (!SkillNames.IsValid(stored.Name) || stored.Versions.Count == 0) continue;
                if (_isBuiltIn(stored.Name))
                {
                    // Loaded rather than dropped: deleting it here would destroy it on the next
                    // write.
                    Log.Warning("Stored skill {Skill} has the name of a built-in skill; agents that attach it get the stored one", stored.Name);
                }
                // A later duplicate name in the file replaces an earlier one.
                _skills[stored.Name] = stored;
            }
        }

        // Publishing runs outside the lock, and every call after the first load republishes all
        // skills' metadata too.
        PublishAll();
    }

    public bool TryGet(string name, out StoredSkill skill)
    {
        EnsureLoaded();
        lock (_gate) return _skills.TryGetValue(name, out skill!);
    }

    public IReadOnlyList<StoredSkill> All
    {
        get
        {
            EnsureLoaded();
            lock (_gate) return _skills.Values.OrderBy(skill => skill.Name, StringComparer.Ordinal).ToArray();
        }
    }

    /// <summary>
    /// Store a skill from complete markdown.
    ///
    /// <para>
    /// The frontmatter names the skill and carries its description; the body is the version's
    /// content. Re-adding an existing name appends a version rather than overwriting.
    /// </para>
    /// </summary>
    public SkillStoreResult Add(string? name, string markdown)
    {
        EnsureLoaded();

        var skill = SkillCatalog.Parse(markdown ?? string.Empty, out _);
        if (skill == null)
        {
            return SkillStoreResult.Refused(
                "A skill is markdown that starts with frontmatter: ---, name: <name>, description: <one line>, ---, then the body.");
        }

        // A name typed on the command line must agree with the one the markdown declares, or
        // one skill would be known by two names.
        if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name, skill.Name, StringComparison.Ordinal))
        {
            return SkillStoreResult.Refused($"The command names skill '{name}' but its frontmatter names '{skill.Name}'.");
        }

        if (!SkillNames.IsValid(skill.Name))
        {
            return SkillStoreResult.Refused($"'{skill.Name}' is not a valid skill name: use letters, digits, '-' or '_', at most {64} characters.");
        }

        if (_isBuiltIn(skill.Name))
        {
            return SkillStoreResult.Refused(
                $"'{skill.Name}' is a built-in skill and cannot be replaced; choose another name.");
        }

        // The limit applies to the body alone; the frontmatter is not counted.
        if (skill.Content.Length > MaxBodyLength)
        {
            return SkillStoreResult.Refused($"The skill body is {skill.Content.Length} characters; the limit is {MaxBodyLength}.");
        }

        StoredSkill? stored;
        lock (_gate)
        {
            // Everything from lookup to save runs under one lock, so two concurrent adds to one
            // skill cannot take the same version number.
            if (!_skills.TryGetValue(skill.Name, out stored))
            {
                stored = new StoredSkill { Name = skill.Name };
                _skills[skill.Name] = stored;
            }

            stored.Versions.Add(new StoredSkillVersion
            {
                Version = stored.Versions.Count == 0 ? 1 : stored.Current.Version + 1,
                Description = skill.Description,
                Body = skill.Content,
                UpdatedUtc = DateTime.UtcNow,
            });

            while (stored.Versions.Count > MaxVersions) stored.Versions.RemoveAt(0);

            // A failed write does not roll back memory; the new version stays live either way.
            SaveLocked();
        }

        Publish(skill.Name);
        return SkillStoreResult.Ok($"Skill '{skill.Name}' stored as version {stored.Current.Version}.");
    }

    /// <summary>
    /// Remove a skill, refusing while any agent attaches it.
    /// </summary>
    public SkillStoreResult Remove(string name)
    {
        EnsureLoaded();

        // The attachment check runs outside the lock, so an agent attaching in the meantime is not
        // seen.
        var users = AgentsReferencing(name);
        if (users.Count > 0)
        {
            return SkillStoreResult.Refused(
                $"Skill '{name}' is attached to {string.Join(", ", users)}; remove it from their WITH SKILLS first.",
                users);
        }

        lock (_gate)
        {
            if (!_skills.Remove(name)) return SkillStoreResult.Refused($"No stored skill is named '{name}'.");
            SaveLocked();
        }

        // An empty retained message clears the metadata, so a listing taken cold does not still
        // show a skill that no longer exists.
        _publishRetained($"{TopicRoot}/{name}", string.Empty);
        return SkillStoreResult.Ok($"Skill '{name}' removed.");
    }

    /// <summary>The skills listing: name, current version, description, users.</summary>
    public string ListJson()
    {
        return JsonSerializer.Serialize(All.Select(skill => Metadata(skill)).ToList());
    }

    /// <summary>
    /// The full markdown of a skill, optionally at an older version.
    /// </summary>
    public SkillStoreResult Show(string name, int? version)
    {
        if (!TryGet(name, out var skill)) return SkillStoreResult.Refused($"No stored skill is named '{name}'.");

        StoredSkillVersion? found;
        lock (_gate)
        {
            // With no version given, the current one is shown.
            var wanted = version ?? skill.Current.Version;
            found = skill.Versions.FirstOrDefault(candidate => candidate.Version == wanted);
        }

        if (found == null)
        {
            // The list of kept versions is read outside the lock.
            return SkillStoreResult.Refused($"Skill '{name}' has no version {version}; kept versions: {string.Join(", ", skill.Versions.Select(v => v.Version))}.");
        }

        return SkillStoreResult.Ok(Markdown(skill.Name, found));
    }

    /// <summary>
    /// Publish every skill's metadata.
    /// </summary>
    public void PublishAll()
    {
        foreach (var skill in AllLoaded()) Publish(skill.Name);
    }

    /// <summary>
    /// The skill version as markdown: frontmatter with name, description, version and update
    /// time, then the body.
    /// </summary>
    internal static string Markdown(string name, StoredSkillVersion version)
    {
        var sb = new StringBuilder();
        sb.Append("---\n");
        sb.Append("name: ").Append(name).Append('\n');
        sb.Append("description: ").Append(version.Description).Append('\n');
        sb.Append("version: ").Append(version.Version.ToString(CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("updated: ").Append(version.UpdatedUtc.ToString("O", CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("---\n");
        sb.Append(version.Body);
        return sb.ToString();
    }

    /// <summary>Which deployed agents attach this skill, by agent name, for an error message.</summary>
    internal IReadOnlyList<string> AgentsReferencing(string name)
    {
        var users = new List<string>();
        foreach (var (agent, skills) in AgentSkills())
        {
            // Names are compared ordinally, so a different case counts as a different skill.
            if (skills.Contains(name, StringComparer.Ordinal)) users.Add(agent);
        }

        users.Sort(StringComparer.Ordinal);
        return users;
    }

    IReadOnlyList<StoredSkill> AllLoaded()
    {
        lock (_gate) return _skills.Values.ToArray();
    }

    void Publish(string name)
    {
        StoredSkill? skill;
        lock (_gate) _skills.TryGetValue(name, out skill);
        // A skill removed between the caller's step and this lookup publishes nothing.
        if (skill != null) _publishRetained($"{TopicRoot}/{name}", JsonSerializer.Serialize(Metadata(skill)));
    }

    Dictionary<string, object?> Metadata(StoredSkill skill)
    {
        StoredSkillVersion current;
        lock (_gate) current = skill.Current;

        return new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["name"] = skill.Name,
            ["description"] = current.Description,
            ["version"] = current.Version,
            ["updated"] = current.UpdatedUtc.ToString("O", CultureInfo.InvariantCulture),
            ["agents"] = AgentsReferencing(skill.Name),
        };
    }

    string? PathOrNull()
    {
        try
        {
            return _path();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "The stored skills file could not be resolved; skills are kept in memory only");
            return null;
        }
    }

    void SaveLocked()
    {
        var path = PathOrNull();
        if (path == null) return;

        // Must be called under _gate: it snapshots _skills for the write.
        var file = new SkillFileData { Skills = _skills.Values.ToList() };
        var expected = file.Skills.Count;
        // The write is checked by comparing the skill count read back with the count written.
        AgentStateFile.Write(path, file, What, written => written.Skills.Count == expected);
    }

    /// <summary>
    /// Publish through <c>StationRuntime.SendPublishOfTopic</c>; a failure is logged, not thrown.
    /// </summary>
    static void PublishThroughStation(string topic, string payload)
    {
        try
        {
            StationRuntime.SendPublishOfTopic(topic, payload, PublisherClientId, qos: 0, retain: true);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Failed to publish skill metadata to {Topic}", topic);
        }
    }

    /// <summary>The client id skill metadata is published under: one name, so a connection ACL can allow exactly it.</summary>
    internal const string PublisherClientId = TalroTix.Helpers.BrokerMqttClientIds.InternalSentinel + "SkillStorePublisher";

    /// <summary>What the shared state file is named in log and error messages.</summary>
    const string What = "Agent skills";

    readonly Func<string?> _path;
    readonly Action<string, string> _publishRetained;
    readonly Func<string, bool> _isBuiltIn;
    bool _loaded;

    readonly object _gate = new();
    readonly Dictionary<string, StoredSkill> _skills = new(StringComparer.Ordinal);

    /// <summary>What is kept per skill on disk: its version history.</summary>
    sealed class SkillFileData
    {
        public List<StoredSkill> Skills { get; set; } = [];
    }
}

/// <summary>A stored skill: its name and every kept version, newest last.</summary>
public sealed class StoredSkill
{
    public string Name { get; set; } = string.Empty;

    /// <remarks>
    /// Never empty: a skill with no versions is not kept (<see cref="BrokerSkillStore.Add"/> creates
    /// the first one before the store can forget it).
    /// </remarks>
    public List<StoredSkillVersion> Versions { get; set; } = [];

    /// <summary>
    /// Throws on an empty list; the loader and Add keep at least one version.
    /// </summary>
    public StoredSkillVersion Current => Versions[^1];
}

/// <summary>
/// One version of a stored skill.
///
/// <para>
/// There is deliberately no canonical markdown string kept here: it is reconstructed from
/// <see cref="Description"/>, <see cref="Body"/> and <see cref="Version"/> when shown, so those
/// are the only authority and cannot drift apart.
/// </para>
/// </summary>
public sealed class StoredSkillVersion
{
    /// <remarks>
    /// Stored verbatim, so diffing two versions shows exactly what an administrator changed.
    /// </remarks>
    public string Body { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <remarks>
    /// The number a version is shown and selected by. Monotonic per skill even across trimming,
    /// so a just-removed version is never reused.
    /// </remarks>
    public int Version { get; set; }

    public DateTime UpdatedUtc { get; set; }
}

/// <summary>
/// Outcome of mutating the stored-skill set from the command line.
/// </summary>
public sealed record SkillStoreResult(bool Success, string Message, IReadOnlyList<string> Agents)
{
    public static SkillStoreResult Ok(string message)
        => new(true, message, Array.Empty<string>());

    public static SkillStoreResult Refused(string message, IReadOnlyList<string>? agents = null)
        => new(false, message, agents ?? Array.Empty<string>());
}
