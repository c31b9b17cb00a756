using Microsoft.Agents.AI;
using System;
using System.Collections.Generic;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;
using TalroTix.Agents.Runtime;

namespace TalroTix.Agents;

/// <summary>
/// Everything needed to put an agent on the bus: who it is, which model it runs on, its card, and a way to build
/// the live <see cref="AIAgent"/>. The build function captures the provider once, because rebuilding (when a peer is
/// added, changed or removed) must not require re-resolving a credential.
/// </summary>
public sealed record AgentRegistration(
    string Name,
    AgentIdentity Identity,
    AgentProviderConfig Provider,
    AgentCard Card,
    AgentDefinition Definition,
    Func<IReadOnlyList<AgentCard>, AIAgent> Build,
    AgentPricing Pricing = null);
