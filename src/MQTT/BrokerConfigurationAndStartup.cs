/*
 * Loads, checks and wires up the MQTT broker at startup, and provides a small gate that holds
 * retained publishes. ConfigureServices writes a default configuration on first boot or reads the
 * saved one. It stores the result in the static Config.MQTTConfig, applies environment and
 * enrollment overrides and loads users, then validates and ends the process on any error before it
 * registers the MQTTnet hosted server and background services. Configure later maps the WebSocket
 * endpoint, starts the durability module and attaches MqttService's handlers to the server.
 * Because Config.MQTTConfig and CFBasePath are shared static state, ConfigureServices must run
 * before Configure and before any code reads either.
 */
using System.Net;
using TalroTix.Enrollment;
using TalroTix.Helpers;
using TalroTix.MQTT.Auth;
using TalroTix.Station;
using TalroTix.Things;
using TalroTix.Users;
using MQTTnet.AspNetCore;
using MQTTnet.Server;
using Newtonsoft.Json;
using Serilog;
using LogLevel = TalroTix.Station.Logger.Level;

namespace TalroTix.MQTT
{
    /// <summary>
    /// Settings object for the broker, serialised to and from the broker configuration file; nested
    /// sections for clustering, durability, MCP, OIDC, enrollment and telemetry bring their own
    /// Validate or override methods, which the checks below combine.
    /// </summary>
    public class MqttServiceConfiguration
    {
        public string Name { get; set; }

        public string ProjectPath { get; set; }

        public bool CloudLogging { get; set; }

        /// <summary>
        /// Every port property here is accepted only in the range 1 to 65535 by the validators
        /// below, so zero or a negative value stops the broker from loading.
        /// </summary>
        public int Port { get; set; } = 1883;

        public int TlsPort { get; set; } = 8883;

        public int WebsocketPortTls { get; set; } = 443;
        public int WebsocketPort { get; set; } = 5000;
        
        public string UsersFile { get; set; }

        public string BindIPForMQTT { get; set; }
        
        public string BindIPForMQTTwithTls { get; set; }
        public string BindIpForWebSockets { get; set; }
        public string BindIpForWebSocketsTls { get; set; }

        public string EnvsPath { get; set; }
        
        public string SecretsPath { get; set; }
        public bool FullDebugLog { get; set; }

        public bool AnonymousLogin { get; set; }
        
        public string ServerCertificatePath { get; set; }

        public string ServerCertificateKeyPath { get; set; }

        public string ServerCertificatePassword { get; set; }
        public string RootCACertificatePath { get; set; }
        public string ClientCertificateSourcePath { get; set; }

        public bool ClientCertificationValidation { get; set; }
        public string ClientCertificateRevocationListPath { get; set; }
        public bool CheckCertificateRevokationList { get; set; }
        public bool CheckCertificateChainValidation { get; set; }
        /// <summary>
        /// Default is 3600 seconds, one hour; both validators reject negative values and values
        /// above 4294967.
        /// </summary>
        public int ServerCertificateReloadIntervalSeconds { get; set; } = 3600;

        // How many days before expiry a certificate is considered about to expire.
        public int CertificateExpiryThresholdDays { get; set; } = 30;

        public bool ResendRetainTopics { get; set; }

        // When true the broker runs without persistent sessions.
        public bool CleanSession { get; set; }

        // Session expiry interval in seconds.
        public uint SessionExpiryInterval { get; set; }

        public bool SharedSubscriptions { get; set; }

        // Bounds the broker's per-client outbound queue.
        public int MaxPendingMessagesPerClient { get; set; } = 20000;

        /// <summary>
        /// When OpsEnabled is false, OpsPort and OpsBindIP are not validated at all, so they may
        /// hold any value.
        /// </summary>
        public bool OpsEnabled { get; set; } = true;

        public int OpsPort { get; set; } = 9100;

        public string OpsBindIP { get; set; } = "0.0.0.0";

        /// <summary>
        /// The nested sections start as new instances, so a configuration that omits them still
        /// yields objects with their own defaults; the validators still test each for null before
        /// use.
        /// </summary>
        public Clustering.ClusterConfiguration Cluster { get; set; } = new Clustering.ClusterConfiguration();

        public Clustering.Storage.DurabilityConfiguration Durability { get; set; } = new Clustering.Storage.DurabilityConfiguration();

        public TalroTix.MCP.McpConfiguration Mcp { get; set; } = new TalroTix.MCP.McpConfiguration();

        public OidcConfiguration Oidc { get; set; } = new OidcConfiguration();

        public TalroTix.Enrollment.EnrollmentConfiguration Enrollment { get; set; } = new TalroTix.Enrollment.EnrollmentConfiguration();

        public TalroTix.Telemetry.TelemetryConfiguration Telemetry { get; set; } = new TalroTix.Telemetry.TelemetryConfiguration();

        /// <summary>
        /// Forces anonymous login off when OIDC is enabled.
        /// </summary>
        public void HardenForOidc()
        {
            // Taking a local copy means the null test and the Enabled read act on the same object.
            var oidc = Oidc;
            if (oidc != null && oidc.Enabled)
                AnonymousLogin = false;
        }
        
        /// <summary>
        /// Reads the static Config.MQTTConfig, not this instance, so it is only meaningful once
        /// Config.MQTTConfig has been assigned. It collects every problem into a list instead of
        /// stopping at the first one, and it either returns true or throws.
        /// </summary>
        public bool IsValidToLoad()
        {
            var errors = new List<string>();
            // A port of 0 or 65536 is rejected; 1 and 65535 are the accepted bounds.
            if (Config.MQTTConfig.Port <= 0 || Config.MQTTConfig.Port > 65535)
                errors.Add($"The port {Config.MQTTConfig.Port} is invalid");
            
            if (!Helpers.Helpers.isIPAdress(Config.MQTTConfig.BindIPForMQTT))
            {
                errors.Add("The Bind IP " + Config.MQTTConfig.BindIPForMQTT + " for default protocol is invalid");
            }                
            if (!Helpers.Helpers.isIPAdress(Config.MQTTConfig.BindIPForMQTTwithTls))
            {
                errors.Add("The Bind IP " + Config.MQTTConfig.BindIPForMQTTwithTls +
                           " for Encrypted protocol is invalid");
            }

            if (!Helpers.Helpers.isIPAdress(Config.MQTTConfig.BindIpForWebSocketsTls))
            {
                errors.Add("The Bind IP " + Config.MQTTConfig.BindIpForWebSocketsTls +
                           " for websockets protocol is invalid");
            }

            if (Config.MQTTConfig.TlsPort <= 0 || Config.MQTTConfig.TlsPort > 65535)
                errors.Add($"The TLS port {Config.MQTTConfig.TlsPort} is invalid");

            if (Config.MQTTConfig.WebsocketPortTls <= 0 || Config.MQTTConfig.WebsocketPortTls > 65535)
                errors.Add($"The Websocket TLS port {Config.MQTTConfig.WebsocketPortTls} is invalid");

            // Bounds the broker's per-client outbound queue.
            if (Config.MQTTConfig.MaxPendingMessagesPerClient <= 0)
                errors.Add($"MaxPendingMessagesPerClient must be greater than 0 (current: {Config.MQTTConfig.MaxPendingMessagesPerClient})");
            // Together with the check above, the accepted range is 1 to 100000; for example, 20000
            // passes and 150000 adds an error.
            if (Config.MQTTConfig.MaxPendingMessagesPerClient > 100_000)
                errors.Add($"MaxPendingMessagesPerClient must not exceed 100000 (current: {Config.MQTTConfig.MaxPendingMessagesPerClient})");

            // The Ops port and bind IP are only checked when the Ops server is enabled.
            if (Config.MQTTConfig.OpsEnabled)
            {
                if (Config.MQTTConfig.OpsPort <= 0 || Config.MQTTConfig.OpsPort > 65535)
                    errors.Add($"The Ops port {Config.MQTTConfig.OpsPort} is invalid");
                if (!Helpers.Helpers.isIPAdress(Config.MQTTConfig.OpsBindIP))
                    errors.Add("The Ops Bind IP " + Config.MQTTConfig.OpsBindIP + " is invalid");
            }

            // HA / MCP / OIDC / Enrollment validation.
            if (Config.MQTTConfig.Cluster != null)
                errors.AddRange(Config.MQTTConfig.Cluster.Validate());
            if (Config.MQTTConfig.Mcp != null)
                errors.AddRange(Config.MQTTConfig.Mcp.Validate());
            // The flag passed to Oidc.Validate is true only when enrollment is enabled and
            // Oidc.BoundOrg is blank, so OIDC validation can apply a stricter rule in exactly that
            // combination.
            if (Config.MQTTConfig.Oidc != null)
                errors.AddRange(Config.MQTTConfig.Oidc.Validate(
                    Config.MQTTConfig.Enrollment is { Enabled: true } && string.IsNullOrWhiteSpace(Config.MQTTConfig.Oidc.BoundOrg)));
            if (Config.MQTTConfig.Enrollment != null)
                errors.AddRange(Config.MQTTConfig.Enrollment.Validate());

            // 0 disables the reload; the upper bound is uint.MaxValue milliseconds in seconds.
            if (Config.MQTTConfig.ServerCertificateReloadIntervalSeconds < 0 ||
                Config.MQTTConfig.ServerCertificateReloadIntervalSeconds > 4294967)
                errors.Add($"ServerCertificateReloadIntervalSeconds must be 0 (disabled) or between 1 and {4294967}");

            
            // Certificate problems are logged but never added to errors, so a missing certificate
            // file or an unset password does not by itself stop the broker from loading.
            if (!string.IsNullOrWhiteSpace(Config.MQTTConfig.ServerCertificatePath))
            {
                if (!File.Exists(Config.MQTTConfig.ServerCertificatePath))
                {
                    Logger.LogActionAsync(LogLevel.Information, Logger.Outcome.Fail, "CertificateCheck",
                        "The certificate path " + Config.MQTTConfig.ServerCertificatePath + " does not exist");
                }
            }

            if (!string.IsNullOrWhiteSpace(Config.MQTTConfig.ClientCertificateSourcePath))
            {
                // Path.Exists accepts a file or a directory, so ClientCertificateSourcePath may
                // name either.
                if (!Path.Exists(Config.MQTTConfig.ClientCertificateSourcePath))
                {
                    Logger.LogActionAsync(LogLevel.Information, Logger.Outcome.Fail, "CertificateCheck",
                        "The certificate path " + Config.MQTTConfig.ClientCertificateSourcePath + " does not exist");
                }
            }
            
            if (!string.IsNullOrWhiteSpace(Config.MQTTConfig.ServerCertificatePath) && string.IsNullOrWhiteSpace(Config.MQTTConfig.ServerCertificatePassword))
            {
                Logger.LogActionAsync(LogLevel.Information, Logger.Outcome.Fail, "CertificateCheck",
                    "The certificate password is not set");
            }
            
            // All collected errors are logged one by one at Fatal level, then thrown together as a
            // single exception whose message joins them with "; ".
            if (errors.Any())
            {
                foreach (string e in errors)
                {
                    Logger.LogActionAsync(LogLevel.Fatal, Logger.Outcome.Fail, "ConfigLoad", e);
                }
                throw new Exception(string.Join("; ", errors));
            }
            return true;
        }

        /// <summary>
        /// Side-effect-free validation of ports, bind addresses, the per-client queue
        /// bound, the Ops settings and the certificate reload interval. It neither logs
        /// nor throws; the caller decides what to do with the returned errors.
        /// </summary>
        public List<string> GetConfigCreationErrors()
        {
            // Unlike IsValidToLoad, this reads this instance's own properties, so it can check a
            // configuration object before it becomes Config.MQTTConfig.
            var errors = new List<string>();

            // Local helper that appends to the enclosing errors list; a value of 0 gives, for
            // example, "Port 0 is invalid (must be 1-65535)".
            void CheckPort(string name, int value)
            {
                if (value <= 0 || value > 65535)
                    errors.Add($"{name} {value} is invalid (must be 1-65535)");
            }

            // The validity test is delegated to Helpers.isIPAdress; a null or empty value goes to
            // that helper unchanged.
            void CheckBindIp(string name, string value)
            {
                if (!Helpers.Helpers.isIPAdress(value))
                    errors.Add($"{name} '{value}' is not a valid IPv4 address");
            }

            // All four listener ports are checked here, including the plain WebSocket port, and so
            // are all four bind addresses, including BindIpForWebSockets.
            CheckPort("Port", Port);
            CheckPort("TlsPort", TlsPort);
            CheckPort("WebsocketPort", WebsocketPort);
            CheckPort("WebsocketPortTls", WebsocketPortTls);

            CheckBindIp("BindIPForMQTT", BindIPForMQTT);
            CheckBindIp("BindIPForMQTTwithTls", BindIPForMQTTwithTls);
            CheckBindIp("BindIpForWebSockets", BindIpForWebSockets);
            CheckBindIp("BindIpForWebSocketsTls", BindIpForWebSocketsTls);

            if (MaxPendingMessagesPerClient <= 0 || MaxPendingMessagesPerClient > 100_000)
                errors.Add($"MaxPendingMessagesPerClient {MaxPendingMessagesPerClient} is invalid (must be 1-100000)");

            // The Ops port and bind IP are only checked when the Ops server is enabled.
            if (OpsEnabled)
            {
                CheckPort("OpsPort", OpsPort);
                CheckBindIp("OpsBindIP", OpsBindIP);
            }

            if (ServerCertificateReloadIntervalSeconds < 0 ||
                ServerCertificateReloadIntervalSeconds > 4294967)
                errors.Add($"ServerCertificateReloadIntervalSeconds must be 0 (disabled) or between 1 and {4294967}");

            return errors;
        }

        /// <summary>
        /// Returns the literal "OK!" when there are no errors, otherwise the errors joined with ";
        /// ", so callers must compare the result to "OK!" to tell success apart.
        /// </summary>
        public string IsConfigValidToBeCreated()
        {
            var errors = GetConfigCreationErrors();
            if (errors.Count > 0)
                return string.Join("; ", errors);

            return "OK!";
        }
    }

    /// <summary>
    /// Holds the broker configuration loaded at startup.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Loaded once at startup (MQTTServiceStartup.ConfigureServices).
        /// </summary>
        public static MqttServiceConfiguration MQTTConfig;

        /// <summary>
        /// Returns false while MQTTConfig has not yet been assigned, so logging code can call it at
        /// any point during startup.
        /// </summary>
        public static bool isDebugFullLog()
        {
            try
            {
                return MQTTConfig?.FullDebugLog ?? false;
            }
            catch
            {
                return false;
            }
        }
    }

    public class MQTTServiceStartup
    {
        /// <summary>
        /// Runs during service registration. The order of the steps matters: the base path is set
        /// first, the configuration is created or read, overrides and enrollment are applied, OIDC
        /// hardening runs, and validation comes last before any server is registered, so the checks
        /// see the final values.
        /// </summary>
        public static void ConfigureServices(IServiceCollection services, IConfiguration configuration, string basepath)
        {
            // CFBasePath must be set before ConfigPathBroker is read, because that property
            // combines CFBasePath into the path.
            CFBasePath = basepath;
            var config = new MqttServiceConfiguration();
            var users = new Users.Users();

            // First boot: write a default configuration.
            if (!File.Exists(ConfigPathBroker))
            {
                // First-boot defaults open every listener on all interfaces with anonymous login
                // allowed; HardenForOidc later turns anonymous login off if OIDC is enabled.
                config.Name = "Calrorel DataHub";
                config.AnonymousLogin = true;
                config.BindIPForMQTT = "0.0.0.0";
                config.BindIPForMQTTwithTls = "0.0.0.0";
                config.BindIpForWebSockets = "0.0.0.0";
                config.BindIpForWebSocketsTls = "0.0.0.0";
                config.FullDebugLog = false;
                config.ClientCertificationValidation = false;
                config.Port = 1883;
                config.TlsPort = 8883;
                config.MaxPendingMessagesPerClient = 20_000;
                config.CleanSession = false;
                config.SessionExpiryInterval = 0;
                config.SharedSubscriptions = false;

                // The default configuration is written to disk so later starts take the else
                // branch and read it back.
                StationRuntime.CreateOrUpdateConfig(config, StationRuntime.ConfigPathBroker, false);
            }
            else
            {
                config = StationRuntime.ReadConfig<MqttServiceConfiguration>(StationRuntime.ConfigPathBroker, true);
            }

            // This is assigned before validation because IsValidToLoad and
            // EnrollmentRuntime.ApplyAtBoot both work on Config.MQTTConfig rather than on the
            // local variable.
            Config.MQTTConfig = config;

            config.Enrollment?.ApplyEnvironmentOverrides();

            // ProjectPath only moves the base path when CALROREL_DATA_PATH is unset. An empty value
            // of that variable counts as unset.
            if (!string.IsNullOrWhiteSpace(config.ProjectPath)
                && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CALROREL_DATA_PATH")))
            {
                // Both copies of the base path are moved so that StationRuntime and this class
                // build paths under the same directory.
                StationRuntime.CFBasePath = config.ProjectPath;
                CFBasePath = config.ProjectPath;
            }

            // users is passed by ref because LoadMqttUsers may replace the instance with one read
            // from disk; the published MQTTUsers.Users must be the result.
            LoadMqttUsers(config, ref users);

            MQTTUsers.Users = users;
            
            // MCP config and OIDC hardening are applied BEFORE the validation gate.
            config.Mcp ??= new TalroTix.MCP.McpConfiguration();
            config.Mcp.ApplyEnvironmentOverrides();

            // Apply a pending enrollment recipe before the validation / OIDC gate.
            EnrollmentRuntime.ApplyAtBoot(Config.MQTTConfig);

            Config.MQTTConfig.HardenForOidc();

            try
            {
                // The return value is ignored; any invalid setting surfaces as the exception
                // handled below.
                Config.MQTTConfig.IsValidToLoad();
            }
            catch (Exception e)
            {
                Logger.LogActionAsync(LogLevel.Fatal, Logger.Outcome.Fail, "ConfigLoad", e.Message,
                    "Invalid Configuration!");
                // Serilog's CloseAndFlush writes out buffered log events before the process exits
                // with code -1, so the fatal messages are not lost.
                Log.CloseAndFlush();
                System.Environment.Exit(-1);
            }

            int receiveBatchSize =
                32; // The maximum number of packets which are received per Tcp/Websocket receive iteration.
            // For example, CALROREL_MQTT_RECEIVE_BATCH=64 gives a batch size of 64, while "0",
            // "-5" or "abc" leave the default of 32.
            var receiveEnv = Environment.GetEnvironmentVariable("CALROREL_MQTT_RECEIVE_BATCH");
            if (!string.IsNullOrWhiteSpace(receiveEnv) && int.TryParse(receiveEnv, out var receiveParsed) && receiveParsed >= 1)
                receiveBatchSize = receiveParsed;

            bool sharedSubscriptions = config.SharedSubscriptions;
            // When set and not blank, the environment variable overrides the configuration: "1" or
            // "true" in any case, after trimming, gives true, and any other text such as "yes"
            // gives false. When unset, config.SharedSubscriptions is kept.
            var sharedEnv = Environment.GetEnvironmentVariable("CALROREL_MQTT_SHARED_SUBSCRIPTIONS");
            if (!string.IsNullOrWhiteSpace(sharedEnv))
            {
                sharedEnv = sharedEnv.Trim();
                if (sharedEnv == "1" || string.Equals(sharedEnv, "true", StringComparison.OrdinalIgnoreCase))
                    sharedSubscriptions = true;
                else
                    sharedSubscriptions =
                        false;
            }

            services.AddSingleton<string>("Calrorel MQTT Broker");
            // Only the plain TCP endpoint is configured in this builder, using BindIPForMQTT and
            // Port; IPAddress.Parse throws on text that is not an address, which the validation
            // above has already checked.
            services
                .AddHostedMqttServer(mqttServer =>
                    mqttServer.WithDefaultEndpoint()
                        .WithDefaultEndpointBoundIPAddress(IPAddress.Parse(config.BindIPForMQTT))
                        .WithDefaultEndpointPort(config.Port)
                        .WithoutPacketFragmentation()
                        .WithMaxPendingMessagesPerClient(config.MaxPendingMessagesPerClient)
                        .WithMaxReceivePacketBatchSize(receiveBatchSize)
                        // CleanSession turns persistent sessions off.
                        .WithPersistentSessions(!config.CleanSession)
                        .WithSharedSubscriptions(sharedSubscriptions))
                .AddMqttConnectionHandler()
                .AddConnections();

            services.AddSingleton<MqttService>();
            // The hosted-service registration resolves the same MqttService singleton, so the
            // instance the host starts is the one Configure later fetches and hooks into the
            // server.
            services.AddSingleton<IHostedService>(p => p.GetRequiredService<MqttService>());
            services.AddHostedService<EnrollmentRuntime>();
            services.AddHostedService<BrokerReportRuntime>();
            services.AddHostedService<TalroTix.Telemetry.CensusReporter>();
        }

        /// <summary>
        /// Plaintext mode is chosen only when UsersFile exists and parses into a non-empty list.
        /// Any other outcome falls back to the encrypted users store. If UsersFile is blank or
        /// missing, IsPlaintextMode is not assigned here and keeps its current value.
        /// </summary>
        private static void LoadMqttUsers(MqttServiceConfiguration config, ref Users.Users users)
        {
            if (!string.IsNullOrWhiteSpace(config.UsersFile) && File.Exists(config.UsersFile))
            {
                try
                {
                    string rawJson = File.ReadAllText(config.UsersFile);
                    var plainUsers = JsonConvert.DeserializeObject<List<MQTTUser>>(rawJson);

                    // A JSON null or an empty array both count as unusable and lead to the
                    // fallback below.
                    if (plainUsers != null && plainUsers.Count > 0)
                    {
                        users.AddRange(plainUsers);
                        MQTTUsers.UsersFilePath = config.UsersFile;
                        MQTTUsers.IsPlaintextMode = true;

                        Log.Information("Loaded {Count} users from plaintext file: {Path}", plainUsers.Count, config.UsersFile);
                    }
                    else
                    {
                        // Resetting IsPlaintextMode makes the check below load the encrypted store
                        // instead.
                        Log.Warning("UsersFile '{Path}' is empty or invalid — falling back to encrypted store.", config.UsersFile);
                        MQTTUsers.IsPlaintextMode = false;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Failed to load users from UsersFile '{Path}' — falling back to encrypted store.", config.UsersFile);
                    MQTTUsers.IsPlaintextMode = false;
                }
            }

            // In plaintext mode the users already added from the file are kept, and the encrypted
            // store is neither read nor created.
            if (!MQTTUsers.IsPlaintextMode)
            {
                if (!File.Exists(StationRuntime.ConfigPathUsers))
                {
                    // When no users store exists yet, a single root account with system
                    // configuration rights is created and saved, so a fresh install has one
                    // account to log in with.
                    var rootUser = new MQTTUser();
                    rootUser.UserName = "root";
                    rootUser.Password = "calrorel";
                    rootUser.AllowedSystemConfiguration = true;
                    users.Add(rootUser);

                    StationRuntime.CreateOrUpdateConfig(users, StationRuntime.ConfigPathUsers, false);
                }
                else
                {
                    // This replaces the caller's instance through the ref parameter and discards
                    // anything added to the old one.
                    users = StationRuntime.ReadConfig<Users.Users>(StationRuntime.ConfigPathUsers, true);
                }
            }
        }

        /// <summary>
        /// Runs after the application is built. The durability module is initialised before
        /// UseMqttServer registers its callback, so the module is ready when AttachToServer is
        /// called.
        /// </summary>
        public static void Configure(WebApplication app)
        {
            // The WebSocket subprotocol selector accepts whatever subprotocol the client lists
            // first, or none when the list is empty.
            app.MapConnectionHandler<MqttConnectionHandler>(
                "/mqtt",
                httpConnectionDispatcherOptions => httpConnectionDispatcherOptions.WebSockets.SubProtocolSelector =
                    protocolList => protocolList.FirstOrDefault() ?? string.Empty);

            // GetService returns null if MqttService cannot be resolved; every forwarding handler
            // below checks for null for that reason.
            dataHub = app.Services.GetService<MqttService>();

            // Initialize the durability module from configuration before the server starts.
            Clustering.Storage.DurabilityModule.Initialize(
                Config.MQTTConfig.Durability,
                StationRuntime.CFBasePath,
                Config.MQTTConfig.MaxPendingMessagesPerClient);

            // The callback receives the MQTTnet server instance. Handlers are attached here,
            // before the server starts, so no connection, subscription or publish is processed
            // without them.
            app.UseMqttServer(server =>
            {
                // Any exception while wiring the handlers is swallowed, so the server can still
                // start even when hooking them fails.
                try
                {
                    if (dataHub != null)
                    {
                        // MqttService needs the server reference to act on the broker, for example
                        // to publish messages itself.
                        dataHub.mqttServer = server;
                        
                        server.ValidatingConnectionAsync += ValidateConnectionAsync;
                        server.InterceptingSubscriptionAsync += InterceptSubscriptionAsync;
                        server.InterceptingPublishAsync += InterceptApplicationMessagePublishAsync;
                        server.ClientDisconnectedAsync += DisconnectDetectedAsync;
                        
                        // Durability and the retained-topic index each subscribe to the server's
                        // events on their own.
                        Clustering.Storage.DurabilityModule.AttachToServer(server);

                        RetainedTopicIndex.AttachToServer(server);

                        // ThingSysPublisher is told only once the server reports it has started.
                        server.StartedAsync += _ =>
                        {
                            ThingSysPublisher.ServerStarted();
                            return Task.CompletedTask;
                        };
                    }
                }
                catch
                {
                }
            });

            // Stop the durability module on graceful shutdown.
            app.Lifetime.ApplicationStopping.Register(() =>
            {
                // Stop runs when the application begins shutting down; an exception there is
                // ignored so the rest of the shutdown proceeds.
                try { Clustering.Storage.DurabilityModule.Stop(); }
                catch { /* best-effort durability shutdown */ }
            });
        }

        // Called when a client disconnects
        private static Task DisconnectDetectedAsync(ClientDisconnectedEventArgs arg)
        {
            // Each static handler only forwards to the matching MqttService method, and it
            // completes without doing anything when dataHub is null.
            if(dataHub != null)
                return dataHub.OnClientDisconnectedAsync(arg);
            return Task.CompletedTask;
        }

        // Security on PUBLISH
        private static Task InterceptApplicationMessagePublishAsync(InterceptingPublishEventArgs arg)
        {
            if (dataHub != null)
                return dataHub.InterceptApplicationMessagePublishAsync(arg);
            return Task.CompletedTask;
        }

        // Security required on SUBSCRIBE
        private static Task InterceptSubscriptionAsync(InterceptingSubscriptionEventArgs arg)
        {
            if (dataHub != null)
                return dataHub.InterceptSubscriptionAsync(arg);

            return Task.CompletedTask;
        }

        // Called when a new client connection attempt is detected from MQTTNET
        // this is the moment we can do Authorization
        private static Task ValidateConnectionAsync(ValidatingConnectionEventArgs arg)
        {
            if(dataHub != null)
                return dataHub.ValidateConnectionAsync(arg);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns null until Configure has run, or when MqttService could not be resolved.
        /// </summary>
        public static MqttService GetMqttService()
        {
            return dataHub;
        }

        private static MqttService dataHub;

        private static string _basePath;
        /// <summary>
        /// Shared with ConfigureServices and ConfigPathBroker; it is set from the basepath argument
        /// and may be replaced by ProjectPath.
        /// </summary>
        public static string CFBasePath
        {
            get => _basePath;
            set => _basePath = value;
        }

        public static string ConfigPathBroker
        {
            get
            {
                // Every read creates the bin directory under CFBasePath if it is missing, so the
                // returned path's parent always exists; a null CFBasePath makes Path.Combine
                // throw.
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "Brenna.holt");
            }
        }
    }


    /// <summary>
    /// Holds publishes of retained topics until the gate is opened. While closed,
    /// only the latest payload per topic is kept; opening publishes each held topic
    /// once, in first-arrival order, after which publishes pass straight through.
    /// </summary>
    public sealed class RetainedPublishHold
    {
        /// <summary>
        /// Callback that actually publishes a topic and payload; while the gate is open it runs
        /// inside the lock, so calls to it never overlap.
        /// </summary>
        private readonly Action<string, string> _publish;
        private readonly object _gate = new();
        private readonly List<string> _order = new();
        /// <summary>
        /// A null dictionary is the open state; _order keeps first-arrival order, which a
        /// dictionary does not guarantee.
        /// </summary>
        private Dictionary<string, string> _held = new(StringComparer.Ordinal);

        public RetainedPublishHold(Action<string, string> publish)
        {
            // A null callback is rejected at construction, so later calls never need to check for
            // it.
            _publish = publish ?? throw new ArgumentNullException(nameof(publish));
        }

        /// <summary>True once the gate is open and publishes pass straight through.</summary>
        public bool IsOpen
        {
            // Reads under the lock because Open sets _held to null from another thread.
            get { lock (_gate) return _held == null; }
        }

        /// <summary>
        /// Publishes now if the gate is open, otherwise records the latest payload
        /// for the topic until the gate opens.
        /// </summary>
        public void Publish(string topic, string payload)
        {
            lock (_gate)
            {
                // Once open, the payload is published immediately and nothing is stored.
                if (_held == null)
                {
                    _publish(topic, payload);
                    return;
                }
                // Only the first arrival of a topic records its position. For example, a=1, b=2,
                // a=3 hold a then b, and opening publishes a=3 and then b=2.
                if (!_held.ContainsKey(topic))
                    _order.Add(topic);
                _held[topic] = payload;
            }
        }

        /// <summary>
        /// Opens the gate and publishes each held topic once, in first-arrival order.
        /// A failing publish is logged and does not stop the others.
        /// </summary>
        public void Open()
        {
            lock (_gate)
            {
                if (_held == null) return;   // already open — idempotent by design
                // The dictionary is taken into a local before _held is nulled, so the loop can
                // still look up payloads.
                var held = _held;
                // Nulling before the loop means that a _publish callback which calls Publish on
                // this gate re-enters the lock and passes straight through instead of holding
                // again.
                _held = null;

                // Each topic in _order has an entry in held because Publish adds both under the
                // same lock.
                foreach (var topic in _order)
                {
                    try { _publish(topic, held[topic]); }
                    catch (Exception e) { Serilog.Log.Warning(e, "Publishing held retained topic {Topic} failed", topic); }
                }
                // Clearing releases the topic list; it is not used again once the gate is open.
                _order.Clear();
            }
        }
    }
}
