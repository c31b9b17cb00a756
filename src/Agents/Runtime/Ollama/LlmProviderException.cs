namespace TalroTix.Agents.Runtime.Ollama;

/// <summary>
/// A model provider failure with a known cause, named by <see cref="Code"/> so the task ends on a
/// typed outcome (llm_unreachable, llm_timeout, max_tokens, ...) instead of a bare agent_failed.
/// </summary>
public class LlmProviderException : Exception
{
    public LlmProviderException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    /// <summary>The failure code the task's terminal status is derived from.</summary>
    public string Code { get; }
}

/// <summary>The LLM server could not be reached (refused, unroutable, unresolved host).</summary>
public sealed class LlmUnreachableException : LlmProviderException
{
    public LlmUnreachableException(string message, Exception? innerException)
        : base("llm_unreachable", message, innerException)
    {
    }
}

/// <summary>The LLM server did not answer in time.</summary>
public sealed class LlmTimeoutException : LlmProviderException
{
    public LlmTimeoutException(string message)
        : base("llm_timeout", message)
    {
    }
}
