using System;
using TalroTix.Station;

namespace TalroTix.Telemetry.FleetMetrics
{
    /// <summary>
    /// Up to <see cref="Capacity"/> 1-minute points: per-minute aggregates folded from the <see cref="TrafficSample"/>s
    /// the station emitter produces, plus per-minute deltas of the monotone <see cref="BrokerCounters"/>.
    /// A ring of <see cref="Capacity"/> slots overwrites the oldest unsent point when full (slow network)
    /// while tracking <see cref="Gap"/> so a lossy spell stays visible server-side. Thread-safe.
    /// </summary>
    public sealed class FleetMetricsCollector
    {
        public const int Capacity = 60;

        /// <summary>
        /// Minute buckets are aligned to whole UTC minutes, e.g. ticks 650_000_000 with 600_000_000
        /// per minute start at 600_000_000.
        /// </summary>
        private const long TicksPerMinute = TimeSpan.TicksPerMinute;

        private readonly object _gate = new object();
        private readonly IFleetMetricsSource _source;
        /// <summary>
        /// Non-positive capacity is replaced by 1 so the CPU ratio never divides by zero or flips
        /// sign.
        /// </summary>
        private readonly double _cpuCapacity;

        private readonly MinutePoint[] _ring = new MinutePoint[Capacity];
        /// <summary>
        /// _written and _oldest are monotone sequence numbers; the slot is seq % Capacity and
        /// _written - _oldest never exceeds Capacity.
        /// </summary>
        private long _written;          // seq of the next slot = number of points ever closed
        private long _oldest;           // seq of the oldest point still held (unsent)
        private long _gap;              // points dropped since the last acknowledged gap

        private bool _running;
        private double _lastCpuRatio = double.NaN;  // dashboard gauge; NaN until two ticks
        private bool _hasLastTick;
        private long _lastMonotonicTicks;
        private TimeSpan _lastCpu;

        /// <summary>
        /// -1 means no minute open yet; the first running Tick adopts its own minute without
        /// closing a point.
        /// </summary>
        private long _minuteTicks = -1;
        private double _cpuSum;
        private int _cpuSamples;
        private double _cpuMax;
        private long _inPeak;
        private long _outPeak;
        private long _threadPoolMax;
        private int _clientsMax;

        private CounterSnapshot _baseline;
        private TimeSpan _pauseBaseline;

        public FleetMetricsCollector(IFleetMetricsSource source, double cpuCapacity)
        {
            _source = source;
            _cpuCapacity = cpuCapacity > 0 ? cpuCapacity : 1;
        }

        public bool IsRunning { get { lock (_gate) return _running; } }

        /// <summary>Last computed cpu.avg ratio for the dashboard gauge; NaN before two ticks exist.</summary>
        public double LastCpuRatio { get { lock (_gate) return _lastCpuRatio; } }

        public void Start()
        {
            lock (_gate)
            {
                // A repeated Start must not reset the baseline, or the open minute's counter
                // deltas would be lost.
                if (_running) return;
                _running = true;
                ResetMinute(-1);
                // Counter deltas for the first point are measured from here, so counts before
                // Start are never reported.
                _baseline = _source.ReadCounters();
                _pauseBaseline = _source.TotalGcPause;
            }
        }

        /// <summary>Stops collecting and discards the ring (opt-out/disable = data gone; no empty points).</summary>
        public void Stop()
        {
            lock (_gate)
            {
                _running = false;
                // Moving _oldest up to _written empties the ring without touching slots; sequence
                // numbers keep growing.
                _oldest = _written;
                _gap = 0;
                ResetMinute(-1);
            }
        }

        /// <summary>One station sample; <paramref name="traffic"/> carries the deltas since the previous
        /// sample. Monotonic/CPU time feed the per-process cpu.avg sample.</summary>
        public void Tick(in TrafficSample traffic)
        {
            // Source readings are taken outside the lock so a slow source does not hold up other
            // callers.
            long nowUtcTicks = _source.UtcNowTicks;
            long nowMonotonic = _source.MonotonicTicks;
            TimeSpan cpu = _source.CpuTime;

            lock (_gate)
            {
                // Snapshot the sample interval first: it exists (if at all) independently of whether
                // collection is on — the dashboard gauge is not gated by opt-in settings.
                double intervalSeconds = 0;
                double sample = double.NaN;
                // The first tick only primes the baseline; a monotonic clock that has not advanced
                // gives no sample, which avoids a zero or negative interval.
                if (_hasLastTick && nowMonotonic > _lastMonotonicTicks)
                {
                    intervalSeconds = (nowMonotonic - _lastMonotonicTicks) / 1e7;
                    // Ratio of CPU time to wall time across all cores, e.g. 1.5 s CPU over 1 s on
                    // 4 cores gives 0.375, reported as 37.5.
                    double ratio = (cpu - _lastCpu).TotalSeconds / (intervalSeconds * _cpuCapacity);
                    ratio = Math.Clamp(ratio, 0, 1);
                    _lastCpuRatio = ratio;
                    sample = ratio * 100.0;
                }
                _hasLastTick = true;
                _lastMonotonicTicks = nowMonotonic;
                _lastCpu = cpu;

                // The CPU baseline is updated even while stopped so the gauge stays live and the
                // first sample after Start covers one interval only.
                if (!_running) return;

                long minuteStart = nowUtcTicks - nowUtcTicks % TicksPerMinute;
                if (_minuteTicks < 0)
                    _minuteTicks = minuteStart;
                else if (minuteStart > _minuteTicks)
                {
                    // The point is closed before the reset, because ClosePoint reads the
                    // aggregates of the minute that is ending.
                    ClosePoint();
                    ResetMinute(minuteStart);
                }

                if (!double.IsNaN(sample))
                {
                    _cpuSum += sample;
                    _cpuSamples++;
                    if (sample > _cpuMax) _cpuMax = sample;
                }

                if (intervalSeconds > 0)
                {
                    // Per-second rate for this interval, e.g. 300 messages over 2 s gives a 150/s
                    // peak candidate.
                    long msgIn = (long)Math.Round(traffic.MessagesIn / intervalSeconds);
                    long msgOut = (long)Math.Round(traffic.MessagesOut / intervalSeconds);
                    if (msgIn > _inPeak) _inPeak = msgIn;
                    if (msgOut > _outPeak) _outPeak = msgOut;
                }

                long queue = _source.ThreadPoolPending;
                if (queue > _threadPoolMax) _threadPoolMax = queue;
                if (traffic.ConnectedClients > _clientsMax) _clientsMax = traffic.ConnectedClients;
            }
        }

        /// <summary>Unsent slots oldest→newest (empty when none). Nothing is consumed until
        /// <see cref="MarkSent"/> — an unacked send retries the same points.</summary>
        public PendingPoints TakeUnsent()
        {
            lock (_gate)
            {
                // The cast is bounded because the difference never exceeds Capacity.
                int count = (int)(_written - _oldest);
                if (count == 0)
                    return new PendingPoints(Array.Empty<MinutePoint>(), _written, _gap);

                var points = new MinutePoint[count];
                for (int i = 0; i < count; i++)
                    points[i] = _ring[(_oldest + i) % Capacity];
                return new PendingPoints(points, _written, _gap);
            }
        }

        /// <summary>Removes points up to <paramref name="pending"/> — only safe for the snapshot the
        /// send was built from; a point closed mid-send just stays for the next heartbeat.</summary>
        public void MarkSent(PendingPoints pending)
        {
            lock (_gate)
            {
                // Only a forward move is taken, so an older or repeated ack never brings back
                // points already acknowledged.
                if (pending.UpTo > _oldest)
                    _oldest = Math.Min(pending.UpTo, _written);
                // Only the gap that was reported is subtracted, so losses that happened during the
                // send are kept for the next heartbeat.
                _gap = Math.Max(0, _gap - pending.Gap);
            }
        }

        private void ClosePoint()
        {
            // Counters are read at close time, so each delta covers the period since the previous
            // close or since Start.
            CounterSnapshot now = _source.ReadCounters();
            TimeSpan pauseNow = _source.TotalGcPause;
            CounterSnapshot baseline = _baseline;

            var p = new MinutePoint
            {
                MinuteTicks = _minuteTicks,
                CpuSamples = _cpuSamples,
                CpuAvg = _cpuSamples > 0 ? _cpuSum / _cpuSamples : 0,
                CpuMax = _cpuMax,
                MemWorkingSet = _source.WorkingSetBytes,
                MemHeap = _source.HeapBytes,
                GcPausePct = Math.Max(0, (pauseNow - _pauseBaseline).TotalSeconds) / 60.0 * 100.0,
                ThreadPoolQueueMax = (int)Math.Min(int.MaxValue, _threadPoolMax),
                ClientsMax = _clientsMax,
                Connects = Delta(now.Connects, baseline.Connects),
                Disconnects = Delta(now.Disconnects, baseline.Disconnects),
                MessagesIn = Delta(now.MessagesIn, baseline.MessagesIn),
                MessagesOut = Delta(now.MessagesOut, baseline.MessagesOut),
                MessagesInPeak = _inPeak,
                MessagesOutPeak = _outPeak,
                BytesIn = Delta(now.BytesIn, baseline.BytesIn),
                BytesOut = Delta(now.BytesOut, baseline.BytesOut),
                RejectedAuth = Delta(now.AuthFailures, baseline.AuthFailures),
                RejectedAclPublish = Delta(now.AclDeniedPublish, baseline.AclDeniedPublish),
                RejectedAclSubscribe = Delta(now.AclDeniedSubscribe, baseline.AclDeniedSubscribe),
                RejectedRate = Delta(now.RateLimited, baseline.RateLimited),
                DroppedRoute = Delta(now.RouteDropped, baseline.RouteDropped),
                DroppedClusterQos0 = Delta(now.ClusterDropped, baseline.ClusterDropped),
                ErrorsRoute = Delta(now.RouteErrors, baseline.RouteErrors),
                ErrorsAction = Delta(now.ActionErrors, baseline.ActionErrors),
                ErrorsModel = Delta(now.ModelErrors, baseline.ModelErrors),
                ErrorsPython = Delta(now.PythonErrors, baseline.PythonErrors),
            };

            // The baselines advance only after the point is built, so every increment lands in
            // exactly one point.
            _baseline = now;
            _pauseBaseline = pauseNow;

            _ring[_written % Capacity] = p;
            _written++;
            // With 60 unsent points, the 61st close pushes _oldest forward by one and counts one
            // point as lost.
            if (_written - _oldest > Capacity)
            {
                // full: the oldest unsent point is overwritten — surface the loss, collection continues
                _oldest = _written - Capacity;
                _gap++;
            }
        }

        /// <summary>
        /// Clamped at 0, so a counter that resets or goes backward gives 0 instead of a negative
        /// delta.
        /// </summary>
        private static long Delta(long current, long baseline) => Math.Max(0, current - baseline);

        private void ResetMinute(long minuteTicks)
        {
            _minuteTicks = minuteTicks;
            _cpuSum = 0;
            _cpuSamples = 0;
            _cpuMax = 0;
            _inPeak = 0;
            _outPeak = 0;
            _threadPoolMax = 0;
            _clientsMax = 0;
        }
    }

    /// <summary>The unsent snapshot handed to the heartbeat assembly, acked via
    /// <see cref="FleetMetricsCollector.MarkSent"/> only after a successful send.</summary>
    public readonly struct PendingPoints
    {
        public PendingPoints(MinutePoint[] points, long upTo, long gap)
        {
            Points = points;
            UpTo = upTo;
            Gap = gap;
        }

        public MinutePoint[] Points { get; }
        public long UpTo { get; }
        public long Gap { get; }
    }
}
