/*
 * Hosts an MQTT broker on ASP.NET Core: an optional validation command exits early, then station
 * runtime, logging, scheduled jobs, licensing and the active project are set up before any broker
 * configuration is read. Settings for the ops surface, cluster and MCP endpoint are resolved with
 * environment overrides, trust material and the server certificate are loaded, and every required
 * port is checked before Kestrel gets its listeners. Plain MQTT and WebSocket listeners always
 * bind, and the TLS pair binds only when a server certificate loaded. Lifetime callbacks then
 * start and stop the deferred commands, shutdown marker, license, agent memory, cluster and MCP
 * parts around app.Run. Each fatal path logs and ends the process with exit code -1.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using TalroTix.Schedulers;
using Coravel;
using TalroTix.Certificates;
using TalroTix.MQTT;
using TalroTix.Licensing;
using TalroTix.Station;
using TalroTix.Clustering;
using TalroTix.MCP;
using TalroTix.Agents.Runtime;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using MQTTnet.AspNetCore;
using MQTTnet.Server;
using Serilog;
using static TalroTix.MQTT.Config;

namespace TalroTix
{
    public class Program
    {
        /// <summary>
        /// Setup is strictly ordered: anything that adds services or Kestrel options must happen
        /// before builder.Build, and lifetime callbacks must be registered before app.Run starts
        /// the host.
        /// </summary>
        static void Main(string[] args)
        {
            // LOT validation runs before the web host is built and exits with the
            // validator's result code.
            if (args.Length > 0 && string.Equals(args[0], "lot-validate", StringComparison.OrdinalIgnoreCase)
                || (args.Length > 0 && string.Equals(args[0], "--lot-validate", StringComparison.OrdinalIgnoreCase)))
            {
                // The first argument is dropped and the rest go to the validator, so
                // "--lot-validate a b" calls Run with ["a", "b"]; the process ends with its result
                // before any host, logging or licensing setup runs.
                Environment.Exit(LOT.Validation.LotValidateCli.Run(args.Skip(1).ToArray()));
            }

            // The builder exists from here on so that the steps below can keep adding services and
            // Kestrel options until Build is called.
            var builder = WebApplication.CreateBuilder(args);

            // Stamp the informational version before CLI handling.
            StationRuntime.Version = Station.Version.GetInformationalVersion();

            // Runs ahead of LoggingSetup.Initialize and every MQTTConfig read below, so whatever
            // it establishes (including StationRuntime.CFBasePath used a few lines down) is in
            // place for them.
            StationRuntime.ProcessCommand(args, true); //Start the System
            LoggingSetup.Initialize();
            // UseSerilog with no logger argument hands the host the static Log.Logger, which is
            // why LoggingSetup.Initialize must run on the line before.
            builder.Host.UseSerilog();
            // Coravel resolves each scheduled invocable from the container every time it fires, so
            // each job type scheduled near the end of Main needs a registration here.
            builder.Services.AddScheduler();
            builder.Services.AddTransient<EverySecondChange>();
            builder.Services.AddTransient<StoreBrokerStats>();
            builder.Services.AddTransient<StoreBrokerStatsFile>();
            builder.Services.AddTransient<SampleBrokerTraffic>();
            builder.Services.AddTransient<StoreProcessCode>();
            builder.Services.AddTransient<SendSystemInfo>();
            builder.Services.AddTransient<GarbageCollectorCleanup>();
            builder.Services.AddTransient<CheckHealthOfComms>();
            builder.Services.AddTransient<CheckHealthOfComms>();
            
            MQTTServiceStartup.ConfigureServices(builder.Services, builder.Configuration, StationRuntime.CFBasePath);

            // Initialize licensing
            LicenseManager.Initialize();

            // Both run after licensing is initialized and before any MQTTConfig value is read
            // below.
            StationRuntime.Prepare();
            StationRuntime.LoadStartupOrRestoreActiveProject();
            
            // Catches anything that escapes setup or the run itself, logs it as fatal, flushes and
            // exits with -1.
            try
            {
                //get the ports
                var mqttPort = MQTTConfig.Port;
                // These locals feed only the port checks; the Kestrel listeners below read the
                // same MQTTConfig properties directly.
                var mqttWebSocketPort = MQTTConfig.WebsocketPort;
                var mqttTlsPort = MQTTConfig.TlsPort;
                var mqttWebSocketTlsPort = MQTTConfig.WebsocketPortTls;
                
                var trustedDirectory = BrokerCertificateStore.EffectiveStoragePath;
                var untrustedDirectory = MQTTConfig.ClientCertificateRevocationListPath;
                var rootCAPath = MQTTConfig.RootCACertificatePath;

                //Load the certificates
                CertificateValidator.LoadTrustedCertificates(trustedDirectory);
                // The client certificate revocation list path is loaded as the untrusted set, next
                // to the trusted store and the root CA; client certificates are later judged
                // against these during TLS handshakes.
                CertificateValidator.LoadUntrustedCertificates(untrustedDirectory);
                CertificateValidator.LoadRootCACertificate(rootCAPath);

                var opsEnabled = MQTTConfig.OpsEnabled;

                var environmentOpsEnabled = Environment.GetEnvironmentVariable("CALROREL_OPS_ENABLED");

                // A blank or unset variable keeps the configured value; any other value replaces
                // it, and only "1" or a case-insensitive "true" means enabled, so "yes" or "0"
                // turns the ops surface off.
                if (!string.IsNullOrWhiteSpace(environmentOpsEnabled))
                {
                    opsEnabled = environmentOpsEnabled == "1" ||
                                 string.Equals(environmentOpsEnabled, "true", StringComparison.OrdinalIgnoreCase);
                }

                var opsPort = MQTTConfig.OpsPort;

                var environmentOpsPort = Environment.GetEnvironmentVariable("CALROREL_OPS_PORT");

                // The override applies only when it parses as an integer from 1 to 65535, so
                // "70000", "0" or "abc" silently keep the configured port.
                if (!string.IsNullOrWhiteSpace(environmentOpsPort) &&
                    int.TryParse(environmentOpsPort, out var parsedOpsPort) &&
                    parsedOpsPort is > 0 and <= 65535)
                {
                    opsPort = parsedOpsPort;
                }

                var opsBindIp = MQTTConfig.OpsBindIP;

                var environmentOpsBindIp = Environment.GetEnvironmentVariable("CALROREL_OPS_BIND_IP");

                if (!string.IsNullOrWhiteSpace(environmentOpsBindIp))
                {
                    // Taken as is; IPAddress.Parse on the ops listener throws if it is not a
                    // literal address, so a host name such as "localhost" fails there.
                    opsBindIp = environmentOpsBindIp;
                }

                // ── Enrollment token: environment overrides ──
                MQTTConfig.Enrollment?.ApplyEnvironmentOverrides();

                // ── Cluster configuration: preflight port check + node identity ──
                var clusterConfig = MQTTConfig.Cluster;
                clusterConfig?.ApplyEnvironmentOverrides();
                // A missing cluster section counts as disabled, and the later cluster port check
                // and lifetime hooks are skipped.
                var clusterEnabled = clusterConfig?.Enabled ?? false;

                // ── Agent fabric: MCP endpoint config ──
                var mcpConfig = MQTTConfig.Mcp;
                // As with the cluster, a missing MCP section means disabled.
                var mcpEnabled = mcpConfig?.Enabled ?? false;

                // Stamp the node identity on the process-level Serilog logger so cluster
                // entries are attributable per node. Single-node: null.
                LoggingSetup.SetNode(clusterEnabled ? clusterConfig!.NodeName : null);

                // Configured listeners, for attributing a bind permission failure to a
                // concrete endpoint. Filled in once the certificate outcome is known.
                var configuredListeners = new List<Station.ListenerStartupFailure.ConfiguredListener>();
                
                // Failures while loading the certificate, checking ports or configuring Kestrel
                // end the process here with -1 instead of reaching the outer handler.
                try
                {
                    // Certificate path used for the TLS listeners (server + client validation)
                    var serverCertificatePath = MQTTConfig.ServerCertificatePath;
                    var serverCertificateKeyPath = MQTTConfig.ServerCertificateKeyPath;
                    var serverCertificatePassword = MQTTConfig.ServerCertificatePassword;

                    Log.Logger.Information("Certificate check in {CertificatePath}", serverCertificatePath);

                    ServerCertificateHolder? certificateHolder = null;

                    // Three outcomes: a null or empty path gives a non-TLS broker without any
                    // warning, a path to a missing file gives a non-TLS broker with a warning, and
                    // a file that exists but fails to load is fatal.
                    if (!string.IsNullOrEmpty(serverCertificatePath))
                    {
                        if (File.Exists(serverCertificatePath))
                        {
                            // Load via the loader -> immutable holder.
                            // The TLS listeners only bind if the certificate loaded; a missing file
                            // leaves the broker in non-TLS mode (TCP/WebSocket), a failed load is fatal.
                            try
                            {
                                var loaded = ServerCertificateLoader.Load(serverCertificatePath, serverCertificateKeyPath, serverCertificatePassword);
                                certificateHolder = new ServerCertificateHolder(loaded);
                                // The holder is also published statically; the same instance is
                                // passed to both TLS listeners and, when reload is on, to the
                                // reload service and the container.
                                ServerCertificateHolder.Current = certificateHolder;

                                var certificate = loaded.Certificate;
                                Log.Logger.Information("TLS server certificate loaded. Subject: {Subject}, Issuer: {Issuer}, Effective: {EffectiveDate}, Expiry: {Expiry}, Thumbprint: {Thumbprint}",
                                    certificate.Subject, certificate.Issuer, certificate.NotBefore, certificate.NotAfter, certificate.Thumbprint);
                            }
                            catch (Exception ex)
                            {
                                // Access-denied errors get a tailored message without the stack
                                // trace; any other load error is logged with the full exception.
                                if (ListenerStartupFailure.TryDescribeCertificateAccessDenied(ex, serverCertificatePath!, out var detail))
                                {
                                    Log.Logger.Fatal("{Message}", detail);
                                }
                                else
                                {
                                    Log.Logger.Fatal(ex, "Failed to load the certificate from {CertificatePath}", serverCertificatePath);
                                }
                                // Flushed here because the process ends on the next line.
                                Log.CloseAndFlush();
                                Environment.Exit(-1);
                            }
                        }
                        else
                        {
                            Log.Logger.Warning("Certificate file not found at {CertificatePath}", serverCertificatePath);
                        }
                    }

                    // Certificate outcome decides whether the TLS listeners join the list
                    configuredListeners = Station.ListenerStartupFailure.DescribeListeners(
                        MQTTConfig, tlsEnabled: certificateHolder != null,
                        opsEnabled: opsEnabled, clusterEnabled: clusterEnabled);

                    // Check if ports are available
                    var allPortsCheckOutOk = true;

                    // The checks do not stop at the first failure, so every conflicting port gets
                    // its own fatal line before the single exit below.
                    if (!CheckPortAvailability(mqttPort, MQTTConfig.BindIPForMQTT, out var processInfo))
                    {
                        Log.Logger.Fatal("MQTT Port {Port} is in use by {ProcessInfo}", mqttPort, processInfo);
                        allPortsCheckOutOk = false;
                    }

                    if (!CheckPortAvailability(mqttWebSocketPort, MQTTConfig.BindIpForWebSockets, out processInfo))
                    {
                        Log.Logger.Fatal("WebSocket Port {Port} is in use by {ProcessInfo}", mqttWebSocketPort, processInfo);
                        allPortsCheckOutOk = false;
                    }
                    
                    // TLS listeners only need their ports checked if a certificate loaded.
                    if (certificateHolder != null &&
                        !CheckPortAvailability(mqttTlsPort, MQTTConfig.BindIPForMQTTwithTls, out processInfo))
                    {
                        Log.Logger.Fatal("TLS Port {Port} is in use by {ProcessInfo}", mqttTlsPort, processInfo);
                        allPortsCheckOutOk = false;
                    }

                    if (certificateHolder != null &&
                        !CheckPortAvailability(mqttWebSocketTlsPort, MQTTConfig.BindIpForWebSocketsTls, out processInfo))
                    {
                        Log.Logger.Fatal("WebSocket TLS Port {Port} is in use by {ProcessInfo}", mqttWebSocketTlsPort, processInfo);
                        allPortsCheckOutOk = false;
                    }

                    if (opsEnabled &&
                        !CheckPortAvailability(opsPort, opsBindIp, out processInfo))
                    {
                        Log.Logger.Fatal("Ops Port {Port} is in use by {ProcessInfo}", opsPort, processInfo);
                        allPortsCheckOutOk = false;
                    }

                    // Only the cluster port is checked here; the cluster module itself starts
                    // later, from the ApplicationStarted callback.
                    if (clusterEnabled &&
                        !CheckPortAvailability(clusterConfig!.Port, clusterConfig.BindIP, out processInfo))
                    {
                        Log.Logger.Fatal("Cluster (Raft) Port {Port} is in use by {ProcessInfo}", clusterConfig.Port, processInfo);
                        allPortsCheckOutOk = false;
                    }

                    // One exit covers all failed checks, e.g. both the MQTT and ops ports being
                    // taken still yields a single exit after two fatal lines.
                    if (!allPortsCheckOutOk)
                    {
                        Log.Logger.Fatal("One or more required ports are unavailable. Exiting.");
                        Environment.Exit(-1);
                    }

                    // For the express reason of not having https inside the extension method

                    // Configure Kestrel to use MQTT
                    try
                    {
                        // Listeners are declared explicitly here; a listener without connection
                        // middleware serves the application's HTTP pipeline built after Build.
                        builder.WebHost.UseKestrel(options =>
                        {
                            // MQTT listener (no TLS) — always.
                            options.Listen(IPAddress.Parse(MQTTConfig.BindIPForMQTT), MQTTConfig.Port, listenOptions =>
                            {
                                // UseMqtt turns this listener's raw TCP connections over to the
                                // MQTT server instead of HTTP.
                                listenOptions.UseMqtt();
                            });

                            // Ops surface: plaintext HTTP on a SEPARATE listener with its own
                            // bind IP. No UseMqtt; the MQTT listener above is untouched.
                            if (opsEnabled)
                            {
                                // This listener carries the same HTTP pipeline as the WebSocket
                                // one; the endpoints mapped later by MapOperationalEndpoints are
                                // given opsPort.
                                options.Listen(IPAddress.Parse(opsBindIp), opsPort);
                                Log.Logger.Information($"Operational endpoints enabled on {opsBindIp}:{opsPort} (/health, /ready, /info, /cluster, /license, /metrics)");
                            }

                            // WebSocket listener (no TLS) — always.
                            options.Listen(IPAddress.Parse(MQTTConfig.BindIpForWebSockets), MQTTConfig.WebsocketPort);

                            // TLS listeners only bind if a server certificate loaded.
                            if (certificateHolder != null)
                            {
                                // Client cert validation is opt-in via ClientCertificationValidation
                                // and handled by the callback configured below
                                // (via KestrelHttpsTlsConfigurator).

                                // TLS-enabled MQTT listener
                                options.Listen(IPAddress.Parse(MQTTConfig.BindIPForMQTTwithTls), MQTTConfig.TlsPort,
                                    listenOptions => ConfigureMqttTls(listenOptions, certificateHolder));

                                // TLS-enabled WebSocket listener
                                options.Listen(IPAddress.Parse(MQTTConfig.BindIpForWebSocketsTls), MQTTConfig.WebsocketPortTls,
                                    listenOptions => ConfigureWebSocketTls(listenOptions, certificateHolder));
                            }
                        });
                    }
                    catch (IOException ex) when (ex.InnerException is AddressInUseException)
                    {
                        Log.Logger.Warning("Port is already in use. Please check if another instance is running or adjust the port configuration.");
                    }
                    catch (Exception ex)
                    {
                        Log.Logger.Fatal(ex, "Fatal error during Kestrel configuration");
                        Environment.Exit(-1);
                    }

                    // When reload is enabled, register the holder for DI and start the reload service.
                    if (certificateHolder != null)
                    {
                        // A value of zero or less leaves the loaded certificate fixed for the life
                        // of the process and registers nothing; e.g. 3600 gives a reload check
                        // every hour.
                        var reloadSeconds = MQTTConfig.ServerCertificateReloadIntervalSeconds;

                        if (reloadSeconds > 0)
                        {
                            // The holder is added to the container only when reload is on; the
                            // null-forgiving path below is sound because a holder exists only if
                            // the path was non-empty.
                            builder.Services.AddSingleton(certificateHolder);
                            builder.Services.AddHostedService(_ => new ServerCertificateReloadService(
                                certificateHolder,
                                serverCertificatePath!,
                                serverCertificateKeyPath,
                                serverCertificatePassword,
                                TimeSpan.FromSeconds(reloadSeconds)));

                            Log.Logger.Information("TLS server certificate reload enabled. Interval: {IntervalSeconds}s, Path: {CertificatePath}",
                                reloadSeconds, serverCertificatePath);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Logger.Fatal(e, "Fatality while setting up Calrorel");
                    Environment.Exit(-1);
                }

                // Both service integrations are applied; each takes effect only when the process
                // runs under its own service manager, so one build serves Windows services,
                // systemd and console runs.
                builder.Host.UseWindowsService(options =>
                {
                    options.ServiceName = "Calrorel MQTT Broker";
                });
                
                builder.Services.AddConnections();
                
                builder.Host.UseSystemd();
                
                // After Build no more services can be added, which is why the reload service and
                // listener setup above had to come first.
                var app = builder.Build();
                
                MQTTServiceStartup.Configure(app);

                // Broker commands given on the command line run once the broker has started.
                app.Lifetime.ApplicationStarted.Register(() => Task.Run(StationCommands.RunDeferredCommands));

                // Clean-shutdown marker: started here and marked as stopping at the
                // ApplicationStopping callback.
                var lifecycle = Telemetry.ShutdownMarker.StartDefault(app.Lifetime.ApplicationStarted);
                // The null-conditional call means nothing is marked if StartDefault returned no
                // marker.
                app.Lifetime.ApplicationStopping.Register(() => lifecycle?.MarkStopping());

                // Routing is enabled before the operational endpoints are mapped just below.
                app.UseRouting();

                // Operational endpoints on the separate plaintext HTTP listener.
                if (opsEnabled)
                {
                    Ops.OpsEndpoints.MapOperationalEndpoints(app, opsPort);
                }
                
                // Cadences range from every second to every fifteen minutes; each job has its own
                // PreventOverlapping key, so a run still busy when its next tick arrives causes
                // that tick to be skipped rather than run in parallel.
                app.Services.UseScheduler(scheduler =>
                {
                    scheduler.Schedule<EverySecondChange>().EverySecond().PreventOverlapping("EverySecondChange");
                    scheduler.Schedule<StoreBrokerStatsFile>().EveryFiveMinutes().PreventOverlapping("BrokerStats2");
                    scheduler.Schedule<StoreBrokerStats>().EveryMinute().PreventOverlapping("BrokerStats");
                    scheduler.Schedule<SampleBrokerTraffic>().EverySecond().PreventOverlapping("BrokerTrafficSample");
                    scheduler.Schedule<StoreProcessCode>().EveryFifteenMinutes()
                        .PreventOverlapping("CalrorelBlockChainSparrow");
                    scheduler.Schedule<CheckHealthOfComms>().EveryMinute()
                        .PreventOverlapping("CalrorelCommsCheck");
                    
                    scheduler.Schedule<SendSystemInfo>().EverySeconds(7)
                        .PreventOverlapping("SendSystemInfo");

                    scheduler.Schedule<GarbageCollectorCleanup>().EveryFifteenSeconds()
                        .PreventOverlapping("GarbageCollectorCleanup");
                    
                });
                
                // Notify license manager on application shutdown
                app.Lifetime.ApplicationStopping.Register(() =>
                {
                    try
                    {
                        // Wrapped so a license shutdown error is only logged at debug level and
                        // cannot break the rest of the shutdown work.
                        LicenseManager.OnShutdown();
                    }
                    catch (Exception ex)
                    {
                        Log.Logger.Debug(ex, "License shutdown error");
                    }
                });

                // Agent fabric: flush working memory on shutdown.
                app.Lifetime.ApplicationStopping.Register(() =>
                {
                    // Working memory is written to StationRuntime.ConfigPathAgentMemory only if it
                    // was loaded this run; a failed write is logged as a warning and shutdown
                    // continues.
                    var session = AgentSessionStore.Shared;
                    try
                    {
                        if (session.IsLoaded)
                            session.Flush(StationRuntime.ConfigPathAgentMemory);
                    }
                    catch (Exception ex)
                    {
                        Log.Logger.Warning(ex, "Agent working memory was not saved on shutdown");
                    }
                });

                // ── Cluster module ──
                // Starts once the host has started; stops on graceful shutdown.
                if (clusterEnabled)
                {
                    // The token passed to StartAsync is cancelled first on shutdown, then
                    // StopAsync is waited on synchronously so the stopping callback does not
                    // return before the module has stopped.
                    var clusterCts = new CancellationTokenSource();
                    app.Lifetime.ApplicationStarted.Register(() =>
                        ClusterModule.StartAsync(clusterConfig!, clusterCts.Token));
                    app.Lifetime.ApplicationStopping.Register(() =>
                    {
                        try { clusterCts.Cancel(); } catch { /* best effort */ }
                        try { ClusterModule.StopAsync().GetAwaiter().GetResult(); }
                        catch (Exception ex) { Log.Logger.Debug(ex, "Cluster shutdown error"); }
                    });
                }

                // ── Agent fabric MCP endpoint ──
                // Port is checked up front; the host starts with the application and stops on shutdown.
                if (mcpEnabled)
                {
                    // Unlike the other ports, the MCP port is checked after Build, but still
                    // before app.Run starts any listener.
                    if (!CheckPortAvailability(mcpConfig!.Port, mcpConfig.BindIP, out var mcpTaken))
                    {
                        Log.Logger.Fatal("MCP Port {Port} is in use by {ProcessInfo}", mcpConfig.Port, mcpTaken);
                        Environment.Exit(-1);
                    }

                    // The host is created now but only started from the ApplicationStarted
                    // callback, once the broker itself is up.
                    var mcpHost = new McpServerHost(mcpConfig);
                    app.Lifetime.ApplicationStarted.Register(() =>
                    {
                        // Tokens are loaded when the host has started; zero active tokens still
                        // starts the endpoint, with a warning.
                        McpTokenStore.Load();
                        if (McpTokenStore.ActiveCount() == 0)
                            Log.Logger.Warning("MCP server is enabled but no usable token exists — every request will be refused. Mint one with -createMcpToken <username> <token-name>.");

                        if (!IPAddress.TryParse(mcpConfig.BindIP, out var mcpBind) || !IPAddress.IsLoopback(mcpBind))
                            Log.Logger.Warning("MCP server binds {BindIP} (not loopback). Bearer tokens will cross the network in the clear unless TLS terminates in front of the endpoint.", mcpConfig.BindIP);

                        // Log a failed start rather than let it surface as an unobserved
                        // task exception.
                        mcpHost.StartAsync().ContinueWith(
                            t => Log.Logger.Error(t.Exception, "MCP server failed to start; the endpoint will not be listening."),
                            CancellationToken.None,
                            TaskContinuationOptions.OnlyOnFaulted,
                            TaskScheduler.Default);
                    });
                    app.Lifetime.ApplicationStopping.Register(() =>
                    {
                        // Waits synchronously for the MCP host to stop; any error is logged at
                        // debug level only.
                        try { mcpHost.StopAsync().GetAwaiter().GetResult(); }
                        catch (Exception ex) { Log.Logger.Debug(ex, "MCP server shutdown error"); }
                    });
                }

                try
                {
                    // Blocks until the host shuts down; listener bind errors surface here because
                    // Kestrel binds when the host starts.
                    app.Run();
                }
                catch (Exception e) when (ListenerStartupFailure.IsBindPermissionDenied(e))
                {
                    // configuredListeners was built once the certificate outcome was known, so the
                    // message names TLS listeners only when they were meant to bind.
                    Log.Logger.Fatal("{Message}",
                        ListenerStartupFailure.DescribeBindPermissionDenied(e, configuredListeners));
                    Log.Logger.Debug(e, "Listener bind failure detail");
                    // The shutdown marker, if one exists, records an unhandled stop together with
                    // the exception's full type name.
                    Telemetry.ShutdownMarker.Current?.MarkStopped("unhandled", e.GetType().FullName);
                    Log.CloseAndFlush();
                    Environment.Exit(-1);
                }
                catch (Exception e)
                {
                    // Any other startup or run failure is recorded on the marker the same way
                    // before the error is logged.
                    Telemetry.ShutdownMarker.Current?.MarkStopped("unhandled", e.GetType().FullName);
                    Log.Logger.Error(e, "Fatality while starting up Calrorel");
                    Log.CloseAndFlush();
                    Environment.Exit(-1);
                }
                finally
                {
                    // Covers the normal return from app.Run, so buffered log events are written on
                    // a clean shutdown too.
                    Log.CloseAndFlush();
                }
            }
            catch (Exception e)
            {
                Log.Logger.Fatal(e, "Calrorel Terminated");
                Log.CloseAndFlush();
                // Last-resort exit for failures outside the inner handlers, such as an exception
                // while building the app or registering callbacks.
                Environment.Exit(-1);
            }
        }

        // Security is configured explicitly on each TLS listener (UseHttps + UseMqtt) rather than via an
        // appsettings Kestrel section.
        private static void ConfigureMqttTls(Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions listenOptions, ServerCertificateHolder certificateHolder)
        {
            // Connection middleware runs in the order added, so TLS is terminated before the MQTT
            // handler reads any bytes.
            listenOptions.UseHttps(https => ConfigureHttpsOptions(https, certificateHolder));
            listenOptions.UseMqtt();
        }

        private static void ConfigureWebSocketTls(Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions listenOptions, ServerCertificateHolder certificateHolder)
        {
            // No UseMqtt here: decrypted connections go on to the HTTP pipeline, as on the plain
            // WebSocket listener.
            listenOptions.UseHttps(https => ConfigureHttpsOptions(https, certificateHolder));
        }

        private static void ConfigureHttpsOptions(HttpsConnectionAdapterOptions https, ServerCertificateHolder certificateHolder)
        {
            // Delegate certificate and client-certificate wiring to the configurator.
            // The broker callback adds its application-level gates on top.
            KestrelHttpsTlsConfigurator.Configure(https,
                certificateHolder,
                MQTTConfig.ClientCertificationValidation,
                MQTTConfig.CheckCertificateRevokationList,
                (clientCertificate, validationChain, policyErrors) =>
                {
                    // Options are built on each handshake from the current MQTTConfig values, and
                    // the async validation is waited on because the callback must return a bool.
                    var options = new CertificateValidationOptions()
                        .WithClientCheck(MQTTConfig.ClientCertificationValidation)
                        .WithChainValidation(MQTTConfig.CheckCertificateChainValidation)
                        .WithOfflineRevocationList(MQTTConfig.ClientCertificateRevocationListPath);

                    var success = CertificateValidator
                        .ValidateClientCertificateAsync(clientCertificate, options)
                        .GetAwaiter().GetResult();

                    // Passing or failing is logged for each handshake, and the result decides
                    // whether the connection is accepted.
                    if (success)
                    {
                        Log.Logger.Information("Client certificate validation passed.");
                        return true;
                    }

                    Log.Logger.Warning("Client certificate validation failed.");
                    return false;
                });
        }

        /// <summary>
        /// Pre-flight bind check: returns false when an active TCP listener conflicts
        /// with the given port and bind IP, with a best-effort description of the owner.
        /// </summary>
        internal static bool CheckPortAvailability(int port, string bindIp, out string processInfo)
        {
            // Stays empty when the port is free.
            processInfo = string.Empty;

            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // A snapshot of the TCP listeners active at call time; a port taken after the check
            // shows up later as a bind failure in app.Run.
            var tcpEndPoints = properties.GetActiveTcpListeners();

            foreach (var endpoint in tcpEndPoints)
            {
                // The matching rule for port and bind address lives in
                // ListenerPortCheck.Conflicts; the first conflicting endpoint ends the search.
                if (Station.ListenerPortCheck.Conflicts(endpoint, port, bindIp))
                {
                    // Attempt to get a process name for the conflicting endpoint
                    try
                    {
                        var processId = endpoint.Port; // Using the port as PID
                        var processes = Process.GetProcesses();
                        var process = processes.FirstOrDefault(p => p.Id == processId);

                        if (process != null)
                        {
                            processInfo = $"{process.ProcessName} (PID {process.Id})";
                        }
                        else
                        {
                            processInfo = "unknown process (requires elevated privileges)";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any error while listing processes still reports the port as unavailable,
                        // with the exception message as the description.
                        processInfo = $"unknown process: {ex.Message}";
                    }
                    
                    return false;
                }
            }

            // No active listener conflicted with this port and bind address.
            return true;
        }
    }
}
