/*
 * Resolves action, model, route and agent names for validation, searching locally added nodes
 * first and, when IncludeLive is set, snapshots from ActionHandler, ModelHandler and RouteHandler.
 * Local entries are keyed by case-sensitive name, and the first one added under a name wins. The
 * Live*Exists methods look only at the snapshots.
 */
using TalroTix.Actions;
using TalroTix.Models;
using TalroTix.Routes;

namespace TalroTix.LOT.Validation;

/// <summary>Notebook/snippet callables with optional broker merge.</summary>
internal sealed class LotResolutionScope
{
    /// <summary>
    /// When false, lookups use only locally added nodes and every Live*Exists query returns false.
    /// </summary>
    public bool IncludeLive { get; init; } = true;

    public void AddAction(ActionNode? action)
    {
        // Nameless nodes and later duplicates of a name are ignored, so the first registration
        // wins.
        if (action?.Name is null || _actions.ContainsKey(action.Name))
        {
            return;
        }

        _actions[action.Name] = action;
    }

    public void AddModel(ModelProvider? model)
    {
        if (model?.Name is null || _models.ContainsKey(model.Name))
        {
            return;
        }

        _models[model.Name] = model;
    }

    public ActionNode? FindCallable(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        // A local action that is not callable does not end the search; a callable live action of
        // the same name can still be returned.
        if (_actions.TryGetValue(name, out var local) && local.IsCallable)
        {
            return local;
        }

        if (!IncludeLive)
        {
            return null;
        }

        foreach (var action in ActionHandler.SnapshotActions())
        {
            if (action.Name == name && action.IsCallable)
            {
                return action;
            }
        }

        return null;
    }

    public ModelProvider? FindModel(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        if (_models.TryGetValue(name, out var local))
        {
            return local;
        }

        // A null Models list is treated as having no live models.
        if (!IncludeLive || ModelHandler.Models is null)
        {
            return null;
        }

        foreach (var model in ModelHandler.SnapshotModels())
        {
            if (model?.Name == name)
            {
                return model;
            }
        }

        return null;
    }

    public bool LiveActionExists(string? name)
    {
        if (!IncludeLive || string.IsNullOrEmpty(name))
        {
            return false;
        }

        foreach (var action in ActionHandler.SnapshotActions())
        {
            if (action.Name == name)
            {
                return true;
            }
        }

        return false;
    }

    public bool LiveModelExists(string? name)
    {
        if (!IncludeLive || string.IsNullOrEmpty(name) || ModelHandler.Models is null)
        {
            return false;
        }

        foreach (var model in ModelHandler.SnapshotModels())
        {
            if (model?.Name == name)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>FETCH FROM / STORE IN names a non-agent route known to the broker.</summary>
    public bool LiveRouteExists(string? name)
    {
        if (!IncludeLive || string.IsNullOrEmpty(name))
        {
            return false;
        }

        foreach (var route in RouteHandler.SnapshotRoutes())
        {
            // Only non-agent routes count here; LiveAgentExists applies the opposite
            // IsAgentDefinition test.
            if (route?.Name == name && !RouteHandler.IsAgentDefinition(route))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>INVOKE names an AGENT route (AI worker), not a FETCH route.</summary>
    public bool LiveAgentExists(string? name)
    {
        if (!IncludeLive || string.IsNullOrEmpty(name))
        {
            return false;
        }

        foreach (var route in RouteHandler.SnapshotRoutes())
        {
            if (route?.Name == name && RouteHandler.IsAgentDefinition(route))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ordinal comparers make local lookups case-sensitive, matching the == comparisons used on the
    /// snapshots.
    /// </summary>
    private readonly Dictionary<string, ActionNode> _actions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ModelProvider> _models = new(StringComparer.Ordinal);
}
