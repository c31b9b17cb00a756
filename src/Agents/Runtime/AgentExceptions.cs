using TalroTix.Agents.Runtime.Ollama;

namespace TalroTix.Agents.Runtime;

/// <summary>
/// The inference stream ended on a token ceiling rather than an answer: the model
/// spent its whole output budget and was cut off, so what came back is incomplete.
/// </summary>
public sealed class AgentTruncatedException : LlmProviderException
{
    /// <summary>
    /// The "max_tokens" code lets callers tell a cut-off reply apart from other provider failures.
    /// </summary>
    public AgentTruncatedException(string message) : base("max_tokens", message)
    {
    }
}

/// <summary>
/// The model ended its turn having said nothing and called nothing: an empty reply that
/// the run would otherwise accept as a completed answer.
/// </summary>
public sealed class AgentEmptyResponseException : LlmProviderException
{
    /// <summary>
    /// Raising this makes an empty turn a failure rather than a silent success with no content.
    /// </summary>
    public AgentEmptyResponseException(string message) : base("empty_response", message)
    {
    }
}
