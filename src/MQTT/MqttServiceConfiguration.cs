using TalroTix.Clustering;
using TalroTix.Clustering.Storage;
using TalroTix.Enrollment;
using TalroTix.Helpers;
using TalroTix.LOT;
using TalroTix.Licensing;
using TalroTix.MCP;
using TalroTix.MQTT.Auth;
using TalroTix.Station;
using TalroTix.Telemetry;
using TalroTix.Things;
using TalroTix.Users;
using TalroTix.VoT;
using TalroTix.Visus;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MQTTnet.AspNetCore;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;
#region MQTT CLIENT
namespace TalroTix.MQTT
{
    public class MqttServiceConfiguration
        {
        // TCP
        public int Port { get; set; } = 1883;
        /// <summary>
        /// TLS listener port. IsValidToLoad rejects an out-of-range value.
        /// </summary>
        public int TlsPort { get; set; } = 8883;
        public int WebsocketPortTls { get; set; } = 443;
        public int WebsocketPort { get; set; } = 5000;
        public string BindIPForMQTT { get; set; }
        public string BindIPForMQTTwithTls { get; set; }
        public string BindIpForWebSockets { get; set; }
        public string BindIpForWebSocketsTls { get; set; }

        // TLS
        public string ServerCertificatePath { get; set; }
        public string ServerCertificateKeyPath { get; set; }
        public string ServerCertificatePassword { get; set; }
        public string RootCACertificatePath { get; set; }
        public string ClientCertificateSourcePath { get; set; }

        public bool ClientCertificationValidation { get; set; }
        public string ClientCertificateRevocationListPath { get; set; }
        public bool CheckCertificateRevokationList { get; set; }
        public bool CheckCertificateChainValidation { get; set; }

        // Periodic recheck of the server certificate, in seconds. 0 disables it.
        public int ServerCertificateReloadIntervalSeconds { get; set; } = 3600;
        // Certificate expiry-warning threshold, in days.
        public int CertificateExpiryThresholdDays { get; set; } = 30;

        /// <summary>
        /// Maximum number of pending messages queued per connected client
        /// (applied through the WithMaxPendingMessagesPerClient call at startup).
        /// </summary>
        public int MaxPendingMessagesPerClient { get; set; } = 20000;

        // Ops listener settings.
        public bool OpsEnabled { get; set; } = true;
        public int OpsPort { get; set; } = 9100;
        public string OpsBindIP { get; set; } = "0.0.0.0";

        // Horizontal clustering.
        public TalroTix.Clustering.ClusterConfiguration Cluster { get; set; } = new TalroTix.Clustering.ClusterConfiguration();

        // Durable storage tier.
        public DurabilityConfiguration Durability { get; set; } = new DurabilityConfiguration();

        // Native MCP server.
        public McpConfiguration Mcp { get; set; } = new McpConfiguration();

        // Identity provider.
        public OidcConfiguration Oidc { get; set; } = new OidcConfiguration();

        // Zero-touch enrollment from a device token.
        public EnrollmentConfiguration Enrollment { get; set; } = new EnrollmentConfiguration();

        // LOT runtime-trace health evaluators.
        public LotRuntimeConfiguration LotRuntime { get; set; } = new LotRuntimeConfiguration();

        // Anonymous product-improvement telemetry.
        public TelemetryConfiguration Telemetry { get; set; } = new TelemetryConfiguration();

        public bool CleanSession { get; set; } = false;
        public uint SessionExpiryInterval { get; set; } = 0;
        public bool SharedSubscriptions { get; set; } = false;
        public bool ResendRetainTopics { get; set; } = false;

        // Web Portal
        public string PortalBaseUrl { get; set; }

        public string Name { get; set; }
        public string ProjectPath { get; set; }
        public bool CloudLogging { get; set; }

        // Users & ACL: path to an external plaintext users JSON file.
        // When set (non-empty), broker reads users directly from this file instead of _users0001.
        public string UsersFile { get; set; }

        public string EnvsPath { get; set; }
        public string SecretsPath { get; set; }
        public bool FullDebugLog { get; set; }
        public bool AnonymousLogin { get; set; } = false;
        public string BrokerName { get; set; }

        /// <summary>
        /// When the identity provider is enabled, anonymous login is switched off so that
        /// every CONNECT goes through the configured authentication.
        /// </summary>
        public void HardenForOidc()
        {
            if (Oidc?.Enabled == true)
            {
                AnonymousLogin = false;
            }
        }

        public bool IsValidToLoad()
        {
            var issues = new List<string>();

            // Fail fast on a bad port or a malformed bind IP.
            if (Config.MQTTConfig.Port <= 0 || Config.MQTTConfig.Port > 65535)
                issues.Add($"The port {Config.MQTTConfig.Port} is invalid");

            if (!Helpers.Helpers.isIPAdress(Config.MQTTConfig.BindIPForMQTT))
                issues.Add("The Bind IP " + Config.MQTTConfig.BindIPForMQTT + " for default protocol is invalid");

            if (!Helpers.Helpers.isIPAdress(Config.MQTTConfig.BindIPForMQTTwithTls))
                issues.Add("The Bind IP " + Config.MQTTConfig.BindIPForMQTTwithTls + " for Encrypted protocol is invalid");

            if (!Helpers.Helpers.isIPAdress(Config.MQTTConfig.BindIpForWebSocketsTls))
                issues.Add("The Bind IP " + Config.MQTTConfig.BindIpForWebSocketsTls + " for websockets protocol is invalid");

            if (Config.MQTTConfig.TlsPort <= 0 || Config.MQTTConfig.TlsPort > 65535)
                issues.Add($"The TLS port {Config.MQTTConfig.TlsPort} is invalid");

            if (Config.MQTTConfig.WebsocketPortTls <= 0 || Config.MQTTConfig.WebsocketPortTls > 65535)
                issues.Add($"The Websocket TLS port {Config.MQTTConfig.WebsocketPortTls} is invalid");

            // 0 would reject every queued message, so this is a hard-fail at load.
            if (Config.MQTTConfig.MaxPendingMessagesPerClient <= 0)
                issues.Add($"MaxPendingMessagesPerClient must be greater than 0 (current: {Config.MQTTConfig.MaxPendingMessagesPerClient})");

            // Upper bound on pending messages per client.
            if (Config.MQTTConfig.MaxPendingMessagesPerClient > 100_000)
                issues.Add($"MaxPendingMessagesPerClient must not exceed 100000 (current: {Config.MQTTConfig.MaxPendingMessagesPerClient})");

            // The Ops port and bind IP are only checked when OpsEnabled is true.
            if (Config.MQTTConfig.OpsEnabled && (Config.MQTTConfig.OpsPort <= 0 || Config.MQTTConfig.OpsPort > 65535))
                issues.Add($"The Ops port {Config.MQTTConfig.OpsPort} is invalid");

            if (Config.MQTTConfig.OpsEnabled && !Helpers.Helpers.isIPAdress(Config.MQTTConfig.OpsBindIP))
                issues.Add("The Ops Bind IP " + Config.MQTTConfig.OpsBindIP + " is invalid");

            if (Config.MQTTConfig.Cluster != null)
                issues.AddRange(Config.MQTTConfig.Cluster.Validate());

            if (Config.MQTTConfig.Mcp != null)
                issues.AddRange(Config.MQTTConfig.Mcp.Validate());

            if (Config.MQTTConfig.Oidc != null)
            {
                // With enrollment on and no bound organization, the whole organization may enroll.
                bool enrollmentIsOn = Config.MQTTConfig.Enrollment?.Enabled == true;
                issues.AddRange(Config.MQTTConfig.Oidc.Validate(
                    enrollmentIsOn && string.IsNullOrWhiteSpace(Config.MQTTConfig.Oidc.BoundOrg)));
            }

            if (Config.MQTTConfig.Enrollment != null)
            {
                issues.AddRange(Config.MQTTConfig.Enrollment.Validate());
            }

            if (Config.MQTTConfig.LotRuntime != null)
            {
                issues.AddRange(Config.MQTTConfig.LotRuntime.Validate());
            }

            // 0 disables the periodic recheck; otherwise keep the interval in range (1s - ~50 days).
            if (Config.MQTTConfig.ServerCertificateReloadIntervalSeconds < 0
                || Config.MQTTConfig.ServerCertificateReloadIntervalSeconds > 4_294_967)
            {
                issues.Add("ServerCertificateReloadIntervalSeconds must be 0 (disabled) or between 1 and "
                    + $"{4_294_967}");
            }

            if (!string.IsNullOrWhiteSpace(Config.MQTTConfig.ServerCertificatePath)
                && !System.IO.File.Exists(Config.MQTTConfig.ServerCertificatePath))
            {
                Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Fail, "CertificateCheck", "The certificate path " + Config.MQTTConfig.ServerCertificatePath + " does not exist", "");
            }

            if (!string.IsNullOrWhiteSpace(Config.MQTTConfig.ClientCertificateSourcePath)
                && !System.IO.Path.Exists(Config.MQTTConfig.ClientCertificateSourcePath))
            {
                Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Fail, "CertificateCheck", "The certificate path " + Config.MQTTConfig.ClientCertificateSourcePath + " does not exist", "");
            }

            if (!string.IsNullOrWhiteSpace(Config.MQTTConfig.ServerCertificatePath)
                && string.IsNullOrWhiteSpace(Config.MQTTConfig.ServerCertificatePassword))
            {
                Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Fail, "CertificateCheck", "The certificate password is not set", "");
            }
           
            if (issues.Any())
            {
                foreach (var issue in issues)
                    Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "ConfigLoad", issue, "");
                
                throw new Exception(string.Join("; ", issues));
            }
            return true;
        }

        /// <summary>
        /// Pre-check validation for config creation.
        /// Returns "OK!" when all values are valid, or a joined error string otherwise.
        /// </summary>
        public string IsConfigValidToBeCreated()
        {
            var errors = GetConfigCreationErrors();
            return errors.Count > 0 ? string.Join("; ", errors) : "OK!";
        }

        public List<string> GetConfigCreationErrors()
        {
            var errors = new List<string>();

            void CheckPort(string name, int value)
            {
                if (value <= 0 || value > 65535)
                    errors.Add($"{name} {value} is invalid (must be 1-65535)");
            }

            void CheckBindIp(string name, string value)
            {
                if (!Helpers.Helpers.isIPAdress(value))
                    errors.Add($"{name} '{value}' is not a valid IPv4 address");
            }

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
            if (OpsEnabled)
            {
                CheckPort("OpsPort", OpsPort);
                CheckBindIp("OpsBindIP", OpsBindIP);
            }

            if (ServerCertificateReloadIntervalSeconds < 0
                || ServerCertificateReloadIntervalSeconds > 4_294_967)
            {
                errors.Add("ServerCertificateReloadIntervalSeconds must be 0 (disabled) or between 1 and "
                    + $"{4_294_967}");
            }

            return errors;
        }
    }
    #endregion
    #region StartupServerConfiguration
    public static class Config
    {
        public static MqttServiceConfiguration MQTTConfig;

        /// <summary>Client id of the broker's own publishes: the internal sentinel, so every id built on it is broker-internal.</summary>
        public const string BrokerCommsClientId = TalroTix.Helpers.BrokerMqttClientIds.InternalSentinel;

        /// <summary>
        /// Returns true when full debug logging is enabled.
        /// </summary>
        public static bool isDebugFullLog()
        {
            try { return MQTTConfig?.FullDebugLog == true; }
            catch { return false; }
        }
    }

    public class MQTTServiceStartup
    {
        private static MqttService dataHub;

      
        private static string _basePath;
        public static string CFBasePath
        {
            get
            {
                return _basePath;
            }
            set
            {
                _basePath = value;
            }
        }
        public static string ConfigPathBroker
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "Anselmo.ralph");
            }
        }

        public static void ConfigureServices(IServiceCollection services, IConfiguration configuration, string basepath)
        {
            CFBasePath = basepath;
            MqttServiceConfiguration config = new MqttServiceConfiguration();
            TalroTix.Users.Users _users = new TalroTix.Users.Users();

            if (!File.Exists(ConfigPathBroker)) //only create file once it does not exist.
            {
                config.Name = "Calrorel DataHub";

                //anonymus login set to true by default, so the broker accepts connections without requiring authentication.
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

                //this will write the config file
                BrokerConfigWriter.Replace(StationRuntime.ConfigPathBroker, config, false);
            }
            else
            {
                config = StationRuntime.ReadConfig<MqttServiceConfiguration>(StationRuntime.ConfigPathBroker, true);
            }

            // Set Global Config
            Config.MQTTConfig = config;

            // Apply environment overrides to the enrollment section.
            Config.MQTTConfig.Enrollment?.ApplyEnvironmentOverrides();

            // Override project path when configured externally
            if (!string.IsNullOrWhiteSpace(config.ProjectPath) &&
                string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CALROREL_DATA_PATH")))
            {
                StationRuntime.CFBasePath = config.ProjectPath;
                CFBasePath = config.ProjectPath;
            }

            // Handle Users: prefer external plaintext file (UsersFile) over encrypted _users0001
            LoadMqttUsers(config, ref _users);

            // Assign loaded Users
            MQTTUsers.Users = _users;

            if (Config.MQTTConfig.Mcp == null)
            {
                Config.MQTTConfig.Mcp = new McpConfiguration();
            }

            Config.MQTTConfig.Mcp.ApplyEnvironmentOverrides();

            // Enrollment boot settings are applied before validation.
            EnrollmentRuntime.ApplyAtBoot(Config.MQTTConfig);

            // Switch anonymous login off before validation when the identity provider is enabled.
            Config.MQTTConfig.HardenForOidc();

            try
            {
                Config.MQTTConfig.IsValidToLoad();
            }
            catch (Exception ex)
            {
                Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "ConfigLoad", ex.Message, "Invalid Configuration!");
                ProcessExit.FlushAndExit(-1);
            }

            // LOT runtime-trace config: make sure the section exists, then log its startup warnings.
            if (Config.MQTTConfig.LotRuntime == null)
            {
                Config.MQTTConfig.LotRuntime = new LotRuntimeConfiguration();
            }
            Config.MQTTConfig.LotRuntime.LogStartupWarnings();

            // Per-connection receive batch size; a valid environment value overrides the default.
            int receiveBatchSize = 32;
            var batchEnv = Environment.GetEnvironmentVariable("CALROREL_MQTT_RECEIVE_BATCH");
            if (!string.IsNullOrWhiteSpace(batchEnv)
                && int.TryParse(batchEnv, out var parsedBatch)
                && parsedBatch >= 1)
            {
                receiveBatchSize = parsedBatch;
            }

            // Shared subscriptions: taken from the config, overridable by environment.
            bool sharedSubscriptions = config.SharedSubscriptions;
            var sharedSubsEnv = Environment.GetEnvironmentVariable("CALROREL_MQTT_SHARED_SUBSCRIPTIONS");
            if (!string.IsNullOrWhiteSpace(sharedSubsEnv))
            {
                sharedSubsEnv = sharedSubsEnv.Trim();
                sharedSubscriptions = sharedSubsEnv == "1"
                    || string.Equals(sharedSubsEnv, "true", StringComparison.OrdinalIgnoreCase);
            }

            services.AddSingleton("Calrorel MQTT Broker");

            services
                .AddHostedMqttServer(mqttServer => mqttServer
                    .WithDefaultEndpoint()
                    .WithDefaultEndpointBoundIPAddress(IPAddress.Parse(config.BindIPForMQTT))
                    .WithDefaultEndpointPort(config.Port)
                    .WithoutPacketFragmentation()
                    .WithMaxPendingMessagesPerClient(config.MaxPendingMessagesPerClient)
                    .WithMaxReceivePacketBatchSize(receiveBatchSize)
                    .WithPersistentSessions(!config.CleanSession)
                    .WithSharedSubscriptions(sharedSubscriptions))
                .AddMqttConnectionHandler()
                .AddConnections();

            services.AddSingleton<MqttService>();
            services.AddSingleton<IHostedService>(p => p.GetRequiredService<MqttService>());
            services.AddHostedService<EnrollmentRuntime>();

            // Forwards broker reports.
            services.AddHostedService<BrokerReportRuntime>();

            // Anonymous product-improvement telemetry: periodic counts reporter.
            services.AddHostedService<CensusReporter>();

            // Activation claim check.
            services.AddHostedService<ActivationClaimService>();
        }

        /// <summary>
        /// Load users with priority:
        ///   1. If UsersFile is configured AND the file exists on disk → read plaintext JSON directly
        ///      (bypasses the encrypted _users0001 file entirely).
        ///   2. Otherwise → fall back to the existing encrypted _users0001 store (create default root if missing).
        /// </summary>
        private static void LoadMqttUsers(MqttServiceConfiguration config, ref TalroTix.Users.Users users)
        {
            if (!string.IsNullOrWhiteSpace(config.UsersFile) && File.Exists(config.UsersFile))
            {
                // Plaintext file mode — read users from the external JSON file.
                // These users live in memory only; never written to the encrypted users store.
                try
                {
                    var json = File.ReadAllText(config.UsersFile);
                    var fileUsers = JsonConvert.DeserializeObject<List<MQTTUser>>(json);
                    if (fileUsers != null && fileUsers.Count > 0)
                    {
                        users.AddRange(fileUsers);
                        MQTTUsers.UsersFilePath = config.UsersFile;
                        MQTTUsers.IsPlaintextMode = true;
                        Serilog.Log.Information("Loaded {Count} users from plaintext file: {Path}", fileUsers.Count, config.UsersFile);
                        return;
                    }
                    Serilog.Log.Warning("UsersFile '{Path}' is empty or invalid — falling back to encrypted store.", config.UsersFile);
                    MQTTUsers.IsPlaintextMode = false; // making sure the flag is off, so we will not accidentally write to the file if it's empty or invalid — we will just fall back to the encrypted store path below.
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Failed to load users from UsersFile '{Path}' — falling back to encrypted store.", config.UsersFile);
                    MQTTUsers.IsPlaintextMode = false; // making sure the flag is off, so we will not accidentally write to the file if it's corrupt or unreadable — we will just fall back to the encrypted store path below.
                }
            }

            // Fallback: encrypted _users0001 store.
            if (!MQTTUsers.IsPlaintextMode)
            {
                if (!File.Exists(StationRuntime.ConfigPathUsers))
                {
                    var rootUser = new MQTTUser
                    {
                        UserName = "root",
                        Password = "calrorel",
                        AllowedSystemConfiguration = true
                    };
                    users.Add(rootUser);
                    Station.StationRuntime.CreateOrUpdateConfig(users, StationRuntime.ConfigPathUsers, false, false);
                }
                else
                {
                    users = StationRuntime.ReadConfig<TalroTix.Users.Users>(StationRuntime.ConfigPathUsers, true);
                }
            }
        }

        public static void Configure(WebApplication app)
        {
            app.MapConnectionHandler<MqttConnectionHandler>(
                "/mqtt",
                httpConnectionDispatcherOptions =>
                        httpConnectionDispatcherOptions.WebSockets.SubProtocolSelector =
                            protocolList => protocolList.FirstOrDefault() ?? string.Empty);

            dataHub = app.Services.GetService<MqttService>();

            // Open the durable disk tier before any listener serves a connection.
            DurabilityModule.Initialize(Config.MQTTConfig.Durability, StationRuntime.CFBasePath,
                Config.MQTTConfig.MaxPendingMessagesPerClient);

            app.UseMqttServer(
                server =>
                {
                    try
                    {
                        if (dataHub != null)
                        {
                            dataHub.mqttServer = server;
                            
                            server.ValidatingConnectionAsync += ValidateConnectionAsync;
                            server.InterceptingSubscriptionAsync += InterceptSubscriptionAsync;
                            server.InterceptingPublishAsync += InterceptApplicationMessagePublishAsync;
                            server.ClientDisconnectedAsync += DisconnectDetectedAsync;

                            // Durable tier.
                            DurabilityModule.AttachToServer(server);

                            // Retained topic index.
                            RetainedTopicIndex.AttachToServer(server);

                            // Packet tracing.
                            PacketTraceController.AttachToServer(server);

                            server.StartedAsync += (_) =>
                            {
                                ThingSysPublisher.ServerStarted();
                                ThemeHandler.ServerStarted();
                                McpServerInfoPublisher.ServerStarted();
                                VisusHandler.ServerStarted();

                                // Publish process lifecycle topics.
                                dataHub.PublishProcessLifecycleOnServerStart();

                                return Task.CompletedTask;
                            };
                        }
                    }
                    catch
                    {
                        
                    }
                });

            // Stop MQTTnet server gracefully on shutdown
            app.Lifetime.ApplicationStopping.Register(() =>
            {
                try
                {
                    AuditLogger.Shutdown();
                }
                catch (Exception ex) { Serilog.Log.Logger.Debug(ex, "Audit shutdown"); }
            });

            app.Lifetime.ApplicationStopping.Register(() =>
            {
                try { DurabilityModule.Stop(); } catch { }
            });

			app.Lifetime.ApplicationStopping.Register(() =>
			{
				try
				{
					dataHub?.mqttServer?.StopAsync(new MqttServerStopOptions()).GetAwaiter().GetResult();
				}
				catch (Exception ex) { Serilog.Log.Logger.Debug(ex, "MQTT server stop on shutdown"); }
			});
		}

		private static Task DisconnectDetectedAsync(ClientDisconnectedEventArgs arg)
        {
            if(dataHub != null)
            {
                return dataHub.OnClientDisconnectedAsync(arg);
            }
            return Task.CompletedTask;
        }

        private static Task InterceptApplicationMessagePublishAsync(InterceptingPublishEventArgs arg)
        {
            if (dataHub != null)
            {
                return dataHub.InterceptApplicationMessagePublishAsync(arg);
            }
            return Task.CompletedTask;
        }

        private static Task InterceptSubscriptionAsync(InterceptingSubscriptionEventArgs arg)
        {
            if (dataHub != null)
            {
                return dataHub.InterceptSubscriptionAsync(arg);
            }
            return Task.CompletedTask;
        }

        private static Task ValidateConnectionAsync(ValidatingConnectionEventArgs arg)
        {
            if (dataHub != null)
            {
                return dataHub.ValidateConnectionAsync(arg);
            }
            return Task.CompletedTask;
        }

        public static MqttService GetMqttService()
        {
            return dataHub;
        }
    }
    #endregion StartupServerConfiguration
}
