using System;

namespace TalroTix.Agents;

/// <summary>
/// One part of a message's content. Deliberately a framework-neutral type of our own rather than an
/// <c>AIContent</c>, so the bus never learns that Microsoft.Extensions.AI exists.
/// </summary>
public sealed record AgentContentPart(string MediaType, ReadOnlyMemory<byte> Data, string Name = null);
