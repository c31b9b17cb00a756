namespace TalroTix.Agents.Bus;

// The uniform failure result. Text is the model-facing result: the agent's reply on
// success, the failure message otherwise. The type itself is the contract callers
// branch on, not an exception.
public sealed record AgentTransportResult(bool Success, string? FailureCode, string? Text)
{
    // Carries the reply as-is.
    public static AgentTransportResult Answered(string text) => new(true, null, text);

    public static AgentTransportResult Failed(string code, string message) => new(false, code, message);

    // A guard failure reaches the model as its Message; the Code rides beside the text for programmatic
    // handling, not instead of it.
    public static AgentTransportResult Failed(AgentGuardFailure failure) => new(false, failure.Code, failure.Message);
}
