namespace TalroTix.Agents.Bus;

// Failure codes map onto the lifecycle states: a rejection code becomes "rejected";
// every other failure code becomes "failed".
public static class AgentTaskStatus
{
    public const string Running = "running";
    public const string Done = "done";
    public const string Canceled = "canceled";
    public const string Failed = "failed";
    public const string Rejected = "rejected";

    public static string ForFailureCode(string code) =>
        AgentFailures.IsRejection(code) ? Rejected : Failed;

    /// <summary>
    /// Ordinal comparison: only the exact lowercase strings count as success; canceled, failed and
    /// rejected do not.
    /// </summary>
    public static bool IsSuccess(string status) =>
        string.Equals(status, Running, StringComparison.Ordinal) ||
        string.Equals(status, Done, StringComparison.Ordinal);
}
