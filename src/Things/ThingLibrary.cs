namespace TalroTix.Things;

/// <summary>
/// The set of thing definitions the broker has loaded, with the project
/// each was saved under and a graph of which definition uses which,
/// derived from <c>Of</c> and the instantiation clauses.
/// The set is never edited in place — every mutation returns a fresh
/// library.
/// </summary>
public sealed class ThingLibrary
{
    private readonly Dictionary<string, ThingDefinition> _definitions;
    private readonly Dictionary<string, string> _projects;
    private readonly Dictionary<string, HashSet<string>> _usedBy;

    public ThingLibrary(IEnumerable<ThingDefinition> definitions, IReadOnlyDictionary<string, string>? projects = null)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        _definitions = new Dictionary<string, ThingDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (ThingDefinition definition in definitions)
        {
            // Later entries replace earlier ones with the same name, ignoring case, so the last
            // definition in the sequence wins.
            _definitions[definition.Name] = definition;
        }
        _projects = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (projects is not null)
        {
            foreach ((string name, string project) in projects)
            {
                // Project entries are kept only for names present in the set, and blank projects
                // are dropped, so Projects never names a missing definition.
                if (_definitions.ContainsKey(name) && !string.IsNullOrWhiteSpace(project))
                {
                    _projects[name] = project;
                }
            }
        }
        // Reverse edges: used name to the definitions that use it. Keys may name templates absent
        // from the set, since references are not checked here.
        _usedBy = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (ThingDefinition definition in _definitions.Values)
        {
            foreach (string? used in DirectUses(definition))
            {
                if (!_usedBy.TryGetValue(used!, out HashSet<string>? users))
                {
                    _usedBy[used!] = users = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                users.Add(definition.Name);
            }
        }
    }

    public IReadOnlyDictionary<string, ThingDefinition> Definitions => _definitions;

    /// <summary>
    /// Where each definition came from, by name — the project it was saved
    /// under. Definitions without a project have no entry.
    /// </summary>
    public IReadOnlyDictionary<string, string> Projects => _projects;

    /// <summary>
    /// The definitions that are roots.
    /// </summary>
    public IEnumerable<ThingDefinition> Roots => _definitions.Values.Where(d => d.IsRoot);

    public IEnumerable<ThingDefinition> Templates => _definitions.Values.Where(d => d.IsTemplate);

    public bool TryGet(string name, out ThingDefinition definition) => _definitions.TryGetValue(name, out definition!);

    /// <summary>The project a definition was saved under, or null when it has none.</summary>
    public string? ProjectOf(string name) => _projects.TryGetValue(name, out string? project) ? project : null;

    /// <summary>
    /// A library where the given definitions replace same-named entries
    /// (or are added) and every other definition stays. A project, when
    /// given, is recorded (or, when blank, cleared) for each replaced
    /// definition.
    /// </summary>
    public ThingLibrary Overlay(IEnumerable<ThingDefinition> definitions, string? project = null)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        Dictionary<string, ThingDefinition> replacements = new(_definitions, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> projects = new(_projects, StringComparer.OrdinalIgnoreCase);
        foreach (ThingDefinition definition in definitions)
        {
            // Removing first makes the stored key take the new definition's casing; assigning
            // alone would keep the old key's casing.
            replacements.Remove(definition.Name);
            replacements[definition.Name] = definition;
            // With a blank or null project every overlaid definition loses its project, so
            // overlaying without a project clears existing ones.
            if (string.IsNullOrWhiteSpace(project))
            {
                projects.Remove(definition.Name);
            }
            else
            {
                projects[definition.Name] = project;
            }
        }
        // Rebuilding through the constructor recomputes the usage graph from the merged set, so
        // edges from replaced definitions disappear.
        return new ThingLibrary(replacements.Values, projects);
    }

    /// <summary>
    /// A library the named definitions were removed from — their projects
    /// with them. Names that are not present are ignored.
    /// </summary>
    public ThingLibrary Without(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        HashSet<string> removed = new(names, StringComparer.OrdinalIgnoreCase);
        // Projects of removed names are passed along but filtered out by the constructor, since it
        // keeps only names still present.
        return new ThingLibrary(_definitions.Values.Where(d => !removed.Contains(d.Name)), _projects);
    }

    /// <summary>Definitions a definition uses, directly or through the definitions it uses.</summary>
    public IReadOnlySet<string> Uses(string name)
    {
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        // An unknown name yields an empty set rather than an error.
        if (!_definitions.TryGetValue(name, out ThingDefinition? definition))
        {
            return used;
        }
        Stack<ThingDefinition> pending = new();
        pending.Push(definition);
        while (pending.Count > 0)
        {
            foreach (string? target in DirectUses(pending.Pop()))
            {
                // Names not in the library are skipped and not reported. The set guards against
                // cycles, and a definition reachable from itself appears in its own result.
                if (_definitions.TryGetValue(target!, out ThingDefinition? found) && used.Add(found.Name))
                {
                    pending.Push(found);
                }
            }
        }
        return used;
    }

    /// <summary>Definitions that use a template directly.</summary>
    public IReadOnlySet<string> UsedBy(string templateName) =>
        _usedBy.TryGetValue(templateName, out HashSet<string>? users)
            ? new HashSet<string>(users, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The root definitions that reach a template — directly, or through
    /// any chain of definitions that use it. Users are walked transitively;
    /// the roots among them are reported.
    /// </summary>
    public IReadOnlySet<string> RootsUsing(string templateName)
    {
        HashSet<string> roots = new(StringComparer.OrdinalIgnoreCase);
        // The template starts as walked so a cycle back to it is not followed again; it is never
        // reported even when it is itself a root.
        HashSet<string> walked = new(StringComparer.OrdinalIgnoreCase) { templateName };
        Stack<string> pending = new();
        pending.Push(templateName);
        while (pending.Count > 0)
        {
            if (!_usedBy.TryGetValue(pending.Pop(), out HashSet<string>? users))
            {
                continue;
            }
            foreach (string user in users)
            {
                if (!walked.Add(user))
                {
                    continue;
                }
                // Indexing directly is sound because every user in the graph came from a
                // definition held in this library.
                if (_definitions[user].IsRoot)
                {
                    roots.Add(user);
                }
                // Roots are walked further too, so a root used by another definition still leads
                // to that definition's roots.
                pending.Push(user);
            }
        }
        return roots;
    }

    /// <summary>
    /// The roots a payload of definitions affects. Roots in the payload
    /// come first, in payload order. Every other definition that is new or
    /// whose text differs from the previous library's adds the roots that
    /// use it in this library, sorted by name. Each root is reported once.
    /// </summary>
    public IReadOnlyList<string> AffectedRoots(IEnumerable<ThingDefinition> payload, ThingLibrary previous)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(previous);
        List<string> roots = new();
        HashSet<string> onList = new(StringComparer.OrdinalIgnoreCase);
        List<string> templates = new();
        foreach (ThingDefinition definition in payload)
        {
            if (definition.IsRoot)
            {
                // A root repeated in the payload is listed once, at its first position.
                if (onList.Add(definition.Name))
                {
                    roots.Add(definition.Name);
                }
                continue;
            }
            // A definition counts as changed when it is new to the previous library, its source
            // differs after normalizing line endings and trailing whitespace, or its template flag
            // differs.
            if (!previous.TryGet(definition.Name, out ThingDefinition stored) || !SameText(stored, definition))
            {
                templates.Add(definition.Name);
            }
        }
        // Sorting with the same case-insensitive comparer gives the extra roots a stable order,
        // for example Beta before gamma, while payload roots keep payload order ahead of them.
        SortedSet<string> extra = new(StringComparer.OrdinalIgnoreCase);
        foreach (string template in templates)
        {
            // Roots using a changed template are looked up in this library, so usages added in the
            // payload count and usages it removed do not.
            extra.UnionWith(RootsUsing(template));
        }
        foreach (string extraRoot in extra)
        {
            if (onList.Add(extraRoot))
            {
                roots.Add(extraRoot);
            }
        }
        return roots;
    }

    // Line endings and trailing whitespace are not differences in text.
    internal static string NormalizeSource(string source) =>
        source.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd();

    /// <summary>
    /// Only the template flag and normalized source are compared; other members are not.
    /// </summary>
    private static bool SameText(ThingDefinition stored, ThingDefinition candidate) =>
        stored.IsTemplate == candidate.IsTemplate && string.Equals(NormalizeSource(stored.Source), NormalizeSource(candidate.Source));

    private static IEnumerable<string> DirectUses(ThingDefinition definition)
    {
        if (definition.Of is not null)
        {
            yield return definition.Of;
        }
        foreach (ThingInstanceClause instance in definition.Instances)
        {
            yield return instance.Template;
        }
    }

    /// <summary>
    /// Shared empty instance; since libraries are never changed in place, one instance serves every
    /// caller.
    /// </summary>
    public static ThingLibrary Empty { get; } = new(Array.Empty<ThingDefinition>());
}
