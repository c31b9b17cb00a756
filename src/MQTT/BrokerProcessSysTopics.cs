using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using TalroTix.Clustering;
using TalroTix.Helpers;

namespace TalroTix.MQTT;

/// <summary>
/// The broker process's lifecycle topic, <c>$SYS/Calrorel/Process/&lt;node&gt;</c>: a retained record of
/// which process runs on the node and since when. Only the broker's process publisher may write it,
/// and each node publishes its own, so it is not fanned out across a cluster.
/// </summary>
public static class BrokerProcessSysTopics
{
    private const string Root = "$SYS/Calrorel/Process";

    /// <summary>True when a client other than the broker's process publisher writes a process topic.</summary>
    public static bool IsForbiddenProcessWrite(string? topic, string? clientId)
        => IsProcessTopic(topic)
           && !string.Equals(clientId, BrokerMqttClientIds.ProcessPublisher, StringComparison.Ordinal);

    /// <summary>Process topics describe one node and stay on it.</summary>
    public static bool IsExcludedFromClusterFanOut(string? topic) => IsProcessTopic(topic);

    /// <summary>The node name in a cluster, else the machine name.</summary>
    public static string ResolveNodeId()
    {
        string? node = null;
        try
        {
            node = ClusterLeadership.NodeName;
        }
        catch
        {
            // Clustering not initialised: standalone.
        }

        return string.IsNullOrWhiteSpace(node) ? Environment.MachineName : node;
    }

    /// <summary>Publishes the retained process record for this node through <paramref name="publish"/> (topic, payload, retain).</summary>
    public static Task PublishAsync(DateTime startedAtUtc, string nodeId, Func<string, string, bool, Task> publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        string payload = JsonSerializer.Serialize(new
        {
            node = nodeId,
            pid = Environment.ProcessId,
            startedAt = startedAtUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            publishedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        });
        return publish($"{Root}/{nodeId}", payload, true);
    }

    private static bool IsProcessTopic(string? topic)
        => !string.IsNullOrEmpty(topic)
           && (string.Equals(topic, Root, StringComparison.Ordinal)
               || topic.StartsWith(Root + "/", StringComparison.Ordinal));
}
