/*
 * Hosts an MCP server inside an ASP.NET Core web application that StartAsync builds and starts and
 * StopAsync shuts down and disposes. StartAsync hands the configuration and the shared metrics
 * dictionary to McpServerTools, then StartHttpServerAsync sets up the SDK with stateful HTTP
 * transport and a per-identity session governor. It adds bearer-auth and session-limit middleware,
 * maps the MCP endpoint, and serves /health and /info. RegisterMcpTools adds cache-hint message
 * filters and four groups of tools, resources and prompts, routes tools/list and tools/call
 * through McpAgentTools.Shared, and adds request filters that hide deprecated aliases and filter
 * by client surface mode. It stores a sorted snapshot of tool names, which the count and name
 * queries read.
 */
using TalroTix.Station;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace TalroTix.MCP
{
    /// <summary>
    /// MCP (Model Context Protocol) server implementation for TalroTix
    /// Exposes MCP toolsets via HTTP transport for AI model context protocol access
    /// using the official ModelContextProtocol SDK for spec-compliant transport.
    /// </summary>
    public class McpServerHost
    {
        /// <summary>
        /// Read at start to build the server and later by the /health and /info lambdas, so it must
        /// stay valid for the host's lifetime.
        /// </summary>
        private readonly McpConfiguration _config;
        /// <summary>
        /// Makes repeated StartAsync or StopAsync calls return early; it is set before any await in
        /// StartAsync and cleared first in StopAsync.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Created on each start; its token starts the web app and the background shutdown-wait
        /// task, and StopAsync cancels it first.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private WebApplication? _httpWebApp;
        private Task? _mcpServerTask;
        /// <summary>
        /// Kept so StopAsync can dispose it, which detaches its token-store subscription; null when
        /// stopped.
        /// </summary>
        private McpSessionGovernor? _sessionGovernor;

        /// <summary>
        /// Idle-session eviction window. Tightened from the SDK default (2 h) to release abandoned sessions.
        /// An active session resets its clock on every request.
        /// </summary>
        internal static readonly TimeSpan SessionIdleTimeout = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Maximum number of idle sessions kept by the transport; above this the oldest idle sessions are evicted.
        /// </summary>
        internal const int MaxIdleSessions = 1000;

        /// <summary>
        /// Configures the embedded MCP HTTP transport: sessionful mode, idle timeout,
        /// idle-session cap and legacy SSE disabled.
        /// </summary>
        internal static void ConfigureHttpTransport(HttpServerTransportOptions options)
        {
            // The session mode, idle timeout and idle-session cap are set together, so changing
            // either constant above changes the transport directly.
            options.SessionMode = HttpServerSessionMode.Stateful;
            options.IdleTimeout = SessionIdleTimeout;
            options.MaxIdleSessionCount = MaxIdleSessions;
            // With legacy SSE disabled, clients must use the current HTTP transport rather than
            // the older SSE endpoints.
            options.EnableLegacySse = false;
        }

        /// <summary>
        /// Same transport wiring plus the per-identity session governor.
        /// </summary>
        internal static void ConfigureHttpTransport(HttpServerTransportOptions options, McpSessionGovernor governor)
        {
            // The base settings are applied first so the governor hook is added on top of the same
            // options. Each session then runs inside the governor, keyed by the NameIdentifier
            // claim. That key is null when the claim is absent. The governor itself invokes
            // server.RunAsync.
            ConfigureHttpTransport(options);
            options.RunSessionHandler = (context, server, cancellationToken) => governor.RunSessionAsync(
                context.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value,
                server.SessionId,
                server.RunAsync,
                cancellationToken);
        }

        /// <summary>
        /// Server capabilities advertised to clients.
        /// </summary>
        internal static void ConfigureServerCapabilities(McpServerOptions options)
        {
            // The ??= assignments create the capabilities and extension map only when they are
            // missing, so any entries already there are kept when the UI entry is added.
            options.Capabilities ??= new();
            options.Capabilities.Extensions ??= new Dictionary<string, object>();

            // MCP Apps extension capability: advertised with an empty settings object.
            options.Capabilities.Extensions["io.modelcontextprotocol/ui"] = new JsonObject();
        }

        /// <summary>
        /// Passed to McpServerTools as its route name during StartAsync.
        /// </summary>
        public string Name => "MCP";

        public string HttpEndpointUrl => $"http://{_config.BindIP}:{_config.Port}{_config.Endpoint}";
        /// <summary>
        /// Stays empty until RegisterMcpTools runs during the first start; the /health, /info and
        /// count queries read whatever it holds.
        /// </summary>
        private string[] _registeredToolNames = Array.Empty<string>();

        // Track tool invocation metrics for diagnostics
        private readonly ConcurrentDictionary<string, ToolInvocationMetrics> _toolMetrics = new();

        /// <summary>
        /// Only stores the configuration and throws ArgumentNullException when it is null; nothing
        /// listens until StartAsync.
        /// </summary>
        public McpServerHost(McpConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// ServerInfo.Version for the MCP initialize handshake — the configured ServerVersion
        /// override when set, otherwise the broker version.
        /// </summary>
        private string ResolvedServerVersion =>
            _config.ServerVersion ?? TalroTix.Station.StationRuntime.Version ?? "1.0.0";

        public async Task StartAsync()
        {
            // A second call while running has no effect, even if the configuration has changed
            // since.
            if (_isRunning)
                return;

            // An all-interfaces bind only produces a warning; startup continues.
            if (IsAllInterfacesBind(_config.BindIP))
            {
                await Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Success,
                    nameof(McpServerHost),
                    nameof(StartAsync),
                    $"MCP server binds BindIP '{_config.BindIP}' (all interfaces). Prefer 127.0.0.1 unless remote clients must connect.");
            }

            // The flag is set before the first await that starts the server, so an overlapping
            // call sees it and returns early.
            _isRunning = true;

            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // These statics are shared by every McpServerHost, so they hold the values of
                // whichever instance started last.
                McpServerTools.Config = _config;
                McpServerTools.RouteName = Name;
                McpServerTools.ToolMetrics = _toolMetrics;

                // Start everything via HTTP transport
                await StartHttpServerAsync();
                // Publishing happens only after the HTTP server has started successfully.
                McpServerInfoPublisher.Publish(this, _config);
                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    nameof(McpServerHost),
                    nameof(StartAsync),
                    $"MCP server started with {GetAvailableToolCount()} tools via HTTP transport on {HttpEndpointUrl}");
            }
            catch (Exception ex)
            {
                // Clearing the flag lets a later StartAsync try again; the exception is then
                // rethrown to the caller.
                _isRunning = false;
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    nameof(McpServerHost),
                    nameof(StartAsync),
                    $"Failed to start MCP server: {ex.Message}");
                throw;
            }
        }

        private async Task StartHttpServerAsync()
        {
            // The listen address is passed as a --urls argument so Kestrel binds BindIP:Port; the
            // MCP path itself is mapped later by MapMcp.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = new[] { $"--urls=http://{_config.BindIP}:{_config.Port}" }
            });

            // The default logging providers are replaced with console output at Warning and above.
            builder.Logging.ClearProviders();
            builder.Logging.AddConsole();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);

            // Per-identity bound-session cap
            McpSessionGovernor governor = _sessionGovernor = McpSessionGovernor.FromConfig(_config);
            // The subscription made here is released when StopAsync disposes the governor.
            governor.SubscribeToTokenStore();

            // ServerInfo and the capabilities here are what clients receive in the initialize
            // handshake.
            var mcpBuilder = builder.Services.AddMcpServer(options =>
            {
                options.ServerInfo = new Implementation
                {
                    Name = _config.ServerName,
                    Version = ResolvedServerVersion,
                };
                ConfigureServerCapabilities(options);
            }).WithHttpTransport(options => ConfigureHttpTransport(options, governor));

            // Tools, handlers and filters must be registered before Build, because the service
            // collection cannot change after it.
            RegisterMcpTools(mcpBuilder);

            // After Build, middleware is added in order: bearer auth, then session limits. Both
            // are added before the MCP endpoint is mapped, so requests to it pass through them.
            _httpWebApp = builder.Build();

            // Bearer authentication middleware
            McpAuthMiddleware.UseMcpBearerAuth(_httpWebApp, _config.Endpoint);

            // Per-request session limit enforcement
            McpSessionLimitsMiddleware.UseMcpSessionLimits(_httpWebApp, _config.Endpoint, governor);

            // Map MCP endpoint
            _httpWebApp.MapMcp(_config.Endpoint);

            // Health and info endpoints
            _httpWebApp.MapGet("/health", () => new
            {
                status = "healthy",
                server = _config.ServerName,
                version = ResolvedServerVersion,
                tools = GetAvailableToolCount()
            });

            // /info reports the sorted tool-name snapshot and the current UTC time in ISO 8601
            // form with milliseconds.
            _httpWebApp.MapGet("/info", () => new
            {
                name = _config.ServerName,
                version = ResolvedServerVersion,
                transport = "http",
                endpoint = _config.Endpoint,
                tools = GetAvailableToolNames(),
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });

            // Start the HTTP server
            await _httpWebApp.StartAsync(_cancellationTokenSource!.Token);

            // Wait for shutdown in the background
            _mcpServerTask = Task.Run(async () =>
            {
                // Errors other than cancellation are logged here and not rethrown, so the task
                // ends normally and StopAsync's await does not fault on them.
                try
                {
                    await _httpWebApp.WaitForShutdownAsync(_cancellationTokenSource!.Token);
                }
                catch (OperationCanceledException)
                {
                    // Expected when cancellation is requested
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        nameof(McpServerHost),
                        "HttpServerTask",
                        $"HTTP MCP server error: {ex.Message}");
                }
            }, _cancellationTokenSource.Token);

            await Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                nameof(McpServerHost),
                nameof(StartHttpServerAsync),
                $"HTTP server listening on {HttpEndpointUrl}");
        }

        /// <summary>
        /// Does nothing unless the host is running. Errors during shutdown are logged as warnings
        /// and not rethrown.
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning)
                return;

            // The flag is cleared before any await, so a failed stop still leaves the host marked
            // as stopped.
            _isRunning = false;

            try
            {
                // Cancel the token first to signal shutdown
                _cancellationTokenSource?.Cancel();

                // The host gets a five-second graceful shutdown window, then is disposed and set
                // to null so a later start builds a new one.
                if (_httpWebApp != null)
                {
                    // Give 5 seconds for graceful shutdown
                    await _httpWebApp.StopAsync(TimeSpan.FromSeconds(5));
                    await _httpWebApp.DisposeAsync();
                    _httpWebApp = null;
                }

                // Unhook from the token store and release the governor
                _sessionGovernor?.Dispose();
                _sessionGovernor = null;

                // Wait for MCP server task to complete
                if (_mcpServerTask != null)
                {
                    try
                    {
                        // Task.Run received the same token, so the task can end as cancelled; that
                        // OperationCanceledException is expected here.
                        await _mcpServerTask;
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected when cancellation occurs
                    }
                    _mcpServerTask = null;
                }

                // Publishes the configuration again, this time with a "stopped" status.
                McpServerInfoPublisher.Publish(this, _config, "stopped");
                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    nameof(McpServerHost),
                    nameof(StopAsync),
                    "MCP server stopped.");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    nameof(McpServerHost),
                    nameof(StopAsync),
                    $"Error stopping MCP server: {ex.Message}");
            }
        }

        /// <summary>
        /// Called once per start, from StartHttpServerAsync before Build.
        /// </summary>
        private void RegisterMcpTools(IMcpServerBuilder mcpBuilder)
        {
            // The incoming filter records each request's method so that the outgoing filter, which
            // sees only the response message, can decide on cache hints.
            mcpBuilder.WithMessageFilters(filters =>
            {
                // Capture the request method for the outgoing filter
                filters.AddIncomingFilter(next => async (context, ct) =>
                {
                    McpCacheHints.CaptureRequestMethodForOutgoingFilter(context);
                    await next(context, ct).ConfigureAwait(false);
                });

                // Apply cache hints to successful outgoing results
                filters.AddOutgoingFilter(next => async (context, ct) =>
                {
                    McpCacheHints.TryApplyOutgoingJsonRpcSuccessResult(context.JsonRpcMessage);
                    await next(context, ct).ConfigureAwait(false);
                });
            });

            // Hand-written tools
            var gate = new McpToolGate(_config);
            // Each of the four tool groups is registered only when it produced at least one tool.
            var handWritten = McpToolGate.CreateHandWrittenTools(gate).ToList();
            if (handWritten.Count > 0)
                mcpBuilder.WithTools(handWritten);

            // Registry tools — dynamic device tools from MqttDevices
            var registryTools = RegistryToolProvider.BuildTools(_config).ToList();
            if (registryTools.Count > 0)
                mcpBuilder.WithTools(registryTools);

            // State-based capability tools — auto-discovered device commands
            var capabilityTools = CapabilityToolProvider.BuildTools(_config).ToList();
            if (capabilityTools.Count > 0)
                mcpBuilder.WithTools(capabilityTools);

            // DynamicAction tools — per-action dynamic tools
            var actionTools = DynamicActionToolProvider.CreateActionTools(_config).ToList();
            if (actionTools.Count > 0)
                mcpBuilder.WithTools(actionTools);

            // tools/list and tools/call both read McpAgentTools.Shared
            mcpBuilder.WithListToolsHandler((_, _) =>
            {
                // The list handler copies McpAgentTools.Shared.List() into a new list on every
                // request, so the result reflects the shared registry at that moment.
                var result = new ListToolsResult();
                var published = McpAgentTools.Shared.List();
                var tools = new List<Tool>(published.Count);
                foreach (var tool in published)
                {
                    tools.Add(tool);
                }
                result.Tools = tools;
                return ValueTask.FromResult(result);
            });
            // A missing tool name becomes an empty string. A null result from CallAsync is
            // reported to the client as an InvalidParams protocol error naming the tool.
            mcpBuilder.WithCallToolHandler(async (context, cancellationToken) =>
                await McpAgentTools.Shared.CallAsync(context.Params?.Name ?? string.Empty, context.Params?.Arguments, cancellationToken).ConfigureAwait(false)
                ?? throw new McpProtocolException($"Unknown tool: '{context.Params?.Name}'", McpErrorCode.InvalidParams));
            mcpBuilder.WithResources<McpBrokerResources>();
            // MCP Apps surface resource
            mcpBuilder.WithResources(McpSurfaceResource.Create());
            mcpBuilder.WithPrompts<McpBrokerPrompts>();

            // Surface filtering: tools/list and resources/list are filtered by client surface mode;
            // get_surface_values is rate limited and runs inside the surface scope; resource read
            // errors are mapped to protocol errors.
            mcpBuilder.WithRequestFilters(filters =>
            {
                // The inner handler runs first. Its result then has deprecated aliases removed, is
                // filtered by the client's surface mode, and gets cache hints.
                filters.AddListToolsFilter(next => async (context, cancellationToken) =>
                {
                    var result = await next(context, cancellationToken).ConfigureAwait(false);
                    result.Tools = result.Tools
                        .Where(t => !McpToolNames.IsDeprecatedAlias(t.Name))
                        .ToList();
                    result.Tools = McpClientSurfaces.FilterTools(result.Tools, McpClientSurfaces.ResolveMode(
                        context.Server.ClientCapabilities, context.Params?.Meta));
                    McpCacheHints.Apply(result);
                    return result;
                });

                filters.AddListResourcesFilter(next => async (context, cancellationToken) =>
                {
                    var result = await next(context, cancellationToken).ConfigureAwait(false);
                    bool showSurface = McpClientSurfaces.ResolveMode(
                        context.Server.ClientCapabilities, context.Params?.Meta) == McpSurfaceMode.McpApps;
                    result.Resources = result.Resources
                        .Where(r => r.Uri != "ui://calrorel/surface.html"
                                 && (showSurface || r.Uri != McpClientSurfaces.SurfaceResourceUri))
                        .ToList();
                    McpCacheHints.Apply(result);
                    return result;
                });

                filters.AddListPromptsFilter(next => async (context, cancellationToken) =>
                {
                    var result = await next(context, cancellationToken).ConfigureAwait(false);
                    McpCacheHints.Apply(result);
                    return result;
                });

                // Surface availability is checked before the rate limit, and an unavailable tool
                // gets a refusal result, not an exception.
                filters.AddCallToolFilter(next => async (context, cancellationToken) =>
                {
                    string? toolName = context.Params?.Name;
                    McpSurfaceMode mode = McpClientSurfaces.ResolveMode(
                        context.Server.ClientCapabilities, context.Params?.Meta);

                    if (!McpClientSurfaces.IsAvailable(toolName, mode))
                        return McpClientSurfaces.Refusal(toolName);

                    // The tool name is compared case-insensitively, so any casing of
                    // get_surface_values is rate limited.
                    if (string.Equals(toolName, "get_surface_values", StringComparison.OrdinalIgnoreCase))
                    {
                        // Rate limit keyed per session and bound token
                        var limiter = McpSurfaceValuesRateLimiter.Shared;
                        // The token id is null when there is no current caller context; the
                        // limiter then keys on the session id together with that null.
                        if (!limiter.TryAcquire(context.Server.SessionId, McpCallerContext.Current?.TokenId, out var retryIn))
                            return limiter.Refusal(retryIn);
                    }

                    // The surface scope stays active until the inner handler finishes, and it is
                    // disposed even if that handler throws.
                    using (McpSurfaceContext.Use(mode))
                        return await next(context, cancellationToken).ConfigureAwait(false);
                });

                filters.AddReadResourceFilter(next => async (context, cancellationToken) =>
                {
                    try
                    {
                        return await next(context, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        var mapped = McpProtocolErrors.MapReadResourceException(ex, context.Params?.Uri);
                        // When the mapper returns the same exception, a bare throw keeps its
                        // original stack trace; otherwise the mapped exception is thrown.
                        if (ReferenceEquals(mapped, ex))
                            throw;
                        throw mapped;
                    }
                });
            });
            // The snapshot combines the four registered groups, not McpAgentTools.Shared. It drops
            // aliases, removes duplicates ignoring case (keeping the first), and sorts; for
            // example "Foo", "foo", "Bar" becomes ["Bar", "Foo"].
            _registeredToolNames = handWritten.Select(t => t.ProtocolTool.Name)
                .Concat(registryTools.Select(t => t.ProtocolTool.Name))
                .Concat(capabilityTools.Select(t => t.ProtocolTool.Name))
                .Concat(actionTools.Select(t => t.ProtocolTool.Name))
                .Where(n => !McpToolNames.IsDeprecatedAlias(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public int GetAvailableToolCount()
        {
            return _registeredToolNames.Length;
        }

        /// <summary>
        /// Returns the stored array itself rather than a copy.
        /// </summary>
        public IEnumerable<string> GetAvailableToolNames()
        {
            return _registeredToolNames;
        }

        public Dictionary<string, ToolInvocationMetrics> GetToolMetrics()
        {
            // Copies the dictionary so callers cannot add or remove entries in the live one; the
            // metric objects inside are the same instances.
            return new Dictionary<string, ToolInvocationMetrics>(_toolMetrics);
        }

        private static bool IsAllInterfacesBind(string bindIp) =>
            bindIp.Equals("0.0.0.0", StringComparison.OrdinalIgnoreCase)
            || bindIp.Equals("*", StringComparison.OrdinalIgnoreCase)
            || bindIp.Equals("::", StringComparison.OrdinalIgnoreCase)
            || bindIp.Equals("[::]", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Per-tool invocation telemetry.
    /// </summary>
    public class ToolInvocationMetrics
    {
        public string ToolName { get; set; } = "";
        public int InvocationCount { get; set; }
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        /// <summary>
        /// DateTime.MinValue is the initial value when LastInvoked has not been set.
        /// </summary>
        public DateTime LastInvoked { get; set; } = DateTime.MinValue;
        public double AverageLatencyMs { get; set; }
        public string LastError { get; set; } = "";
    }
}
