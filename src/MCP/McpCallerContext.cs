namespace TalroTix.MCP;

/// <summary>
/// Ambient access to the caller of the MCP request currently being handled.
/// </summary>
/// <remarks>
/// Tool and resource handlers read the caller without having it threaded through
/// as a parameter. <see cref="AsyncLocal{T}"/> is what makes that safe under
/// concurrency: each request's continuation runs in its own execution context,
/// so one request's caller is never visible to a handler servicing another
/// request, even when their awaits interleave on the same thread.
/// </remarks>
public static class McpCallerContext
{
    /// <summary>
    /// AsyncLocal values flow into child tasks, but a value set inside an awaited method does not
    /// flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<McpCaller> Ambient = new();

    /// <summary>
    /// The caller of the request currently being handled, or null when no caller
    /// has been established.
    /// </summary>
    public static McpCaller Current => Ambient.Value;

    /// <summary>
    /// Establishes <paramref name="caller"/> as the ambient caller for the rest
    /// of the current async flow, and returns a scope that restores the previous
    /// caller when disposed.
    /// </summary>
    /// <remarks>
    /// Scopes nest: the previous value is captured at the point of the call and
    /// reinstated on dispose, so an inner scope never leaks into or clobbers the
    /// caller an outer scope established.
    /// </remarks>
    public static IDisposable Use(McpCaller caller)
    {
        // The previous caller is captured before the overwrite so that dispose can restore it.
        var previous = Ambient.Value;
        Ambient.Value = caller;
        return new Scope(previous);
    }

    private sealed class Scope : IDisposable
    {
        private readonly McpCaller _previous;
        private bool _disposed;

        internal Scope(McpCaller previous) => _previous = previous;

        public void Dispose()
        {
            // A second dispose does nothing, so it cannot restore a stale caller over a later
            // scope.
            if (_disposed) return;
            _disposed = true;
            Ambient.Value = _previous;
        }
    }
}
