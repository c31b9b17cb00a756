using System;

namespace TalroTix.Runner
{
    /// <summary>
    /// Process-wide handles for the hardened runner: a lazily-created, shared
    /// <see cref="Client"/>, the <see cref="Options"/> it is built from, and the
    /// <see cref="Enabled"/> switch.
    /// </summary>
    public static class RunnerIntegration
    {
        /// <summary>
        /// Thread-safe lazy creation yields one shared client and channel per process, built only
        /// on first access.
        /// </summary>
        private static readonly Lazy<IRunnerClient> _client =
            new Lazy<IRunnerClient>(() => new CalrorelRunnerClient(Options), isThreadSafe: true);

        /// <summary>
        /// Read once from the environment at type initialization; later environment changes are not
        /// seen.
        /// </summary>
        public static RunnerOptions Options { get; } = RunnerOptions.FromEnvironment();

        public static bool Enabled => Options.Enabled;

        /// <summary>
        /// Shared runner client. Created only on first use so a disabled runner never
        /// constructs a channel.
        /// </summary>
        public static IRunnerClient Client => _client.Value;
    }
}
