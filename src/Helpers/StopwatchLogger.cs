/*
 * Wraps a Stopwatch created stopped and keyed by an action name; Start begins timing and Elapsed
 * reads the running total.
 */
using System.Diagnostics;

namespace TalroTix.Helpers
{
    public partial class StopwatchLogger
    {
        private readonly Stopwatch _stopwatch;
        private readonly string _action;

        public StopwatchLogger(string action)
        {
            _action = action;
            _stopwatch = new Stopwatch();
        }

        public void Start()
        {
            _stopwatch.Start();
        }

        public TimeSpan Elapsed => _stopwatch.Elapsed;
    }
}
