/*
 * Runs an MCP server over HTTP inside its own ASP.NET Core app and announces its state on broker
 * topics. StartAsync hands shared config and the metrics dictionary to McpServerTools, builds and
 * starts the web app, then publishes a running status. StopAsync cancels, stops and disposes the
 * app, waits for the background shutdown task, then publishes a stopped status. RegisterMcpTools
 * adds cache-hint and error-mapping filters, registers tools from four sources, and keeps a
 * sorted, de-duplicated name list that the counts, the /info and /health endpoints and the
 * published payloads read. McpServerInfoPublisher builds the anonymous JSON payloads for those
 * topics and for an ops summary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TalroTix.Station;

namespace TalroTix.MCP
{
    /// <summary>
    /// MCP (Model Context Protocol) server host for Calrorel broker.
    /// Exposes MQTT broker functionality as MCP tools for AI agent integration.
    /// Uses HTTP transport via ModelContextProtocol.AspNetCore.
    /// </summary>
    public class McpServerHost
    {
        /// <summary>
        /// Never null: the constructor rejects null, so other members use it without checks.
        /// </summary>
        private readonly McpConfiguration _config;
        /// <summary>
        /// Plain flag guarding repeat StartAsync and StopAsync calls.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// A new source is created on each start; StopAsync cancels it to end the background wait
        /// task.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private WebApplication? _httpWebApp;
        private Task? _mcpServerTask;
        public string Name => "MCP";
        public string HttpEndpointUrl => $"http://{_config.BindIP}:{_config.Port}{_config.Endpoint}";

        /// <summary>
        /// Filled only by RegisterMcpTools during startup, so tool counts and names are zero and
        /// empty before the first start.
        /// </summary>
        private string[] _registeredToolNames = Array.Empty<string>();

        // Metrics for tool invocations
        private readonly ConcurrentDictionary<string, ToolInvocationMetrics> _toolMetrics = new();

        public McpServerHost(McpConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Falls back from the configured version to the runtime version, then to "1.0.0";
        /// BuildInfoPayload repeats this chain, so a change in one needs the other.
        /// </summary>
        private string ResolvedServerVersion => _config.ServerVersion ?? StationRuntime.Version ?? "1.0.0";

        public async Task StartAsync()
        {
            // A second start while running returns without building another app.
            if (_isRunning) return;

            // Only logs a warning; startup continues on a wildcard bind.
            if (IsAllInterfacesBind(_config.BindIP))
            {
                await Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Success,
                    "McpServerHost", "StartAsync",
                    $"MCP server binds BindIP '{_config.BindIP}' (all interfaces). Prefer 127.0.0.1 unless remote clients must connect.");
            }

            // Set before the try so the catch can reset it, letting a later StartAsync retry after
            // a failure.
            _isRunning = true;
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {

                // Configure tool gate static members
                McpServerTools.Config = _config;
                // These are static, so every host in the process shares them and the most recently
                // started host's values win.
                McpServerTools.RouteName = Name;
                McpServerTools.ToolMetrics = _toolMetrics;

                await StartHttpServerAsync();
                // Runs after StartHttpServerAsync because the published tool list comes from names
                // recorded during registration.
                McpServerInfoPublisher.Publish(this, _config);

                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "McpServerHost", "StartAsync",
                    $"MCP server started with {GetAvailableToolCount()} tools via HTTP transport on {HttpEndpointUrl}");
            }
            catch (Exception ex)
            {
                _isRunning = false;
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "McpServerHost", "StartAsync",
                    $"Failed to start MCP server: {ex.Message}");
                // Rethrows the original exception after logging, so callers still see the failure.
                throw;
            }
        }

        private async Task StartHttpServerAsync()
        {
            // Build ASP.NET Core host for MCP HTTP transport
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                // Bind to configured interface and port
                Args = [$"--urls=http://{_config.BindIP}:{_config.Port}"]
            });

            // Configure logging
            builder.Logging.ClearProviders();
            // The web stack's own logs go only to the console, separate from the app's Logger.
            builder.Logging.AddConsole();
            // Only warnings and above from ASP.NET Core and the SDK reach the console.
            builder.Logging.SetMinimumLevel(LogLevel.Warning);

            // Configure MCP server with HTTP transport
            var mcpBuilder = builder.Services.AddMcpServer(options =>
            {
                // These name and version values are what MCP clients receive when they initialize.
                options.ServerInfo = new Implementation
                {
                    Name = _config.ServerName,
                    Version = ResolvedServerVersion
                };
            }).WithHttpTransport(options =>
            {
                // Stateless mode keeps no session between HTTP requests, and with legacy SSE off
                // only the Streamable HTTP endpoint is served.
                options.SessionMode = HttpServerSessionMode.Stateless;
                options.EnableLegacySse = false;
            });

            // Register tools — gated handler (per-tool enabled flags), then app-level providers.
            RegisterMcpTools(mcpBuilder);

            // Build and configure the app
            _httpWebApp = builder.Build();

            // Token gate must run before any /mcp handler.
            McpAuthMiddleware.UseMcpBearerAuth(_httpWebApp, _config.Endpoint);
            // The same configured path guarded by the bearer middleware above and shown in
            // HttpEndpointUrl.
            _httpWebApp.MapMcp(_config.Endpoint);

            // Add health check endpoint
            _httpWebApp.MapGet("/health", () => new
            {
                status = "healthy",
                server = _config.ServerName,
                version = ResolvedServerVersion,
                toolCount = GetAvailableToolCount()
            });

            // Add info endpoint for broker to discover MCP capabilities
            _httpWebApp.MapGet("/info", () => new
            {
                serverName = _config.ServerName,
                version = ResolvedServerVersion,
                transport = "http",
                endpoint = _config.Endpoint,
                tools = GetAvailableToolNames(),
                startedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });

            // Start the web application
            await _httpWebApp.StartAsync(_cancellationTokenSource!.Token);

            // Keep task alive for cancellation tracking
            _mcpServerTask = Task.Run(async () =>
            {
                try
                {
                    // Returns when the app shuts down or the token is cancelled; StopAsync cancels
                    // first, so the OperationCanceledException below is the normal path.
                    await _httpWebApp.WaitForShutdownAsync(_cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    // Normal shutdown
                }
                catch (Exception ex)
                {
                    // Errors here are logged only; the task ends normally, so StopAsync does not
                    // see them.
                    await Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "McpServerHost", "HttpServerTask",
                        $"HTTP MCP server error: {ex.Message}");
                }
            }, _cancellationTokenSource.Token);

            await Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "McpServerHost", "StartHttpServerAsync",
                $"HTTP server listening on {HttpEndpointUrl}");
        }

        public async Task StopAsync()
        {
            // The flag is cleared before shutdown begins, so a repeat call returns early even if
            // shutdown later fails.
            if (!_isRunning) return;
            _isRunning = false;

            try
            {
                // Cancelled first so the background wait ends while the app is being stopped.
                _cancellationTokenSource?.Cancel();

                if (_httpWebApp != null)
                {
                    // Graceful shutdown is limited to five seconds. The app is then disposed and
                    // set to null, so a later start builds a new one.
                    await _httpWebApp.StopAsync(TimeSpan.FromSeconds(5));
                    await _httpWebApp.DisposeAsync();
                    _httpWebApp = null;
                }

                if (_mcpServerTask != null)
                {
                    try
                    {
                        // The task handles its own errors, so only a cancellation, such as the
                        // token being cancelled before the task began, reaches the catch.
                        await _mcpServerTask;
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected on shutdown
                    }
                    _mcpServerTask = null;
                }

                // The tool list is not cleared on stop, so the stopped payload still names the
                // tools from the last registration.
                McpServerInfoPublisher.Publish(this, _config, McpServerInfoPublisher.StoppedStatus);

                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "McpServerHost", "StopAsync",
                    "MCP server stopped.");
            }
            catch (Exception ex)
            {
                // Failures are logged, not thrown; since the running flag is already false, the
                // host still counts as stopped.
                await Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "McpServerHost", "StopAsync",
                    $"Error stopping MCP server: {ex.Message}");
            }
        }

        private void RegisterMcpTools(IMcpServerBuilder mcpBuilder)
        {
            // Outer middleware: capture request methods and apply cache hints to outgoing JSON-RPC results.
            mcpBuilder.WithMessageFilters(filters =>
            {
                // Records the request method so the outgoing filter, which sees only the response
                // message, can tell which request it answers.
                filters.AddIncomingFilter(next => async (context, cancellationToken) =>
                {
                    McpCacheHints.CaptureRequestMethodForOutgoingFilter(context);
                    await next(context, cancellationToken).ConfigureAwait(false);
                });

                filters.AddOutgoingFilter(next => async (context, cancellationToken) =>
                {
                    // The hint is applied before the message is passed on, so the sent message
                    // carries it.
                    McpCacheHints.TryApplyOutgoingJsonRpcSuccessResult(context.JsonRpcMessage);
                    await next(context, cancellationToken).ConfigureAwait(false);
                });
            });

            // Inner middleware: wrap built-in Tools/Resources/Prompts handlers with _meta cache hints.
            // Must be called before WithTools/WithResources/WithPrompts so built-in handlers
            // receive inner request filters.
            mcpBuilder.WithRequestFilters(filters =>
            {
                filters.AddListToolsFilter(next => async (context, cancellationToken) =>
                {
                    // Hints are added to the finished list result after the inner handler has run.
                    var result = await next(context, cancellationToken).ConfigureAwait(false);
                    McpCacheHints.Apply(result);
                    return result;
                });

                filters.AddListResourcesFilter(next => async (context, cancellationToken) =>
                {
                    var result = await next(context, cancellationToken).ConfigureAwait(false);
                    McpCacheHints.Apply(result);
                    return result;
                });

                filters.AddListPromptsFilter(next => async (context, cancellationToken) =>
                {
                    var result = await next(context, cancellationToken).ConfigureAwait(false);
                    McpCacheHints.Apply(result);
                    return result;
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
                        // The mapper returns its input unchanged for anything it does not convert;
                        // the bare throw then keeps the original stack trace.
                        if (ReferenceEquals(mapped, ex))
                        {
                            throw;
                        }

                        throw mapped;
                    }
                });
            });

            // 1. Hand-written statics, routed through McpToolGate so the per-tool
            //    enabled flags actually gate them.
            var toolGate = new McpToolGate(_config);
            // Materialized once, so the same list is both registered and counted in the name list.
            var handWrittenTools = McpToolGate.CreateHandWrittenTools(toolGate).ToList();
            // Empty provider results are skipped rather than registered.
            if (handWrittenTools.Count > 0)
            {
                mcpBuilder.WithTools(handWrittenTools);
            }

            // 2. Runtime providers (registry + capabilities + dynamic actions).
            var registryTools = RegistryToolProvider.BuildTools(_config).ToList();
            if (registryTools.Count > 0)
            {
                mcpBuilder.WithTools(registryTools);
            }

            var capabilityTools = CapabilityToolProvider.BuildTools(_config).ToList();
            if (capabilityTools.Count > 0)
            {
                mcpBuilder.WithTools(capabilityTools);
            }

            var actionTools = DynamicActionToolProvider.CreateActionTools(_config).ToList();
            if (actionTools.Count > 0)
            {
                mcpBuilder.WithTools(actionTools);
            }

            // App-level resources.
            mcpBuilder.WithResources<McpBrokerResources>();

            // Pre-built workflow prompts.
            mcpBuilder.WithPrompts<McpBrokerPrompts>();

            // Stable order for ToolCount / ToolNameList (this runs on StartAsync).
            _registeredToolNames = handWrittenTools
                .Concat(registryTools)
                .Concat(capabilityTools)
                .Concat(actionTools)
                .Select(t => t.ProtocolTool.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Counts names after case-insensitive de-duplication, so "Echo" from one provider and
        /// "echo" from another count once.
        /// </summary>
        public int GetAvailableToolCount() => _registeredToolNames.Length;

        /// <summary>
        /// Returns the internal array itself, sorted ordinally and ignoring case.
        /// </summary>
        public IEnumerable<string> GetAvailableToolNames() => _registeredToolNames;

        public Dictionary<string, ToolInvocationMetrics> GetToolMetrics()
        {
            // A new dictionary, so callers cannot add or remove entries in the live one; the
            // metric objects inside are the same instances.
            return new Dictionary<string, ToolInvocationMetrics>(_toolMetrics);
        }

        private static bool IsAllInterfacesBind(string bindIp)
        {
            // True only for the IPv4 and IPv6 wildcards and "*"; a specific address or hostname
            // returns false.
            return bindIp.Equals("0.0.0.0", StringComparison.OrdinalIgnoreCase)
                || bindIp.Equals("*", StringComparison.OrdinalIgnoreCase)
                || bindIp.Equals("::", StringComparison.OrdinalIgnoreCase)
                || bindIp.Equals("[::]", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Metrics for tracking tool invocations.
    /// </summary>
    public class ToolInvocationMetrics
    {
        public string ToolName { get; set; } = "";
        public int InvocationCount { get; set; }
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        /// <summary>
        /// MinValue means no invocation has been recorded.
        /// </summary>
        public DateTime LastInvoked { get; set; } = DateTime.MinValue;
        public double AverageLatencyMs { get; set; }
        public string LastError { get; set; } = "";
    }

    /// <summary>
    /// Publishes <c>$SYS/Calrorel/MCP/Info</c> and <c>/Tools</c> for broker-local discovery.
    /// </summary>
    /// <remarks>
    /// Topics start with <c>$SYS</c>, so subscribers must opt in with exact topics.
    /// Payloads are intentionally non-secret; callers still provide bearer tokens for MCP HTTP.
    /// </remarks>
    public static class McpServerInfoPublisher
    {
        /// <summary>
        /// Written into the Info payload's status field.
        /// </summary>
        public const string RunningStatus = "running";
        public const string StoppedStatus = "stopped";

        public static void Publish(McpServerHost host, McpConfiguration config)
            => Publish(host, config, RunningStatus);

        public static void Publish(McpServerHost host, McpConfiguration config, string status)
        {
            // Only config is required; a null host yields an empty tool list and a count of zero.
            ArgumentNullException.ThrowIfNull(config);

            var toolNames = host?.GetAvailableToolNames()?.ToList() ?? new List<string>();
            // Only the number of active tokens is published, not the tokens themselves.
            int activeTokens = McpTokenStore.ActiveCount();

            // Sent with QoS AtMostOnce, so no delivery acknowledgement is requested.
            StationRuntime.SendPublishOfTopic(
                "$SYS/Calrorel/MCP/Info",
                Newtonsoft.Json.JsonConvert.SerializeObject(BuildInfoPayload(host, config, activeTokens, toolNames.Count, status), Newtonsoft.Json.Formatting.Indented),
                nameof(McpServerHost),
                (int)MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce,
                true);

            StationRuntime.SendPublishOfTopic(
                "$SYS/Calrorel/MCP/Tools",
                Newtonsoft.Json.JsonConvert.SerializeObject(BuildToolsPayload(toolNames), Newtonsoft.Json.Formatting.Indented),
                nameof(McpServerHost),
                (int)MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce,
                true);
        }

        /// <summary>Builds the <c>/Tools</c> JSON shape.</summary>
        public static object BuildToolsPayload(IEnumerable<string> toolNames)
        {
            // A null input gives an empty list; each name becomes an object with one name
            // property.
            return (toolNames ?? System.Array.Empty<string>())
                .Select(name => new { name })
                .ToList();
        }

        /// <summary>
        /// toolCount is taken from the argument while toolNameList is re-read from host; Publish
        /// derives both from the same names.
        /// </summary>
        public static object BuildInfoPayload(
            McpServerHost? host,
            McpConfiguration config,
            int activeTokens,
            int toolCount,
            string status = RunningStatus)
        {
            // Same URL shape as HttpEndpointUrl, rebuilt from config because host may be null.
            var url = $"http://{config.BindIP}:{config.Port}{config.Endpoint}";
            var version = config.ServerVersion ?? StationRuntime.Version ?? "1.0.0";

            return new
            {
                serverName = config.ServerName,
                version = version,
                transport = "http",
                route = url,
                port = config.Port,
                bindIP = config.BindIP,
                toolCount = toolCount,
                toolNameList = host?.GetAvailableToolNames()?.ToList() ?? new List<string>(),
                activeTokens = activeTokens,
                authScheme = "bearer",
                status = status,
                how_to_connect = $"Connect via Streamable HTTP at {url} with an Authorization: Bearer header.",
                generatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };
        }

        /// <summary>Compact ops-console summary.</summary>
        public static object BuildOpsSummary(McpConfiguration config, int activeTokens, int toolCount)
        {
            // A null or disabled config yields only enabled = false, with no endpoint details.
            if (config == null || !config.Enabled)
            {
                return new { enabled = false };
            }

            return new
            {
                enabled = true,
                endpoint = $"http://{config.BindIP}:{config.Port}{config.Endpoint}",
                bindIP = config.BindIP,
                port = config.Port,
                toolCount = toolCount,
                activeTokens = activeTokens,
                authScheme = "bearer"
            };
        }
    }
}
