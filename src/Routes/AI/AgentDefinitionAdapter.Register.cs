using System;
using System.Collections.Generic;
using System.Linq;
using TalroTix.Agents;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;
using TalroTix.Agents.Runtime;
using TalroTix.Agents.Runtime.Middleware;
using Microsoft.Extensions.AI;

namespace TalroTix.Routes.AI;

public sealed partial class AgentDefinitionAdapter
{
    /// <summary>
    /// Builds and registers the agent: resolves the LLM connector, the tool surface (with the
    /// long-term memory tools), the agent card, the operator prompt, the output schema and a
    /// fallback budget, then sets the dispatcher limits.
    /// </summary>
    private void Register()
    {
        var definition = Definition;
        var llmRoute = ResolveLlmRoute();
        var routeConfig = llmRoute.Config;
        var provider = routeConfig.Provider;
        var identity = AgentIdentity.Create(Name, definition.DefaultUser);
        var publisher = new MqttAgentStreamPublisher(Name);
        var toolSurface = BuildToolSurface();
        var memoryTools = BuildMemory(publisher, out var contextProviders);
        var card = AgentCard.From(definition, routeConfig, "online");
        var operatorPrompt = BuildOperatorPrompt(definition);
        var permissions = new BrokerPermissionCheck();
        var chatClient = WithRouteDefaults(llmRoute.ChatClient, routeConfig);

        // A named output model that does not resolve stops the registration with its reason.
        AgentOutputSchema output = null;
        if (!string.IsNullOrEmpty(definition.OutputModel))
        {
            output = AgentOutputSchema.Resolve(definition.OutputModel, out var outputError)
                ?? throw new InvalidOperationException($"Agent '{Name}': {outputError}");
        }

        var options = new AgentBuildOptions
        {
            Skills = definition.Skills,
            ContextProviders = contextProviders,
            // Providers that enforce a schema get it as the response format; the others are told in the prompt.
            ResponseFormat = output != null && OutputEnforcementFor(provider) == "schema"
                ? ChatResponseFormat.ForJsonSchema(output.Schema, output.ModelName)
                : null
        };

        // The fallback budget is dated at registration, so its deadline is fixed when the agent is
        // built, not per task.
        var fallbackBudget = new BudgetRef(definition.MaxTokens, definition.MaxIterations, DateTime.UtcNow.Add(definition.TaskTimeout));
        var registration = new AgentRegistration(
            Name,
            identity,
            provider,
            card,
            definition,
            Build: peers => AgentFactory.Create(
                chatClient,
                identity,
                card,
                operatorPrompt,
                toolSurface.Tools.Concat(memoryTools).Concat(DelegationToolsFor(peers)).ToArray(),
                permissions,
                fallbackBudget,
                publisher,
                options),
            Pricing: new AgentPricing(routeConfig.PriceInput, routeConfig.PriceOutput))
        {
            Output = output,
            // MCP tool lists change under a running agent; a new catalog version rebuilds it.
            ToolsVersion = () => McpToolCatalog.Version
        };

        // Limits are set before TryRegister. A duplicate registration still overwrites this
        // agent's limits before throwing.
        _dispatcher.Limiter.SetLimit(Name, definition.MaxInFlight);
        _dispatcher.Limiter.SetQueue(Name, definition.QueueSize, definition.QueueTimeout);
        if (!_registry.TryRegister(registration))
        {
            throw new InvalidOperationException($"Agent '{Name}' is already registered.");
        }
    }
}
