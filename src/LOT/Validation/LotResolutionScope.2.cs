using System;
using System.Collections.Generic;
using TalroTix.Actions;
using TalroTix.Models;
using TalroTix.Routes;

namespace TalroTix.LOT.Validation
{
    /// <summary>
    /// Who an entity being validated is allowed to refer to, and where to find them.
    ///
    /// The same runtime checks that reject CALL ACTION and EXECUTE MODEL at deploy time with
    /// LOT2001 and LOT2002 run against this scope first. The editor is about to deploy the same
    /// code, so a snippet that names an action the broker does not have would otherwise pass
    /// here and fail there. Validation only warns when something cannot be checked at all.
    /// </summary>
    internal sealed class LotResolutionScope
    {
        /// <summary>
        /// Names are case-sensitive, which matches the == comparisons used against live entities.
        /// </summary>
        private readonly Dictionary<string, ActionNode> _actions = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ModelProvider> _models = new(StringComparer.Ordinal);

        /// <summary>
        /// Include the entities the broker is running right now. Turn this off only when a caller
        /// explicitly wants to validate against exactly what it passed in.
        /// </summary>
        public bool IncludeLive { get; init; } = true;

        public void AddAction(ActionNode? action)
        {
            // The first entity added under a name wins. Later duplicates are ignored, not
            // replaced.
            if (action?.Name == null || _actions.ContainsKey(action.Name))
                return;

            _actions[action.Name] = action;
        }

        public void AddModel(ModelProvider? model)
        {
            if (model?.Name == null || _models.ContainsKey(model.Name))
                return;

            _models[model.Name] = model;
        }

        /// <summary>
        /// Same rule as Cell.ActionRunner: a callable action is one with actions of its own.
        /// </summary>
        public ActionNode? FindCallable(string? name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            // A local action that is not callable does not hide a callable live action with the
            // same name; the search goes on to the live set.
            if (_actions.TryGetValue(name, out var mine) && mine.IsCallable)
                return mine;

            if (!IncludeLive)
                return null;

            // Each lookup walks a fresh snapshot of the running actions, so its cost grows with
            // the number of live actions.
            foreach (var live in ActionHandler.SnapshotActions())
            {
                if (live.Name == name && live.IsCallable)
                    return live;
            }

            return null;
        }

        public ModelProvider? FindModel(string? name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            // A local model always shadows a live one with the same name.
            if (_models.TryGetValue(name, out var mine))
                return mine;

            // Models being null is checked before the snapshot is taken, so a model store that is
            // not initialized counts as no live models.
            if (!IncludeLive || ModelHandler.Models == null)
                return null;

            foreach (var live in ModelHandler.SnapshotModels())
            {
                if (live?.Name == name)
                    return live;
            }

            return null;
        }

        /// <summary>
        /// Whether the broker has a RUNNING action by this name, callable or not. Callability is a
        /// runtime fact (it resolves static fields and executes file-backed actions), so
        /// validation only decides existence here and leaves the callable check to deploy time.
        /// </summary>
        public bool LiveActionExists(string? name)
        {
            if (!IncludeLive || string.IsNullOrEmpty(name))
                return false;

            foreach (var action in ActionHandler.SnapshotActions())
            {
                if (action.Name == name)
                    return true;
            }

            return false;
        }

        public bool LiveModelExists(string? name)
        {
            if (!IncludeLive || string.IsNullOrEmpty(name) || ModelHandler.Models == null)
                return false;

            foreach (var model in ModelHandler.SnapshotModels())
            {
                if (model?.Name == name)
                    return true;
            }

            return false;
        }

        public bool LiveRouteExists(string? name)
        {
            if (!IncludeLive || string.IsNullOrEmpty(name))
                return false;

            foreach (var route in RouteHandler.SnapshotRoutes())
            {
                // Routes and agents share one snapshot. An agent definition is never reported as a
                // route, and a route is never reported as an agent.
                if (route?.Name == name && !RouteHandler.IsAgentDefinition(route))
                    return true;
            }

            return false;
        }

        public bool LiveAgentExists(string? name)
        {
            if (!IncludeLive || string.IsNullOrEmpty(name))
                return false;

            foreach (var route in RouteHandler.SnapshotRoutes())
            {
                if (route?.Name == name && RouteHandler.IsAgentDefinition(route))
                    return true;
            }

            return false;
        }
    }
}
