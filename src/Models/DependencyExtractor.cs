/*
 * Reads dependency names out of model and action definition text using case-insensitive regular
 * expressions, without a full parse. The Extract methods each pull one kind of name: a defined
 * model or action, a model's FROM parent, the models an action publishes or gets, and the actions
 * it calls. GetModelDependencies and GetActionDependencies choose which extracted names count as
 * dependencies. The Are…Satisfied and GetMissing… methods compare those names with the Name of
 * each available ModelProvider. Every method is static and keeps no state.
 */
using System.Text.RegularExpressions;
using TalroTix.LOT;

namespace TalroTix.Models;

public static class DependencyExtractor
{
    /// <summary>
    /// Returns the identifier after the first DEFINE MODEL in the text, or null for blank text or
    /// no match; keywords match in any case and may be split by any whitespace, including line
    /// breaks, and the name keeps its original casing.
    /// </summary>
    public static string? ExtractModelName(string modelText)
    {
        if (string.IsNullOrWhiteSpace(modelText))
        {
            return null;
        }

        var match = Regex.Match(
            modelText,
            @"DEFINE\s+MODEL\s+(\w+)",
            RegexOptions.IgnoreCase);

        if (!match.Success)
        {
            return null;
        }

        return match.Groups[1].Value;
    }

    /// <summary>
    /// Takes the word after the first standalone FROM anywhere in the text, not only one in the
    /// DEFINE MODEL header; the \b means FROM must start at a word boundary, so a FROM that
    /// directly follows letters is not matched.
    /// </summary>
    public static string? ExtractParentModelName(string modelText)
    {
        if (string.IsNullOrWhiteSpace(modelText))
        {
            return null;
        }

        var match = Regex.Match(
            modelText,
            @"\bFROM\s+(\w+)",
            RegexOptions.IgnoreCase);

        if (!match.Success)
        {
            return null;
        }

        return match.Groups[1].Value;
    }

    /// <summary>
    /// Same rule as ExtractModelName but for DEFINE ACTION: first match only, null for blank text
    /// or no match.
    /// </summary>
    public static string? ExtractActionName(string actionText)
    {
        if (string.IsNullOrWhiteSpace(actionText))
        {
            return null;
        }

        var match = Regex.Match(
            actionText,
            @"DEFINE\s+ACTION\s+(\w+)",
            RegexOptions.IgnoreCase);

        if (!match.Success)
        {
            return null;
        }

        return match.Groups[1].Value;
    }

    /// <summary>
    /// Collects the names after PUBLISH MODEL and GET MODEL into one set, so a model both published
    /// and read appears once; the set uses default case-sensitive comparison, so Orders and orders
    /// stay two entries.
    /// </summary>
    public static List<string> ExtractReferencedModels(string actionText)
    {
        if (string.IsNullOrWhiteSpace(actionText))
        {
            return new List<string>();
        }

        var models = new HashSet<string>();

        // Match PUBLISH MODEL
        var publishMatches = Regex.Matches(
            actionText,
            @"\bPUBLISH\s+MODEL\s+(\w+)",
            RegexOptions.IgnoreCase);

        foreach (Match match in publishMatches)
        {
            if (match.Success && match.Groups.Count > 1)
            {
                models.Add(match.Groups[1].Value);
            }
        }

        // Match GET MODEL
        var getMatches = Regex.Matches(
            actionText,
            @"\bGET\s+MODEL\s+(\w+)",
            RegexOptions.IgnoreCase);

        foreach (Match match in getMatches)
        {
            if (match.Success && match.Groups.Count > 1)
            {
                models.Add(match.Groups[1].Value);
            }
        }

        return models.ToList();
    }

    /// <summary>
    /// Unlike the model set above, this set ignores case, so CALL ACTION Send and call action SEND
    /// yield one entry with the first spelling kept.
    /// </summary>
    public static List<string> ExtractReferencedCallableActions(string actionText)
    {
        if (string.IsNullOrWhiteSpace(actionText))
        {
            return new List<string>();
        }

        var actions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var callMatches = Regex.Matches(
            actionText,
            @"\bCALL\s+ACTION\s+(\w+)",
            RegexOptions.IgnoreCase);

        foreach (Match match in callMatches)
        {
            if (match.Success && match.Groups.Count > 1)
            {
                actions.Add(match.Groups[1].Value);
            }
        }

        return actions.ToList();
    }

    /// <summary>
    /// Yields zero or one name, since only a single FROM parent is read from a model text.
    /// </summary>
    public static List<string> GetModelDependencies(string modelText)
    {
        var dependencies = new List<string>();

        // Extract parent model from FROM clause
        var parentModel = ExtractParentModelName(modelText);
        if (!string.IsNullOrWhiteSpace(parentModel))
        {
            dependencies.Add(parentModel);
        }

        return dependencies;
    }

    /// <summary>
    /// Only models named in PUBLISH MODEL and GET MODEL count here; actions named in CALL ACTION
    /// are not included.
    /// </summary>
    public static List<string> GetActionDependencies(string actionText)
    {
        return ExtractReferencedModels(actionText);
    }

    /// <summary>
    /// Returns true early when there are no dependencies, so availableModels is only read when at
    /// least one exists; names are compared case-sensitively with ModelProvider.Name.
    /// </summary>
    public static bool AreModelDependenciesSatisfied(string modelText, List<ModelProvider> availableModels)
    {
        var dependencies = GetModelDependencies(modelText);
        if (!dependencies.Any())
        {
            return true;
        }

        var availableModelNames = availableModels.Select(m => m.Name).ToHashSet();
        return dependencies.All(dep => availableModelNames.Contains(dep));
    }

    public static bool AreActionDependenciesSatisfied(string actionText, List<ModelProvider> availableModels)
    {
        var dependencies = GetActionDependencies(actionText);
        if (!dependencies.Any())
        {
            return true;
        }

        var availableModelNames = availableModels.Select(m => m.Name).ToHashSet();
        return dependencies.All(dep => availableModelNames.Contains(dep));
    }

    /// <summary>
    /// Keeps the dependency order of GetModelDependencies, so the result is empty or the single
    /// FROM parent that is not available.
    /// </summary>
    public static List<string> GetMissingModelDependencies(string modelText, List<ModelProvider> availableModels)
    {
        var dependencies = GetModelDependencies(modelText);
        if (!dependencies.Any())
        {
            return new List<string>();
        }

        var availableModelNames = availableModels.Select(m => m.Name).ToHashSet();
        return dependencies.Where(dep => !availableModelNames.Contains(dep)).ToList();
    }

    /// <summary>
    /// Example: text with GET MODEL A and PUBLISH MODEL B, checked against available models holding
    /// only A, returns [B].
    /// </summary>
    public static List<string> GetMissingActionDependencies(string actionText, List<ModelProvider> availableModels)
    {
        var dependencies = GetActionDependencies(actionText);
        if (!dependencies.Any())
        {
            return new List<string>();
        }

        var availableModelNames = availableModels.Select(m => m.Name).ToHashSet();
        return dependencies.Where(dep => !availableModelNames.Contains(dep)).ToList();
    }
}
