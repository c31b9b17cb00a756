using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Clustering
{
    /// <summary>
    /// Authority 0 wiring: sample cluster quorum at a fixed interval and feed each observation to the
    /// lease, so a node that loses quorum stops refreshing it and the lease expires within one TTL.
    /// </summary>
    public sealed class ClusterQuorumLeaseSampler : IDisposable
    {
        private readonly ClusterQuorumLease _lease;
        private readonly Func<bool> _sample;
        private readonly TimeSpan _interval;
        private readonly CancellationTokenSource _cts = new();
        private Task? _task;

        public ClusterQuorumLeaseSampler(ClusterQuorumLease lease, Func<bool> sample, TimeSpan interval)
        {
            _lease = lease;
            _sample = sample;
            _interval = interval;
        }

        public void Start()
        {
            // A second Start does not launch another loop while the first task exists.
            if (_task == null)
                _task = Task.Run(LoopAsync);
        }

        private async Task LoopAsync()
        {
            while (!_cts.IsCancellationRequested)
            {
                // A throwing sample is swallowed and records nothing, so sampler failures simply
                // let the lease age out rather than ending the loop.
                try { _lease.Observe(_sample()); } catch { }
                // Cancellation during the delay ends the loop promptly instead of waiting a full
                // interval.
                try { await Task.Delay(_interval, _cts.Token).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            // The wait is bounded so Dispose cannot hang on a stuck sample, and any fault from the
            // task is ignored.
            try { _task?.Wait(TimeSpan.FromSeconds(5)); } catch { }
            _cts.Dispose();
        }
    }
}
