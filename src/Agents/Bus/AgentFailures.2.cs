namespace TalroTix.Agents.Bus;

/// <summary>
/// Failure codes carried in <c>cloudevents.mqtt.v2.error.code</c> — stable enough that callers
/// branch on them. Naming them here means the distinctions travel as data too: runs record them in
/// the decision trace, and the dispatcher renders the task topic's single retained line from them.
/// </summary>
public static class AgentFailures
{
    /// <summary>
    /// These strings are wire values that callers branch on; renaming one breaks every consumer
    /// that compares against it.
    /// </summary>
    public const string UnknownAgent = "unknown_agent";
    public const string Unauthorized = "unauthorized";
    public const string UnknownTool = "unknown_tool";
    public const string OutOfScope = "out_of_scope";
    public const string CycleDetected = "cycle_detected";
    public const string HopLimit = "hop_limit";
    public const string DeadlineExceeded = "deadline_exceeded";
    public const string BudgetExhausted = "budget_exhausted";
    /// <summary>
    /// Listed among rejections below, so a busy agent is reported as a refusal rather than a
    /// malfunction.
    /// </summary>
    public const string AgentBusy = "agent_busy";
    public const string AgentFailed = "agent_failed";
    public const string LlmTimeout = "llm_timeout";
    public const string LlmUnreachable = "llm_unreachable";
    public const string ModelNotFound = "model_not_found";
    public const string ContextOverflow = "context_overflow";
    public const string InvalidOutput = "invalid_output";
    /// <summary>
    /// Not in IsRejection, so a refused approval counts as a failure like the timeouts and output
    /// errors above.
    /// </summary>
    public const string ApprovalRefused = "approval_refused";

    /// <summary>Whether a code is a difference of opinion rather than a malfunction.</summary>
    public static bool IsRejection(string? code) => code is Unauthorized or UnknownAgent or AgentBusy
        or OutOfScope or CycleDetected or HopLimit;
}
