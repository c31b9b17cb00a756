/*
 * Applies replicated lot entities to the local registries and removes them again, choosing the
 * registry by the entity's kind string. A static table maps each kind to add, remove and exists
 * delegates; Apply may clear an existing entry first and then adds the source, while Remove checks
 * existence before removing. Both public entry points run inside LotWriteSerializer.Run and a
 * LotReplicationScope. Handler failures and exceptions are returned as LotApplyResult values
 * rather than thrown. The thing kind reaches its registry through the replaceable ThingRuntime
 * delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Outcome of one apply or remove; on success Message carries the handler's message, on failure a
/// composed text naming kind, entity and cause.
/// </summary>
public sealed record LotApplyResult(bool Success, string Message)
{
    public static LotApplyResult Ok(string message = "") => new(true, message);
    public static LotApplyResult Fail(string message) => new(false, message);
}

public sealed class BrokerLotApplier : ILotEntityApplier
{
    /// <summary>
    /// Add receives the entity's source text, while Remove and Exists receive its name; only the
    /// route entry sets RemoveBeforeReplace.
    /// </summary>
    private sealed record Handlers(
        Func<string, TalroTix.Commands.CommandResult> Add,
        Func<string, TalroTix.Commands.CommandResult> Remove,
        Func<string, bool> Exists,
        bool RemoveBeforeReplace = false
    );

    /// <summary>
    /// Kind keys match case-sensitively, but names inside each Exists check match
    /// case-insensitively through Same; action existence skips route events, so a route event with
    /// a matching name counts as absent.
    /// </summary>
    private static readonly Dictionary<string, Handlers> ByKind = new(StringComparer.Ordinal)
    {
        ["action"] = new(TalroTix.Actions.ActionHandler.AddAction, TalroTix.Actions.ActionHandler.RemoveAction,
            name => TalroTix.Actions.ActionHandler.SnapshotActions()
                .Any(a => !a.IsRouteEvent && Same(a.Name, name))),
        ["model"] = new(TalroTix.Models.ModelHandler.AddModel, TalroTix.Models.ModelHandler.RemoveModel,
            name => TalroTix.Models.ModelHandler.SnapshotModels().Any(m => Same(m.Name, name))),
        ["route"] = new(TalroTix.Routes.RouteHandler.AddRoute, TalroTix.Routes.RouteHandler.RemoveRoute,
            name => TalroTix.Routes.RouteHandler.SnapshotRoutes().Any(r => Same(r.Name, name)),
            RemoveBeforeReplace: true),
        ["rule"] = new(TalroTix.Rules.PermissionRules.AddRule, TalroTix.Rules.PermissionRules.RemoveRule,
            name => TalroTix.Rules.PermissionRules.CompiledScripts.Keys.Any(k => Same(k, name))),

        ["python"] = new(TalroTix.Python.PythonExecutor.AddPython, TalroTix.Python.PythonExecutor.RemovePython,
            name => TalroTix.Python.PythonExecutor.GetRegisteredScripts().Any(k => Same(k, name))),
        ["panel"] = new(TalroTix.Visus.VisusHandler.AddVisu, TalroTix.Visus.VisusHandler.RemoveVisu,
            name => TalroTix.Visus.VisusHandler.SnapshotPanelNames().Any(k => Same(k, name))),
        ["theme"] = new(TalroTix.VoT.ThemeHandler.AddTheme, TalroTix.VoT.ThemeHandler.RemoveTheme,
            name => TalroTix.VoT.ThemeHandler.CompiledThemes.Keys.Any(k => Same(k, name))),

        ["thing"] = new(
            source => Replicated(ThingRuntime().ApplyReplicated(source)),
            name => Replicated(ThingRuntime().RemoveReplicated(name)),
            name => ThingRuntime().HasDefinition(name)),
    };

    /// <summary>
    /// The table's keys, so exactly the eight kinds listed above.
    /// </summary>
    internal static IReadOnlyCollection<string> SupportedKinds => ByKind.Keys;

    /// <summary>
    /// Invoked on every thing operation rather than captured once, so replacing the delegate
    /// changes which ThingManager later calls reach.
    /// </summary>
    internal static Func<TalroTix.Things.ThingManager> ThingRuntime { get; set; }
        = () => TalroTix.Things.ThingManager.Shared;

    // ThingReplicationResult -> CommandResult.
    private static TalroTix.Commands.CommandResult Replicated(TalroTix.Things.ThingReplicationResult result) => new()
    {
        Success = result.Success,
        Message = result.Message,
        Errors = result.Success ? [] : [result.Message]
    };

    public LotApplyResult Apply(LotEntity entity) => LotWriteSerializer.Run(() => ApplyCore(entity));
    public LotApplyResult Remove(LotEntityKey key) => LotWriteSerializer.Run(() => RemoveCore(key));

    private LotApplyResult ApplyCore(LotEntity entity)
    {
        // An unknown kind fails before the try block, so no replication scope is entered.
        if (!ByKind.TryGetValue(entity.Kind, out var handlers))
            return LotApplyResult.Fail($"unknown kind '{entity.Kind}'");
        try
        {
            // The scope is disposed when the method returns and so covers the Exists, Remove and
            // Add calls below.
            using var _ = LotReplicationScope.Enter();

            // Some authoring APIs act ON TOP of an existing resource instead of
            // replacing it, so for those the existing one is cleared first.
            if (handlers.RemoveBeforeReplace && handlers.Exists(entity.Name))
            {
                // When clearing fails, Add is never attempted and the existing route stays in
                // place.
                var cleared = handlers.Remove(entity.Name);
                if (!cleared.Success)
                    return Failed(entity.Kind, entity.Name, "could not replace", cleared);
            }
            // Only Source reaches the handler; entity.Name is used just for the replace check and
            // the messages.
            var result = handlers.Add(entity.Source);
            return result.Success
                ? LotApplyResult.Ok(result.Message)
                : Failed(entity.Kind, entity.Name, "could not apply", result);
        }
        catch (Exception ex)
        {
            // Any exception from a handler or the scope becomes a failure result prefixed with
            // kind and name.
            return LotApplyResult.Fail($"{entity.Kind} '{entity.Name}': {ex.Message}");
        }
    }

    private LotApplyResult RemoveCore(LotEntityKey key)
    {
        if (!ByKind.TryGetValue(key.Kind, out var handlers))
            return LotApplyResult.Fail($"unknown kind '{key.Kind}'");
        try
        {
            using var _ = LotReplicationScope.Enter();
            // Removal is idempotent: a missing name, compared case-insensitively, succeeds with
            // "already absent" and no handler call.
            if (!handlers.Exists(key.Name))
                return LotApplyResult.Ok("already absent");
            var result = handlers.Remove(key.Name);
            return result.Success
                ? LotApplyResult.Ok(result.Message)
                : Failed(key.Kind, key.Name, "could not remove", result);
        }
        catch (Exception ex)
        {
            return LotApplyResult.Fail($"{key.Kind} '{key.Name}': {ex.Message}");
        }
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static LotApplyResult Failed(string kind, string name, string what, TalroTix.Commands.CommandResult result)
    {
        // Errors take precedence over Message; for example Errors ["a", "b"] on a failed route add
        // gives "route 'x' could not apply: a; b", and a null or empty list falls back to Message.
        var detail = result.Errors is { Count: > 0 } ? string.Join("; ", result.Errors) : result.Message;
        return LotApplyResult.Fail($"{kind} '{name}' {what}: {detail}");
    }
}
