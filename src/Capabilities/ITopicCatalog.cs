using System.Collections.Generic;

namespace TalroTix.Capabilities;

/// <summary>
/// A read-only view of the broker's live topic catalogue for an MCP tool.
/// Entries are DATA observed from message traffic, never tools the agent executes (B1, S1.3):
/// a topic is a name with a value and optionally a retained last payload, and reading one never
/// invokes anything. Keeping this seam in Core (a plain snapshot type) means the broker-command
/// Core project never links the composition root's topic store -- the same lean Core/serve
/// split the package manifests avoid.
/// </summary>
public interface ITopicCatalog
{
    /// <summary>Live topics whose name contains <paramref name="filter"/> (empty filter lists all).</summary>
    IReadOnlyList<TopicSnapshot> List(string filter);

    /// <summary>The exact topic, or <c>null</c> when unknown.</summary>
    TopicSnapshot? Get(string topic);
}
