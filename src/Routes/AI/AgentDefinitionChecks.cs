using TalroTix.Agents.Definition;
using TalroTix.Agents.Skills;
using TalroTix.Routes.Base;

namespace TalroTix.Routes.AI;

/// <summary>
/// Show-time checks of an AgentDefinition against the rest of the configuration.
/// </summary>
public static class AgentDefinitionChecks
{
    /// <summary>
    /// Resolves every named artefact the definition leans on — skills, the output
    /// schema, query_connector allowlist connectors — and describes the first one that
    /// does not exist. Null when everything resolves.
    /// </summary>
    public static string? Problem(
        AgentDefinition definition, BrokerSkillStore? skills = null,
        Func<string, IAgentQueryableConnector?>? connector = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Null arguments fall back to the shared store and the route handler, so callers pass
        // their own lookups only to substitute them.
        skills ??= BrokerSkillStore.Shared;
        connector ??= RouteHandler.TryGetAgentQueryable;
        // Checks stop at the first failure, so a definition with several bad names reports only
        // the earliest in this order: skills, output schema, connectors.
        foreach (var skillName in definition.Skills)
        {
            // A name passes if it is stored or built in; it fails only when both lookups miss.
            if (!skills.TryGet(skillName, out _) && !SkillCatalog.IsBuiltIn(skillName))
                return $"Agent '{definition.Name}': WITH SKILLS names '{skillName}', which is not a stored or built-in skill.";
        }
        // The output schema is checked only when one is named; Resolve returning null means it
        // failed, and its error text is passed through unchanged.
        if (definition.OutputModel is { } outputSchemaRef
            && AgentOutputSchema.Resolve(outputSchemaRef, out var outputError) is null)
            return $"Agent '{definition.Name}': {outputError}";
        foreach (var tool in definition.Tools)
        {
            // Only query_connector tools carry connector targets; other tools are not checked
            // here.
            if (tool.Tool != "query_connector") continue;
            foreach (var target in tool.Targets)
            {
                var queryable = connector(target);
                // A missing connector and one that exists but forbids agent queries get separate
                // messages, so the null check must come first.
                if (queryable is null)
                    return $"Agent '{definition.Name}': ADD TOOL \"{tool.WrittenAs ?? tool.Tool}\" WITH TARGET \"{target}\" names no " +
                           "connector that agents can query (POSTGRESQL, MYSQL, MARIADB, SQLSERVER or CRATEDB).";
                if (queryable.AgentQueries == AgentQueryAccess.Off)
                    return $"Agent '{definition.Name}': connector '{target}' does not allow agent queries; " +
                           "it needs WITH AGENT_QUERIES \"read\" in its config.";
            }
        }
        return null;
    }

    /// <summary>
    /// Soft show-time warning: the definition is structurally fine, but its TYPE LLM
    /// connector is not defined yet. Null when it is.
    /// </summary>
    public static string? MissingConnectorWarning(
        AgentDefinition definition, Func<string, bool>? connectorDefined = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // This is a warning, not a failure: the definition stays valid and the agent starts once
        // the connector exists.
        connectorDefined ??= name => RouteHandler.TryGetLlmRoute(name, out _);
        return connectorDefined(definition.LlmRoute)
            ? null
            : $"Agent '{definition.Name}' uses LLM connector '{definition.LlmRoute}', which is not defined. " +
              "The agent is saved and starts when that TYPE LLM connector is added; until then calls answer connector_missing.";
    }
}
