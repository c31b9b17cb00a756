namespace TalroTix.Clustering.Lot;

/// <summary>
/// Marks application work run BY the LoT replication machinery, so that such work can be told
/// apart from the same change made from the app and is not proposed again.
/// </summary>
/// <remarks>
/// An <see cref="AsyncLocal{T}"/> rather than a thread static: continuations do not promise to
/// stay on the thread that started them, and this must survive an <c>await</c> taken mid-way.
/// Disposing the returned scope restores the previous value.
/// </remarks>
public static class LotReplicationScope
{
    private static readonly AsyncLocal<bool> Active = new();

    public static bool IsActive => Active.Value;

    public static IDisposable Enter()
    {
        // Keeps the previous value so nested scopes unwind correctly: the inner one's disposal
        // restores true, not false.
        var previous = Active.Value;
        Active.Value = true;
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly bool _previous;
        private bool _disposed;

        public Restore(bool previous) => _previous = previous;

        public void Dispose()
        {
            // Disposing twice restores only once, so a later dispose cannot undo an outer scope
            // set in the meantime.
            if (_disposed) return;
            _disposed = true;
            Active.Value = _previous;
        }
    }
}

/// <summary>
/// Marks application work done on behalf of an external request, by the request's id.
/// </summary>
/// <remarks>
/// An <see cref="AsyncLocal{T}"/> rather than a thread-static flag: the work continues across
/// threads, and a thread static set on one would still be seen - or left set - on another.
/// </remarks>
public static class LotRequestContext
{
    private static readonly AsyncLocal<Guid?> Current_ = new();

    /// <summary>The id of the external request being fulfilled, or <c>null</c> outside one.</summary>
    public static Guid? Current => Current_.Value;

    public static IDisposable Enter(Guid requestId)
    {
        var previous = Current_.Value;
        // Scopes nest; disposing the inner one brings back the outer request's id, or null.
        Current_.Value = requestId;
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly Guid? _previous;
        private bool _disposed;

        public Restore(Guid? previous) => _previous = previous;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Current_.Value = _previous;
        }
    }
}
