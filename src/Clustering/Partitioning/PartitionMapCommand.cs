using System;
using System.Text.Json;

namespace TalroTix.Clustering.Partitioning
{
    /// <summary>
    /// A PartitionMap travels through the group as an ordinary committed metadata command,
    /// so the map has exactly one committed version for the whole cluster.
    /// </summary>
    public static class PartitionMapCommand
    {
        public const string CommandName = "cluster.partition-map";

        /// <summary>
        /// Serialization writes the short JsonPropertyName keys; case-insensitive reading also
        /// accepts the same keys in other casing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>Wraps a partition map as a committed metadata command.</summary>
        public static ClusterCommand Wrap(PartitionMap map)
        {
            return new ClusterCommand
            {
                Command = CommandName,
                Argument = JsonSerializer.Serialize(map, JsonOptions)
            };
        }

        /// <summary>True when the command is a partition-map command.</summary>
        public static bool IsPartitionMap(ClusterCommand command)
        {
            return string.Equals(command?.Command, CommandName, StringComparison.Ordinal);
        }

        /// <summary>The map carried by the command; null for an empty or malformed body.</summary>
        public static PartitionMap Unwrap(ClusterCommand command)
        {
            if (string.IsNullOrEmpty(command?.Argument))
            {
                return null;
            }

            try
            {
                // A literal null body deserializes to null, which the caller sees the same as a
                // malformed body.
                return JsonSerializer.Deserialize<PartitionMap>(command.Argument, JsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
