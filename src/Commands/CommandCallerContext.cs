using System.Threading;

namespace TalroTix.Commands;

/// <summary>
/// Carries the client id of the caller that issued the current command along
/// the asynchronous flow, so code invoked by the command-line parser can read
/// it without it being passed through the parser.
/// </summary>
internal static class CommandCallerContext
{
    /// <summary>
    /// AsyncLocal values flow into awaited continuations and child tasks, and a change made inside
    /// an async method does not leak back to its caller.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<string?> CurrentClientId = new();

    /// <summary>The caller bound for the current command, or <c>""</c> if none.</summary>
    internal static string ClientId => CurrentClientId.Value ?? "";

    /// <summary>Binds a caller for the duration of the returned scope.</summary>
    internal static System.IDisposable Use(string clientId)
    {
        var previous = CurrentClientId.Value;
        // A null id is stored as "", so ClientId reads the same whether a caller bound null or
        // nothing was bound.
        CurrentClientId.Value = clientId ?? "";
        return new Popper(previous);
    }

    /// <summary>
    /// Dispose restores the value captured at bind time rather than clearing it, so nested scopes
    /// unwind correctly only when disposed in reverse order.
    /// </summary>
    private sealed class Popper(string? previous) : System.IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // A second Dispose is a no-op, so disposing twice cannot overwrite a value bound by a
            // later scope.
            if (_disposed) return;
            _disposed = true;
            CurrentClientId.Value = previous;
        }
    }
}
