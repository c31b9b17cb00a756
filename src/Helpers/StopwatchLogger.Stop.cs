namespace TalroTix.Helpers
{
    public partial class StopwatchLogger
    {
        /// <summary>Stops the timing; with diagnostics on, prints the action's elapsed time.</summary>
        public void Stop()
        {
            _stopwatch.Stop();
            if (Diagnostic.doDiagnostic)
            {
                Console.WriteLine($"  {_action}: {_stopwatch.Elapsed.TotalMilliseconds:F3} ms");
            }
        }
    }
}
