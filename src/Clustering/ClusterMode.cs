using TalroTix.Licensing;
using static TalroTix.MQTT.Config;

namespace TalroTix.Clustering
{
    /// <summary>
    /// Single, shared answer to "does this broker process run the clustering subsystem?"
    /// (one definition for every gate that must agree).
    /// True iff the config block is present, the cluster switch is on (after environment
    /// overrides), AND the license actually grants clustering; a configured-but-unlicensed
    /// cluster block stays a standalone broker.
    /// </summary>
    public static class ClusterMode
    {
        /// <summary>True when the broker is configured to boot the clustering subsystem: config block present, switch on, and the license grants it.</summary>
        public static bool IsConfigured
        {
            get
            {
                try
                {
                    ClusterConfiguration cluster = MQTTConfig.Cluster;
                    if (cluster == null)
                    {
                        return false;
                    }
                    // Environment overrides are re-applied on every read, so each gate sees the
                    // same switch value the cluster would boot with; this changes the shared
                    // config object.
                    cluster.ApplyEnvironmentOverrides();
                    return cluster.Enabled
                           && LicenseManager.IsClusterEnabled();
                }
                catch
                {
                    // Any failure while reading config or the license counts as not clustered, so
                    // a broken license check leaves a standalone broker.
                    return false;
                }
            }
        }

        /// <summary>True when configured AND boot has not failed - the node actually runs clustering and never fell back to standalone. A failed boot returns false.</summary>
        public static bool IsActiveOrStarting
        {
            // StartFailure null also holds before boot has run, so this is true during startup.
            get { return IsConfigured && ClusterModule.StartFailure == null; }
        }
    }
}
