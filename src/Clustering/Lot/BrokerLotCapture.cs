/*
 * Gathers the current contents of each registry into a LotSnapshot of kind, name and source
 * entities, using the same kind strings that BrokerLotApplier accepts. Entries with a blank name
 * are dropped, and entries with a blank source are reported in WithoutSource instead of the
 * snapshot. Route events, agent-definition routes and built-in rules are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Clustering.Lot;

public sealed record LotCapture(LotSnapshot Snapshot, IReadOnlyList<LotEntityKey> WithoutSource);

public static class BrokerLotCapture
{
    internal static Func<TalroTix.Things.ThingManager> ThingRuntime { get; set; }
        = () => TalroTix.Things.ThingManager.Shared;

    public static LotCapture Take()
    {
        var entities = new List<LotEntity>();
        var withoutSource = new List<LotEntityKey>();

        // Sorts each candidate: blank name is skipped, blank source goes only to withoutSource,
        // anything else becomes a snapshot entity.
        void Add(string kind, string name, string source)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            if (string.IsNullOrWhiteSpace(source)) { withoutSource.Add(new LotEntityKey(kind, name)); return; }
            entities.Add(new LotEntity(kind, name, source));
        }

        foreach (var action in TalroTix.Actions.ActionHandler.SnapshotActions().Where(a => !a.IsRouteEvent))
            Add("action", action.Name, action.OriginalCode);
        foreach (var model in TalroTix.Models.ModelHandler.SnapshotModels())
            Add("model", model.Name, model.OriginalCode);
        foreach (var route in TalroTix.Routes.RouteHandler.SnapshotRoutes().Where(r => !TalroTix.Routes.RouteHandler.IsAgentDefinition(r)))
            Add("route", route.Name, route.OriginalCode);
        // Every operation's list is flattened, so a rule listed under several operations is added
        // once per listing.
        foreach (var rule in TalroTix.Rules.PermissionRules.RulesByOperation.Values.ToArray().SelectMany(r => r.ToArray()))
        {
            if (TalroTix.Rules.PermissionRules.IsBuiltInRule(rule.Name)) continue;
            Add("rule", rule.Name, rule.OriginalCode);
        }

        foreach (var name in TalroTix.Python.PythonExecutor.GetRegisteredScripts().ToArray())
            Add("python", name, TalroTix.Python.PythonExecutor.GetScriptCode(name));
        foreach (var panel in TalroTix.Visus.VisusHandler.SnapshotPanels())
            Add("panel", panel.Name, panel.SourceText);
        // The dictionary value is passed as the theme's source text.
        foreach (var theme in TalroTix.VoT.ThemeHandler.CompiledThemes.ToArray())
            Add("theme", theme.Key, theme.Value);

        // A null result from ReplicatedSources is treated as an empty set.
        foreach (var thing in ThingRuntime().ReplicatedSources() ?? [])
            Add("thing", thing.Key, thing.Value);

        return new LotCapture(LotSnapshot.From(entities), withoutSource);
    }
}
