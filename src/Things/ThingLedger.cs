namespace TalroTix.Things;

/// <summary>
/// Owner of a child on the thing: nobody, a project, or a thing root.
/// </summary>
public sealed record ThingChildOwner(
    ThingChildOwnerKind Kind,
    string? Name)
{
    /// <summary>
    /// Shared instance with a null name; use it for children that no project or thing root claims.
    /// </summary>
    public static ThingChildOwner None { get; } = new(ThingChildOwnerKind.None, null);

    /// <summary>
    /// Name holds the project name; Kind alone tells a project owner from a thing owner with the
    /// same name.
    /// </summary>
    public static ThingChildOwner Project(string project) => new(ThingChildOwnerKind.Project, project);

    public static ThingChildOwner Thing(string root) => new(ThingChildOwnerKind.Thing, root);
}

/// <summary>
/// A materialized child currently present on the thing (from the ledger).
/// </summary>
public sealed record ThingExistingChild(
    ThingClauseKind Kind,
    string Name,
    ThingChildOwner Owner,
    string? Hash = null);
