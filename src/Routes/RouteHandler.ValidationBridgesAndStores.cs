/*
 * Validates connector (route) definitions before they are used: gRPC, MQTT bridge, video input,
 * REST API, MQTT cluster, federation, file storage, CrateDB, MongoDB and Snowflake. Each connector
 * validator takes the parsed route and a shared CommandResult, sets Success to true, then adds
 * errors or warnings and clears Success on each failed check, so later checks only ever turn it
 * false. Several validators keep going after a failure so that one pass reports as many problems
 * as possible. The connectionOnly flag on the gRPC and MQTT bridge cores drops the event and
 * mapping requirements. TryGetAgentQueryable looks up a registered route that can answer agent
 * queries.
 */
using TalroTix.Clustering.Federation;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.Streaming;
using TalroTix.Station;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Routes;

public static partial class RouteHandler
{
    /// <summary>
    /// Checks run in a fixed order: the GRPC_CONFIG block, ADDRESS, RPC_TYPE, the route-level
    /// deadline, building the call configuration, then each event. Only a missing block stops
    /// early; the other failures accumulate. The built configuration is then used to check each
    /// event's call.
    /// </summary>
    private static void ValidateGrpcRouteConfigurationCore(
        LOT.RouteProvider route,
        CommandResult result,
        bool connectionOnly)
    {
        // Reset first so that only the checks below decide the outcome; each of them can only set
        // it back to false.
        result.Success = true;

        var grpcConfig = route.Configs.FirstOrDefault(c =>
            c.ConfigType.Equals("GRPC_CONFIG", StringComparison.OrdinalIgnoreCase));

        if (grpcConfig == null)
        {
            result.Errors.Add("Missing GRPC_CONFIG block.");
            result.Success = false;
            return;
        }

        if (!grpcConfig.Settings.ContainsKey("ADDRESS") || string.IsNullOrWhiteSpace(grpcConfig.Settings["ADDRESS"]))
        {
            result.Errors.Add("Missing required parameter 'ADDRESS' in GRPC_CONFIG.");
            result.Success = false;
        }

        // An absent RPC_TYPE resolves to UNARY, so leaving it out passes. The error quotes the
        // value through SettingAsWritten rather than the resolved value.
        var rpcType = GetResolvedSetting(grpcConfig.Settings, "RPC_TYPE", "UNARY");
        if (!GrpcRouteClient.TryParseRpcType(rpcType, out _))
        {
            result.Errors.Add(
                $"Invalid RPC_TYPE {SettingAsWritten(grpcConfig.Settings, "RPC_TYPE", rpcType)}. "
                + "Allowed: UNARY, SERVER_STREAM, CLIENT_STREAM, BIDI.");
            result.Success = false;
        }

        // The null event name marks this as the route-level deadline. The same call is made again
        // for each event below.
        var deadlineAccepted = TryAcceptDeadline(grpcConfig.Settings, null, result);
        // The configuration stays null unless the deadline was accepted and ADDRESS is non-blank.
        // A null value later skips the per-event call checks.
        GrpcRouteConfig grpcRouteConfig = null;
        if (deadlineAccepted
            && grpcConfig.Settings.TryGetValue("ADDRESS", out var address)
            && !string.IsNullOrWhiteSpace(address))
        {
            try
            {
                grpcRouteConfig = GrpcRouteClient.GetGrpcConfig(route);
                // A null route name is passed as an empty string.
                grpcRouteConfig.OutboundAuth.Validate(route.Name ?? "", "GRPC_CONFIG");
            }
            catch (Exception ex)
            {
                // Any exception from building the configuration or validating outbound auth
                // becomes an error message instead of escaping the validator.
                result.Errors.Add(ex.Message);
                result.Success = false;
            }
        }

        // With connectionOnly the method returns with whatever Success the connection checks left.
        // Otherwise a route with no events fails.
        if (route.Mappings == null || route.Mappings.Count == 0)
        {
            // A connection-only check does not need any events.
            if (connectionOnly)
                return;

            result.Errors.Add("At least one ADD EVENT block is required for GRPC.");
            result.Success = false;
            return;
        }

        var hasValidEvent = false;
        // Tracks whether an event failed only on its deadline, so the generic "at least one event"
        // error is not added on top. Example: one event with no DESTINATION_TOPIC and one with a
        // rejected deadline leaves hasValidEvent false and this flag true, so no generic error is
        // added. With only the missing-topic event, the generic error is added as well.
        var eventDeadlineRejected = false;
        foreach (var mapping in route.Mappings)
        {
            var sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
            var destinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");
            if (string.IsNullOrWhiteSpace(sourceTopic) || string.IsNullOrWhiteSpace(destinationTopic))
            {
                result.Errors.Add($"EVENT '{mapping.Name}' requires SOURCE_TOPIC and DESTINATION_TOPIC.");
                result.Success = false;
                continue;
            }

            // An event's RPC_TYPE defaults to empty, and a blank value skips the parse check. Only
            // a written, unparseable value is rejected.
            var eventRpcType = GetResolvedSetting(mapping.Settings, "RPC_TYPE", "");
            if (!string.IsNullOrWhiteSpace(eventRpcType) && !GrpcRouteClient.TryParseRpcType(eventRpcType, out _))
            {
                result.Errors.Add(
                    $"Invalid RPC_TYPE {SettingAsWritten(mapping.Settings, "RPC_TYPE", eventRpcType)}. "
                    + "Allowed: UNARY, SERVER_STREAM, CLIENT_STREAM, BIDI.");
                result.Success = false;
                continue;
            }

            // The code here adds no error of its own when the deadline is rejected. It only
            // records the rejection and skips the event.
            if (!TryAcceptDeadline(mapping.Settings, mapping.Name, result))
            {
                eventDeadlineRejected = true;
                continue;
            }

            // Call resolution is checked only when the route-level configuration was built.
            // Otherwise an event that passes the earlier checks still counts as valid.
            if (grpcRouteConfig != null)
            {
                try
                {
                    // The event's call is resolved against the built configuration and its
                    // settings. Any exception from resolving or requiring it becomes an error for
                    // this event.
                    GrpcRouteClient.RequireResolvedCall(
                        mapping.Name ?? "",
                        GrpcRouteClient.ResolveEventCall(grpcRouteConfig, mapping.Settings, mapping.Name));
                }
                catch (Exception ex)
                {
                    result.Errors.Add(ex.Message);
                    result.Success = false;
                    continue;
                }
            }

            hasValidEvent = true;
        }

        if (!hasValidEvent && !eventDeadlineRejected)
        {
            result.Errors.Add("GRPC connector requires at least one ADD EVENT with SOURCE_TOPIC and DESTINATION_TOPIC.");
            result.Success = false;
        }
    }

    /// <summary>
    /// Full validation, so at least one mapping is required.
    /// </summary>
    private static void ValidateMqttBridgeRouteConfiguration(
        LOT.RouteProvider route,
        CommandResult result)
    {
        ValidateMqttBridgeRouteConfigurationCore(route, result, false);
    }

    /// <summary>
    /// Unlike the gRPC core, this continues after a missing section, so missing SOURCE_CONFIG and
    /// DESTINATION_CONFIG are both reported in one pass.
    /// </summary>
    private static void ValidateMqttBridgeRouteConfigurationCore(
    LOT.RouteProvider route,
    CommandResult result,
    bool connectionOnly)
    {
        result.Success = true;

        var hasSourceConfig = route.Configs.Any(c =>
            c.ConfigType.Equals("SOURCE_CONFIG", StringComparison.OrdinalIgnoreCase));

        var hasDestConfig = route.Configs.Any(c =>
            c.ConfigType.Equals("DESTINATION_CONFIG", StringComparison.OrdinalIgnoreCase));

        // MQTT_CONFIG is only looked for so that the missing-source error can tell the user to use
        // SOURCE_CONFIG instead.
        var hasMqttConfig = route.Configs.Any(c =>
            c.ConfigType.Equals("MQTT_CONFIG", StringComparison.OrdinalIgnoreCase));

        if (!hasSourceConfig)
        {
            result.Errors.Add(hasMqttConfig
                ? "MQTT_BRIDGE requires ADD SOURCE_CONFIG (not MQTT_CONFIG). Use SOURCE_CONFIG for the local/source broker and DESTINATION_CONFIG for the remote broker."
                : "Missing required ADD SOURCE_CONFIG block for MQTT_BRIDGE connector.");
            result.Success = false;
        }

        if (!hasDestConfig)
        {
            result.Errors.Add("Missing required ADD DESTINATION_CONFIG block for MQTT_BRIDGE connector.");
            result.Success = false;
        }

        // Validate each side in isolation: WITH BROKER SELF points that side at this
        // broker, so its own BROKER_ADDRESS / PASSWORD rules must not apply.
        foreach (var section in new[] { "SOURCE_CONFIG", "DESTINATION_CONFIG" })
        {
            // Only the first section of each type is checked. A missing section is skipped here
            // because it was already reported above.
            var settings = route.Configs
                .FirstOrDefault(c => c.ConfigType.Equals(section, StringComparison.OrdinalIgnoreCase))
                ?.Settings;

            if (settings == null)
                continue;

            // BROKER is compared case-insensitively, so "self" also skips both checks for that
            // side.
            if (settings.TryGetValue("BROKER", out var brokerSelector)
                && brokerSelector.Equals("SELF", StringComparison.OrdinalIgnoreCase))
                continue;

            // IsSet strips surrounding double quotes before the blank test. A value written as ""
            // therefore counts as unset and fails here.
            if (!IsSet(settings, "BROKER_ADDRESS"))
            {
                result.Errors.Add(
                    $"{section} needs BROKER_ADDRESS, or WITH BROKER SELF to use this broker.");
                result.Success = false;
            }

            // Only PASSWORD without USERNAME is rejected. USERNAME alone passes, as does leaving
            // both out.
            if (IsSet(settings, "PASSWORD") && !IsSet(settings, "USERNAME"))
            {
                result.Errors.Add(
                    $"{section} sets PASSWORD without USERNAME. Set USERNAME as well, or leave both "
                    + "out for a broker that does not require a login.");
                result.Success = false;
            }
        }

        // A settings entry only counts as configured when it has a non-empty value.
        bool IsSet(System.Collections.Generic.Dictionary<string, string> s, string key) =>
            s.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v?.Trim('"'));

        // A connection-only check skips the mapping requirement entirely.
        if (!connectionOnly && !route.Mappings.Any())
        {
            result.Errors.Add("MQTT_BRIDGE requires at least one ADD MAPPING block with SOURCE_TOPIC, DESTINATION_TOPIC, and DIRECTION.");
            result.Success = false;
        }

        // The summary Message is set only on failure. The individual reasons stay in Errors.
        if (!result.Success)
            result.Message = $"MQTT_BRIDGE connector '{route.Name}' configuration is incomplete.";
    }

    /// <summary>
    /// SOURCE is required and FRAME_RATE is optional. There is no early return after a missing
    /// SOURCE, so a bad FRAME_RATE is reported alongside it.
    /// </summary>
    private static void ValidateVideoInputRouteConfiguration(LOT.RouteProvider route, CommandResult result)
    {
        result.Success = true;
        var videoConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("VIDEO_INPUT_CONFIG", StringComparison.OrdinalIgnoreCase));
        if (videoConfig == null)
        {
            result.Errors.Add("Missing VIDEO_INPUT_CONFIG block.");
            result.Success = false;
            return;
        }

        if (!videoConfig.Settings.ContainsKey("SOURCE") || string.IsNullOrWhiteSpace(videoConfig.Settings["SOURCE"]))
        {
            result.Errors.Add("Missing required parameter 'SOURCE' in VIDEO_INPUT_CONFIG.");
            result.Success = false;
        }

        // Example values: "30" and "60" pass, while "0", "61" and "abc" fail.
        if (videoConfig.Settings.ContainsKey("FRAME_RATE"))
        {
            // Optional; when present it must be a whole number from 1 to 60.
            if (!int.TryParse(videoConfig.Settings["FRAME_RATE"], out var fr) || fr <= 0 || fr > 60)
            {
                result.Errors.Add("FRAME_RATE must be a valid integer between 1 and 60.");
                result.Success = false;
            }
        }
    }

    /// <summary>
    /// Later failures overwrite Message, so when both the port and BASE_ADDRESS fail, Message holds
    /// the BASE_ADDRESS text. Errors keeps both.
    /// </summary>
    internal static void ValidateRestApiRouteConfiguration(LOT.RouteProvider route, CommandResult result)
    {
        result.Success = true;
        var restConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));
        if (restConfig == null)
        {
            result.Success = false;
            result.Message = "REST_API_CONFIG section is required for REST_API connector.";
            result.Errors.Add("Add 'ADD REST_API_CONFIG' section to your connector definition.");
            return;
        }

        // Validate server-specific settings if enabled
        var enableServer = ParseBoolSetting(restConfig.Settings, "ENABLE_SERVER", "true");
        if (enableServer)
        {
            // An absent SERVER_PORT falls back to "8080" and passes. "0", "70000" or "http" fail.
            if (!int.TryParse(restConfig.Settings.GetValueOrDefault("SERVER_PORT", "8080"), out var serverPort) || serverPort <= 0 || serverPort > 65535)
            {
                result.Success = false;
                result.Message = "Invalid SERVER_PORT for REST_API connector. Must be between 1 and 65535.";
                result.Errors.Add("SERVER_PORT must be a valid port number between 1 and 65535.");
            }
        }

        // An enable flag counts only when it parses as a bool that is true.
        bool ParseEnableFlag(string settingKey, string fallback)
            => bool.TryParse(restConfig.Settings.GetValueOrDefault(settingKey, fallback), out var b) && b;

        // Validate client-specific settings if enabled. The client defaults ON unless
        // ENABLE_SERVER is explicitly true.
        var serverForDefault = ParseEnableFlag("ENABLE_SERVER", "false");
        // This default uses the strict flag, whose fallback is "false", unlike the server check
        // above, whose fallback is "true". With ENABLE_SERVER absent, the server port is checked
        // and the client also defaults on, so BASE_ADDRESS is required. With ENABLE_SERVER "true",
        // the client defaults off. With a value bool.TryParse rejects, such as "yes", the client
        // defaults on.
        var clientDefault = serverForDefault ? "false" : "true";
        var enableClient = ParseBoolSetting(restConfig.Settings, "ENABLE_CLIENT", clientDefault);
        if (enableClient)
        {
            var baseAddress = restConfig.Settings.GetValueOrDefault("BASE_ADDRESS");
            // Only a missing or empty value fails this test.
            if (string.IsNullOrEmpty(baseAddress))
            {
                result.Success = false;
                result.Message = "BASE_ADDRESS is required when ENABLE_CLIENT is true for REST_API connector.";
                result.Errors.Add("Add BASE_ADDRESS parameter when ENABLE_CLIENT is true.");
            }
        }
    }

    /// <summary>
    /// Only CLUSTER_CONFIG and its BROKER_ADDRESS are checked. The messages name route.Type, so one
    /// validator serves any connector type routed here.
    /// </summary>
    internal static void ValidateMqttClusterRouteConfiguration(
    LOT.RouteProvider route,
    CommandResult result)
    {
        result.Success = true;

        var clusterConfig = route.Configs.FirstOrDefault(c =>
            c.ConfigType.Equals("CLUSTER_CONFIG", StringComparison.OrdinalIgnoreCase));

        if (clusterConfig == null)
        {
            result.Success = false;
            result.Message = $"CLUSTER_CONFIG section is required for {route.Type} connector.";
            result.Errors.Add("Add 'ADD CLUSTER_CONFIG' section to your connector definition.");
            return;
        }

        if (string.IsNullOrWhiteSpace(
            clusterConfig.Settings.GetValueOrDefault("BROKER_ADDRESS")))
        {
            result.Success = false;
            result.Message =
                "Missing required parameter 'BROKER_ADDRESS' in CLUSTER_CONFIG.";
            result.Errors.Add("BROKER_ADDRESS is required for MQTT_CLUSTER connectors.");
        }

    }

    /// <summary>
    /// Validates a FEDERATION connector: the FEDERATION_CONFIG section must exist and
    /// the link configuration built from it must pass its own validation.
    /// </summary>
    private static void ValidateFederationRouteConfiguration(
        LOT.RouteProvider route,
        CommandResult result)
    {
        // The order matters: the section must exist, the link configuration must build without
        // throwing, and its own Validate list must be empty. Only then is the control-lane push
        // warning considered.
        result.Success = true;

        var federationConfig = route.Configs.FirstOrDefault(c =>
            c.ConfigType.Equals("FEDERATION_CONFIG", StringComparison.OrdinalIgnoreCase));

        if (federationConfig == null)
        {
            result.Success = false;
            result.Message = $"FEDERATION_CONFIG section is required for {route.Type} connector.";
            result.Errors.Add("Add 'ADD FEDERATION_CONFIG' section to your connector definition.");
            return;
        }

        FederationLinkConfig cfg;
        try
        {
            // An exception while building the configuration is reported with its message, and the
            // method stops before cfg is used.
            cfg = GetFederationLinkConfig(route);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Invalid FEDERATION_CONFIG for connector '{route.Name}'.";
            result.Errors.Add(ex.Message);
            return;
        }

        // Every error from the link configuration's own validation is copied into Errors.
        var errors = cfg.Validate();
        if (errors.Count > 0)
        {
            result.Success = false;
            result.Message = $"Invalid FEDERATION connector '{route.Name}'.";
            result.Errors.AddRange(errors);
            return;
        }

        // This is a warning only and leaves Success true. It appears only when the control lane
        // and push are both enabled on an otherwise valid link.
        if (cfg.ControlLaneEnabled && cfg.ControlLanePush)
        {
            result.Warnings.Add(
                "CONTROL_PUSH is enabled: the remote site must declare a reciprocal receiving "
                + $"FEDERATION connector (CONTROL_LANE true, CONTROL_PUSH false, matching "
                + $"REMOTE_CLUSTER_ID + a federation service account) reachable at its VIP; otherwise "
                + $"pushed control writes will dead-end and retry indefinitely.");
        }
    }

    // ==========================================================
    // FILE STORAGE VALIDATION
    // ==========================================================
    private static void ValidateFileStorageRouteConfiguration(
        LOT.RouteProvider route,
        CommandResult result)
    {
        // The early returns guarantee that ValidateFileStorageDirectory only runs when STORAGE_DIR
        // is present and non-blank in the raw settings.
        result.Success = true;

        var fileStorageConfig = route.Configs.FirstOrDefault(c =>
            c.ConfigType.Equals("FILE_STORAGE_CONFIG", StringComparison.OrdinalIgnoreCase));

        if (fileStorageConfig == null)
        {
            result.Errors.Add("Missing FILE_STORAGE_CONFIG block.");
            result.Success = false;
            return;
        }

        if (!fileStorageConfig.Settings.ContainsKey("STORAGE_DIR") ||
            string.IsNullOrWhiteSpace(fileStorageConfig.Settings["STORAGE_DIR"]))
        {
            // The error text is followed by a storage hint for the current context and route name.
            result.Errors.Add(
                "Missing required parameter 'STORAGE_DIR' in FILE_STORAGE_CONFIG. "
                + BrokerStorage.Hint(StorageContext.Current, route.Name));
            result.Success = false;
            return;
        }

        ValidateFileStorageDirectory(route, fileStorageConfig.Settings, result);
    }

    /// <summary>
    /// Checks that a FILE_STORAGE_CONFIG directory can actually be used, and reports a
    /// specific reason when it can't: an unusable path, an invalid FILE_PATTERN or a
    /// directory the broker cannot write to.
    /// </summary>
    internal static void ValidateFileStorageDirectory(
        LOT.RouteProvider route,
        Dictionary<string, string> settings,
        CommandResult result)
    {
        // The resolved value drives the checks, while storageWritten below is what the messages
        // quote back to the user.
        var storageDir = GetResolvedSetting(settings, "STORAGE_DIR");
        if (string.IsNullOrWhiteSpace(storageDir))
            return; // presence check happens before this is called

        var storageWritten = SettingAsWritten(settings, "STORAGE_DIR", storageDir);

        // Resolve the directory: an unusable path is an error, a doubtful one a warning.
        var resolution = BrokerStorage.Resolve(storageDir, storageWritten);
        // The first failed stage ends the method. Message is filled only when still empty, so a
        // summary set earlier is kept.
        if (!resolution.Success)
        {
            result.Errors.Add(resolution.Error);
            if (string.IsNullOrEmpty(result.Message))
                result.Message = resolution.Error;
            result.Success = false;
            return;
        }
        // A resolution warning is recorded but does not clear Success.
        if (resolution.Warning != null)
            result.Warnings.Add(resolution.Warning);

        // FILE_PATTERN is only formatted at runtime, so shape-check it here against
        // "table" to catch a bad pattern before deployment.
        var filePattern = GetResolvedSetting(settings, "FILE_PATTERN", "{0}.json");
        // "{1}" is rewritten to "{0}" so the pattern can be formatted with the single test name.
        // Example: "{0}_{1}.json" becomes "{0}_{0}.json", which gives "table_table.json"; the
        // default "{0}.json" gives "table.json". A pattern such as "{2}.json" throws
        // FormatException. The formatted name is then combined with the resolved directory through
        // CombineContained. Only the three listed exception types are turned into errors.
        try
        {
            BrokerStorage.CombineContained(resolution.FullPath,
                string.Format(filePattern.Replace("{1}", "{0}"), "table"));
        }
        catch (Exception ex) when (ex is System.InvalidOperationException
                                || ex is System.FormatException
                                || ex is System.ArgumentException)
        {
            var patternWritten = SettingAsWritten(settings, "FILE_PATTERN", filePattern);
            // The exception text is included only when the pattern as written starts with a single
            // quote. Otherwise the message names the pattern without details.
            result.Errors.Add(patternWritten.StartsWith('\'')
                ? $"FILE_PATTERN {patternWritten} is invalid: {ex.Message}"
                : $"FILE_PATTERN {patternWritten} is invalid.");
            result.Success = false;
            return;
        }

        // The broker must be able to write into the storage folder.
        var probe = BrokerStorage.ProbeWritable(resolution.FullPath);
        if (!probe.Writable)
        {
            var why = BrokerStorage.DescribeUnwritable(storageDir, resolution.FullPath,
                probe.Error, route.Name, null, storageWritten);
            result.Errors.Add(why);
            if (string.IsNullOrEmpty(result.Message))
                result.Message = why;
            result.Success = false;
        }
    }

    // ==========================================================
    // CRATEDB VALIDATION (ADD CRATEDB_CONFIG)
    // ==========================================================
    private static void ValidateCrateDBRouteConfiguration(
    LOT.RouteProvider route,
    CommandResult result)
    {
        // The section type is matched with ==, so unlike the other validators here its case must
        // be exact. All failures go through AddCrateDbConfigError, so the first one becomes
        // Message.
        result.Success = true;

        var configNode = route.Configs.FirstOrDefault(c => c.ConfigType == "CRATEDB_CONFIG");
        if (configNode == null)
        {
            AddCrateDbConfigError(result, "CRATEDB_CONFIG section is required for " + route.Type + " connector.");
            return;
        }

        // A missing HOST is recorded but validation continues, so port and timeout problems are
        // reported in the same pass.
        if (string.IsNullOrWhiteSpace(GetResolvedSetting(configNode.Settings, "HOST")))
            AddCrateDbConfigError(result, "CRATEDB_CONFIG requires WITH HOST.");

        // PORT (default "5432") and COMMAND_TIMEOUT (default "30") share one try block. When PORT
        // throws, COMMAND_TIMEOUT is not parsed in this pass.
        try
        {
            CrateDBHandler.ParsePort(GetResolvedSetting(configNode.Settings, "PORT", "5432"));
            CrateDBHandler.ParseCommandTimeout(GetResolvedSetting(configNode.Settings, "COMMAND_TIMEOUT", "30"));
        }
        catch (ArgumentException ex)
        {
            AddCrateDbConfigError(result, ex.Message);
        }

        // Parse-check the remaining connection options up front.
        CheckCrateDbSetting(result, () =>
            CrateDBHandler.ParseConnectionTimeout(GetResolvedSetting(configNode.Settings, "CONNECTION_TIMEOUT", "15")));
        // Each flag is parsed in its own guarded call, defaulting to "false", so a bad USE_SSL
        // does not hide a bad TRUST_SERVER_CERTIFICATE.
        foreach (var key in new[]
        {
            "USE_SSL",
            "TRUST_SERVER_CERTIFICATE"
        })
        {
            CheckCrateDbSetting(result, () =>
                CrateDBHandler.ParseBool(key, GetResolvedSetting(configNode.Settings, key, "false")));
        }

        // Broken [AGENT_QUERY_ACCESS] grants surface at configure/connection-test, not on
        // the first EVENT QUERY.
        if (result.Success)
            ValidateAgentQuerySettings(route, configNode, SqlDialect.Postgres, isCrateDb: true, result);
    }

    /// <summary>
    /// Only ArgumentException is turned into a configuration error. Other exceptions from the parse
    /// action propagate to the caller.
    /// </summary>
    private static void CheckCrateDbSetting(CommandResult result, Action parse)
    {
        try { parse(); }
        catch (ArgumentException ex) { AddCrateDbConfigError(result, ex.Message); }
    }

    /// <summary>
    /// Marks failure, creates Errors if it is null and keeps the first error as Message. Example: a
    /// missing HOST and then a bad PORT leave Message as the HOST error, with both errors in
    /// Errors.
    /// </summary>
    private static void AddCrateDbConfigError(CommandResult result, string error)
    {
        result.Success = false;
        (result.Errors ??= new List<string>()).Add(error);
        if (string.IsNullOrEmpty(result.Message))
            result.Message = error;
    }

    // ==========================================================
    // AGENT QUERY ACCESS
    // ==========================================================

    /// <summary>
    /// Validates the [AGENT_QUERY_ACCESS] settings through
    /// <see cref="AgentQuerySettings.From"/> and adds its shared-login warning, if any.
    /// </summary>
    private static void ValidateAgentQuerySettings(
        LOT.RouteProvider route,
        LOT.RouteConfig configNode,
        SqlDialect dialect,
        bool isCrateDb,
        CommandResult result)
    {
        // The key lookup delegate resolves settings from this config section. The read-only
        // transaction flag comes from the dialect and the CrateDB switch. An ArgumentException
        // overwrites Message, unlike AddCrateDbConfigError, which keeps the first message.
        try
        {
            var settings = TalroTix.Routes.Base.AgentQuerySettings.From(
                route.Name,
                key => GetResolvedSetting(configNode.Settings, key),
                AgentQueryRunner.HasReadOnlyTransactions(dialect, isCrateDb));
            var sharedWarning = settings.SharedLoginWarning(route.Name);
            if (sharedWarning != null)
                (result.Warnings ??= new List<string>()).Add(sharedWarning);
        }
        catch (ArgumentException ex)
        {
            result.Success = false;
            result.Message = ex.Message;
            result.Errors.Add(ex.Message);
        }
    }

    /// <summary>
    /// The agent-query connector for a registered route, or null when the route is
    /// unknown or doesn't support agent queries.
    /// </summary>
    public static IAgentQueryableConnector TryGetAgentQueryable(string name)
    {
        // Null or whitespace names return null without touching the registry.
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // The trimmed name is tried as an exact key first. A route found this way that cannot
        // answer agent queries falls through to the scan below.
        if (_storableRoutes.TryGetValue(name.Trim(), out var route)
            && route is IAgentQueryableConnector exact)
            return exact;

        // Fallback: match the registered route key case-insensitively.
        foreach (var (key, value) in _storableRoutes.ToArray())
        {
            // The scan runs over a ToArray snapshot and returns the first case-insensitive match
            // in that order. Example: a route registered as "Orders" is found for " orders ".
            if (value is IAgentQueryableConnector fallback
                && string.Equals(key, name.Trim(), StringComparison.OrdinalIgnoreCase))
                return fallback;
        }

        return null;
    }

    private static void ValidateMongoDbRouteConfiguration(
    LOT.RouteProvider route,
    CommandResult result)
    {
        // Validation builds the client settings from the parsed config. An ArgumentException from
        // building becomes the Message and an error; other exceptions propagate.
        result.Success = true;

        var mongoConfig = route.Configs.FirstOrDefault(c =>
            c.ConfigType.Equals("MONGODB_CONFIG", StringComparison.OrdinalIgnoreCase));

        if (mongoConfig == null)
        {
            result.Success = false;
            result.Message = $"MONGODB_CONFIG section is required for {route.Type} connector.";
            result.Errors.Add("Add 'ADD MONGODB_CONFIG' section to your connector definition.");
            return;
        }

        try
        {
            MongoDBClient.BuildSettings(MongoDBClient.GetMongoConfig(route));
        }
        catch (ArgumentException ex)
        {
            result.Success = false;
            result.Message = ex.Message;
            (result.Errors ??= new List<string>()).Add(ex.Message);
        }
    }

    private static void ValidateSnowflakeRouteConfiguration(
        LOT.RouteProvider route,
        CommandResult result)
    {
        // A missing section or CONNECTION_STRING stops early. Field validation and the Snowpipe
        // checks both run, so a Snowpipe failure overwrites the Message set by a field failure.
        result.Success = true;

        var sfConfig = route.Configs.FirstOrDefault(c =>
            c.ConfigType.Equals("SNOWFLAKE_CONFIG", StringComparison.OrdinalIgnoreCase));

        if (sfConfig == null)
        {
            result.Success = false;
            result.Message = "SNOWFLAKE_CONFIG section is required for SNOWFLAKE connector.";
            result.Errors.Add("Add 'ADD SNOWFLAKE_CONFIG' section to your connector definition.");
            return;
        }

        if (string.IsNullOrWhiteSpace(sfConfig.Settings.GetValueOrDefault("CONNECTION_STRING")))
        {
            result.Success = false;
            result.Message = "Missing required parameter 'CONNECTION_STRING' in SNOWFLAKE_CONFIG.";
            result.Errors.Add("Provide a Snowflake ADO.NET connection string.");
            return;
        }

        // The connection settings are model-supplied, so they are validated here at
        // deploy time instead of at first use.
        try
        {
            SnowflakeClient.ValidateFields(SnowflakeClient.GetSnowflakeConfig(route));
        }
        catch (System.ArgumentException ex)
        {
            result.Success = false;
            result.Message = ex.Message;
            result.Errors.Add(ex.Message);
        }

        // The Snowpipe checks run only when a SNOWPIPE_CONFIG section exists. Any exception here
        // is caught, including one from reading the Snowflake config again, and is reported with
        // the "Invalid SNOWPIPE_CONFIG" prefix.
        if (route.Configs.Any(c => c.ConfigType.Equals("SNOWPIPE_CONFIG", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var sf = SnowflakeClient.GetSnowflakeConfig(route);
                SnowpipeStreamingClient.Resolve(SnowflakeClient.GetSnowpipeConfig(route), sf);
                SnowpipeStreamingClient.ValidatePrivateKey(sf);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Invalid SNOWPIPE_CONFIG: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
        }
    }
}
