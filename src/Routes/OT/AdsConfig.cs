namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Beckhoff TwinCAT ADS settings, filled from the route's ADS_CONFIG by AdsClient.GetAdsConfig;
    /// defaults are those the route template states.
    /// </summary>
    public class AdsConfig
    {
        public string LocalNetId { get; set; } = "";
        public string LocalRouteToTarget { get; set; } = "";
        public string LocalHostName { get; set; } = "";
        public string TargetNetId { get; set; } = "";
        public string TargetIp { get; set; } = "";
        /// <summary>851 for TwinCAT 3, 801 for TwinCAT 2.</summary>
        public int TargetPort { get; set; } = 851;
        public string TargetRouteToLocal { get; set; } = "";
        public string TargetUser { get; set; } = "";
        public string TargetPassword { get; set; } = "";
        /// <summary>Milliseconds.</summary>
        public int Timeout { get; set; } = 5000;

        public bool AutoDiscovery { get; set; }
        public string DiscoveryBaseTopic { get; set; } = "ads/discovery";
        public int DiscoveryDefaultQoS { get; set; }
        public bool DiscoveryDefaultRetain { get; set; }
        /// <summary>0 = OnStart, 1 = OnChange, 2 = Cyclic.</summary>
        public int DiscoveryDefaultTrigger { get; set; }
        /// <summary>Milliseconds.</summary>
        public int DiscoveryDefaultCycle { get; set; } = 1000;
        public string DiscoveryFilterIncludes { get; set; } = "*";
        public string DiscoveryFilterExcludes { get; set; } = "";
        public int DiscoveryMaxDepth { get; set; } = 3;
        public bool DiscoveryParallelReading { get; set; }
        public int DiscoveryBatchSize { get; set; } = 50;
    }
}
