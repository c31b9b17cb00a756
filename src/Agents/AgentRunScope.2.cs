using TalroTix.Agents.Bus;

namespace TalroTix.Agents;

/// <summary>
/// Ambient context for the envelope a tool call is currently running inside.
/// </summary>
/// <remarks>
/// A tool's arguments are chosen by the model, so they cannot be allowed to
/// claim which task, which depth or which principal the call belongs to. A tool
/// resolves its principal from here rather than from an argument.
/// The envelope is restored when the returned value is disposed.
/// </remarks>
public static class AgentRunScope
{
    // AsyncLocal flows with the executing logical call, so concurrent tool calls in a
    // function-invoking loop each see their own envelope.
    private static readonly System.Threading.AsyncLocal<AgentEnvelope?> CurrentEnvelope = new();
    /// <summary>
    /// Kept beside the envelope so both are pushed and restored together and never drift apart.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<AgentTaskUsage?> CurrentTaskUsage = new();

    /// <summary>The envelope the surrounding call is running inside, or null outside a run.</summary>
    public static AgentEnvelope? Current => CurrentEnvelope.Value;

    /// <summary>
    /// The task's usage account, so accounting still happens where the envelope is
    /// refused. Null outside a run.
    /// </summary>
    public static AgentTaskUsage Usage => CurrentTaskUsage.Value!;

    /// <summary>
    /// Make <paramref name="envelope"/> the current one until the returned value is disposed.
    /// </summary>
    public static IDisposable Push(AgentEnvelope envelope) => Push(envelope, new AgentTaskUsage());

    /// <summary>Make <paramref name="envelope"/> and its task's <paramref name="usage"/> current until disposal.</summary>
    public static IDisposable Push(AgentEnvelope envelope, AgentTaskUsage usage)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(usage);
        // The previous pair is captured before anything is overwritten, so disposing restores
        // exactly what the outer scope saw, including null outside any run.
        Restore restore = new(CurrentEnvelope.Value, CurrentTaskUsage.Value);
        CurrentEnvelope.Value = envelope;
        CurrentTaskUsage.Value = usage;
        return restore;
    }

    private sealed class Restore : IDisposable
    {
        private readonly AgentEnvelope? previousEnvelope;
        private readonly AgentTaskUsage? previousUsage;
        /// <summary>
        /// Guards against a double dispose restoring a stale pair over a newer scope's values.
        /// </summary>
        private bool _disposed;

        public Restore(AgentEnvelope? previousEnvelope, AgentTaskUsage? previousUsage)
        {
            this.previousEnvelope = previousEnvelope;
            this.previousUsage = previousUsage;
        }

        /// <summary>
        /// Disposal order matters: scopes must be disposed innermost first, or an outer restore
        /// will be overwritten by an inner one.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            CurrentEnvelope.Value = previousEnvelope;
            CurrentTaskUsage.Value = previousUsage;
        }
    }
}
