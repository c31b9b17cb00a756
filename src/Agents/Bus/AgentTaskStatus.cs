using System;

namespace TalroTix.Agents.Bus;

/// <summary>
/// The labels on a task's lifecycle topic — one vocabulary, so the loop runner,
/// <c>AgentTaskPublisher</c> and any bridge all speak it.
///
/// <para><c>rejected</c> and <c>truncated</c> are named apart from <c>failed</c> rather than derived:
/// <c>max_tokens</c> ("the answer is cut off at the model's ceiling") and the guard rejections
/// are different information for a caller than a plain failure.
/// <c>handed_off</c> is a task that ended by naming the agent that should continue.</para>
/// </summary>
public static class AgentTaskStatus
{
    public const string Running = "running";
    public const string InputRequired = "input_required";
    public const string Done = "done";
    public const string HandedOff = "handed_off";
    public const string Canceled = "canceled";
    public const string Failed = "failed";
    public const string Rejected = "rejected";
    public const string Truncated = "truncated";

    /// <summary>
    /// The terminal status a failure with this code ends on, named once so every publisher
    /// agrees on it.
    /// </summary>
    public static string ForFailureCode(string code)
        => code switch
        {
            "max_tokens" => Truncated,                     // cut off, not refusal
            _ when AgentFailures.IsRejection(code) => Rejected,   // see AgentFailures.IsRejection
            _ => Failed,                                   // a timeout, an exception — a real failure
        };

    /// <summary>
    /// True when the <i>status label</i> names work that has not failed — the single
    /// place the vocabulary is classified, so everything that stamps <c>succeeded</c> on the bus
    /// agrees.
    /// <para>Matches the label <b>exactly</b>: a prefix match would read labels such as
    /// <c>failed_over</c> wrongly.</para>
    /// </summary>
    public static bool IsSuccess(string status)
        => string.Equals(status, Running, StringComparison.Ordinal) ||
           string.Equals(status, InputRequired, StringComparison.Ordinal) ||
           string.Equals(status, Done, StringComparison.Ordinal) ||
           string.Equals(status, HandedOff, StringComparison.Ordinal);
}
