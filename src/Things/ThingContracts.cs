using TalroTix.Commands;
using TalroTix.Rules;

namespace TalroTix.Things;

/// <summary>The kinds of child a Thing expands into, in deploy order (see ThingExpansion.DeployOrder).</summary>
public enum ThingClauseKind
{
    Route,
    Model,
    Agent,
    Action,
    Rule,
    Panel
}

public static class ThingClauseKindExtensions
{
    /// <summary>The ownership type string the entity ownership store keys this kind by.</summary>
    public static string OwnershipType(this ThingClauseKind kind) => BrokerThingChildLookup.OwnershipType(kind);
}

/// <summary>What a plan does with one child.</summary>
public enum ThingPlanAction
{
    Add,
    Update,
    Remove,
    Adopt,
    Unchanged
}

/// <summary>A deployed child's health as read from the broker.</summary>
public enum ThingChildState
{
    Ok,
    Degraded,
    Error
}

/// <summary>Whether a reference site names a member (a child) of the referenced Thing.</summary>
public enum ThingReferenceMember
{
    None,
    Optional,
    Required
}

public enum ThingDiagnosticSeverity
{
    Error,
    Warning
}

/// <summary>Who owns an existing child: nobody, a project, or a Thing.</summary>
public enum ThingChildOwnerKind
{
    None,
    Project,
    Thing
}

public enum ThingChangeKind
{
    Upserted,
    Removed
}

/// <summary>How a reference resolved: to a child of this Thing, to a global entity, or not at all.</summary>
public enum ThingReferenceOutcome
{
    Local,
    Global,
    Error
}

/// <summary>Live entity lookup by kind and name.</summary>
public interface IThingEntityInventory
{
    ThingLiveEntity? Find(ThingClauseKind kind, string name);
}

/// <summary>Reads a deployed child's health.</summary>
public interface IThingChildHealth
{
    ThingChildState StateOf(ThingChildRef child);
}

/// <summary>Runs one broker command for a Thing child.</summary>
public interface IThingChildExecutor
{
    CommandResult Execute(string token, string argument, string user);
}

/// <summary>Records what a child looked like before a step changes it.</summary>
public interface IThingSnapshotSource
{
    ThingEntitySnapshot Capture(ThingClauseKind kind, string name);
}

/// <summary>Finds an existing child and its owner.</summary>
public interface IThingChildLookup
{
    ThingExistingChild? Find(ThingClauseKind kind, string name);
}

public interface IThingPermissionChecker
{
    bool IsAllowed(OperationType operation, string user, string? clientId);
}

/// <summary>Licence limits and the cost of one child.</summary>
public interface IThingLicenseGate
{
    ThingLicenseSnapshot Snapshot();
    ThingChildCost Cost(ThingClauseKind kind, string name, string? code);
}

public interface IThingCommandCatalog
{
    ThingCommandInfo? Find(string token);
}

/// <summary>Validates the LOT code of a Thing's children.</summary>
public interface IThingChildValidator
{
    IReadOnlyList<ThingChildFinding> Validate(IReadOnlyList<ThingChildSource> children);
}
