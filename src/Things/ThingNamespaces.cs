namespace TalroTix.Things;

/// <summary>
/// Type-based namespaces. Agents share the route namespace; every other kind has its own.
/// </summary>
public static class ThingNamespaces
{
    /// <summary>
    /// Agent maps to Route so an agent and a route with the same name collide; all other kinds map
    /// to themselves.
    /// </summary>
    public static ThingClauseKind Of(ThingClauseKind kind) =>
        kind == ThingClauseKind.Agent ? ThingClauseKind.Route : kind;

    /// <summary>
    /// True when the two kinds must not reuse a name, for example Agent and Route.
    /// </summary>
    public static bool Shared(ThingClauseKind a, ThingClauseKind b) => Of(a) == Of(b);

    /// <summary>Stable key for correlating manifest entries and live children (type, name).</summary>
    public static string Key(ThingClauseKind kind, string name) => $"{Of(kind)}:{name}";

    /// <summary>
    /// Kind name in upper case, for example Agent gives "AGENT".
    /// </summary>
    public static string Keyword(ThingClauseKind kind) =>
        kind.ToString().ToUpperInvariant();
}
