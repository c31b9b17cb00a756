/*
 * Failures are identified by fixed string codes rather than an enum. IsRejection sorts them into
 * two groups. The exception carries only a message, for a spent budget.
 */
namespace TalroTix.Agents.Bus;

public static class AgentFailures
{
    public const string UnknownAgent = "unknown_agent";
    public const string ConnectorMissing = "connector_missing";
    public const string Unauthorized = "unauthorized";
    public const string UnknownTool = "unknown_tool";
    public const string OutOfScope = "out_of_scope";
    public const string CycleDetected = "cycle_detected";
    public const string HopLimit = "hop_limit";
    public const string DeadlineExceeded = "deadline_exceeded";
    public const string BudgetExhausted = "budget_exhausted";
    public const string AgentBusy = "agent_busy";
    public const string AgentFailed = "agent_failed";
    public const string AgentDisabled = "agent_disabled";
    public const string LlmTimeout = "llm_timeout";
    public const string LlmUnreachable = "llm_unreachable";
    public const string ModelNotFound = "model_not_found";
    public const string ContextOverflow = "context_overflow";
    public const string MaxTokens = "max_tokens";
    public const string EmptyResponse = "empty_response";
    public const string InvalidOutput = "invalid_output";
    public const string ApprovalRefused = "approval_refused";
    public const string ApprovalPending = "approval_pending";
    public const string QueryRefused = "query_refused";
    public const string QueryFailed = "query_failed";

    /// <summary>
    /// It returns true for exactly eight codes: authorization, unknown agent, missing connector,
    /// busy, disabled, out of scope, cycle and hop limit. Deadline, budget, model, output, approval
    /// and query codes all return false, as does any unlisted string.
    /// </summary>
    public static bool IsRejection(string code) => code is
        Unauthorized or UnknownAgent or ConnectorMissing or AgentBusy or AgentDisabled
            or OutOfScope or CycleDetected or HopLimit;
}

public sealed class AgentBudgetExhaustedException : Exception
{
    public AgentBudgetExhaustedException(string message) : base(message)
    {
    }
}
