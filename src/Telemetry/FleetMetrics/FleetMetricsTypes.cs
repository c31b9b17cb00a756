using System;

namespace TalroTix.Telemetry.FleetMetrics
{
    /// <summary>What kind of fault an error row is; <see cref="ErrorClassifier.ToWire(ErrorCategory)"/> gives the wire names.</summary>
    public enum ErrorCategory { Internal, Comms, Config, Auth, Resource, Script, Device }

    /// <summary>How bad an error row is; <see cref="ErrorClassifier.ToWire(ErrorSeverity)"/> gives the wire names.</summary>
    public enum ErrorSeverity { Info, Warning, Error, Critical }

    /// <summary>The process readings <see cref="FleetMetricsCollector"/> samples (see <see cref="SystemFleetMetricsSource"/>).</summary>
    public interface IFleetMetricsSource
    {
        long UtcNowTicks { get; }
        long MonotonicTicks { get; }
        TimeSpan CpuTime { get; }
        long WorkingSetBytes { get; }
        long HeapBytes { get; }
        TimeSpan TotalGcPause { get; }
        long ThreadPoolPending { get; }
        CounterSnapshot ReadCounters();
    }

    /// <summary>One closed 1-minute point of the fleet metrics ring.</summary>
    public struct MinutePoint
    {
        public long MinuteTicks;
        public int CpuSamples;
        public double CpuAvg;
        public double CpuMax;
        public long MemWorkingSet;
        public long MemHeap;
        public double GcPausePct;
        public int ThreadPoolQueueMax;
        public int ClientsMax;
        public long Connects;
        public long Disconnects;
        public long MessagesIn;
        public long MessagesOut;
        public long MessagesInPeak;
        public long MessagesOutPeak;
        public long BytesIn;
        public long BytesOut;
        public long RejectedAuth;
        public long RejectedAclPublish;
        public long RejectedAclSubscribe;
        public long RejectedRate;
        public long DroppedRoute;
        public long DroppedClusterQos0;
        public long ErrorsRoute;
        public long ErrorsAction;
        public long ErrorsModel;
        public long ErrorsPython;
    }
}
