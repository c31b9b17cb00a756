using System.IO.Pipelines;
using System.Runtime.ExceptionServices;

namespace TalroTix.Clustering.Raft.Transport
{
    /// <summary>
    /// A duplex pipe whose Input reader and Output writer are wrapped with the Raft exchange's deadline.
    /// </summary>
    internal sealed class RaftDeadlineDuplexPipe : IDuplexPipe
    {
        /// <summary>
        /// Both directions share one exchange, so a read and a write on this pipe run against the
        /// same deadline.
        /// </summary>
        internal RaftDeadlineDuplexPipe(PipeReader input, PipeWriter output, RaftExchange exchange)
        {
            Input = new RaftDeadlineReader(input, exchange);
            Output = new RaftDeadlineWriter(output, exchange);
        }

        public PipeReader Input { get; }

        public PipeWriter Output { get; }
    }
}
