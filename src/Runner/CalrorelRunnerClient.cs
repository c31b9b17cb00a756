/*
 * Runs Python code in a remote runner over gRPC and turns the outcome into .NET results or
 * exceptions. CallFunctionAsync validates the function name, appends a harness that reads JSON
 * arguments from stdin, calls the function and writes a JSON result file, then asks the runner to
 * send that file back. Each request carries fixed resource ceilings, no network, and a deadline
 * taken from the options' CallTimeout. ExecuteAsync gathers the streamed stdout, stderr, artifact
 * chunks and the final Finished event. ThrowIfNotCompleted and ParseResult then turn failures into
 * exceptions and the result JSON into dictionaries, lists and primitives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Calrorel.Runner.V1;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;

namespace TalroTix.Runner
{
    /// <summary>
    /// THE seam every site uses to run Python. <see cref="CallFunctionAsync"/> forwards a script +
    /// function + args to the hardened runner (UDS by default) and returns the JSON-rehydrated
    /// result, re-raising runner failures as .NET exceptions.
    /// </summary>
    public sealed class CalrorelRunnerClient : IRunnerClient, IDisposable
    {
        /// <summary>Where the call harness writes its JSON result inside the per-execution sandbox.</summary>
        public const string ResultArtifactPath = "__cfr_result__.json";

        // Defensive ceilings sent with every execution request.
        private const ulong MemoryBytes = 268_435_456;          // 256 MiB
        private const uint MaxPids = 64;
        private const ulong MaxOutputBytes = 8 * 1024 * 1024;   // 8 MiB
        private const ulong ScratchDiskBytes = 64 * 1024 * 1024; // 64 MiB
        private const ulong MaxArtifactBytes = 8 * 1024 * 1024;  // 8 MiB

        /// <summary>Python identifier validation — this is what makes interpolating the function
        /// name into the harness safe (no injection).</summary>
        private static readonly Regex PyIdentifier = new Regex("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

        private readonly RunnerOptions _options;
        /// <summary>
        /// Owned by this instance and disposed in Dispose; the _grpc stub uses it, so calls made
        /// after Dispose go through a disposed channel.
        /// </summary>
        private readonly GrpcChannel _channel;
        private readonly Calrorel.Runner.V1.Runner.RunnerClient _grpc;
        private bool _disposed;

        public CalrorelRunnerClient(RunnerOptions options)
        {
            // A null options object is rejected before any channel is built.
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _channel = RunnerChannelFactory.Create(_options);
            _grpc = new Calrorel.Runner.V1.Runner.RunnerClient(_channel);
        }

        /// <inheritdoc />
        public async Task<object> CallFunctionAsync(string scriptSource, string functionName, object[] args,
            CancellationToken cancellationToken = default)
        {
            // Null and empty strings are both rejected here, but a whitespace-only script passes
            // this check.
            if (string.IsNullOrEmpty(scriptSource) || string.IsNullOrEmpty(functionName))
            {
                throw new ArgumentException("Invalid function call.");
            }

            // For example "my_func" passes, while "f(); import os" fails on the parenthesis and
            // spaces, so only a bare name reaches the harness text.
            if (!PyIdentifier.IsMatch(functionName))
            {
                throw new ArgumentException($"Invalid Python function name: '{functionName}'.",
                    nameof(functionName));
            }

            // Args cross the boundary as a JSON array (positional). A single null argument
            // counts as no arguments.
            object[] callArgs = args ?? System.Array.Empty<object>();
            // So new object[] { null } is sent as "[]" rather than "[null]".
            if (callArgs.Length == 1 && callArgs[0] == null)
            {
                callArgs = System.Array.Empty<object>();
            }

            // For example new object[] { 1, "a" } becomes [1,"a"], which the harness unpacks
            // positionally with *args.
            string argsJson = JsonSerializer.Serialize(callArgs);

            // The harness follows the user source directly, so the function must already be
            // defined at top level when the appended code runs.
            string code = scriptSource + CallHarnessTemplate.Replace("__CFR_FUNC__", functionName);

            var request = NewExecuteRequest(code);
            // Arguments travel on stdin rather than inside the code, so argument values are never
            // turned into Python source.
            request.Stdin = ByteString.CopyFromUtf8(argsJson);
            // Without this entry the runner would not send the result file back, and the call
            // would fail with "no result".
            request.CollectArtifacts.Add(ResultArtifactPath);

            var outcome = await ExecuteAsync(request, ResultArtifactPath, cancellationToken).ConfigureAwait(false);

            // Only non-Completed finish reasons throw here; a Python exception exits with code 1
            // but still completes, and is reported by ParseResult from the artifact.
            ThrowIfNotCompleted(outcome, $"{functionName}()");

            // The harness re-raises SystemExit without writing the result file, so a function that
            // calls sys.exit ends up here.
            if (outcome.Artifact == null)
            {
                throw new RunnerExecutionException(
                    $"Runner returned no result for {functionName}() (exit {outcome.Finished.ExitCode}). " +
                    $"{Trim(outcome.Stderr)}");
            }

            return ParseResult(outcome.Artifact, functionName);
        }

        /// <inheritdoc />
        public async Task<string> ExecuteCodeAsync(string code, CancellationToken cancellationToken = default)
        {
            // Unlike CallFunctionAsync, whitespace-only code is rejected too.
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new ArgumentException("Code cannot be empty.");
            }

            var request = NewExecuteRequest(code);
            // A null artifact path makes ExecuteAsync ignore every artifact event.
            var outcome = await ExecuteAsync(request, null, cancellationToken).ConfigureAwait(false);

            ThrowIfNotCompleted(outcome, "code");

            // No result file carries errors in this mode, so a nonzero exit code is the only
            // failure signal left after a completed run.
            if (outcome.Finished.ExitCode != 0)
            {
                throw new RunnerExecutionException(
                    $"Runner code exited with {outcome.Finished.ExitCode}. {Trim(outcome.Stderr)}");
            }

            return outcome.Stdout;
        }

        /// <inheritdoc />
        public async Task<global::Calrorel.Runner.V1.Capabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
            => await _grpc.GetCapabilitiesAsync(new GetCapabilitiesRequest(),
                deadline: Deadline(), cancellationToken: cancellationToken);

        /// <inheritdoc />
        public async Task<HealthResponse> HealthAsync(CancellationToken cancellationToken = default)
            => await _grpc.HealthAsync(new HealthRequest(), deadline: Deadline(), cancellationToken: cancellationToken);

        // ---- internals -------------------------------------------------------------------

        private ExecuteRequest NewExecuteRequest(string inlineCode) => new ExecuteRequest
        {
            ExecutionId = Guid.NewGuid().ToString("N"),
            Language = Language.Python,
            InlineCode = inlineCode,
            Limits = new ResourceLimits
            {
                WallTimeMs = (ulong)Math.Max(1, _options.CallTimeout.TotalMilliseconds),
                MemoryBytes = MemoryBytes,
                MaxPids = MaxPids,
                MaxOutputBytes = MaxOutputBytes,
                ScratchDiskBytes = ScratchDiskBytes,
                MaxArtifactBytes = MaxArtifactBytes
            },
            Network = new NetworkPolicy { Mode = NetworkPolicy.Types.Mode.Disabled }
        };

        private async Task<ExecOutcome> ExecuteAsync(ExecuteRequest request, string artifactPath,
            CancellationToken cancellationToken)
        {
            var stdout = new MemoryStream();
            var stderr = new MemoryStream();
            // Keyed by offset, so chunks are joined in offset order even if they arrive out of
            // order; a repeated offset replaces the earlier chunk.
            var artifactChunks = new SortedDictionary<ulong, byte[]>();
            Finished finished = null;

            try
            {
                // The deadline is computed once here and covers the whole stream, not each event.
                using var call = _grpc.Execute(request, deadline: Deadline(), cancellationToken: cancellationToken);

                await foreach (var ev in call.ResponseStream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                {
                    switch (ev.EventCase)
                    {
                        case ExecuteEvent.EventOneofCase.Stdout:
                            ev.Stdout.Data.WriteTo(stdout);
                            break;
                        case ExecuteEvent.EventOneofCase.Stderr:
                            ev.Stderr.Data.WriteTo(stderr);
                            break;
                        case ExecuteEvent.EventOneofCase.Artifact:
                            // Artifacts for any other path are dropped.
                            if (artifactPath != null && ev.Artifact.Path == artifactPath)
                            {
                                artifactChunks[ev.Artifact.Offset] = ev.Artifact.Data.ToByteArray();
                            }
                            break;
                        case ExecuteEvent.EventOneofCase.Finished:
                            // If more than one Finished event arrives, the last one wins.
                            finished = ev.Finished;
                            break;
                    }
                }
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.DeadlineExceeded)
            {
                // A deadline overrun surfaces as TimeoutException, the same type
                // ThrowIfNotCompleted uses for the runner's own timeouts.
                throw new TimeoutException($"Runner call exceeded {_options.CallTimeout.TotalMilliseconds:0} ms.", ex);
            }
            catch (RpcException ex)
            {
                // Any other gRPC status is wrapped with its status code and detail text.
                throw new RunnerExecutionException($"Runner gRPC error ({ex.StatusCode}): {ex.Status.Detail}", inner: ex);
            }

            // A stream that closes normally but never reports how the process ended is treated as
            // a failure.
            if (finished == null)
            {
                throw new RunnerExecutionException("Runner stream ended without a Finished event.");
            }

            // For example, chunks at offsets 0 and 4096 are joined into one array, with the
            // offset-0 bytes first.
            byte[] artifact = artifactChunks.Count == 0
                ? null
                : artifactChunks.Values.SelectMany(b => b).ToArray();

            // Decoding only after the stream ends avoids splitting a multi-byte UTF-8 character
            // that spans two chunks.
            return new ExecOutcome(Encoding.UTF8.GetString(stdout.ToArray()),
                Encoding.UTF8.GetString(stderr.ToArray()), artifact, finished);
        }

        /// <summary>
        /// The what text is placed in the message, for example "Runner my_func() timed out
        /// (WallTimeout).".
        /// </summary>
        private static void ThrowIfNotCompleted(ExecOutcome outcome, string what)
        {
            var reason = outcome.Finished.Reason;
            if (reason == FinishReason.Completed) return;

            // The runner's own message is preferred over stderr, and either one is cut to 2000
            // characters.
            string detail = Trim(string.IsNullOrEmpty(outcome.Finished.Message)
                ? outcome.Stderr
                : outcome.Finished.Message);

            switch (reason)
            {
                case FinishReason.WallTimeout:
                case FinishReason.CpuTimeout:
                    throw new TimeoutException($"Runner {what} timed out ({reason}). {detail}");
                default:
                    throw new RunnerExecutionException($"Runner {what} failed ({reason}). {detail}");
            }
        }

        /// <summary>Parse the harness's {ok, value, ...} result artifact; raise if the function threw.</summary>
        private static object ParseResult(byte[] artifactJson, string functionName)
        {
            using var doc = JsonDocument.Parse(artifactJson);
            var root = doc.RootElement;

            // Only a literal JSON true counts as success; a missing "ok" field or a value of
            // "true" as a string is treated as failure.
            bool ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            if (!ok)
            {
                // GetString throws if the field holds something other than a string or null.
                string type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
                string msg = root.TryGetProperty("error", out var m) ? m.GetString() : null;
                string tb = root.TryGetProperty("traceback", out var tbEl) ? tbEl.GetString() : null;
                throw new RunnerExecutionException($"{functionName}() raised {type ?? "an exception"}: {msg}",
                    pythonType: type, pythonTraceback: tb);
            }

            // A missing "value" field gives null; the harness writes values with default=str, so
            // values that are not JSON arrive as strings.
            return root.TryGetProperty("value", out var valueEl) ? JsonToClr(valueEl) : null;
        }

        /// <summary>
        /// JSON → CLR:
        /// objects → Dictionary&lt;string,object&gt;, arrays → List&lt;object&gt;, numbers →
        /// long (fit) else double, strings/bools/null native.
        /// </summary>
        private static object JsonToClr(JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.Undefined:
                case JsonValueKind.Null:
                    return null;
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.String:
                    return el.GetString();
                case JsonValueKind.Number:
                    // For example 3 gives long 3, while 3.5 or 9223372036854775808 (one past
                    // long.MaxValue) gives a double.
                    return el.TryGetInt64(out long l) ? (object)l : el.GetDouble();
                case JsonValueKind.Array:
                    return el.EnumerateArray().Select(JsonToClr).ToList();
                case JsonValueKind.Object:
                    // ToDictionary throws if the JSON object repeats a key.
                    return el.EnumerateObject().ToDictionary(p => p.Name, p => JsonToClr(p.Value));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Computed fresh on each call, so every RPC gets the full CallTimeout starting from when
        /// it is issued.
        /// </summary>
        private DateTime Deadline() => DateTime.UtcNow.Add(_options.CallTimeout);

        private static string Trim(string s)
        {
            s = (s ?? string.Empty).Trim();
            // For example, 2500 characters of stderr become the first 2000 characters followed by
            // "…".
            return s.Length <= 2000 ? s : s.Substring(0, 2000) + "…";
        }

        public void Dispose()
        {
            // A second Dispose call returns here without touching the channel again.
            if (_disposed) return;
            _disposed = true;
            _channel.Dispose();
        }

        /// <summary>
        /// Appended after user code (separated by two blank lines). Calls the function already
        /// defined at the top level and records a JSON result; never prints.
        /// </summary>
        private const string CallHarnessTemplate =
            "\n\n# ---- calrorel runner call harness (appended by the broker; not user code) ----\n" +
            "import json as _cfr_json, sys as _cfr_sys, traceback as _cfr_tb\n" +
            "def _cfr_invoke():\n" +
            "    _raw = _cfr_sys.stdin.read()\n" +
            "    _args = _cfr_json.loads(_raw) if _raw.strip() else []\n" +
            "    return __CFR_FUNC__(*_args)\n" +
            "try:\n" +
            "    _cfr_value = _cfr_invoke()\n" +
            "    with open(\"" + ResultArtifactPath + "\", \"w\") as _cfr_f:\n" +
            "        _cfr_json.dump({\"ok\": True, \"value\": _cfr_value}, _cfr_f, default=str)\n" +
            "except SystemExit:\n" +
            "    raise\n" +
            "except BaseException as _cfr_e:\n" +
            "    with open(\"" + ResultArtifactPath + "\", \"w\") as _cfr_f:\n" +
            "        _cfr_json.dump({\"ok\": False, \"type\": type(_cfr_e).__name__,\n" +
            "                        \"error\": str(_cfr_e), \"traceback\": _cfr_tb.format_exc()}, _cfr_f, default=str)\n" +
            "    _cfr_sys.exit(1)\n";

        /// <summary>What one Execute stream produced, successful or not.</summary>
        private readonly record struct ExecOutcome(
            string Stdout, string Stderr, byte[] Artifact, Finished Finished);
    }
}
