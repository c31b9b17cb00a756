using TalroTix.Clustering;

namespace TalroTix.Routes.Streaming
{
    /// <summary>
    /// In a cluster every node starts a KAFKA route; one that consumes needs a GROUP_ID, or every node
    /// would read every message.
    /// </summary>
    public static class KafkaClusterGroupRule
    {
        public static bool Violates(bool consumes, string? groupId)
            => consumes && string.IsNullOrWhiteSpace(groupId) && ClusterMode.IsConfigured;
    }
}
