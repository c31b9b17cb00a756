using System.Diagnostics.CodeAnalysis;
using Serilog;

namespace TalroTix.Station;

/// <summary>
/// The single place in the broker that ends the process after flushing the log.
/// Callers stop their own producers and consumers first, then call
/// <see cref="FlushAndExit"/>; the wrapper flushes the sinks through
/// <c>Log.CloseAndFlush</c> before <c>Environment.Exit</c>, so the line
/// a caller logged just before the call reaches the log.
/// </summary>
/// <remarks>
/// Why not <c>Environment.Exit</c> directly: the Serilog async wrapper buffers the tail
/// of the log, and <c>Environment.Exit</c> does not wait for it. A caller's last log line
/// can vanish.
/// </remarks>
public static class ProcessExit
{
    /// <summary>
    /// Overridable exit action for tests: the test hook captures the requested code
    /// and lets the call return instead of ending the test process.
    /// </summary>
    internal static Action<int> ExitProcess = Environment.Exit;

    /// <summary>
    /// Flushes and closes the global Serilog logger, then ends the process with
    /// <paramref name="exitCode"/>. Marked [DoesNotReturn] so call sites keep the
    /// control-flow contract of a direct Environment.Exit.
    /// </summary>
    [DoesNotReturn]
    public static void FlushAndExit( int exitCode )
    {
        // Must come before the exit call, because the async sinks hold the final lines in memory
        // until closed.
        Log.CloseAndFlush();
        // In tests the hook may return, so code after a FlushAndExit call can still run there.
        ExitProcess( exitCode );
    }
}
