using System.Collections.Generic;
using TalroTix.Routes.Structural;

namespace TalroTix.Sparkplug
{
    /// <summary>
    /// What to do when the same Host identity is found on a second live session.
    /// </summary>
    public enum SparkplugHostIdConflict
    {
        /// <summary>
        /// Refuse keeps the existing session (this host stands down); Warn logs the conflict and
        /// stays online.
        /// </summary>
        Refuse,
        Warn,
    }

    public sealed class SparkplugHostConfig
    {
        /// <summary>
        /// Defaults to Refuse, the first enum member.
        /// </summary>
        public SparkplugHostIdConflict ConflictPolicy { get; set; }
        public string RouteName { get; set; } = string.Empty;
        public string HostId { get; set; } = string.Empty;
        public MqttConfig Mqtt { get; set; } = new MqttConfig();

        /// <summary>
        /// Commands declared for the nodes, with their names and aliases taken
        /// from configuration.
        /// </summary>
        public List<SparkplugDeclaredCommand> DeclaredCommands { get; set; } = new();
    }
}
