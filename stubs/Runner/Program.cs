// Stand-in for the sandbox runner (calrorel-runner) that the runner client (src/Runner/CalrorelRunnerClient.cs)
// calls when CALROREL_RUNNER_ENABLED=1, for runs and tests on this machine. It serves the runner's gRPC service
// from the program's own src/Calrorel/Runner/V1/runner.proto, h2c on 127.0.0.1 at the port given as argument
// (N or --port N): point CALROREL_RUNNER_TCP at 127.0.0.1:<port>.
// Only the calls the client makes: GetCapabilities, Health and Execute (the others answer Unimplemented).
// Execute writes the request's inline code (as main.py) and files into a fresh temporary folder, runs the
// machine's python3 on it there with the request's args, env and stdin, streams stdout and stderr, sends back
// the artifacts the request collects in chunks, and ends with Finished: COMPLETED with the exit code,
// WALL_TIMEOUT once the request's wall time has passed (the process is killed), SANDBOX_FAILURE when python3
// cannot be run. No isolation: the code runs as this process's user, without the other limits.
using System.Diagnostics;
using System.Net;
using Calrorel.Runner.V1;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var port = args.Length > 0 && int.TryParse(args[^1], out var p) && p is > 0 and < 65536
    ? p
    : throw new ArgumentException("Give the port to listen on (1-65535): Runner <port> or Runner --port <port>.");
var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.Protocols = HttpProtocols.Http2));
builder.Services.AddGrpc();
var app = builder.Build();
app.MapGrpcService<RunnerStandIn>();

Console.WriteLine($"Runner stub (gRPC, h2c) on 127.0.0.1:{port}, python3 {RunnerStandIn.PythonVersion.Value}");
app.Run();

class RunnerStandIn : Runner.RunnerBase
{
    private const int ChunkBytes = 64 * 1024;
    private static int _busy;

    // The machine's python3 version, asked of python3 itself once.
    public static readonly Lazy<string> PythonVersion = new(() =>
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("python3", "-c \"import platform;print(platform.python_version())\"")
                { RedirectStandardOutput = true })!;
            var version = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return version;
        }
        catch (Exception e)
        {
            return "not found (" + e.Message + ")";
        }
    });

    public override Task<Capabilities> GetCapabilities(GetCapabilitiesRequest request, ServerCallContext context) =>
        Task.FromResult(new Capabilities
        {
            ProtocolVersion = "v1",
            RunnerVersion = "stub",
            Backend = "process",
            IsolationLevel = IsolationLevel.None,
            MaxConcurrency = (uint)Environment.ProcessorCount,
            Runtimes = { new RuntimeInfo { Language = Language.Python, Versions = { PythonVersion.Value } } },
        });

    public override Task<HealthResponse> Health(HealthRequest request, ServerCallContext context) =>
        Task.FromResult(new HealthResponse
        {
            Status = HealthResponse.Types.Status.Serving,
            BusyWorkers = (uint)Volatile.Read(ref _busy),
            Detail = "python3 " + PythonVersion.Value,
        });

    public override async Task Execute(ExecuteRequest request, IServerStreamWriter<ExecuteEvent> responseStream, ServerCallContext context)
    {
        if (request.Language != Language.Python || request.SourceCase != ExecuteRequest.SourceOneofCase.InlineCode)
            throw new RpcException(new Status(StatusCode.Unimplemented, "This runner runs inline Python code only."));

        var folder = Directory.CreateTempSubdirectory("runner-stub-");
        var clock = Stopwatch.StartNew();
        // The stream takes one write at a time; stdout and stderr are read side by side.
        var writing = new SemaphoreSlim(1);
        async Task Send(ExecuteEvent ev)
        {
            ev.TimestampMs = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await writing.WaitAsync();
            try { await responseStream.WriteAsync(ev); }
            finally { writing.Release(); }
        }

        Interlocked.Increment(ref _busy);
        try
        {
            await Send(new ExecuteEvent { Started = new Started { WorkerId = Environment.ProcessId + "/" + request.ExecutionId, IsolationLevel = IsolationLevel.None, EffectiveLimits = request.Limits } });

            await File.WriteAllTextAsync(Path.Combine(folder.FullName, "main.py"), request.InlineCode);
            foreach (var file in request.Files)
            {
                var path = Path.Combine(folder.FullName, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, file.Content.ToByteArray());
                if (file.Mode != 0 && !OperatingSystem.IsWindows()) File.SetUnixFileMode(path, (UnixFileMode)(file.Mode & 0x1FF));
            }

            var info = new ProcessStartInfo("python3")
            {
                WorkingDirectory = folder.FullName,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            info.ArgumentList.Add("-u");
            info.ArgumentList.Add("main.py");
            foreach (var arg in request.Args) info.ArgumentList.Add(arg);
            foreach (var (key, value) in request.Env) info.Environment[key] = value;

            Process process;
            try
            {
                process = Process.Start(info)!;
            }
            catch (Exception e)
            {
                await Send(Finish(FinishReason.SandboxFailure, -1, clock, "python3 could not be started: " + e.Message));
                return;
            }

            using (process)
            {
                var stdout = Pump(process.StandardOutput.BaseStream, data => new ExecuteEvent { Stdout = new OutputChunk { Data = data } });
                var stderr = Pump(process.StandardError.BaseStream, data => new ExecuteEvent { Stderr = new OutputChunk { Data = data } });
                try
                {
                    await process.StandardInput.BaseStream.WriteAsync(request.Stdin.Memory);
                    process.StandardInput.Close();
                }
                catch (IOException)
                {
                    // The program ended without reading all of its input.
                }

                var wall = request.Limits?.WallTimeMs is > 0 ? TimeSpan.FromMilliseconds(request.Limits.WallTimeMs) : Timeout.InfiniteTimeSpan;
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
                limit.CancelAfter(wall);
                var timedOut = false;
                try
                {
                    await process.WaitForExitAsync(limit.Token);
                }
                catch (OperationCanceledException)
                {
                    timedOut = !context.CancellationToken.IsCancellationRequested;
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync();
                }
                await Task.WhenAll(stdout, stderr);
                if (context.CancellationToken.IsCancellationRequested) return;

                if (timedOut)
                {
                    await Send(Finish(FinishReason.WallTimeout, process.ExitCode, clock, $"Wall time of {request.Limits!.WallTimeMs} ms exceeded."));
                    return;
                }

                foreach (var name in request.CollectArtifacts)
                {
                    var path = Path.Combine(folder.FullName, name);
                    if (!File.Exists(path)) continue;
                    var bytes = await File.ReadAllBytesAsync(path);
                    var offset = 0;
                    do
                    {
                        var size = Math.Min(ChunkBytes, bytes.Length - offset);
                        await Send(new ExecuteEvent
                        {
                            Artifact = new Artifact
                            {
                                Path = name, Offset = (ulong)offset, Data = ByteString.CopyFrom(bytes, offset, size),
                                Eof = offset + size == bytes.Length,
                            },
                        });
                        offset += size;
                    } while (offset < bytes.Length);
                }

                await Send(Finish(FinishReason.Completed, process.ExitCode, clock, ""));
            }

            // Sends what the stream gives, as it comes, until it ends.
            async Task Pump(Stream stream, Func<ByteString, ExecuteEvent> wrap)
            {
                var buffer = new byte[ChunkBytes];
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                    await Send(wrap(ByteString.CopyFrom(buffer, 0, read)));
            }
        }
        finally
        {
            Interlocked.Decrement(ref _busy);
            folder.Delete(recursive: true);
        }
    }

    private static ExecuteEvent Finish(FinishReason reason, int exitCode, Stopwatch clock, string message) => new()
    {
        Finished = new Finished
        {
            Reason = reason, ExitCode = exitCode, Message = message,
            Usage = new Usage { WallTimeMs = (ulong)clock.ElapsedMilliseconds },
        },
    };
}
