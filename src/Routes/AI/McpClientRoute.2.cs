/*
 * Connects a route to a Model Context Protocol server and exposes that server's tools to the rest
 * of the system. The connection uses HTTP when a server URL is configured and otherwise launches a
 * command over stdio. StartAsync creates the client, waits ten seconds and lists the tools, and
 * only then marks the route connected; StopAsync disposes the client and clears the tool map. The
 * client library is reached through reflection and dynamic, so creating the client, listing tools
 * and calling a tool each probe for matching methods and keep the first one that returns a result.
 * Discovered tools are kept in _availableTools and execution statistics in _toolCapabilities, and
 * both are published as JSON on $SYS topics named after the route. TriggerAsync, Store and
 * StoreAsync all pass through ExecuteToolAsync, which reports failures inside its JSON result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Routes.Base;
using TalroTix.LOT;
using TalroTix.Station;
using MQTTnet;
using Newtonsoft.Json;
using ModelContextProtocol.Client;
using Microsoft.Extensions.Logging;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// One instance holds one MCP connection. _mcpClient is typed as object because every call on
    /// it goes through reflection or dynamic; from the client library, only the transport and
    /// transport-option types are used directly.
    /// </summary>
    public class McpClientRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
    {
        public string Name { get; }
        /// <summary>
        /// Connect, discovery, trigger, store and tool execution all report into this one status
        /// record, so a single failed tool call also shows up as a route error.
        /// </summary>
        public RouteStatus Status { get; } = new RouteStatus(20);

        /// <summary>
        /// Event definitions keyed by DatabaseEvent.Name. TriggerAsync reads this map through
        /// AiTriggerSupport to find the target tool and the destination topic for a mapping name.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new Dictionary<string, DatabaseEvent>();
        private readonly McpConfig _config;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Maps a tool name to an anonymous object with Name, Description, Parameters and
        /// RequiredFields, filled by DiscoverToolsFromServerAsync. Other methods read those fields
        /// back with GetPropertyValue because the anonymous type cannot be named here.
        /// ExecuteToolAsync rejects any name that is not in this map.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _availableTools = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Per-tool execution statistics. Unlike _availableTools, nothing in this class clears it,
        /// so counts carry over across StopAsync and rediscovery on the same instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, ToolCapability> _toolCapabilities = new ConcurrentDictionary<string, ToolCapability>();
        /// <summary>
        /// Guards StartAsync and StopAsync against repeated calls. It is set before connecting, so
        /// a repeat StartAsync made during the connect returns at once.
        /// </summary>
        private bool _isRunning;
        private Task _mcpClientTask;
        private IClientTransport _transport;
        /// <summary>
        /// Holds whatever object the reflective factory in CreateMcpClientAsync produced. Discovery
        /// and tool calls look up methods on its runtime type, and a null value means no client
        /// exists.
        /// </summary>
        private object _mcpClient;
        /// <summary>
        /// Set by CreateMcpClientAsync once a client exists, set again by ConnectToMcpServerAsync
        /// after discovery, and cleared in StopAsync.
        /// </summary>
        private bool _isConnected = false;


        /// <summary>
        /// Both arguments are required. Nothing connects until StartAsync is called.
        /// </summary>
        public McpClientRoute(McpConfig config, string name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        /// <summary>
        /// Connection and tool discovery both finish before this method returns, so the tool count
        /// in the success log is final. On failure the running flag is reset and the exception
        /// propagates to the caller.
        /// </summary>
        public async Task StartAsync()
        {
            if (_isRunning)
                return;

            _isRunning = true;
            try
            {
                await ConnectToMcpServerAsync();
            }
            catch
            {
                // Without this reset, a failed start would leave the route marked as running, and
                // every later StartAsync would return without retrying.
                _isRunning = false;
                throw;
            }
            // This log runs only after ConnectToMcpServerAsync has completed, which includes its
            // fixed ten-second wait, so StartAsync always takes at least that long.
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(StartAsync),
                $"MCP route '{Name}' started with {_availableTools.Count} available tools");
        }

        /// <summary>
        /// Tears down in a fixed order: cancel, await any background task, dispose the client, then
        /// clear the transport, the connection flag, the status and the tools.
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning)
                return;

            _isRunning = false;
            _cancellationTokenSource.Cancel();

            // Wait for the background task to complete
            if (_mcpClientTask != null)
            {
                try
                {
                    await _mcpClientTask;
                    _mcpClientTask = null;
                    _mcpClient = null; // Clear the client reference after task completes
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(StopAsync),
                        "MCP client task stopped");
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(StopAsync),
                        "Error stopping MCP client task: " + ex.Message);
                }
            }

            try
            {
                // IAsyncDisposable is checked first, so a client that implements both interfaces
                // is disposed once, asynchronously. A dispose failure is logged rather than
                // thrown, so the state below is still cleared.
                if (_mcpClient is IAsyncDisposable asyncClient)
                    await asyncClient.DisposeAsync();
                else if (_mcpClient is IDisposable disposableClient)
                    disposableClient.Dispose();
            }
            catch (Exception disposeEx)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(StopAsync),
                    "Error disposing MCP client: " + disposeEx.Message);
            }
            _mcpClient = null;

            _transport = null;
            _isConnected = false;
            Status.RecordDisconnected();
            // Once the tools are cleared, ExecuteToolAsync rejects every name until a later
            // StartAsync rediscovers them.
            _availableTools.Clear();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(StopAsync),
                "MCP route '" + Name + "' stopped");
        }

        /// <summary>
        /// Runs three steps in sequence: create the client, wait, then discover tools. Any
        /// exception is recorded on Status, logged and rethrown to StartAsync.
        /// </summary>
        private async Task ConnectToMcpServerAsync()
        {
            try
            {
                // Text used only for the log. With SERVER_URL set it reads "URL: " plus the URL.
                // Otherwise it is the command and its arguments joined by spaces, so a command
                // node with arguments server.js and --verbose gives "node server.js --verbose".
                string connectionType = !string.IsNullOrEmpty(_config.ServerUrl)
                    ? $"URL: {_config.ServerUrl}"
                    : $"{_config.ServerCommand} {string.Join(" ", _config.ServerArguments)}";

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(ConnectToMcpServerAsync),
                    $"Connecting to MCP server: {connectionType}");

                // Create transport (HTTP for URL, stdio for commands)
                await CreateMcpClientAsync();

                // Give the server time to finish starting before querying it.
                await Task.Delay(10000);

                // Discover tools synchronously during startup so they're available immediately
                // when database routes are initialized and so route start is not reported
                // until discovery has completed.
                await DiscoverToolsFromServerAsync();

                // Set only after discovery. DiscoverToolsFromServerAsync logs its own failures
                // instead of throwing, so the route can report connected with zero tools.
                _isConnected = true;
                Status.RecordConnected();

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(ConnectToMcpServerAsync),
                    $"MCP client connected for route '{Name}' with {_availableTools.Count} discovered tools.");
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(ConnectToMcpServerAsync),
                    $"Failed to connect to MCP server for route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Builds a transport from the config, then finds the library's McpClient type by simple
        /// name. It tries the type's public static CreateAsync and ConnectAsync methods first and
        /// its constructors second, keeping the first candidate that yields a non-null client. A
        /// candidate that fails is logged and skipped; the method throws only after all of them
        /// have failed.
        /// </summary>
        private async Task CreateMcpClientAsync()
        {
            try
            {
                // Create transport based on configuration
                IClientTransport transport;

                // A non-empty ServerUrl takes precedence, and the command, arguments and
                // environment settings are then ignored for the transport.
                if (!string.IsNullOrEmpty(_config.ServerUrl))
                {
                    // Use HttpClientTransport for URL-based connections
                    var httpOptions = new HttpClientTransportOptions
                    {
                        Endpoint = new Uri(_config.ServerUrl)
                    };
                    transport = new HttpClientTransport(httpOptions);
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync),
                        $"Using HTTP transport for: {_config.ServerUrl}");
                }
                else
                {
                    // Use StdioClientTransport for command-based connections
                    var stdioOptions = new StdioClientTransportOptions
                    {
                        Name = _config.ClientName ?? "CalrorelBroker",
                        Command = _config.ServerCommand,
                        Arguments = _config.ServerArguments.ToArray()
                    };

                    // Add environment variables if any
                    if (_config.EnvironmentVariables.Count > 0)
                    {
                        // ToDictionary builds a new dictionary, so the transport options do not
                        // share the config's collection. These variables are applied only to the
                        // stdio child process.
                        stdioOptions.EnvironmentVariables = _config.EnvironmentVariables
                            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                    }

                    transport = new StdioClientTransport(stdioOptions);
                    // Only the variable names are written to the log, never their values.
                    var envVarsMsg = _config.EnvironmentVariables.Count > 0 ? $" with env vars: {string.Join(", ", _config.EnvironmentVariables.Keys)}" : "";
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync),
                        $"Using stdio transport for: {_config.ServerCommand} {string.Join(" ", _config.ServerArguments)}{envVarsMsg}");
                }

                _transport = transport;

                // Try to find and use the correct MCP client API
                var mcpClientType = typeof(IClientTransport).Assembly.GetTypes()
                    .FirstOrDefault(t => t.Name == "McpClient");

                // The search covers only the assembly that defines IClientTransport and takes the
                // first type whose simple name is exactly McpClient, whatever its namespace. If
                // there is none, the outer catch runs the stdio diagnostic before rethrowing.
                if (mcpClientType == null)
                {
                    throw new Exception("McpClient type not found in ModelContextProtocol assembly");
                }

                // Look for static create/connect methods
                var staticMethods = mcpClientType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => m.Name == "CreateAsync" || m.Name == "ConnectAsync")
                    .ToArray();

                // Candidates are tried in the order reflection returns them. A method whose first
                // parameter is not IClientTransport is logged but never invoked.
                foreach (var method in staticMethods)
                {
                    var methodParams = method.GetParameters();
                    var paramInfo = string.Join(", ", methodParams.Select(p => $"{p.ParameterType.Name} {p.Name}"));
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync),
                        $"Found static: McpClient.{method.Name}({paramInfo})");

                    try
                    {
                        // Try invoking with transport as first param (e.g., ConnectAsync(IClientTransport, ...))
                        if (methodParams.Length >= 1 &&
                            methodParams[0].ParameterType == typeof(IClientTransport))
                        {
                            // Call with transport + defaults for remaining
                            var args = new object[methodParams.Length];
                            // After the transport, a CancellationToken parameter gets
                            // CancellationToken.None and every other parameter gets null. A null
                            // passed through reflection for a value-type parameter becomes that
                            // type's default. For example, a (transport, options, token) signature
                            // is called with {transport, null, None}.
                            args[0] = transport;
                            for (int i = 1; i < methodParams.Length; i++)
                            {
                                var paramType = methodParams[i].ParameterType;
                                if (paramType == typeof(CancellationToken))
                                    args[i] = CancellationToken.None;
                                else
                                    args[i] = null;
                            }

                            // Invoke wraps any exception the method throws in
                            // TargetInvocationException, which is why the catch below logs
                            // InnerException first.
                            var resultObj = method.Invoke(null, args);
                            if (resultObj is Task task)
                            {
                                await task;
                                // The static type here is only Task, so the client is read from
                                // the Result property of the runtime Task<T> type.
                                _mcpClient = task.GetType().GetProperty("Result")?.GetValue(task);
                            }
                            else
                            {
                                _mcpClient = resultObj;
                            }

                            // A null result does not fail the method; the loop moves on to the
                            // next candidate.
                            if (_mcpClient != null)
                            {
                                _isConnected = true;
                                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync),
                                    $"MCP client created via McpClient.{method.Name}");
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(CreateMcpClientAsync),
                            $"McpClient.{method.Name} failed: {ex.InnerException?.Message ?? ex.Message}");
                    }
                }

                // Try constructor-based approach: new McpClient(transport) + ConnectAsync
                var ctors = mcpClientType.GetConstructors();
                // Constructor fallback. Only constructors with one or two parameters whose first
                // parameter is IClientTransport are invoked, and the second argument is always
                // null.
                foreach (var ctor in ctors)
                {
                    var ctorParams = ctor.GetParameters();
                    var paramInfo = string.Join(", ", ctorParams.Select(p => $"{p.ParameterType.Name} {p.Name}"));
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync),
                        $"Found constructor: McpClient({paramInfo})");

                    try
                    {
                        object client = null;
                        if (ctorParams.Length == 1 && ctorParams[0].ParameterType == typeof(IClientTransport))
                        {
                            client = ctor.Invoke(new object[] { transport });
                        }
                        else if (ctorParams.Length == 2 && ctorParams[0].ParameterType == typeof(IClientTransport))
                        {
                            client = ctor.Invoke(new object[] { transport, null });
                        }

                        // For any other constructor shape, client stays null and the next
                        // constructor is tried. GetMethod looks up ConnectAsync by name alone, so
                        // it throws AmbiguousMatchException when ConnectAsync is overloaded; the
                        // catch below logs that and moves on.
                        if (client != null)
                        {
                            // Try ConnectAsync if it exists
                            var connectMethod = mcpClientType.GetMethod("ConnectAsync");
                            if (connectMethod != null)
                            {
                                var connectParams = connectMethod.GetParameters();
                                // ConnectAsync is called with no arguments when it declares none.
                                // Otherwise it receives a single CancellationToken.None.
                                object connectResult = connectMethod.Invoke(client, connectParams.Length == 0
                                    ? Array.Empty<object>()
                                    : new object[] { CancellationToken.None });

                                // A Task or ValueTask result is awaited. Any other return value is
                                // ignored, and the client is still counted as connected.
                                if (connectResult is Task connectTask)
                                {
                                    await connectTask;
                                }
                                else if (connectResult is ValueTask connectValueTask)
                                {
                                    await connectValueTask;
                                }
                            }

                            _mcpClient = client;
                            _isConnected = true;
                            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync),
                                $"MCP client created via constructor + ConnectAsync");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(CreateMcpClientAsync),
                            $"Constructor approach failed: {ex.InnerException?.Message ?? ex.Message}");
                    }
                }

                // Reached only when no static method and no constructor produced a client.
                throw new Exception("Could not create McpClient via any available method");
            }
            catch (Exception ex)
            {
                // For stdio transports the interesting information is the server
                // process's own startup output/exit code — surface it in the log
                // instead of an opaque socket/pipe error from the transport layer.
                string processOutput = string.Empty;
                // The diagnostic runs only for stdio configs; an HTTP failure logs just the
                // exception message.
                if (string.IsNullOrEmpty(_config.ServerUrl))
                {
                    // This starts a second, separate copy of the server command. It can add up to
                    // the default 20-second diagnostic timeout before the original exception is
                    // rethrown.
                    string captured = await CaptureStdioStartupDiagnosticsAsync();
                    processOutput = captured;
                }

                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(CreateMcpClientAsync),
                    $"Failed to create MCP client: {ex.Message}" + (string.IsNullOrEmpty(processOutput) ? "" : "\n" + processOutput));
                // A bare throw keeps the original exception and its stack trace for
                // ConnectToMcpServerAsync.
                throw;
            }
        }

        /// <summary>
        /// Launches the configured stdio server command by hand (outside the MCP
        /// transport) and captures what it prints during startup, plus its exit code.
        /// This turns an otherwise silent failure into an actionable log line that
        /// shows whether the server genuinely crashed at boot, and why.
        /// </summary>
        private async Task<string> CaptureStdioStartupDiagnosticsAsync(int timeoutMs = 20000)
        {
            try
            {
                // Every path through this method returns text instead of throwing; the catch at
                // the end turns its own failures into a message. The caller can therefore append
                // the result to its log unconditionally.
                if (string.IsNullOrEmpty(_config.ServerCommand))
                {
                    return "(diagnostic) no SERVER_COMMAND configured.";
                }

                // On Windows the whole command line goes to cmd.exe after /c. For command node
                // with arguments server.js and --stdio, the arguments become "/c node server.js
                // --stdio". On other platforms the command is started directly with the joined
                // arguments.
                bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
                string argsString = string.Join(" ", _config.ServerArguments);

                // .cmd/.bat wrappers (e.g. `npx.cmd`) must be launched through
                // cmd.exe on Windows.
                var psi = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    CreateNoWindow = true
                };

                if (isWindows)
                {
                    psi.FileName = "cmd.exe";
                    psi.Arguments = "/c " + _config.ServerCommand + " " + argsString;
                }
                else
                {
                    psi.FileName = _config.ServerCommand;
                    psi.Arguments = argsString;
                }

                // Configured variables are added to the environment the child inherits, replacing
                // any inherited variable with the same name.
                foreach (var kvp in _config.EnvironmentVariables)
                {
                    psi.EnvironmentVariables[kvp.Key] = kvp.Value;
                }

                // The stdout and stderr callbacks run on thread-pool threads, hence the lock.
                // Lines from both streams are interleaved in the order they arrive.
                var output = new StringBuilder();
                // Becomes true when any line on either stream contains "fully ready" or "Starting
                // STDIO server", ignoring case. It only feeds the returned message.
                bool readyDetected = false;

                using (var process = new Process { StartInfo = psi })
                {
                    process.OutputDataReceived += (_, e) => { if (e.Data != null) { lock (output) { output.AppendLine(e.Data); } if (e.Data.Contains("fully ready", StringComparison.OrdinalIgnoreCase) || e.Data.Contains("Starting STDIO server", StringComparison.OrdinalIgnoreCase)) readyDetected = true; } };
                    process.ErrorDataReceived += (_, e) => { if (e.Data != null) { lock (output) { output.AppendLine(e.Data); } if (e.Data.Contains("fully ready", StringComparison.OrdinalIgnoreCase) || e.Data.Contains("Starting STDIO server", StringComparison.OrdinalIgnoreCase)) readyDetected = true; } };

                    process.Start();
                    // Asynchronous reading starts immediately after Start. Otherwise a chatty
                    // server could fill a pipe buffer and block before it ever exits.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // Some test MCP servers (e.g. @modelcontextprotocol/server-everything)
                    // start and then block indefinitely waiting on stdin. We only want to
                    // observe the startup phase, so close stdin right away and watch what
                    // they print before deciding whether they crashed or just kept running.
                    try { process.StandardInput.Close(); } catch { }

                    // The token cancels WaitForExitAsync after timeoutMs. Cancellation here means
                    // the process is still alive, not that it failed.
                    using var cts = new CancellationTokenSource(timeoutMs);
                    bool exited;
                    try
                    {
                        // With a token, a timeout surfaces as OperationCanceledException rather
                        // than as a false return, hence the try/catch around it.
                        await process.WaitForExitAsync(cts.Token);
                        exited = true;
                    }
                    catch (OperationCanceledException)
                    {
                        exited = false;
                    }

                    if (!exited)
                    {
                        // Kills the whole process tree, so both a cmd.exe wrapper and the server
                        // it started end. Errors such as the process having exited in the meantime
                        // are ignored.
                        try { process.Kill(entireProcessTree: true); } catch { }
                        return $"(diagnostic) server did NOT exit within {timeoutMs}ms — it started and stayed running " +
                               $"(ready={readyDetected}). This suggests the server itself is healthy and the failure is in " +
                               $"the MCP handshake/transport. Captured output:\n{TailLines(output.ToString())}";
                    }

                    // The async stderr/stdout pumps can race ahead of WaitForExitAsync,
                    // so give them a moment to drain before reading what was captured.
                    try { process.WaitForExit(); } catch { }

                    // A typical result reads "server process exited with code 1 (ready=False)"
                    // followed by at most the last 40 lines of combined output.
                    return $"(diagnostic) server process exited with code {process.ExitCode} (ready={readyDetected}). " +
                           $"Real server output below:\n{TailLines(output.ToString())}";
                }
            }
            catch (Exception dex)
            {
                // Failures of the diagnostic itself, such as a command that cannot be found by
                // Process.Start, come back as text.
                return "(diagnostic) failed to run startup diagnostic: " + dex.Message;
            }
        }

        /// <summary>
        /// Returns the last maxLines lines, trimmed. With the default of 40, a capture of 100 lines
        /// skips the first 60. Shorter text is returned whole after trimming, and empty input gives
        /// a placeholder.
        /// </summary>
        private static string TailLines(string text, int maxLines = 40)
        {
            if (string.IsNullOrEmpty(text)) return "(no output captured)";
            // CRLF is normalised to LF before splitting so Windows output counts correctly.
            // Because AppendLine ends every line with a newline, the split also yields one empty
            // last element, and that element counts toward maxLines.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length <= maxLines) return text.Trim();
            return string.Join("\n", lines.Skip(lines.Length - maxLines)).Trim();
        }

        /// <summary>
        /// Lists the server's tools through whichever ListToolsAsync it can find, turns each tool's
        /// JSON schema into a parameter map, stores the tools in _availableTools and publishes
        /// them. Failures are logged and leave the map empty; nothing is rethrown.
        /// </summary>
        private async Task DiscoverToolsFromServerAsync()
        {
            try
            {
                // Clearing first means a rediscovery never mixes old and new tool sets.
                _availableTools.Clear();

                // Wait for MCP client to be ready (with timeout from main thread)
                var maxWait = TimeSpan.FromSeconds(15);
                var start = DateTime.UtcNow;

                // Polls once per second for up to 15 seconds. When called after
                // CreateMcpClientAsync has returned, the client is already set and the loop body
                // does not run.
                while (_mcpClient == null && (DateTime.UtcNow - start) < maxWait)
                {
                    await Task.Delay(1000);
                }

                if (_mcpClient == null)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                        "MCP client not ready after 15 seconds");
                    return;
                }

                object tools = null;
                // Methods are looked up on the client's runtime type, so public overloads
                // inherited from base types are included.
                Type clientType = _mcpClient.GetType();

                // Strategy 1: Direct method on client instance (try all overloads)
                var ltMethods = clientType.GetMethods()
                    .Where(m => m.Name == "ListToolsAsync")
                    .ToArray();

                // Every public method named ListToolsAsync on the client is tried. Each parameter
                // gets CancellationToken.None if it is a token and null otherwise, so a (cursor,
                // token) overload receives {null, None}. The first non-null result ends the
                // search.
                foreach (var ltm in ltMethods)
                {
                    var paramInfo = ltm.GetParameters();
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                        $"Found McpClient.ListToolsAsync({string.Join(", ", paramInfo.Select(p => $"{p.ParameterType.Name} {p.Name}"))})");
                    try
                    {
                        var args = new object[paramInfo.Length];
                        for (int i = 0; i < paramInfo.Length; i++)
                        {
                            if (paramInfo[i].ParameterType == typeof(CancellationToken))
                                args[i] = CancellationToken.None;
                            else
                                args[i] = null; // cursor = null
                        }
                        // InvokeAsyncMethod awaits the call and unwraps a Task or ValueTask into
                        // its value.
                        tools = await InvokeAsyncMethod(ltm, _mcpClient, args);
                        if (tools != null)
                            break;
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                            $"ListToolsAsync overload failed: {ex.InnerException?.Message ?? ex.Message}");
                        continue;
                    }
                }

                // Strategy 2: McpClientExtensions.ListToolsAsync extension method
                if (tools == null)
                {
                    // Falls back to a static class named McpClientExtensions, searched in every
                    // loaded assembly whose name starts with ModelContextProtocol, ignoring case.
                    // Only the first ListToolsAsync found on that class is tried.
                    var mcpAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => a.GetName().Name != null &&
                                   a.GetName().Name.StartsWith("ModelContextProtocol", StringComparison.OrdinalIgnoreCase));

                    foreach (var asm in mcpAssemblies)
                    {
                        var extType = asm.GetTypes()
                            .FirstOrDefault(t => t.Name == "McpClientExtensions");

                        if (extType != null)
                        {
                            var ltm = extType.GetMethods()
                                .FirstOrDefault(m => m.Name == "ListToolsAsync");
                            if (ltm != null)
                            {
                                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                                    $"Found McpClientExtensions.ListToolsAsync({string.Join(", ", ltm.GetParameters().Select(p => p.ParameterType.Name))})");
                                var paramInfo = ltm.GetParameters();
                                object[] args;
                                // The argument list is chosen by parameter count: the client
                                // alone, the client plus a token, or the client, null and a token
                                // for three or more parameters.
                                switch (paramInfo.Length)
                                {
                                    case 1:
                                        args = new object[] { _mcpClient };
                                        break;
                                    case 2:
                                        args = new object[] { _mcpClient, CancellationToken.None };
                                        break;
                                    default:
                                        args = new object[] { _mcpClient, null, CancellationToken.None };
                                        break;
                                }
                                tools = await InvokeAsyncMethod(ltm, null, args);
                                if (tools != null)
                                    break;
                            }
                        }
                    }
                }

                // When neither strategy produced a result, the map stays empty and nothing is
                // published, but connecting still completes.
                if (tools == null)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                        "ListToolsAsync not found or returned null. No tools discovered.");
                    return;
                }

                // The full type name of the result is logged to show which shape the library
                // returned.
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                    $"Tools result type: {tools.GetType().FullName}");

                // Use dynamic — properties: Name, Description
                // tools contains ModelContextProtocol tool objects from the server (external library)
                int toolCount = 0;
                // The result is enumerated dynamically, so any enumerable of objects with Name and
                // Description works. A tool whose Name is null or empty is skipped and not stored.
                foreach (dynamic tool in (dynamic)tools)
                {
                    dynamic t = tool;
                    try
                    {
                        string toolName = t.Name?.ToString();
                        string toolDescription = t.Description?.ToString() ?? "";

                        if (!string.IsNullOrEmpty(toolName))
                        {
                            toolCount++;

                            // Extract parameter schema from the tool
                            var toolParameters = new Dictionary<string, object>();
                            // These defaults apply when the schema is missing or cannot be parsed:
                            // no parameters and no required fields. The tool is still stored.
                            var toolRequiredFields = new string[0];

                            try
                            {
                                // Try to access properties via reflection (MCP tools might have different property access)
                                var toolType = tool.GetType();
                                // Property names are gathered only for the log line below.
                                var properties = toolType.GetProperties();
                                var propertyNames = new List<string>();

                                // Log all available properties for debugging
                                foreach (var p in properties)
                                {
                                    propertyNames.Add(p.Name);
                                }

                                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                                    $"Tool '{toolName}' available properties: {string.Join(", ", propertyNames)}");

                                // Try to get JsonSchema (the MCP property for tool parameters)
                                dynamic inputSchema = null;
                                try
                                {
                                    // Use dynamic access for MCP tool properties (tool is from external ModelContextProtocol library)
                                    inputSchema = tool.JsonSchema;
                                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                                        $"Tool '{toolName}' JsonSchema via dynamic: {inputSchema != null}");
                                }
                                catch (Exception dynEx)
                                {
                                    // If dynamic binding fails, the same property is read by
                                    // reflection, which returns null instead of throwing when the
                                    // property is absent.
                                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                                        $"Tool '{toolName}' dynamic access failed: {dynEx.Message}");
                                    // Fallback to reflection
                                    inputSchema = GetPropertyValue(tool, "JsonSchema");
                                }

                                // Only a System.Text.Json JsonElement schema is parsed. Any other
                                // runtime type is logged, and the tool keeps an empty parameter
                                // map.
                                if (inputSchema != null)
                                {
                                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                                        $"Tool '{toolName}' has JsonSchema of type: {inputSchema.GetType().FullName}");

                                    // JSON Schema parsing
                                    // Structure: { "properties": {...}, "required": [...] }
                                    if (inputSchema is System.Text.Json.JsonElement jsonElement)
                                    {
                                        System.Text.Json.JsonElement propertiesElement;
                                        // A schema without "properties" still stores the tool,
                                        // with no parameters. No required fields are recorded
                                        // either, even if a "required" array is present, because
                                        // that array is read only inside this branch.
                                        if (jsonElement.TryGetProperty("properties", out propertiesElement))
                                        {
                                            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                                                $"Tool '{toolName}' has properties in JsonSchema");

                                            // Required names go into a set, so duplicates
                                            // collapse, and a null entry becomes an empty string.
                                            // A "required" value that is not an array is ignored.
                                            var requiredList = new HashSet<string>();
                                            if (jsonElement.TryGetProperty("required", out System.Text.Json.JsonElement requiredElement))
                                            {
                                                if (requiredElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                                                {
                                                    foreach (var item in requiredElement.EnumerateArray())
                                                    {
                                                        requiredList.Add(item.GetString() ?? "");
                                                    }
                                                }
                                            }

                                            // Example: properties
                                            // {"path":{"type":"string","description":"File"},"tags":{"type":"array","items":{"type":"integer"}}}
                                            // with required ["path"]. The map gets path as a
                                            // string with description File, and tags as an array
                                            // with an empty description and the deserialized items
                                            // schema. RequiredFields becomes ["path"].
                                            foreach (var prop in propertiesElement.EnumerateObject())
                                            {
                                                var paramName = prop.Name;
                                                var paramValue = prop.Value;

                                                // A missing type defaults to string and a missing
                                                // description to empty. A type that is not a JSON
                                                // string makes GetString throw. Parsing for this
                                                // tool then ends in the catch below, keeping the
                                                // parameters added so far but no required fields.
                                                var paramType = "string";
                                                var paramDescription = "";

                                                if (paramValue.TryGetProperty("type", out System.Text.Json.JsonElement jsonType))
                                                {
                                                    paramType = jsonType.GetString() ?? "string";
                                                }

                                                if (paramValue.TryGetProperty("description", out System.Text.Json.JsonElement jsonDesc))
                                                {
                                                    paramDescription = jsonDesc.GetString() ?? "";
                                                }

                                                // Handle arrays
                                                if (paramType == "array")
                                                {
                                                    // Array parameters default to string items. When an
                                                    // items schema is present, it is deserialized whole,
                                                    // keeping its full structure rather than just its
                                                    // type.
                                                    object arrayType = new { type = "string" };
                                                    if (paramValue.TryGetProperty("items", out System.Text.Json.JsonElement itemsValue))
                                                    {
                                                        // Deserializing to object with System.Text.Json
                                                        // yields a JsonElement, so the items schema is kept
                                                        // as a JSON value.
                                                        arrayType = System.Text.Json.JsonSerializer.Deserialize<object>(itemsValue.GetRawText())
                                                                    ?? new { type = "string" };
                                                    }
                                                    toolParameters[paramName] = new { type = paramType, description = paramDescription, items = arrayType };
                                                }
                                                else
                                                {
                                                    toolParameters[paramName] = new { type = paramType, description = paramDescription };
                                                }
                                            }

                                            toolRequiredFields = requiredList.ToArray();
                                            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                                                $"Tool '{toolName}' extracted {toolParameters.Count} parameters, {toolRequiredFields.Length} required");
                                        }
                                        else
                                        {
                                            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                                                $"Tool '{toolName}' JsonSchema has no 'properties' field (tool may have no parameters)");
                                        }
                                    }
                                    else
                                    {
                                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                                            $"Tool '{toolName}' JsonSchema is not a JsonElement, it's: {inputSchema.GetType().FullName}");
                                    }
                                }
                                else
                                {
                                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                                        $"Tool '{toolName}' has no JsonSchema");
                                }
                            }
                            catch (Exception ex)
                            {
                                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                                    $"Error extracting parameters for tool '{toolName}': {ex.Message}");
                            }

                            // The tool is stored even when schema extraction failed, so it can
                            // still be called. A later tool with the same name replaces the
                            // earlier entry.
                            _availableTools[toolName] = new
                            {
                                Name = toolName,
                                Description = toolDescription,
                                Parameters = toolParameters,
                                RequiredFields = toolRequiredFields
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one tool is logged, and the loop continues with the next.
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                            "Error processing tool: " + ex.Message);
                        continue;
                    }
                }

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                    $"Discovered {_availableTools.Count} tools from MCP server");

                // Publishing starts only after the whole list is built, so the summary topic
                // carries the final count.
                await PublishToolsToSystemTopics();
            }
            catch (Exception ex)
            {
                // Any failure reaching this catch, such as one raised while enumerating the
                // result, clears the map so no partial tool set remains.
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync),
                    $"Error discovering tools: {ex.Message}");
                _availableTools.Clear();
            }
        }

        /// <summary>
        /// For route files and tool read this yields: TRIGGER "files" TO PAYLOAD FOR "read".
        /// </summary>
        internal static string TriggerExample(string routeName, string toolName)
        {
            return $"TRIGGER \"{routeName}\" TO PAYLOAD FOR \"{toolName}\"";
        }

        /// <summary>
        /// Resolves the tool for a mapping, turns the payload into call arguments and runs the
        /// tool. When the mapping has a destination topic, the tool's JSON envelope is published
        /// there.
        /// </summary>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            string targetName = AiTriggerSupport.ToolName(_events, mappingName);

            try
            {
                var arguments = new Dictionary<string, object>();
                // A JSON object payload spreads into named arguments, so {"path":"a.txt"} gives
                // path = a.txt. Plain text or a JSON array fails to deserialize and is passed
                // whole as data. The literal null yields no arguments, and an empty payload sends
                // none.
                if (!string.IsNullOrEmpty(payload))
                {
                    try
                    {
                        // Newtonsoft turns integers into long, decimals into double, and nested
                        // values into JObject or JArray, and these reach the tool unchanged.
                        var obj = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                        if (obj != null)
                        {
                            foreach (var kvp in obj)
                                arguments[kvp.Key] = kvp.Value;
                        }
                    }
                    catch
                    {
                        arguments["data"] = payload;
                    }
                }

                // ExecuteToolAsync catches its own errors and returns success false inside the
                // envelope. The catch below therefore covers name resolution and publishing.
                var response = await ExecuteToolAsync(targetName, arguments);
                string toolResult = response;

                string destinationTopic = AiTriggerSupport.DestinationTopic(_events, mappingName);
                if (destinationTopic != null)
                {
                    // The published text is the full envelope, with success, timing and result
                    // fields, not the bare tool output.
                    StationRuntime.SendPublishOfTopic(destinationTopic, toolResult ?? "", nameof(McpClientRoute), 0, false);
                }

                Status.RecordSuccess();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(TriggerAsync),
                    $"Successfully triggered tool '{targetName}'");
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(TriggerAsync),
                    $"Error in TriggerAsync: {ex.Message}");
            }
        }

        /// <summary>
        /// Calls a discovered tool by name through reflection and wraps the outcome in JSON with
        /// success, toolName, routeName, a UTC timestamp and the elapsed milliseconds. Every
        /// exception is caught, recorded on Status and in the capability statistics, and returned
        /// as success false with the message.
        /// </summary>
        public virtual async Task<string> ExecuteToolAsync(string toolName, Dictionary<string, object> arguments)
        {
            var stopwatch = Stopwatch.StartNew();
            var executionStart = DateTime.UtcNow;

            try
            {
                // Only names found by discovery are accepted. The error lists the known names, for
                // example "Tool 'x' not found. Available tools: read, write".
                if (!_availableTools.ContainsKey(toolName))
                    throw new Exception($"Tool '{toolName}' not found. Available tools: {string.Join(", ", _availableTools.Keys)}");

                // This check comes after the name check. After StopAsync the tools are cleared as
                // well, so an unknown-tool error is reported first.
                if (_mcpClient == null)
                    throw new InvalidOperationException("MCP client is not connected");

                object result = null;
                Type clientType = _mcpClient.GetType();

                // Find CallToolAsync methods
                var ctMethods = clientType.GetMethods()
                    .Where(m => m.Name == "CallToolAsync" && m.GetParameters().Length > 0 &&
                               m.GetParameters()[0].ParameterType == typeof(string))
                    .ToArray();

                // Instance CallToolAsync overloads that take the tool name first are tried in
                // reflection order. Each parameter is filled by type: a token gets None, any
                // IReadOnlyDictionary<,> gets the arguments, and everything else gets null. If
                // that dictionary's type arguments are not string and object, Invoke throws, and
                // the overload is logged and skipped.
                foreach (var ctm in ctMethods)
                {
                    var paramInfo = ctm.GetParameters();
                    try
                    {
                        var args = new object[paramInfo.Length];
                        args[0] = toolName;
                        for (int i = 1; i < paramInfo.Length; i++)
                        {
                            var paramType = paramInfo[i].ParameterType;
                            if (paramType == typeof(CancellationToken))
                                args[i] = CancellationToken.None;
                            else if (paramType.IsGenericType && paramType.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>))
                                args[i] = arguments;
                            else
                                args[i] = null;
                        }
                        result = await InvokeAsyncMethod(ctm, _mcpClient, args);
                        if (result != null) break;
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(ExecuteToolAsync),
                            $"CallToolAsync overload ({paramInfo.Length} params) failed: {ex.InnerException?.Message ?? ex.Message}");
                        continue;
                    }
                }

                // Extension method
                if (result == null)
                {
                    // Extension fallback, using only the first CallToolAsync on the extension
                    // class. The argument array is chosen by parameter count: six values for four
                    // or more parameters, three for exactly three, two otherwise.
                    var mcpAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => a.GetName().Name != null &&
                                   a.GetName().Name.StartsWith("ModelContextProtocol", StringComparison.OrdinalIgnoreCase));

                    foreach (var asm in mcpAssemblies)
                    {
                        var extType = asm.GetTypes()
                            .FirstOrDefault(t => t.Name == "McpClientExtensions");

                        if (extType != null)
                        {
                            var ctm = extType.GetMethods().FirstOrDefault(m => m.Name == "CallToolAsync");
                            if (ctm != null)
                            {
                                var paramInfo = ctm.GetParameters();
                                object[] args;
                                if (paramInfo.Length >= 4)
                                    args = new object[] { _mcpClient, toolName, arguments, null, null, CancellationToken.None };
                                else if (paramInfo.Length == 3)
                                    args = new object[] { _mcpClient, toolName, CancellationToken.None };
                                else
                                    args = new object[] { _mcpClient, toolName };
                                result = await InvokeAsyncMethod(ctm, null, args);
                                if (result != null) break;
                            }
                        }
                    }
                }

                // A null result is treated as a failure and reported through the catch below like
                // any other error.
                if (result == null)
                    throw new Exception($"CallToolAsync not found or returned null for tool '{toolName}'");

                stopwatch.Stop();
                Status.RecordSuccess();
                // The statistics record the start time as LastExecuted, and the stopwatch time as
                // latency.
                UpdateToolCapability(toolName, stopwatch.ElapsedMilliseconds, true, executionStart);

                // result is serialized by Newtonsoft as whatever object the library returned.
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    toolName = toolName,
                    routeName = Name,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    executionTimeMs = stopwatch.ElapsedMilliseconds,
                    result = result
                });
            }
            catch (Exception ex)
            {
                // The elapsed time on failure includes the time spent on every overload that was
                // tried and failed.
                stopwatch.Stop();
                Status.RecordError(ex);
                UpdateToolCapability(toolName, stopwatch.ElapsedMilliseconds, false, executionStart, ex.Message);

                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(ExecuteToolAsync),
                    $"Error executing tool '{toolName}': {ex.Message}");

                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    toolName = toolName,
                    routeName = Name,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    executionTimeMs = stopwatch.ElapsedMilliseconds,
                    error = ex.Message
                });
            }
        }

        /// <summary>
        /// Folds one execution into the tool's running statistics. It then publishes a snapshot on
        /// the tool's Capability topic from a background task that is not awaited, so the caller
        /// returns at once.
        /// </summary>
        private void UpdateToolCapability(string toolName, long latencyMs, bool success, DateTime executionStart, string error = "")
        {
            // The first call for a tool creates an entry with count 1, its latency as average, min
            // and max, and one success or one failure.
            var capability = _toolCapabilities.AddOrUpdate(toolName,
                key => new ToolCapability
                {
                    ToolName = toolName,
                    ExecutionCount = 1,
                    AverageLatencyMs = latencyMs,
                    MinLatencyMs = latencyMs,
                    MaxLatencyMs = latencyMs,
                    SuccessCount = success ? 1 : 0,
                    FailureCount = success ? 0 : 1,
                    FirstExecuted = executionStart,
                    LastExecuted = executionStart,
                    LastError = error
                },
                (key, existing) =>
                {
                    existing.ExecutionCount++;
                    // Running mean: with an average of 100 over 2 calls and a new latency of 160,
                    // the count becomes 3 and the average becomes (100*2+160)/3 = 120.
                    existing.AverageLatencyMs = ((existing.AverageLatencyMs * (existing.ExecutionCount - 1)) + latencyMs) / existing.ExecutionCount;
                    existing.MinLatencyMs = Math.Min(existing.MinLatencyMs, latencyMs);
                    existing.MaxLatencyMs = Math.Max(existing.MaxLatencyMs, latencyMs);
                    existing.LastExecuted = executionStart;
                    if (success)
                        existing.SuccessCount++;
                    else
                    {
                        existing.FailureCount++;
                        // LastError changes only on failure, so it keeps the most recent error
                        // message even after later successes.
                        existing.LastError = error;
                    }
                    return existing;
                });

            // capability is the shared instance that later calls keep updating, so the published
            // values are whatever it holds when this task runs. A publish error is only logged.
            Task.Run(async () =>
            {
                try
                {
                    var capabilityJson = JsonConvert.SerializeObject(new
                    {
                        toolName = toolName,
                        routeName = Name,
                        executionCount = capability.ExecutionCount,
                        averageLatencyMs = Math.Round(capability.AverageLatencyMs, 2),
                        minLatencyMs = capability.MinLatencyMs,
                        maxLatencyMs = capability.MaxLatencyMs,
                        successCount = capability.SuccessCount,
                        failureCount = capability.FailureCount,
                        reliabilityPercent = Math.Round(capability.ReliabilityPercent, 2),
                        performanceRating = capability.PerformanceRating,
                        reliabilityRating = capability.ReliabilityRating,
                        firstExecuted = capability.FirstExecuted.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        lastExecuted = capability.LastExecuted.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        lastError = capability.LastError,
                        updatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    }, Formatting.Indented);
                    StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Routes/{Name}/Tools/{toolName}/Capability", capabilityJson, nameof(McpClientRoute), 0, true);
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(UpdateToolCapability),
                        $"Error publishing capability: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Publishes one summary message listing the tool names, then one message per tool. Each
        /// per-tool message carries the description, parameters, usage and trigger examples, and
        /// the capability statistics, or UNKNOWN defaults for a tool that has not run yet.
        /// </summary>
        private async Task PublishToolsToSystemTopics()
        {
            try
            {
                // The count and the list of names are read from the live map at publish time.
                var toolsListJson = JsonConvert.SerializeObject(new
                {
                    routeName = Name,
                    routeType = "MCP",
                    availableToolCount = _availableTools.Count,
                    availableTools = _availableTools.Keys.ToArray(),
                    updatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                }, Formatting.Indented);

                StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Routes/{Name}/Tools", toolsListJson, nameof(McpClientRoute), 0, true);

                foreach (var tool in _availableTools)
                {
                    bool hasCapability = _toolCapabilities.TryGetValue(tool.Key, out var capability);
                    // Parameters are read back out of the anonymous tool object by reflection. A
                    // missing value, or one of another type, becomes an empty map.
                    var toolParams = GetPropertyValue(tool.Value, "Parameters") as Dictionary<string, object> ?? new Dictionary<string, object>();

                    var toolInfoJson = JsonConvert.SerializeObject(new
                    {
                        name = tool.Key,
                        routeName = Name,
                        routeType = "MCP",
                        description = GetPropertyValue(tool.Value, "Description") ?? "",
                        parameters = toolParams,
                        usageExample = GenerateUsageExample(Name, tool.Key, toolParams),
                        triggerExample = TriggerExample(Name, tool.Key),
                        capability = hasCapability ? new
                        {
                            executionCount = capability.ExecutionCount,
                            averageLatencyMs = Math.Round(capability.AverageLatencyMs, 2),
                            performanceRating = capability.PerformanceRating,
                            reliabilityPercent = Math.Round(capability.ReliabilityPercent, 2),
                            reliabilityRating = capability.ReliabilityRating,
                            lastExecuted = capability.LastExecuted != DateTime.MinValue
                                ? capability.LastExecuted.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                                : "never"
                        } : new
                        {
                            executionCount = 0,
                            averageLatencyMs = 0.0,
                            performanceRating = "UNKNOWN",
                            reliabilityPercent = 0.0,
                            reliabilityRating = "UNKNOWN",
                            lastExecuted = "never"
                        },
                        updatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    }, Formatting.Indented);

                    StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Routes/{Name}/Tools/{tool.Key}", toolInfoJson, nameof(McpClientRoute), 0, true);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so discovery still counts as complete when publishing
                // fails.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(PublishToolsToSystemTopics),
                    $"Error publishing tools: {ex.Message}");
            }
        }

        /// <summary>
        /// Only writes a log line naming the event.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> context)
        {
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(ExecuteEventAsync),
                $"Event '{eventName}' executed");
        }

        public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;
        public void RemoveEvent(string eventName) => _events.Remove(eventName);
        /// <summary>
        /// Keyed by Name, so adding an event whose name already exists replaces it. Removing an
        /// unknown name does nothing.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent) => _events[dbEvent.Name] = dbEvent;

        /// <summary>
        /// Fire-and-forget version of StoreAsync. The payload is sent as a single data argument on
        /// a thread-pool task, and the method returns immediately.
        /// </summary>
        public void Store(string targetName, string payload, Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // targetName is passed straight to ExecuteToolAsync, so it must be a tool name
                    // found by discovery.
                    await ExecuteToolAsync(targetName, new Dictionary<string, object> { ["data"] = payload });
                    Status.RecordSuccess();
                }
                catch (Exception ex)
                {
                    Status.RecordError(ex);
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(Store),
                        $"Error: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Awaited variant of Store with the same argument shape: a payload of "42" becomes the
        /// arguments {data: "42"}.
        /// </summary>
        public async Task StoreAsync(string targetName, string payload, Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            try
            {
                await ExecuteToolAsync(targetName, new Dictionary<string, object> { ["data"] = payload });
                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(StoreAsync),
                    $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns a snapshot copy, so callers can enumerate or modify it without touching the live
        /// map. The tool objects themselves are shared.
        /// </summary>
        public Dictionary<string, object> GetAvailableTools() => new Dictionary<string, object>(_availableTools);
        /// <summary>
        /// Returns null for an unknown name.
        /// </summary>
        public object GetTool(string toolName) => _availableTools.TryGetValue(toolName, out var tool) ? tool : null;
        /// <summary>
        /// The dictionary is a copy, but the ToolCapability instances are shared and keep changing
        /// as later executions update them.
        /// </summary>
        public Dictionary<string, ToolCapability> GetToolCapabilities() => new Dictionary<string, ToolCapability>(_toolCapabilities);

        /// <summary>
        /// Invokes a method reflectively and unwraps the result. A Task is awaited and its Result
        /// is read from the runtime type. An object exposing AsTask, such as ValueTask&lt;T&gt;, is
        /// converted and awaited. Any other value is returned unchanged, and a null return stays
        /// null. Exceptions from the call itself arrive wrapped in TargetInvocationException;
        /// exceptions from awaiting arrive as the task's own exception.
        /// </summary>
        private static async Task<object> InvokeAsyncMethod(MethodInfo method, object target, object[] args)
        {
            var result = method.Invoke(target, args);
            if (result == null) return null;

            var resultType = result.GetType();
            if (result is Task task)
            {
                await task;
                return resultType.GetProperty("Result")?.GetValue(result);
            }

            var asTaskMeth = resultType.GetMethod("AsTask");
            if (asTaskMeth != null)
            {
                var asTask = (Task)asTaskMeth.Invoke(result, null);
                await asTask;
                return asTask.GetType().GetProperty("Result")?.GetValue(asTask);
            }

            return result;
        }

        /// <summary>
        /// Reads a public instance property by name. It returns null for a null object, a missing
        /// property or a getter that throws. It serves the anonymous tool objects and the schema
        /// fallback.
        /// </summary>
        private static object GetPropertyValue(object obj, string propertyName)
        {
            try
            {
                if (obj == null) return null;
                var prop = obj.GetType().GetProperty(propertyName);
                return prop?.GetValue(obj);
            }
            catch { return null; }
        }

        /// <summary>
        /// For route files, tool read and parameters path and mode, this produces CALL MCP
        /// "files.read", then WITH (path = {path}, mode = {mode}), then RETURN AS {result} on three
        /// lines.
        /// </summary>
        internal static string GenerateUsageExample(string routeName, string toolName, IReadOnlyDictionary<string, object> parameters)
        {
            var paramNames = string.Join(", ", parameters.Keys.Select(name => $"{name} = {{{name}}}"));
            return $@"CALL MCP ""{routeName}.{toolName}""
    WITH ({paramNames})
    RETURN AS {{result}}";
        }

        /// <summary>
        /// Builds an McpConfig from the route's first MCP_CONFIG block, matching the type name
        /// case-insensitively, and throws ArgumentException when no such block exists.
        /// </summary>
        public static McpConfig GetMcpConfig(RouteProvider route)
        {
            var mcpConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MCP_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (mcpConfig == null)
                throw new ArgumentException("Missing MCP_CONFIG block");

            // Each setting is resolved through RouteHandler.GetResolvedSetting with a default:
            // empty strings for the command and URL, and for the client name the same default that
            // the stdio transport falls back to.
            var config = new McpConfig
            {
                ServerCommand = RouteHandler.GetResolvedSetting(mcpConfig.Settings, "SERVER_COMMAND", ""),
                ClientName    = RouteHandler.GetResolvedSetting(mcpConfig.Settings, "CLIENT_NAME", "CalrorelBroker"),
                ServerUrl     = RouteHandler.GetResolvedSetting(mcpConfig.Settings, "SERVER_URL", "")
            };

            var argLine = RouteHandler.GetResolvedSetting(mcpConfig.Settings, "SERVER_ARGUMENTS", "");
            if (!string.IsNullOrEmpty(argLine))
            {
                // SERVER_ARGUMENTS is comma-separated: "-y, server ,," gives ["-y", "server"],
                // with empty pieces dropped and each piece trimmed. An empty setting leaves the
                // config's own default list.
                config.ServerArguments = argLine.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(arg => arg.Trim()).ToList();
            }

            foreach (var kvp in mcpConfig.Settings)
            {
                // Each SERVER_ENV:NAME key becomes an environment variable NAME, so
                // SERVER_ENV:LOG_LEVEL sets LOG_LEVEL. The prefix match is case-sensitive, and a
                // bare SERVER_ENV: key with no name is ignored.
                if (kvp.Key.StartsWith("SERVER_ENV:", StringComparison.Ordinal))
                {
                    var envName = kvp.Key.Substring("SERVER_ENV:".Length);
                    if (!string.IsNullOrEmpty(envName))
                        config.EnvironmentVariables[envName] = RouteHandler.GetResolvedSetting(mcpConfig.Settings, kvp.Key, "");
                }
            }

            return config;
        }
    }
}
