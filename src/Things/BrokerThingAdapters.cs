using System;
using System.Collections.Generic;
using System.Linq;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.LOT.Validation;
using TalroTix.Projects;
using TalroTix.Routes;
using TalroTix.Rules;
using TalroTix.Users;

namespace TalroTix.Things;

/// <summary>
/// Thrown when live broker state keeps changing while a Thing adapter reads it.
/// The reads retry a bounded number of times because the collections are lock-free.
/// </summary>
public sealed class ThingBrokerStateException : Exception
{
    public ThingBrokerStateException(string message, Exception inner) : base(message, inner) { }
}

internal static class ThingBrokerState
{
    internal const int Attempts = 3;

    /// <summary>
    /// Snapshot-retry barrier shared by the broker inventory/reader adapters under this
    /// namespace: there are no broker-side locks, so a small bounded retry is the
    /// concurrent-edit mitigation.
    /// </summary>
    internal static T Read<T>(string what, Func<T> read)
    {
        // The loop ends only by returning a value or by throwing once the attempt limit is
        // reached.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return read();
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IndexOutOfRangeException)
            {
                // With Attempts at 3, the third failure wraps the last exception; earlier failures
                // retry immediately without waiting.
                if (attempt >= Attempts)
                {
                    throw new ThingBrokerStateException(
                        "Could not read " + what + ": it changed while being read (" + ex.Message + ").", ex);
                }
            }
        }
    }
}

public sealed record ThingLiveEntity(ThingClauseKind Kind, string Name, string? Source);

/// <summary>
/// Live entity lookup over the broker's authoritative holders: routes (agents are
/// routed through <see cref="RouteHandler"/>), models, actions, rules, and panels.
/// Agent::Name and route::Name share the route holder; the returned kind reports
/// which role the definition that was hit actually declares.
/// </summary>
public sealed class BrokerThingEntityInventory : IThingEntityInventory
{
    public ThingLiveEntity? Find(ThingClauseKind kind, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        // Inputs that are null or whitespace return null before any broker state is read.
        string needle = name.Trim();
        return ThingBrokerState.Read("the live " + ThingNamespaces.Keyword(kind) + " inventory",
            () => FindCore(kind, needle));
    }

    private static ThingLiveEntity? FindCore(ThingClauseKind kind, string name)
    {
        switch (kind)
        {
            case ThingClauseKind.Route:
            case ThingClauseKind.Agent:
            {
                // Agents live in the route holder; a route:: clause may therefore
                // resolve to an agent and vice versa. Report the declared role of
                // the definition the reference actually hit.
                RouteProvider? route = RouteHandler.SnapshotRoutes()
                    .FirstOrDefault(r => Matches(r?.Name, name));
                if (route == null)
                {
                    return null;
                }
                // The kind returned can differ from the kind requested, because routes and agents
                // share one holder.
                ThingClauseKind declared = RouteHandler.IsAgentDefinition(route)
                    ? ThingClauseKind.Agent
                    : ThingClauseKind.Route;
                return new ThingLiveEntity(declared, route.Name, route.OriginalCode);
            }
            case ThingClauseKind.Model:
            {
                // SnapshotModels may return null, so it falls back to an empty array instead of
                // throwing.
                ModelProvider? model = (TalroTix.Models.ModelHandler.SnapshotModels()
                        ?? Array.Empty<ModelProvider>())
                    .FirstOrDefault(m => Matches(m?.Name, name));
                return model == null ? null : new ThingLiveEntity(kind, model.Name, model.OriginalCode);
            }
            case ThingClauseKind.Action:
            {
                ActionNode? action = TalroTix.Actions.ActionHandler.SnapshotActions()
                    .FirstOrDefault(a => Matches(a?.Name, name));
                return action == null ? null : new ThingLiveEntity(kind, action.Name, action.OriginalCode);
            }
            case ThingClauseKind.Rule:
            {
                // The first matching rule name across all operations wins; a name used under
                // several operations resolves to only one of them.
                RuleProvider? rule = Rules.PermissionRules.RulesByOperation.Values
                    .SelectMany(rules => rules)
                    .FirstOrDefault(r => Matches(r?.Name, name));
                return rule == null ? null : new ThingLiveEntity(kind, rule.Name, rule.OriginalCode);
            }
            case ThingClauseKind.Panel:
            {
                if (!Visus.VisusHandler.TryGetPanel(name, out Visus.PanelMeta? panel) || panel == null)
                {
                    return null;
                }
                return new ThingLiveEntity(kind, panel.Name, panel.SourceText);
            }
            default:
                return null;
        }
    }

    private static bool Matches(string? candidate, string name) =>
        string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Resolves a child's existing ownership: the parent registry for thing-owned
/// children (live identity wins over registry staleness), then the project
/// ownership index otherwise.
/// </summary>
public sealed class BrokerThingChildLookup : IThingChildLookup
{
    private readonly ThingOwnershipIndex _index;
    private readonly IThingEntityInventory _inventory;
    private readonly Func<ThingClauseKind, string, string?> _projectOwner;

    public BrokerThingChildLookup(ThingOwnershipIndex? index = null, IThingEntityInventory? inventory = null,
        Func<ThingClauseKind, string, string?>? projectOwner = null)
    {
        _index = index ?? ThingOwnershipIndex.Shared;
        _inventory = inventory ?? new BrokerThingEntityInventory();
        _projectOwner = projectOwner ?? ProjectOf;
    }

    /// <summary>Ownership type string per kind.</summary>
    public static string OwnershipType(ThingClauseKind kind) => kind switch
    {
        ThingClauseKind.Route => "route",
        ThingClauseKind.Model => "model",
        ThingClauseKind.Agent => "agent",
        ThingClauseKind.Action => "action",
        ThingClauseKind.Rule => "rule",
        ThingClauseKind.Panel => "panel",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    public ThingExistingChild? Find(ThingClauseKind kind, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        ThingLiveEntity? live = _inventory.Find(kind, name);
        // The registry is checked even when the entity is not live, because a stale Thing record
        // still counts as a claim.
        _index.TryGetOwner(kind, name, out ThingChildRef? owner);

        if (live == null)
        {
            // Not live now: a registry record is still a Thing claim; a cached project record is not.
            return owner == null ? null : new ThingExistingChild(owner.Kind, owner.Name, ThingChildOwner.Thing(owner.Root), null);
        }

        // The hash covers the live source text, so it shows whether the current definition differs
        // from what was expanded.
        string? sourceHash = live.Source == null ? null : ThingExpander.ContentHash(live.Source);

        if (owner != null)
        {
            // Owned by a Thing record: declared type follows the live definition, ownership the registry.
            return new ThingExistingChild(live.Kind, live.Name, ThingChildOwner.Thing(owner.Root), sourceHash);
        }

        // Project ownership is looked up by the live entity's kind, which may be Agent even when
        // Route was requested.
        string? project = _projectOwner(live.Kind, live.Name);
        ThingChildOwner childOwner = string.IsNullOrWhiteSpace(project)
            ? ThingChildOwner.None
            : ThingChildOwner.Project(project);
        return new ThingExistingChild(live.Kind, live.Name, childOwner, sourceHash);
    }

    /// <summary>
    /// A null entry or null project means there is no owner, so the child gets ChildOwner.None.
    /// </summary>
    private static string? ProjectOf(ThingClauseKind kind, string name) =>
        EntityOwnershipStore.TryGet(OwnershipType(kind), name, out EntityOwnershipEntry? entry) ? entry?.Project : null;
}

/// <summary>
/// Matrix-pair gate: the same accessibility predicate the subscribe path uses
/// (<see cref="PermissionRules.CheckPermission"/>). <paramref name="clientId"/>
/// overrides the ambient caller id so standalone checks (-CheckThing) can run as
/// an arbitrary session while preserving federated binding rules.
/// </summary>
public sealed class BrokerThingPermissionChecker : IThingPermissionChecker
{
    /// <summary>
    /// The two cases differ: the federated lookup compares names exactly, while the fallback uses
    /// ordinal ==, which is also case-sensitive, unlike GetUserByUsername.
    /// </summary>
    public bool IsAllowed(OperationType operation, string user, string? clientId)
    {
        // clientId overrides the ambient caller id for standalone checks;
        // the ambient id is the default.
        if (string.IsNullOrEmpty(clientId))
            clientId = CommandCallerContext.ClientId;
        MQTTUser? MQTTUser = MQTTUsers.FederatedSessionPrincipal(user, clientId)
                             ?? MQTTUsers.Users.ToArray().FirstOrDefault(u => u.UserName == user);
        // Unknown users are denied before any rule runs; the topic is always null for these
        // checks.
        return MQTTUser != null && PermissionRules.CheckPermission(operation, MQTTUser, null, clientId);
    }
}

/// <summary>Command catalog view over the manifest descriptors (port/component forms included).</summary>
public sealed class BrokerThingCommandCatalog : IThingCommandCatalog
{
    public static BrokerThingCommandCatalog Instance { get; } = new();

    public ThingCommandInfo? Find(string token)
    {
        // An unknown token returns null instead of throwing, and the lookup is exact as ByToken
        // defines it.
        if (!Commands.BrokerCommandRegistry.ByToken.TryGetValue(token, out Commands.BrokerCommandDescriptor? descriptor))
        {
            return null;
        }
        return new ThingCommandInfo(token, descriptor.RequiredPermission, descriptor.Surfaces, descriptor.ExclusionReason);
    }
}

/// <summary>
/// LOT-child source validation for a parent's expansion. Children enter the
/// shared entity pipeline as pseudo-entities (EntityType = declared kind) so the
/// same parse/type-check/reference machinery applies. Findings keep the child's
/// own name and child-code-relative position.
/// </summary>
public sealed class BrokerThingChildValidator : IThingChildValidator
{
    private readonly bool _includeLive;

    public BrokerThingChildValidator(bool includeLive = true)
    {
        _includeLive = includeLive;
    }

    public IReadOnlyList<ThingChildFinding> Validate(IReadOnlyList<ThingChildSource> children)
    {
        ArgumentNullException.ThrowIfNull(children);
        // An empty list returns early without running the validator.
        if (children.Count == 0)
        {
            return Array.Empty<ThingChildFinding>();
        }

        var pseudo = new List<LotEntity>(children.Count);
        foreach (ThingChildSource child in children)
        {
            pseudo.Add(new LotEntity
            {
                EntityType = EntityType(child.Kind),
                Name = child.Name,
                Content = child.Code,
                SourceFile = string.Empty,
            });
        }

        LotValidationResult result = LotValidator.ValidateEntities(
            pseudo,
            new LotValidationOptions { IncludeLive = _includeLive });

        var findings = new List<ThingChildFinding>(result.Diagnostics.Count);
        foreach (LotDiagnostic diagnostic in result.Diagnostics)
        {
            // Severities other than error or warning, such as info, are dropped.
            ThingDiagnosticSeverity? severity = diagnostic.Severity switch
            {
                "error" => ThingDiagnosticSeverity.Error,
                "warning" => ThingDiagnosticSeverity.Warning,
                _ => null,
            };
            ThingClauseKind? kind = Kind(diagnostic.EntityType);
            // Diagnostics for entity types outside the six child kinds are dropped, including
            // those raised against live entities.
            if (severity != null && kind != null)
            {
                findings.Add(new ThingChildFinding(kind.Value, diagnostic.EntityName, diagnostic.Line,
                    diagnostic.Column, diagnostic.Message, severity.Value));
            }
        }
        return findings;
    }

    private static LotEntityType EntityType(ThingClauseKind kind) => kind switch
    {
        ThingClauseKind.Route => LotEntityType.Route,
        ThingClauseKind.Model => LotEntityType.Model,
        ThingClauseKind.Agent => LotEntityType.Agent,
        ThingClauseKind.Action => LotEntityType.Action,
        ThingClauseKind.Rule => LotEntityType.Rule,
        ThingClauseKind.Panel => LotEntityType.Panel,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    private static ThingClauseKind? Kind(string entityType) => entityType switch
    {
        "Route" => ThingClauseKind.Route,
        "Model" => ThingClauseKind.Model,
        "Agent" => ThingClauseKind.Agent,
        "Action" => ThingClauseKind.Action,
        "Rule" => ThingClauseKind.Rule,
        "Panel" => ThingClauseKind.Panel,
        _ => null,
    };
}
