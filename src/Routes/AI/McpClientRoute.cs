using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.LOT;
using static TalroTix.LOT.ModelProvider;
using TalroTix.Routes.Base;
using TalroTix.Station;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.AI;

/// <summary>
/// A broker route that runs an MCP (Model Context Protocol) client over a local
/// stdio server (SERVER_COMMAND / SERVER_ARGUMENTS) or a remote streamable HTTP
/// server (SERVER_URL), discovering its tools dynamically and republishing them
/// as a stable set of broker system topics.
/// </summary>
public class McpClientRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute, IMcpToolSource
{
    /// <summary>Tool-call timeout.</summary>
    internal static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Time to give a stdio server to exit on its own after its stdin closes
    /// before the SDK escalates to killing its process tree.
    /// </summary>
    private static readonly TimeSpan StdioShutdownTimeout = TimeSpan.FromSeconds(2);

    private readonly McpConfig config;
    private readonly Dictionary<string, DatabaseEvent> events = new();
    private readonly SemaphoreSlim refreshLock = new(1, 1);
    private CancellationTokenSource cancellationTokenSource = new();
    private readonly Action<string, string, bool> publish;
    private readonly ConcurrentDictionary<string, ToolCapability> toolCapabilities = new();

    /// <summary>Serializer options used for tool results.</summary>
    private static readonly JsonSerializerOptions wireOptions = McpJsonUtilities.DefaultOptions;

    /// <summary>Rendering format of the JSON payloads published here.</summary>
    private static readonly JsonSerializerOptions indentedOptions = new() { WriteIndented = true };

    /// <summary>Schema used for a tool that declares no input schema.</summary>
    private static readonly JsonElement EmptyObjectSchema =
        JsonDocument.Parse("{\"type\":\"object\"}").RootElement.Clone();

    private McpClient? client;
    private IAsyncDisposable? listChangedRegistration;
    private volatile IReadOnlyList<McpToolDescriptor> tools = Array.Empty<McpToolDescriptor>();
    private bool isRunning;

    public string Name { get; }
    public RouteStatus Status { get; } = new(windowSize: 20);

    public McpClientRoute(McpConfig config, string name)
        : this(config, name, null)
    {
    }

    /// <summary>
    /// Test constructor: supplies the topic sink directly instead of going
    /// through <c>StationRuntime</c>.
    /// </summary>
    internal McpClientRoute(McpConfig config, string name, Action<string, string, bool>? publish)
    {
        this.config = config ?? throw new ArgumentNullException(nameof(config));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        this.publish = publish
                       ?? ((topic, payload, retain) => StationRuntime.SendPublishOfTopic(
                           topic, payload, nameof(McpClientRoute), 0, retain));
    }

    /// <summary>
    /// Snapshot of the discovered tools. Replaced wholesale on every refresh so
    /// readers can iterate it without synchronization.
    /// </summary>
    public IReadOnlyList<McpToolDescriptor> Tools => tools;

    public async Task StartAsync()
    {
        // Start and stop are guarded by a plain bool, not a lock. Concurrent calls can both see it
        // unset and both proceed.
        if (isRunning)
            return;

        // This is set before connecting and cleared again when the connect fails, so a later
        // StartAsync retries.
        isRunning = true;
        if (cancellationTokenSource.IsCancellationRequested)
            cancellationTokenSource = new CancellationTokenSource();
        try
        {
            await ConnectToMcpServerAsync();
        }
        catch
        {
            isRunning = false;
            throw;
        }
        await LogEventAsync(Level.Information, Outcome.Success, nameof(McpClientRoute), nameof(StartAsync),
            $"MCP route '{Name}' started with {tools.Count} available tools");
    }

    public async Task StopAsync()
    {
        if (!isRunning)
            return;

        isRunning = false;
        // Cancelling first aborts an in-flight tool listing or tool call. Their cancellation
        // handlers then leave state alone instead of reporting errors. A later start replaces the
        // cancelled token source with a fresh one.
        cancellationTokenSource.Cancel();

        try
        {
            if (listChangedRegistration is not null)
                await listChangedRegistration.DisposeAsync();

            if (client is not null)
                await client.DisposeAsync();
        }
        catch (Exception ex)
        {
            await LogEventAsync(Level.Warning, Outcome.Fail, nameof(McpClientRoute), nameof(StopAsync),
                $"Error closing MCP client: {ex.Message}");
        }

        // These are cleared even when disposal threw, so no later call reaches a half-closed
        // client.
        listChangedRegistration = null;
        client = null;
        Status.RecordDisconnected();
        // The tombstoning below takes the same lock as RefreshToolsAsync. A refresh in flight
        // therefore either finishes before the clear or sees isRunning false and skips
        // republishing.
        await refreshLock.WaitAsync();
        try
        {
            // Clears the live set and retains empty-string tombstones over the
            // published MCP system topics, so dashboards see no stale tools.
            ApplyTools(Array.Empty<McpToolDescriptor>(), connected: false);
        }
        finally
        {
            refreshLock.Release();
        }
        await LogEventAsync(Level.Information, Outcome.Success, nameof(McpClientRoute), nameof(StopAsync),
            $"MCP route '{Name}' stopped");
    }

    private async Task ConnectToMcpServerAsync()
    {
        try
        {
            // The server URL wins: when SERVER_URL is set, the command and arguments are only
            // reported, never run.
            var transportInfo = !string.IsNullOrEmpty(config.ServerUrl)
                ? $"URL: {config.ServerUrl}"
                : $"{config.ServerCommand} {string.Join(" ", config.ServerArguments)}";

            await LogEventAsync(Level.Information, Outcome.Success, nameof(McpClientRoute), nameof(ConnectToMcpServerAsync),
                $"Connecting to MCP server: {transportInfo}");

            await CreateMcpClientAsync();
            await RefreshToolsAsync();

            Status.RecordConnected();

            await LogEventAsync(Level.Information, Outcome.Success, nameof(McpClientRoute), nameof(ConnectToMcpServerAsync),
                $"MCP client connected for route '{Name}' with {tools.Count} discovered tools.");
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            await LogEventAsync(Level.Error, Outcome.Fail, nameof(McpClientRoute), nameof(ConnectToMcpServerAsync),
                $"Failed to connect to MCP server for route '{Name}': {ex.Message}");
            throw;
        }
    }

    private async Task CreateMcpClientAsync()
    {
        try
        {
            IClientTransport transport;

            // The transport choice keeps the same URL-first rule as the log line in
            // ConnectToMcpServerAsync.
            if (!string.IsNullOrEmpty(config.ServerUrl))
            {
                var httpOptions = new HttpClientTransportOptions
                {
                    Endpoint = new Uri(config.ServerUrl)
                };

                if (config.Headers.Count > 0)
                {
                    // A copy is taken with case-insensitive keys, matching how HTTP treats header
                    // names. Two configured headers that differ only in case make this constructor
                    // throw.
                    httpOptions.AdditionalHeaders =
                        new Dictionary<string, string>(config.Headers, StringComparer.OrdinalIgnoreCase);
                }

                transport = new HttpClientTransport(httpOptions);
                var headerInfo = config.Headers.Count > 0
                    ? $" with headers: {string.Join(", ", config.Headers.Keys)}"
                    : "";
                await LogEventAsync(Level.Information, Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync),
                    $"Using HTTP transport for: {config.ServerUrl}{headerInfo}");
            }
            else
            {
                var stdioOptions = new StdioClientTransportOptions
                {
                    Name = config.ClientName ?? "CalrorelBroker",
                    Command = config.ServerCommand,
                    Arguments = config.ServerArguments.ToArray(),
                    ShutdownTimeout = StdioShutdownTimeout
                };
                if (config.EnvironmentVariables.Count > 0)
                    stdioOptions.EnvironmentVariables =
                        config.EnvironmentVariables.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                transport = new StdioClientTransport(stdioOptions);
                var envInfo = config.EnvironmentVariables.Count > 0 ? $" with env vars: {string.Join(", ", config.EnvironmentVariables.Keys)}" : "";
                await LogEventAsync(Level.Information, Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync),
                    $"Using stdio transport for: {config.ServerCommand} {string.Join(" ", config.ServerArguments)}{envInfo}");
            }

            var options = new McpClientOptions
            {
                ClientInfo = new Implementation
                {
                    Name = string.IsNullOrWhiteSpace(config.ClientName)
                        ? "CalrorelBroker"
                        : config.ClientName,
                    Version = typeof(McpClientRoute).Assembly.GetName().Version?.ToString() ?? "1.0.0"
                }
            };

            // The client is stored before the handler is registered. A list-changed notification
            // arriving right away then finds it in RefreshToolsAsync.
            client = await McpClient.CreateAsync(transport, options, null,
                cancellationTokenSource.Token);

            // Re-discover tools whenever the server announces a change, so the
            // published topics stay current without polling.
            listChangedRegistration = client.RegisterNotificationHandler(
                NotificationMethods.ToolListChangedNotification,
                (_, _) =>
                {
                    // This is fire-and-forget so the SDK's notification dispatch is never blocked
                    // behind refreshLock or a tools/list round-trip. RefreshToolsAsync catches its
                    // own errors, so the discarded task does not fault unobserved.
                    _ = Task.Run(RefreshToolsAsync);
                    return default;
                });
        }
        catch (Exception ex)
        {
            // On the failure path only, re-run a stdio server from here to show
            // its real console output before the route gives up.
            var diagnostics = string.Empty;
            // Only stdio servers get a diagnostic re-run; an HTTP failure is logged with its
            // exception message alone.
            if (string.IsNullOrEmpty(config.ServerUrl))
            {
                // This can take up to the 20 s diagnostic timeout, and it launches a second copy
                // of the server command.
                var output = await CaptureStdioStartupDiagnosticsAsync();
                diagnostics = output;
            }

            await LogEventAsync(Level.Error, Outcome.Fail, nameof(McpClientRoute), nameof(CreateMcpClientAsync),
                $"Failed to create MCP client: {ex.Message}{(string.IsNullOrEmpty(diagnostics) ? "" : "\n" + diagnostics)}");
            throw;
        }
    }

    /// <summary>
    /// Failure-path diagnostic: re-run the resolved stdio startup command and
    /// capture its live console output so a wrong/failing MCP server command
    /// is visible instead of an opaque connect error. Returns a short summary
    /// plus the server's own output.
    /// </summary>
    private async Task<string> CaptureStdioStartupDiagnosticsAsync(int timeoutMs = 20000)
    {
        try
        {
            if (string.IsNullOrEmpty(config.ServerCommand))
                return "(diagnostic) no SERVER_COMMAND configured.";

            // The command is run through a shell only on Windows. This lets commands that are not
            // executables, such as batch shims, start there. Elsewhere it is executed directly.
            var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            var argsStr = string.Join(" ", config.ServerArguments);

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
                // The command and arguments are joined into one command line, so an argument
                // containing spaces is split again by cmd.
                psi.Arguments = $"/c {config.ServerCommand} {argsStr}";
            }
            else
            {
                psi.FileName = config.ServerCommand;
                psi.Arguments = argsStr;
            }
            // The environment variables are set on top of the inherited environment, matching what
            // the stdio transport is given.
            foreach (var kv in config.EnvironmentVariables)
                psi.EnvironmentVariables[kv.Key] = kv.Value;

            var output = new StringBuilder();
            var readyDetected = false;
            using var proc = new Process { StartInfo = psi };
            // Both output streams call this from thread-pool callbacks, so appends are serialised
            // on the builder. The readyDetected flag is only ever set to true, so a racing write
            // cannot lose it.
            void onLine(string? line)
            {
                if (line == null) return;
                lock (output) { output.AppendLine(line); }
                // These phrases are heuristics for "the server came up". They only feed the
                // summary text and never change the control flow.
                if (line.Contains("fully ready", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("Starting STDIO server", StringComparison.OrdinalIgnoreCase))
                    readyDetected = true;
            }
            proc.OutputDataReceived += (_, e) => onLine(e.Data);
            proc.ErrorDataReceived += (_, e) => onLine(e.Data);
            // Handlers must be attached before Start and BeginRead, or early lines would be lost.
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // Close stdin so an stdio MCP server gets EOF; only its output is
            // wanted for diagnosis.
            try { proc.StandardInput.Close(); } catch { }

            // The default of 20000 ms bounds how long a failing connect waits before it rethrows.
            using var cts = new CancellationTokenSource(timeoutMs);
            bool exited;
            try { await proc.WaitForExitAsync(cts.Token); exited = true; }
            catch (OperationCanceledException) { exited = false; }

            if (!exited)
            {
                // Killing the whole tree also ends children started through cmd.exe, not only the
                // shell.
                try { proc.Kill(entireProcessTree: true); } catch { }
                return $"(diagnostic) server did NOT exit within {timeoutMs}ms — it started and stayed running " +
                       $"(ready={readyDetected}). This suggests the server itself is healthy and the failure is in " +
                       $"the MCP handshake/transport. Captured output:\n{TailLines(output.ToString())}";
            }

            // The parameterless wait blocks until the asynchronous output readers have drained.
            // Without it, the last lines could be missing from the tail.
            try { proc.WaitForExit(); } catch { }
            return $"(diagnostic) server process exited with code {proc.ExitCode} (ready={readyDetected}). " +
                   $"Real server output below:\n{TailLines(output.ToString())}";
        }
        catch (Exception ex)
        {
            return $"(diagnostic) failed to run startup diagnostic: {ex.Message}";
        }
    }

    /// <summary>
    /// This keeps the last maxLines lines. For example, 100 lines with the default 40 keeps lines
    /// 61 to 100. A trailing newline counts as one empty line before trimming.
    /// </summary>
    private static string TailLines(string text, int maxLines = 40)
    {
        if (string.IsNullOrEmpty(text)) return "(no output captured)";
        var lines = text.Replace("\r\n", "\n").Split('\n');
        return lines.Length <= maxLines ? text.Trim()
            : string.Join("\n", lines.Skip(lines.Length - maxLines)).Trim();
    }

    private async Task RefreshToolsAsync()
    {
        // The client field is read once, so a concurrent StopAsync nulling it cannot fault this
        // call midway.
        var current = client;
        if (current is null)
            return;

        await refreshLock.WaitAsync();
        try
        {
            // An ordinary read of the server's tools/list result — listing
            // tools never produces tools/list_changed, so no refresh loop.
            IList<McpClientTool> discovered = await current.ListToolsAsync(
                cancellationToken: cancellationTokenSource.Token);

            var descriptors = new List<McpToolDescriptor>(discovered.Count);
            foreach (var tool in discovered)
            {
                // Nameless tools are skipped because every topic and lookup is keyed by name.
                if (string.IsNullOrEmpty(tool.ProtocolTool.Name))
                    continue;
                descriptors.Add(Describe(tool.ProtocolTool));
            }

            // Stop() clears the discovered tools under this same lock; a
            // discovery already in flight must not republish into a route that
            // has since disconnected its topics.
            if (!isRunning)
                return;

            // Under the lock, and with running re-checked, the published tool set is never older
            // than the last completed listing.
            ApplyTools(descriptors);

            await LogEventAsync(Level.Information, Outcome.Success, nameof(McpClientRoute), nameof(RefreshToolsAsync),
                $"MCP route '{Name}' lists {descriptors.Count} tools: {string.Join(", ", descriptors.Select(t => t.Name))}");
        }
        catch (OperationCanceledException) when (cancellationTokenSource.IsCancellationRequested)
        {
            // Route stopping — leave the last discovered tool set untouched.
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            await LogEventAsync(Level.Error, Outcome.Fail, nameof(McpClientRoute), nameof(RefreshToolsAsync),
                $"Error discovering tools on '{Name}': {ex.Message}");
        }
        finally
        {
            refreshLock.Release();
        }
    }

    /// <summary>
    /// Captures a discovered tool as a <see cref="McpToolDescriptor"/>,
    /// falling back to an empty object schema when the server declares none.
    /// </summary>
    internal static McpToolDescriptor Describe(Tool tool)
    {
        // The schema is cloned so the descriptor stays valid after the SDK's tool object and its
        // document go away.
        var schema = tool.InputSchema.ValueKind == JsonValueKind.Object
            ? tool.InputSchema.Clone()
            : EmptyObjectSchema;

        return new McpToolDescriptor(
            tool.Name,
            tool.Description ?? string.Empty,
            schema,
            tool.Annotations?.ReadOnlyHint ?? false);
    }

    /// <summary>
    /// Swaps in a freshly discovered tool set: replaces the live backing list
    /// and publishes the system topics. Tools that disappeared get an
    /// empty-string retained tombstone on their per-tool topics so dashboards
    /// never show a stale schema, and their statistics are dropped.
    /// When <paramref name="connected"/> is false the aggregate tools topic
    /// gets a retained tombstone instead of a summary payload.
    /// </summary>
    internal void ApplyTools(IReadOnlyList<McpToolDescriptor> tools, bool connected = true)
    {
        // The list is swapped before any publishing. A concurrent CallToolAsync sees either the
        // old set or the new one, never a mix.
        var previous = this.tools;
        this.tools = tools;

        // Names compare ordinally, the same as the lookups in CallToolAsync and
        // UpdateToolCapability. Tools whose names differ only in case count as different tools.
        var live = new HashSet<string>(tools.Select(t => t.Name), StringComparer.Ordinal);
        foreach (var gone in previous)
        {
            if (live.Contains(gone.Name))
                continue;

            // Tombstone the tool's topics so a fresh subscribe can't read the
            // last live schema/statistics, and drop its statistics.
            SafePublish(McpToolNames.CapabilityTopic(Name, gone.Name), string.Empty, retain: true);
            SafePublish(McpToolNames.ToolTopic(Name, gone.Name), string.Empty, retain: true);
            // Dropping the statistics means a tool that reappears restarts its counts from zero.
            toolCapabilities.TryRemove(gone.Name, out _);
        }

        if (connected)
            PublishToolsToSystemTopics();
        else
            SafePublish(McpToolNames.ToolsTopic(Name), string.Empty, retain: true);
        // Consumers of the catalog are told of every change, including the empty set applied on
        // stop.
        McpToolCatalog.NotifyChanged();
    }

    private void SafePublish(string topic, string payload, bool retain)
    {
        try
        {
            // Publishing errors are logged, not thrown. One failing topic therefore cannot abort
            // tombstoning or the publishing of the other topics.
            publish(topic, payload, retain);
        }
        catch (Exception ex)
        {
            // The log task is discarded so this method stays synchronous for callers holding
            // refreshLock.
            _ = LogEventAsync(Level.Warning, Outcome.Fail, nameof(McpClientRoute), "Publish",
                $"Error publishing '{topic}': {ex.Message}");
        }
    }

    /// <summary>
    /// TRIGGER example for a tool exposed by this route.
    /// </summary>
    internal static string TriggerExample(string routeName, string toolName) =>
        $"TRIGGER \"{routeName}\" TO PAYLOAD FOR \"{toolName}\"";

    public Task TriggerAsync(string topic, string payload, string mappingName)
        => RunMappedToolAsync(mappingName, ArgumentsFromPayload(payload), nameof(TriggerAsync));

    public Task ExecuteEventAsync(string eventName, Dictionary<string, object> context)
        => RunMappedToolAsync(eventName, EventArguments(eventName, context), nameof(ExecuteEventAsync));

    private async Task RunMappedToolAsync(string mappingName, Dictionary<string, object> arguments, string operation)
    {
        // The mapping name resolves to the tool name through the events registry.
        var targetName = AiTriggerSupport.ToolName(events, mappingName);
        try
        {
            var resultJson = await ExecuteToolAsync(targetName, arguments);
            var envelopeError = EnvelopeError(resultJson);
            if (envelopeError != null)
                throw new InvalidOperationException(envelopeError);
            var destination = AiTriggerSupport.DestinationTopic(events, mappingName);
            if (destination != null)
                StationRuntime.SendPublishOfTopic(destination, resultJson ?? "", nameof(McpClientRoute));
            await LogEventAsync(Level.Information, Outcome.Success, nameof(McpClientRoute), operation,
                $"Ran tool '{targetName}' on '{Name}'");
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            await LogEventAsync(Level.Error, Outcome.Fail, nameof(McpClientRoute), operation,
                $"Error running tool '{targetName}' on '{Name}': {ex.Message}");
            // The lookup is by key first, then by the event's Name ignoring case, the same rule as
            // EventArguments. The on-error handler runs only when an event is found.
            var evt = events.TryGetValue(mappingName, out var byName) ? byName
                : events.Values.FirstOrDefault(e => string.Equals(e.Name, mappingName, StringComparison.OrdinalIgnoreCase));
            if (evt != null)
                RouteEventController.TryRunOnErrorHandler(Name, mappingName, evt, ex, evt.SourceTopic);
        }
    }

    /// <summary>
    /// Returns the error text of a result envelope whose success flag is false, or null otherwise.
    /// </summary>
    private static string? EnvelopeError(string? json)
    {
        if (string.IsNullOrEmpty(json))
            return null;
        try
        {
            if (JsonNode.Parse(json) is JsonObject node && node["success"] is JsonValue flag
                && flag.TryGetValue<bool>(out var ok) && !ok)
                return node["error"]?.ToString() ?? "the tool reported an error";
        }
        catch (System.Text.Json.JsonException)
        {
        }
        return null;
    }

    /// <summary>
    /// Converts an event's parameter mapping into a tool argument bag. An
    /// event's Query is a raw JSON object with {model_type.property} references
    /// in its VALUES — substituted per parameter before the call — while the
    /// fallback exposes the execution context itself.
    /// </summary>
    internal Dictionary<string, object> EventArguments(string eventName, Dictionary<string, object> context)
    {
        // A null context is treated as empty, so the fallback below returns an empty argument bag.
        context ??= new Dictionary<string, object>();

        // Match the event by mapping name or Name property.
        var evt = events.TryGetValue(eventName, out var byName) ? byName
            : events.Values.FirstOrDefault(e => string.Equals(e.Name, eventName, StringComparison.OrdinalIgnoreCase));

        var query = evt?.Query;
        // An empty-object query counts as no mapping. The context fallback then applies instead of
        // calling the tool with no arguments.
        if (!string.IsNullOrWhiteSpace(query) && query.Trim() != "{}")
        {
            // Unknown placeholders are left in place. If that leaves the text as invalid JSON, the
            // object check fails and the fallback is used.
            var substituted = ParameterReplacer.ReplaceParameters(query, context, escapeSqlQuotes: false);
            if (IsJsonObject(substituted))
                return ArgumentsFromPayload(substituted);
        }

        // Fallback when there is no (usable) mapping query: expose the event's
        // payload and context directly rather than an empty argument object.
        if (context.TryGetValue("payload", out var rawPayload))
            return ArgumentsFromPayload(rawPayload?.ToString());

        var args = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var (key, value) in context)
            args[key] = value;
        return args;
    }

    private static bool IsJsonObject(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Splits a trigger payload into a tool argument bag. A JSON object
    /// payload maps its properties one-to-one onto tool parameters, preserved
    /// as <see cref="JsonElement"/>s so they reach the tool AS JSON
    /// (objects, arrays, numbers, booleans). Any other payload is handed to
    /// tools verbatim as a single <c>data</c> string.
    /// </summary>
    internal static Dictionary<string, object> ArgumentsFromPayload(string payload)
    {
        var arguments = new Dictionary<string, object>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(payload))
            return arguments;

        try
        {
            // Element values are cloned because the document is disposed at the end of this block.
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in doc.RootElement.EnumerateObject())
                    arguments[property.Name] = property.Value.Clone();
                return arguments;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Not JSON — hand it to tools verbatim below.
        }

        // Plain (non-JSON) payloads reach the tool as a single data argument.
        arguments["data"] = payload;
        return arguments;
    }

    /// <summary>
    /// Executes a discovered tool and returns its result serialized as JSON.
    /// </summary>
    public virtual async Task<string> ExecuteToolAsync(string toolName, Dictionary<string, object> arguments)
    {
        // The caller's token is not passed here, so only the 120 s timeout and route stop can end
        // the call. Failures return as an error envelope and never as an exception.
        var result = await CallToolAsync(toolName, arguments, CancellationToken.None);
        return result.Json;
    }

    /// <summary>
    /// The unified broker-wide call path (<see cref="IMcpToolSource"/>): the
    /// same MCP transport, bounded by the shared 120s call timeout and
    /// rejecting unknown tools. Tool/server failures come back as an error
    /// envelope with <c>success: false</c>.
    /// </summary>
    public async Task<McpToolCallResult> CallToolAsync(string tool, IReadOnlyDictionary<string, object> arguments,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var executionStart = DateTime.UtcNow;

        try
        {
            // Reject unknown tools before they leave the broker.
            if (!tools.Any(t => string.Equals(t.Name, tool, StringComparison.Ordinal)))
                throw new InvalidOperationException(
                    $"Tool '{tool}' not found. Available tools: {string.Join(", ", tools.Select(t => t.Name))}");

            var activeClient = client ?? throw new InvalidOperationException("MCP client is not connected");

            // The call ends when the caller cancels, when the route stops, or after 120 s. Only
            // caller cancellation is recognised below; a timeout or stop falls into the general
            // error path.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancellationTokenSource.Token);
            timeout.CancelAfter(CallTimeout);

            var result = await activeClient.CallToolAsync(
                tool, ToWireArguments(arguments), cancellationToken: timeout.Token);

            stopwatch.Stop();
            // A null IsError counts as success.
            var success = result.IsError != true;
            if (success)
                Status.RecordSuccess();
            UpdateToolCapability(tool, stopwatch.ElapsedMilliseconds, success, executionStart,
                success ? "" : FirstText(result) ?? "the tool reported an error");

            var envelope = Envelope(tool, success, stopwatch.ElapsedMilliseconds);
            envelope["result"] = System.Text.Json.JsonSerializer.SerializeToNode(result, wireOptions);
            return new McpToolCallResult(success, envelope.ToJsonString());
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            stopwatch.Stop();
            var envelope = Envelope(tool, success: false, stopwatch.ElapsedMilliseconds);
            envelope["error"] = "The call was cancelled by its caller.";
            return new McpToolCallResult(false, envelope.ToJsonString());
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Status.RecordError(ex);
            UpdateToolCapability(tool, stopwatch.ElapsedMilliseconds, success: false, executionStart, ex.Message);

            await LogEventAsync(Level.Error, Outcome.Fail, nameof(McpClientRoute), nameof(CallToolAsync),
                $"Error executing tool '{tool}' on '{Name}': {ex.Message}");

            var envelope = Envelope(tool, success: false, stopwatch.ElapsedMilliseconds);
            envelope["error"] = ex.Message;
            return new McpToolCallResult(false, envelope.ToJsonString());
        }
    }

    /// <summary>The JSON control envelope shared by success and error results.</summary>
    private JsonObject Envelope(string tool, bool success, long elapsedMs)
    {
        return new JsonObject
        {
            ["success"] = success,
            ["tool_name"] = tool,
            ["route_name"] = Name,
            ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["execution_time_ms"] = elapsedMs
        };
    }

    /// <summary>
    /// First text block of a tool result — the error-message fallback for the
    /// rolling capability statistics when the server signalled failure
    /// without an exception.
    /// </summary>
    private static string? FirstText(CallToolResult result) =>
        result.Content?.OfType<TextContentBlock>().FirstOrDefault()?.Text;

    /// <summary>
    /// Converts caller arguments to the object tools-call sends:
    /// <see cref="JToken"/>s are converted through their own JSON text into
    /// <see cref="JsonElement"/>s, while all other values pass through
    /// unchanged for the SDK's serializer.
    /// </summary>
    internal static Dictionary<string, object> ToWireArguments(IReadOnlyDictionary<string, object>? arguments)
    {
        var wired = new Dictionary<string, object>(StringComparer.Ordinal);
        if (arguments == null)
            return wired;

        foreach (var (key, value) in arguments)
        {
            // Newtonsoft tokens are rewritten as System.Text.Json elements so the SDK's serializer
            // emits them as JSON. Otherwise they could serialise as their object structure.
            wired[key] = value is JToken jt
                ? JsonDocument.Parse(jt.ToString(Formatting.None)).RootElement.Clone()
                : value;
        }
        return wired;
    }

    private void UpdateToolCapability(string toolName, long latencyMs, bool success, DateTime executionStart, string error = "")
    {
        var capability = toolCapabilities.AddOrUpdate(toolName,
            new ToolCapability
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
                // This is an incremental mean over the new count. For example, with an average of
                // 100 over 3 calls and a new 200 ms call, (100*3+200)/4 = 125.
                existing.AverageLatencyMs = (existing.AverageLatencyMs * (existing.ExecutionCount - 1) + latencyMs) / existing.ExecutionCount;
                existing.MinLatencyMs = Math.Min(existing.MinLatencyMs, latencyMs);
                existing.MaxLatencyMs = Math.Max(existing.MaxLatencyMs, latencyMs);
                existing.LastExecuted = executionStart;

                if (success)
                    existing.SuccessCount++;
                else
                {
                    existing.FailureCount++;
                    existing.LastError = error;
                }

                // The update lambda mutates the shared instance in place. AddOrUpdate may run it
                // more than once under contention, and concurrent calls to the same tool can
                // interleave these field updates.
                return existing;
            });

        // Publish statistics only for a tool still in the discovered set, so a
        // removed tool's tombstoned topic is not written to again.
        if (!tools.Any(t => string.Equals(t.Name, toolName, StringComparison.Ordinal)))
            return;

        var capabilityJson = new JsonObject
        {
            ["tool_name"] = toolName,
            ["route_name"] = Name,
            ["execution_count"] = capability.ExecutionCount,
            ["average_latency_ms"] = Math.Round(capability.AverageLatencyMs, 2),
            ["min_latency_ms"] = capability.MinLatencyMs,
            ["max_latency_ms"] = capability.MaxLatencyMs,
            ["success_count"] = capability.SuccessCount,
            ["failure_count"] = capability.FailureCount,
            ["reliability_percent"] = Math.Round(capability.ReliabilityPercent, 2),
            ["performance_rating"] = capability.PerformanceRating,
            ["reliability_rating"] = capability.ReliabilityRating,
            ["first_executed"] = capability.FirstExecuted.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["last_executed"] = capability.LastExecuted.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["last_error"] = capability.LastError,
            ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        };
        SafePublish(McpToolNames.CapabilityTopic(Name, toolName), capabilityJson.ToJsonString(indentedOptions),
            retain: true);
    }

    /// <summary>
    /// Publishes the discovered tools as a stable set of retained broker
    /// system topics: one summary topic for the route and one description
    /// payload (schema, parameters, examples, statistics) per tool.
    /// </summary>
    internal void PublishToolsToSystemTopics()
    {
        var snapshot = tools;

        // The summary goes first, so subscribers learn the new tool list before the per-tool
        // topics change.
        SafePublish(McpToolNames.ToolsTopic(Name), BuildSummaryPayload(snapshot), retain: true);

        foreach (var tool in snapshot)
            SafePublish(McpToolNames.ToolTopic(Name, tool.Name), BuildToolPayload(tool), retain: true);
    }

    internal string BuildSummaryPayload(IReadOnlyList<McpToolDescriptor> tools)
    {
        var toolNames = new JsonArray();
        var toolEntries = new JsonArray();
        foreach (var tool in tools)
        {
            toolNames.Add(tool.Name);
            toolEntries.Add(new JsonObject
            {
                ["name"] = tool.Name,
                ["topic_segment"] = tool.TopicSegment,
                ["description"] = tool.Description,
                ["read_only"] = tool.ReadOnly
            });
        }

        var summary = new JsonObject
        {
            ["route_name"] = Name,
            ["route_type"] = "MCP",
            ["total_tools"] = tools.Count,
            ["tools"] = toolNames,
            ["tool_entries"] = toolEntries,
            ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        };
        return summary.ToJsonString(indentedOptions);
    }

    internal string BuildToolPayload(McpToolDescriptor tool)
    {
        var parameters = FlattenParameters(tool.InputSchema);

        var payload = new JsonObject
        {
            ["name"] = tool.Name,
            ["topic_segment"] = tool.TopicSegment,
            ["function_name"] = McpToolNames.FunctionName(Name, tool.Name),
            ["route_name"] = Name,
            ["tool_type"] = "MCP",
            ["description"] = tool.Description,
            ["parameters"] = parameters,
        };
        // The nullable cast is what JsonArray's params constructor needs for JsonNode elements.
        payload["required"] = new JsonArray(RequiredOf(tool.InputSchema).Select(r => (JsonNode?)JsonValue.Create(r)).ToArray());
        // The raw schema is re-parsed so the payload owns a mutable copy, not a view into the
        // descriptor's element.
        payload["inputSchema"] = JsonNode.Parse(tool.InputSchema.GetRawText())!;
        payload["read_only"] = tool.ReadOnly;
        payload["usage_example"] = GenerateUsageExample(Name, tool.Name,
            parameters.ToDictionary(p => p.Key, p => (object)p.Key));
        payload["trigger_example"] = TriggerExample(Name, tool.Name);

        var hasStats = toolCapabilities.TryGetValue(tool.Name, out var capability);
        payload["capability"] = hasStats
            ? new JsonObject
            {
                ["execution_count"] = capability!.ExecutionCount,
                ["average_latency_ms"] = Math.Round(capability.AverageLatencyMs, 2),
                ["performance_rating"] = capability.PerformanceRating,
                ["reliability_percent"] = Math.Round(capability.ReliabilityPercent, 2),
                ["reliability_rating"] = capability.ReliabilityRating,
                ["last_executed"] = capability.LastExecuted != DateTime.MinValue
                    ? capability.LastExecuted.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    : "never"
            }
            : new JsonObject
            {
                ["execution_count"] = 0,
                ["average_latency_ms"] = 0.0,
                ["performance_rating"] = "UNKNOWN",
                ["reliability_percent"] = 0.0,
                ["reliability_rating"] = "UNKNOWN",
                ["last_executed"] = "never"
            };
        payload["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

        return payload.ToJsonString(indentedOptions);
    }

    /// <summary>
    /// Required parameter names from a tool's JSON Schema. Non-object schemas
    /// and malformed <c>required</c> entries are ignored.
    /// </summary>
    internal static IReadOnlyList<string> RequiredOf(JsonElement schema)
    {
        if (schema.ValueKind != JsonValueKind.Object
            || !schema.TryGetProperty("required", out var required)
            || required.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var names = new List<string>();
        foreach (var entry in required.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.String)
            {
                var name = entry.GetString();
                if (!string.IsNullOrEmpty(name))
                    names.Add(name);
            }
        }
        return names;
    }

    /// <summary>
    /// Flattens a tool's JSON Schema <c>properties</c> into a parameter map:
    /// each entry keeps its declared <c>type</c> (union arrays collapse to
    /// their first non-null member), its <c>description</c>, and — for
    /// arrays — its <c>items</c> schema.
    /// </summary>
    internal static JsonObject FlattenParameters(JsonElement schema)
    {
        var parameters = new JsonObject();
        if (schema.ValueKind != JsonValueKind.Object
            || !schema.TryGetProperty("properties", out var properties)
            || properties.ValueKind != JsonValueKind.Object)
        {
            return parameters;
        }

        // Properties whose schema is not an object, for example a bare true, default to a string
        // type with no description.
        foreach (var property in properties.EnumerateObject())
        {
            var type = "string";
            var description = "";
            if (property.Value.ValueKind == JsonValueKind.Object)
            {
                if (property.Value.TryGetProperty("type", out var typeElement))
                {
                    type = typeElement.ValueKind switch
                    {
                        JsonValueKind.Array => typeElement.EnumerateArray()
                            .Where(t => t.ValueKind == JsonValueKind.String && t.GetString() != "null")
                            .Select(t => t.GetString())
                            .FirstOrDefault() ?? "string",
                        JsonValueKind.String => typeElement.GetString() ?? "string",
                        _ => "string"
                    };
                }
                if (property.Value.TryGetProperty("description", out var descElement)
                    && descElement.ValueKind == JsonValueKind.String)
                {
                    description = descElement.GetString() ?? "";
                }
            }

            var entry = new JsonObject
            {
                ["type"] = type,
                ["description"] = description
            };
            if (type == "array")
            {
                entry["items"] = property.Value.ValueKind == JsonValueKind.Object
                                 && property.Value.TryGetProperty("items", out var items)
                    ? JsonNode.Parse(items.GetRawText())
                    : new JsonObject { ["type"] = "string" };
            }

            parameters[property.Name] = entry;
        }
        return parameters;
    }

    public IEnumerable<DatabaseEvent> GetEvents() => events.Values;

    public void RemoveEvent(string eventName)
    {
        // Events are keyed by Name, and this map is not synchronised. Edits made while triggers
        // run on other threads are unsafe to interleave.
        events.Remove(eventName);
    }

    public void AddEvent(DatabaseEvent dbEvent)
    {
        events[dbEvent.Name] = dbEvent;
    }

    public void Store(string targetName, string payload, Dictionary<string, ModelField>? fields = null)
    {
        // This is fire-and-forget; failures are only recorded and logged inside StoreAsync.
        Task.Run(() => StoreAsync(targetName, payload, fields));
    }

    public async Task StoreAsync(string targetName, string payload, Dictionary<string, ModelField>? fields = null)
    {
        try
        {
            // The whole payload goes to the target tool as a single data argument, with no JSON
            // splitting. Because ExecuteToolAsync returns errors as an envelope, the catch below
            // sees few failures.
            await ExecuteToolAsync(targetName, new Dictionary<string, object> { ["data"] = payload });
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            await LogEventAsync(Level.Error, Outcome.Fail, nameof(McpClientRoute), nameof(StoreAsync), $"Error: {ex.Message}");
        }
    }

    public Dictionary<string, ToolCapability> GetToolCapabilities()
    {
        // The dictionary is a copy, but its ToolCapability values are the live instances updated
        // in place.
        return new Dictionary<string, ToolCapability>(toolCapabilities);
    }

    internal static string GenerateUsageExample(string routeName, string toolName, IReadOnlyDictionary<string, object> parameters)
    {
        var paramList = string.Join(", ", parameters.Keys.Select(name => $"{name} = {{{name}}}"));
        return $"CALL MCP \"{routeName}.{toolName}\"\n    WITH ({paramList})\n    RETURN AS {{result}}";
    }

    /// <summary>Builds the route config from its <c>MCP_CONFIG</c> block.</summary>
    public static McpConfig GetMcpConfig(RouteProvider route)
    {
        var mcpConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MCP_CONFIG", StringComparison.OrdinalIgnoreCase))
                         ?? throw new ArgumentException("Missing MCP_CONFIG block");

        var config = new McpConfig
        {
            ServerCommand = RouteHandler.GetResolvedSetting(mcpConfig.Settings, "SERVER_COMMAND", ""),
            ClientName = RouteHandler.GetResolvedSetting(mcpConfig.Settings, "CLIENT_NAME", "CalrorelBroker"),
            ServerUrl = RouteHandler.GetResolvedSetting(mcpConfig.Settings, "SERVER_URL", "")
        };

        var argsStr = RouteHandler.GetResolvedSetting(mcpConfig.Settings, "SERVER_ARGUMENTS", "");
        if (!string.IsNullOrEmpty(argsStr))
        {
            // Arguments are split on commas, so a single argument cannot itself contain a comma.
            config.ServerArguments = argsStr.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(arg => arg.Trim())
                .ToList();
        }

        // Block settings define HTTP headers via SERVER_HEADER:<Name> and a
        // spawned stdio server's env vars via SERVER_ENV:<Name>.
        foreach (var (key, _) in mcpConfig.Settings)
        {
            // Prefixes match case-sensitively, so a lowercase server_env: key is ignored.
            if (TryEntryName(key, "SERVER_ENV:", out var env))
                config.EnvironmentVariables[env] = RouteHandler.GetResolvedSetting(mcpConfig.Settings, key, "");
            else if (TryEntryName(key, "SERVER_HEADER:", out var header))
                config.Headers[header] = RouteHandler.GetResolvedSetting(mcpConfig.Settings, key, "");
        }

        // Headers without a URL are rejected rather than silently dropped, since a stdio server
        // would never receive them.
        if (config.Headers.Count > 0 && string.IsNullOrEmpty(config.ServerUrl))
            throw new ArgumentException("SERVER_HEADER applies to an HTTP MCP server only; set SERVER_URL or use SERVER_ENV for a stdio server.");

        return config;
    }

    /// <summary>
    /// Matches a settings key that STARTS WITH a "PREFIX:" keyword and yields
    /// the entry name after it.
    /// </summary>
    private static bool TryEntryName(string key, string prefix, out string name)
    {
        // A bare prefix with nothing after it yields an empty name and is rejected.
        name = key.StartsWith(prefix, StringComparison.Ordinal)
            ? key[prefix.Length..]
            : string.Empty;
        return name.Length > 0;
    }

}
