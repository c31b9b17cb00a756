/*
 * A sealed exception whose only constructor passes its message to Exception.
 */
namespace TalroTix.Agents.Runtime;

public sealed class AgentOutputException : Exception
{
    public AgentOutputException(string message)
        : base(message)
    {
    }
}
