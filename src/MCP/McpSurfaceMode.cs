namespace TalroTix.MCP;

/// <summary>How a client takes chat surfaces, negotiated from its capabilities (see
/// <see cref="McpClientSurfaces"/>).</summary>
public enum McpSurfaceMode
{
    /// <summary>The client renders no surfaces; surface tools are hidden and refused.</summary>
    None,

    /// <summary>The client declared the A2UI extension.</summary>
    A2ui,

    /// <summary>The client is an MCP Apps host.</summary>
    McpApps,
}

/// <summary>The surface mode of the tool call running in this async flow.</summary>
public static class McpSurfaceContext
{
    private static readonly AsyncLocal<McpSurfaceMode> CurrentMode = new();

    /// <summary>The mode of the current call; <see cref="McpSurfaceMode.None"/> outside one.</summary>
    public static McpSurfaceMode Current => CurrentMode.Value;

    /// <summary>Holds <paramref name="mode"/> until the returned scope is disposed, which restores
    /// the previous mode.</summary>
    public static IDisposable Use(McpSurfaceMode mode)
    {
        var previous = CurrentMode.Value;
        CurrentMode.Value = mode;
        return new Scope(previous);
    }

    private sealed class Scope(McpSurfaceMode previous) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            CurrentMode.Value = previous;
        }
    }
}
