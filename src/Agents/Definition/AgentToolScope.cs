namespace TalroTix.Agents.Definition;

/// <summary>
/// Every grant on <b>one tool</b> collapsed into a single flat set — the runtime half of the
/// <b>multi-profile union</b>.
///
/// <para>
/// Grants do not compose by nesting. Two <c>devices.write</c> grants on disjoint ranges are both
/// reachable, so the merged scope must cover both; collapsing them to the broader one would destroy
/// the machine's value. An <i>unscoped</i> grant (<c>{ "tool": { "ask": true } }</c> with nothing
/// inside) makes the tool unconditional, and nothing a sibling grant said can narrow it.
/// </para>
///
/// <para>
/// Where a topic is granted twice, the WIDER level wins — the same "granting more can only widen
/// reach" rule the over-grant lint applies statically.
/// </para>
/// </summary>
/// <remarks>
/// Pure and side-effect free, so it is unit-testable without a bus.
/// </remarks>
public sealed record AgentToolScope(
    string Tool,
    IReadOnlyList<AgentScopedValue> Topics,
    IReadOnlyList<AgentScopedValue> Targets,
    bool Unscoped,
    AgentToolLevel Level)
{
    /// <summary>
    /// Order-independent merge of <paramref name="grants"/>, one scope per tool. Every input grant
    /// contributes — the union runs over <i>all</i> configured grants, not over whichever one a task
    /// happens to name.
    /// </summary>
    public static IReadOnlyList<AgentToolScope> Merge(IReadOnlyList<AgentToolGrant> grants)
    {
        // A null list throws, but an empty list returns an empty result. Duplicate tool names are
        // expected, and each one widens the builder it shares.
        ArgumentNullException.ThrowIfNull(grants);

        // Tool names match ordinally, so "Tool" and "tool" produce two separate scopes.
        var builders = new Dictionary<string, Builder>(StringComparer.Ordinal);
        // A dictionary does not promise enumeration order, so this list records first-seen order.
        // Scopes come out in the order their tool first appears in the input.
        var order = new List<string>();

        foreach (var grant in grants)
        {
            if (!builders.TryGetValue(grant.Tool, out var builder))
            {
                // The builder is seeded with the first grant's level. Add then applies Broader
                // with that same level, which leaves it unchanged.
                builder = new Builder(grant.Level);
                builders[grant.Tool] = builder;
                order.Add(grant.Tool);
            }

            // Every grant is added, including later ones for the same tool. The result therefore
            // reflects the union of all grants, not just the first.
            builder.Add(grant);
        }

        var scopes = new List<AgentToolScope>(order.Count);
        foreach (var tool in order)
        {
            scopes.Add(builders[tool].Build(tool));
        }

        return scopes;
    }

    /// <summary>
    /// The broader of two levels on the <b>read ≺ write_confirm ≺ write</b> ladder — the same order
    /// the over-grant lint compares presets by.
    /// </summary>
    public static AgentToolLevel Broader(AgentToolLevel first, AgentToolLevel second)
    {
        // Write is checked first, so it dominates regardless of argument order. For example,
        // (Read, Write) and (Write, Read) both give Write.
        if (first == AgentToolLevel.Write || second == AgentToolLevel.Write)
        {
            return AgentToolLevel.Write;
        }

        // This is reached only when neither side is Write. Any unrecognised value falls through to
        // Read.
        if (first == AgentToolLevel.WriteConfirm || second == AgentToolLevel.WriteConfirm)
        {
            return AgentToolLevel.WriteConfirm;
        }

        return AgentToolLevel.Read;
    }

    /// <summary>The wire name of a level — an approval request carries this, not the enum.</summary>
    public static string LevelName(AgentToolLevel level) => level switch
    {
        AgentToolLevel.Write => "write",
        AgentToolLevel.WriteConfirm => "write_confirm",
        _ => "read",
    };

    /// <summary>
    /// The closest single grant expressing this scope, for the approval gate — which evaluates one
    /// grant's clause against one mutation.
    ///
    /// <para>
    /// Lossy in the direction that is SAFE for an enforcement floor: every topic and target here comes
    /// from a grant whose <c>Covers</c> held, so the synthesized grant's <c>Covers</c> holds too — it
    /// can only misgrade UP (confirm more), never down. An unscoped scope synthesizes an unscoped
    /// grant, which the gate treats as the whole tool — the same reading the scope itself uses.
    /// </para>
    /// </summary>
    public AgentToolGrant AsGrant()
    {
        if (Unscoped)
        {
            // Empty topic and target lists are how a grant says it covers the whole tool. The
            // scope-wide Level is kept as is.
            return new AgentToolGrant(Tool, Array.Empty<string>(), Array.Empty<string>(), Level);
        }

        // Starts at the lowest rung and widens only from the listed values. Topics at Read and
        // WriteConfirm with a target at Write give Write.
        var level = AgentToolLevel.Read;
        var topics = new List<string>(Topics.Count);
        foreach (var entry in Topics)
        {
            topics.Add(entry.Value);
            level = Broader(level, entry.Level);
        }

        var targets = new List<string>(Targets.Count);
        foreach (var entry in Targets)
        {
            targets.Add(entry.Value);
            level = Broader(level, entry.Level);
        }

        return new AgentToolGrant(Tool, topics, targets, level);
    }

    /// <summary>
    /// The broadest level THIS scope grants for a value <paramref name="covers"/> accepts. Never
    /// broader than a grant that actually covers the value.
    /// </summary>
    public AgentToolLevel? LevelOf(Func<string, bool> covers)
    {
        ArgumentNullException.ThrowIfNull(covers);

        if (Unscoped && Topics.Count == 0 && Targets.Count == 0)
        {
            return Level;
        }

        // An unscoped scope's Level covers every value; a scoped value can only widen it.
        AgentToolLevel? best = Unscoped ? Level : null;
        // Targets are consulted only when there are no topics. If any topic exists, a target match
        // contributes nothing.
        foreach (var entry in Topics.Count > 0 ? Topics : Targets)
        {
            if (!covers(entry.Value))
            {
                continue;
            }

            // The first match sets the level and later matches can only widen it. No match leaves
            // null, which is distinct from Read.
            best = best is { } current ? Broader(current, entry.Level) : entry.Level;
        }

        return best;
    }

    private sealed class Builder
    {
        private readonly List<AgentScopedValue> _topics = new();
        private readonly List<AgentScopedValue> _targets = new();
        private AgentToolLevel _level;
        private bool _unscoped;
        private AgentToolLevel? _unscopedLevel;

        public Builder(AgentToolLevel level) => _level = level;

        public void Add(AgentToolGrant grant)
        {
            // A grant's level always widens the scope level, even when the grant also adds scoped
            // values.
            _level = Broader(_level, grant.Level);

            // A grant that scopes nothing grants the whole tool.
            if (grant.Topics.Count == 0 && grant.Targets.Count == 0)
            {
                // This flag is sticky. Once any grant for the tool is unscoped, later scoped
                // grants cannot clear it.
                _unscoped = true;
                _unscopedLevel = _unscopedLevel is { } current ? Broader(current, grant.Level) : grant.Level;
            }

            // Each value carries the level of the grant that named it, not the merged scope level.
            AddValues(_topics, grant.Topics, grant.Level);
            AddValues(_targets, grant.Targets, grant.Level);
        }

        public AgentToolScope Build(string tool) => new(
            tool,
            _topics,
            _targets,
            _unscoped,
            _unscopedLevel ?? _level);

        /// <summary>Appends <paramref name="values"/> carrying <paramref name="level"/>, widening an
        /// already-present value rather than listing it twice.</summary>
        private static void AddValues(List<AgentScopedValue> merged, IReadOnlyList<string> values, AgentToolLevel level)
        {
            foreach (var value in values)
            {
                // Values compare ordinally with a linear search, so the cost grows quadratically
                // with the number of distinct values per tool.
                var index = merged.FindIndex(existing => string.Equals(existing.Value, value, StringComparison.Ordinal));
                if (index < 0)
                {
                    merged.Add(new AgentScopedValue(value, level));
                    continue;
                }

                // A repeated value keeps its first position and widens its level. For example,
                // "plant/a" at Read and then at Write becomes a single entry at Write.
                merged[index] = merged[index] with { Level = Broader(merged[index].Level, level) };
            }
        }
    }
}
