using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Calrorel.Runner.V1;

namespace TalroTix.Runner
{
    /// <summary>
    /// The seam every broker call site uses to run Python: script source + entry function +
    /// JSON-able args go to the hardened runner as a structured ExecuteRequest carrying
    /// defensive limits.
    ///
    /// Return values are rehydrated as plain .NET structures:
    /// JSON objects → Dictionary&lt;string, object&gt;, arrays → List&lt;object&gt;,
    /// scalars native. Runner-side exceptions re-raise as
    /// <see cref="RunnerExecutionException"/>; limit kills / timeouts surface as
    /// <see cref="TimeoutException"/>.
    /// </summary>
    public interface IRunnerClient
    {
        /// <summary>
        /// Execute <paramref name="scriptSource"/> and return the rehydrated result of calling
        /// <paramref name="functionName"/>(<paramref name="args"/>...).
        /// </summary>
        Task<object> CallFunctionAsync(string scriptSource, string functionName, object[] args,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// <see cref="CallFunctionAsync(string, string, object[], CancellationToken)"/> bounded by
        /// <paramref name="callTimeout"/>: the call is cancelled once it elapses.
        /// </summary>
        async Task<object> CallFunctionAsync(string scriptSource, string functionName, object[] args,
            TimeSpan callTimeout)
        {
            using var timeout = new CancellationTokenSource(callTimeout);
            return await CallFunctionAsync(scriptSource, functionName, args, timeout.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Run arbitrary Python code; returns captured stdout.
        /// </summary>
        Task<string> ExecuteCodeAsync(string code, CancellationToken cancellationToken = default);

        /// <summary>Runner capability probe.</summary>
        Task<global::Calrorel.Runner.V1.Capabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default);

        /// <summary>Runner health probe.</summary>
        Task<HealthResponse> HealthAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>Thrown when a runner execution fails (uncaught exception, bad exit, unsupported).</summary>
    public sealed class RunnerExecutionException : Exception
    {
        /// <summary>
        /// Set only when the Python function raised; null for transport, exit-code and limit
        /// failures.
        /// </summary>
        public string PythonType { get; }
        public string PythonTraceback { get; }

        public RunnerExecutionException(string message, string pythonType = null,
            string pythonTraceback = null, Exception inner = null)
            : base(message, inner)
        {
            PythonType = pythonType;
            PythonTraceback = pythonTraceback;
        }
    }
}
