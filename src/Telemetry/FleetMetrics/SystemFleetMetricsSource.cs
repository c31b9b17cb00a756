using System;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace TalroTix.Telemetry.FleetMetrics
{
    /// <summary>
    /// The one place that may touch the process. Each member leg is read on
    /// its own and a failure is answered with a fallback figure: a missing
    /// figure must never abort a sample, and a sample must never throw on the
    /// producer path.
    /// </summary>
    public sealed class SystemFleetMetricsSource : IFleetMetricsSource
    {
        // /proc/self/statm is one fixed-layout line; the handle is taken once
        // and every later read is a positioned one against it.
        private readonly SafeFileHandle _statm;
        private readonly byte[] _statmBuffer = new byte[128];
        private readonly object _statmGate = new();

        // Stopwatch has no epoch of its own, so one is taken once and every
        // monotonic read is an offset from it.
        private readonly long _origin = Stopwatch.GetTimestamp();

        public SystemFleetMetricsSource()
        {
            // Off Linux the handle stays null and WorkingSetBytes always uses
            // Environment.WorkingSet.
            if (!OperatingSystem.IsLinux())
                return;

            try
            {
                _statm = File.OpenHandle("/proc/self/statm", FileMode.Open,
                                         FileAccess.Read);
            }
            catch
            {
                // An unreadable proc statm degrades to the host working set,
                // not to a dead constructor.
                _statm = null;
            }
        }

        public long UtcNowTicks => DateTime.UtcNow.Ticks;

        /// <summary>
        /// This is elapsed time since construction, not wall time, so it never jumps with clock
        /// changes.
        /// </summary>
        public long MonotonicTicks => Stopwatch.GetElapsedTime(_origin).Ticks;

        public TimeSpan CpuTime => Environment.CpuUsage.TotalTime;

        public long WorkingSetBytes
            => _statm != null ? ReadStatmResident() : Environment.WorkingSet;

        public long HeapBytes => GC.GetTotalMemory(forceFullCollection: false);

        public TimeSpan TotalGcPause => GC.GetTotalPauseDuration();

        public long ThreadPoolPending => ThreadPool.PendingWorkItemCount;

        public CounterSnapshot ReadCounters() => BrokerCounters.Snapshot();

        // "<size> <resident> <shared> <text> ..." in pages.
        private long ReadStatmResident()
        {
            // Reads share one buffer and one handle, so concurrent samplers are serialized here.
            lock (_statmGate)
            {
                try
                {
                    // A positioned read at offset 0 re-reads the current figures each time, with
                    // no seek state kept on the handle. A line longer than the 128-byte buffer is
                    // cut, which is enough for the second field.
                    int read = RandomAccess.Read(_statm, _statmBuffer, 0);
                    long pages = ParseStatmResidentPages(
                        _statmBuffer.AsSpan(0, read));
                    // A negative page count is the parser's signal for an unusable line. Otherwise
                    // pages convert to bytes, e.g. 2500 pages × 4096 = 10,240,000.
                    return pages < 0
                        ? Environment.WorkingSet
                        : pages * Environment.SystemPageSize;
                }
                catch
                {
                    return Environment.WorkingSet;
                }
            }
        }

        /// <summary>
        /// The resident page count is the second statm field.
        /// </summary>
        internal static long ParseStatmResidentPages(ReadOnlySpan<byte> statm)
        {
            // For input like "1234 567 89 ..." the scan starts after the first space and returns
            // 567. Parsing stops at the first non-digit.
            int first = statm.IndexOf((byte)' ');
            if (first < 0)
                return -1;

            long pages = 0;
            int digits = 0;
            for (var i = first + 1; i < statm.Length; i++)
            {
                byte b = statm[i];
                if (b < (byte)'0' || b > (byte)'9')
                    break;
                pages = (pages * 10) + (b - (byte)'0');
                digits++;
            }
            // -1 means no space, or no digit after the first space. The caller treats it as "use
            // the fallback".
            return digits == 0 ? -1 : pages;
        }
    }
}
