/*
 * Holds per-tool execution statistics and derives ratings from them: reliability as the success
 * share of executions, and speed bands from the average latency.
 */
namespace TalroTix.Routes.AI
{
    public class ToolCapability
    {
        public string ToolName { get; set; } = "";
        public int ExecutionCount { get; set; }
        public double AverageLatencyMs { get; set; }
        public double MaxLatencyMs { get; set; }
        /// <summary>
        /// Starts at double.MaxValue instead of 0, so a tool with no recorded runs never reports a
        /// false minimum of zero.
        /// </summary>
        public double MinLatencyMs { get; set; } = double.MaxValue;
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public DateTime LastExecuted { get; set; } = DateTime.MinValue;
        public DateTime FirstExecuted { get; set; } = DateTime.MinValue;
        public string LastError { get; set; } = "";

        /// <summary>
        /// With zero executions this is 0, so an unused tool rates POOR. With 19 successes out of
        /// 20 runs it is 95, which rates EXCELLENT.
        /// </summary>
        public double ReliabilityPercent => ExecutionCount > 0 ? (SuccessCount * 100.0 / ExecutionCount) : 0;
        /// <summary>
        /// The bands have exclusive upper bounds, so exactly 100 ms rates MEDIUM, and the default
        /// average of 0 rates FAST.
        /// </summary>
        public string PerformanceRating => AverageLatencyMs switch
        {
            < 100 => "FAST",
            < 500 => "MEDIUM",
            < 2000 => "SLOW",
            _ => "VERY_SLOW"
        };
        public string ReliabilityRating => ReliabilityPercent switch
        {
            >= 95 => "EXCELLENT",
            >= 85 => "GOOD",
            >= 70 => "FAIR",
            _ => "POOR"
        };
    }
}
