using TalroTix.Helpers;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.Streaming;
using TalroTix.Routes.Structural;
using TalroTix.Sparkplug;
using TalroTix.Station;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TalroTix.Routes;

public static partial class RouteHandler
{
    /// <summary>
    /// Resolves the Sparkplug host (SPARKPLUG_HOST_CONFIG — the stable Host
    /// Application identity) for a SPARKPLUG connector. Parsed like
    /// <see cref="GetMqttConfig"/>. The host's settings may carry the ordinary
    /// MQTT keys (SERVER/PORT/USERNAME/…).
    /// </summary>
    internal static SparkplugHostConfig GetSparkplugHostConfig(TalroTix.LOT.RouteProvider route)
    {
        // Only the first SPARKPLUG_HOST_CONFIG block of the connector is read; any later block
        // with the same type is ignored.
        var hostConfig = route.Configs.FirstOrDefault(c => c.ConfigType == "SPARKPLUG_HOST_CONFIG");
        if (hostConfig == null)
        {
            throw new Exception("SPARKPLUG_HOST_CONFIG not found in connector " + route.Name);
        }
        // Any value other than WARN, after trimming and ignoring case, resolves to Refuse, so a
        // misspelt policy fails closed.
        var conflictText = GetResolvedSetting(hostConfig.Settings, "HOST_ID_CONFLICT", "REFUSE") ?? "REFUSE";
        var hostConfigDto = new SparkplugHostConfig
        {
            RouteName = route.Name,
            HostId = GetResolvedSetting(hostConfig.Settings, "HOST_ID", null) ?? string.Empty,
            // REFUSE by default; WARN is an explicit opt-in.
            ConflictPolicy = conflictText.Trim().ToUpperInvariant() == "WARN"
                ? SparkplugHostIdConflict.Warn
                : SparkplugHostIdConflict.Refuse,
            Mqtt = new MqttConfig
            {
                BrokerAddress = GetResolvedSetting(hostConfig.Settings, "SERVER", "localhost"),
                BrokerPort = ParseIntSetting(hostConfig.Settings, "PORT", "1883"),
                ClientId = GetResolvedSetting(hostConfig.Settings, "CLIENT_ID", null),
                Username = GetResolvedSetting(hostConfig.Settings, "USERNAME", null),
                Password = GetResolvedSetting(hostConfig.Settings, "PASSWORD", null),
                UseTls = ParseBoolSetting(hostConfig.Settings, "USE_TLS", "false"),
            },
        };
        // Every node or device metric that declares a CommandTopic becomes a
        // declared command of the host.
        var metricsList = route.SparkplugNodeMetrics.Concat(route.SparkplugDevices.SelectMany(d => d.Metrics));
        // Node metrics come before device metrics, so declared commands keep that order.
        foreach (var metric in metricsList)
        {
            // Metrics without a CommandTopic are skipped and never validated here.
            if (string.IsNullOrWhiteSpace(metric.CommandTopic))
            {
                continue;
            }
            // The first malformed metric throws, so one bad declaration aborts the whole host
            // config.
            hostConfigDto.DeclaredCommands.Add(BuildDeclaredCommand(metric));
        }
        return hostConfigDto;
    }

    /// <summary>
    /// Compiles one CommandTopic declaration: TARGET is Group/Node or
    /// Group/Node/Device, DATA_TYPE names the exact Sparkplug type of the
    /// payload. Validation failures surface at host startup, not at the first
    /// received command.
    /// </summary>
    private static SparkplugDeclaredCommand BuildDeclaredCommand(TalroTix.LOT.SparkplugMetricConfig metric)
    {
        // Empty segments are dropped, so "G//N/" yields the two segments G and N and passes the
        // check.
        var segments = (metric.Target ?? string.Empty)
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Segments beyond the third are ignored, so "G/N/D/extra" is read as Group G, Node N,
        // Device D.
        if (segments.Length < 2)
        {
            throw new Exception(
                $"Sparkplug metric '{metric.Name}': TARGET must be " +
                $"'Group/Node' or 'Group/Node/Device', got '{metric.Target}'.");
        }
        // Parse runs here so an unknown DATA_TYPE fails while the config is loaded.
        var dataTypeValue = (uint)SparkplugDataTypeMap.Parse(metric.DataType);
        return new SparkplugDeclaredCommand(
            metric.CommandTopic!,
            segments[0],
            segments[1],
            segments.Length >= 3 ? segments[2] : null,
            metric.Name,
            dataTypeValue);
    }

    /// <summary>
    /// Unified payload security validation - calls specialized validators based on payload type
    /// </summary>
    private static bool ValidatePayloadSecurity(byte[] payload, string topic, out string errorMessage)
{
    errorMessage = string.Empty;

    try
    {
        // Quick size check first
        if (payload.Length > 1048576)
        {
            errorMessage = "Payload exceeds maximum size limit (1MB)";
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteHandler.Security",
                $"Oversized payload rejected from topic: {topic}", $"Size: {payload.Length} bytes");
            return false;
        }

        // Size is the only check, so every payload at or under the limit passes.
        return true;
    }
    catch (Exception ex)
    {
        errorMessage = $"Security validation error: {ex.Message}";
        Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteHandler.Security",
            $"Validation exception", ex.Message);
        return false;
    }
}

private static void HandleMessage(ReadOnlySpan<char> topic, ReadOnlySpan<byte> payload)
    {
        // Bypass tag evaluation completely when MQTT is blocked
        if (Licensing.LicenseManager.IsMqttBlocked) return;

        try
{
    // Convert payload to byte array for processing
            byte[] payloadArray = payload.ToArray();

            // The wildcard stage splits a string, so the topic is materialised once and reused by
            // every stage.
            var topicStr = new string(topic);

            // Unified Security validation at ingress
            if (!ValidatePayloadSecurity(payloadArray, topicStr, out var errorMessage))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, $"{nameof(RouteHandler)}.{nameof(HandleMessage)}", $"Malicious payload blocked on topic {topicStr}", errorMessage);
                return;
            }

            // ---------------- Staged dispatch ----
            // Stage 1 — exact recurrent hooks: a single hash probe dispatches every
            // route registered on this precise topic.
            var indexVersion = Interlocked.Read(ref _mappingVersion);
            var snapshot = Volatile.Read(ref _mappingIndex);
            // The snapshot is rebuilt whenever the mapping version has moved since it was built,
            // so a mapping change takes effect on the next message without a lock.
            if (snapshot == null || snapshot.Version != indexVersion)
            {
                // Benign race: two threads may rebuild concurrently; both produce an
                // equivalent immutable snapshot and the last writer wins — no locking.
                snapshot = BuildIndex(indexVersion);
                Volatile.Write(ref _mappingIndex, snapshot);
            }

            // The exact handler runs before any wildcard handler. A topic that also matches a
            // wildcard pattern still goes through the later stages below.
            if (snapshot.Exact.TryGetValue(topicStr, out var exactEntry))
            {
                exactEntry.Handler(topicStr, payloadArray);
            }

            // Stage 2 — wildcard buckets (mid-level) and always-wild root routes:
            // only candidates sharing this event's first segment are trie-walked, so the
            // O(Routes) loop is eliminated, while a catch-all `#` can never shadow an
            // exact topic above (Stage 1 already delivered it independently).
            if (snapshot.WildBySeg0.Count > 0 || snapshot.AlwaysWild.HasPolicy)
            {
                var firstSeg = FirstSegment(topicStr);
                // Only wildcard patterns whose first segment is literal are bucketed. Patterns
                // that start with + or # sit in AlwaysWild and are walked for every topic.
                var segmentsMatched = snapshot.WildBySeg0.TryGetValue(firstSeg, out var bucket);
                if (segmentsMatched || snapshot.AlwaysWild.HasPolicy)
                {
                    var eventSegs = topicStr.Split('/');
                    // The hit list is created once per thread and reused, so it is cleared before
                    // each Collect; otherwise the root-route stage would fire the bucket handlers
                    // a second time.
                    // The list is detached from the thread while in use, so a handler that publishes
                    // on this thread gets its own list instead of this one.
                    var hits = _wildcardHits ?? new List<Func<string, byte[], object>>(8);
                    _wildcardHits = null;
                    if (segmentsMatched)
                    {
                        hits.Clear();
                        bucket.Trie.Collect(eventSegs, hits);
                        for (int i = 0; i < hits.Count; i++)
                        {
                            hits[i](topicStr, payloadArray);
                        }
                    }
                    if (snapshot.AlwaysWild.HasPolicy)
                    {
                        hits.Clear();
                        snapshot.AlwaysWild.Trie.Collect(eventSegs, hits);
                        for (int i = 0; i < hits.Count; i++)
                        {
                            hits[i](topicStr, payloadArray);
                        }
                    }
                    _wildcardHits = hits;
                }
            }
    }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a failing handler ends dispatch of this message
            // but never reaches the publisher.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, $"{nameof(RouteHandler)}.{nameof(HandleMessage)}", $"Error handling message", ex.Message);
        }
    }

    /// <summary>
    /// Resolves the effective overload policy for an admitted topic by matching it
    /// against the configured mappings (same exact-then-wildcard staging as
    /// dispatch): an exact source-topic mapping contributes its own policy; a
    /// wildcard source pattern contributes via the per-bucket Strictest union;
    /// matches from several stages merge under the strictest-wins rule. No match →
    /// the fail-safe broker default. Returns true when a configured mapping matched.
    /// </summary>
    public static bool TryResolveDispatch(string? topic, out OverloadPolicy policy)
    {
        return TryResolveDispatch(topic, out policy, out _);
    }

    /// <summary>
    /// Full dispatch resolution: the effective policy PLUS the union of matched
    /// routes in <paramref name="admissions"/> — each route name at the strictest
    /// among its mappings, same exact-then-wildcard staging as
    /// <see cref="HandleMessage"/>.
    /// </summary>
    internal static bool TryResolveDispatch(string? topic, out OverloadPolicy policy,
        out RouteAdmission[] admissions)
    {
        // Every early return leaves the broker default policy and an empty admission array.
        policy = BrokerDefaultPolicy;
        admissions = Array.Empty<RouteAdmission>();
        if (topic == null)
        {
            return false;
        }

        var indexVersion = Interlocked.Read(ref _mappingVersion);
        var snapshot = Volatile.Read(ref _mappingIndex);
        // This uses the same version check and last-writer-wins rebuild as HandleMessage, so
        // dispatch and policy resolution always read an equally current index.
        if (snapshot == null || snapshot.Version != indexVersion)
        {
            snapshot = BuildIndex(indexVersion);
            Volatile.Write(ref _mappingIndex, snapshot);
        }

        var matched = false;
        RouteAdmission[]? exactAdmissions = null;
        RouteAdmission[]? bucketAdmissions = null;
        RouteAdmission[]? alwaysAdmissions = null;

        if (snapshot.Exact.TryGetValue(topic, out var exactEntry))
        {
            // An exact match sets the policy outright; the later stages can only tighten it
            // through Strictest.
            policy = exactEntry.Policy;
            exactAdmissions = exactEntry.Admissions;
            matched = true;
        }

        if (snapshot.WildBySeg0.Count > 0)
        {
            var firstSeg = FirstSegment(topic);
            // A bucket counts only when it carries a policy. The first-segment lookup selects the
            // whole bucket without walking its trie, so every mapping in that bucket is admitted.
            if (snapshot.WildBySeg0.TryGetValue(firstSeg, out var bucket) && bucket.HasPolicy)
            {
                policy = matched ? OverloadPolicy.Strictest(policy, bucket.Strictest) : bucket.Strictest;
                bucketAdmissions = bucket.Admissions;
                matched = true;
            }
        }

        // Root wildcard routes apply to every topic once they carry a policy, so with any such
        // route configured this method always returns true.
        if (snapshot.AlwaysWild.HasPolicy)
        {
            policy = matched
                ? OverloadPolicy.Strictest(policy, snapshot.AlwaysWild.Strictest)
                : snapshot.AlwaysWild.Strictest;
            alwaysAdmissions = snapshot.AlwaysWild.Admissions;
            matched = true;
        }

        if (matched)
        {
            admissions = MergeAdmissions(exactAdmissions, bucketAdmissions, alwaysAdmissions);
        }

        return matched;
    }

    /// <summary>
    /// Idempotent union of admitted-route snapshots by route name at the strictest
    /// per-route capacity. When only one input is non-empty it is returned
    /// unchanged, no allocation.
    /// </summary>
    private static RouteAdmission[] MergeAdmissions(RouteAdmission[]? a, RouteAdmission[]? b,
        RouteAdmission[]? c)
    {
        // This counts how many of the three inputs hold entries; null and empty arrays are treated
        // alike.
        var count = (a is { Length: > 0 } ? 1 : 0)
                  + (b is { Length: > 0 } ? 1 : 0)
                  + (c is { Length: > 0 } ? 1 : 0);
        if (count == 0)
        {
            return Array.Empty<RouteAdmission>();
        }
        if (count == 1)
        {
            // The single non-empty input array is returned as is, shared with the snapshot, so
            // callers must not write into it.
            return a is { Length: > 0 } ? a : (b is { Length: > 0 } ? b : c!);
        }
        // A linear scan suits the expected handful of routes; merging is quadratic in the number
        // of entries.
        var names = new List<RouteAdmission>(4);
        void AddAll(RouteAdmission[]? src)
        {
            if (src == null)
            {
                return;
            }
            for (int i = 0; i < src.Length; i++)
            {
                var entry = src[i];
                var found = false;
                for (int j = 0; j < names.Count; j++)
                {
                    if (string.Equals(names[j].RouteName, entry.RouteName, StringComparison.Ordinal))
                    {
                        // A lower Capacity counts as stricter. For route R with capacity 10 from
                        // the exact stage and 4 from a bucket, R is kept at 4, still in its
                        // first-seen position.
                        if (entry.Capacity < names[j].Capacity)
                        {
                            names[j] = entry;
                        }
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    names.Add(entry);
                }
            }
        }
        // The merge order is exact, then bucket, then root, so the result lists routes in the
        // order they first appear across those stages.
        AddAll(a);
        AddAll(b);
        AddAll(c);
        return names.ToArray();
    }

    public static void UpdateTopicPayload(ReadOnlySpan<char> applicationMessageTopic, ReadOnlySpan<byte> applicationMessagePayload, bool internalTrigger, string clientId, int qos = 0, bool retain = false)
    {
        // The ThreadStatic flags are valid for exactly the synchronous HandleMessage
        // call below — never captured or deferred past this call.
        //
        // Bridge re-entry guard: a publish fired by a bridge's own "route_<name>"
        // client is that bridge's hairpinned copy; recognise it and skip the re-emit.
        foreach (var id in _mqttBridgeRoutes.Keys)
        {
            if (("route_" + id).Equals(clientId, StringComparison.OrdinalIgnoreCase))
            {
                // Returning here, before the flags are set, leaves no per-thread state behind for
                // a skipped hairpin copy.
                return;
            }
        }
        // These per-thread fields are read by handlers during the synchronous HandleMessage call
        // below.
        _messageFromPeer = BrokerMqttClientIds.IsPeerCopy(clientId);
        _messageQos = qos;
        _messageRetain = retain;
        try
        {
            HandleMessage(applicationMessageTopic, applicationMessagePayload);
        }
        finally
        {
            // Clear so the next publish on this thread never inherits stale state.
            _messageFromPeer = false;
            _messageQos = 0;
            _messageRetain = false;
        }
    }

    /// <summary>
    /// Routes an in-flight bridge publish into the broker under its own QoS/RETAIN,
    /// restoring the previous per-thread QoS/RETAIN afterwards so an outer publish
    /// on the same thread keeps its flags.
    /// </summary>
    private static void HandleBridgeMessage(string topic, byte[] payload, int qos, bool retain)
    {
        // Saving the flags lets a bridge publish nested inside an outer publish restore the outer
        // QoS and RETAIN when it finishes.
        var savedQos = _messageQos;
        var savedRetain = _messageRetain;
        _messageQos = qos;
        _messageRetain = retain;
        try
        {
            HandleMessage(topic.AsSpan(), payload);
        }
        finally
        {
            _messageQos = savedQos;
            _messageRetain = savedRetain;
        }
    }

    private static bool IsWildcardMatch(string[] patternParts, string[] topicParts)
    {
        for (int i = 0; i < patternParts.Length; i++)
        {
            // Running out of topic levels fails the match before # is checked, so "a/#" does not
            // match "a" and needs at least one level at that position.
            if (i >= topicParts.Length) return false;

            if (patternParts[i] == "#")
            {
                return true; // Multilevel match, matches everything after
            }

            if (patternParts[i] != "+" && patternParts[i] != topicParts[i])
            {
                return false;
            }
        }

        // Without #, the pattern and topic must have the same number of levels; "a/+" matches
        // "a/b" but not "a/b/c".
        return topicParts.Length == patternParts.Length;
    }

    // ---- Link identity ---------------------------------------------------------------

    /// <summary>
    /// Bridge MQTT client id. The configured CLIENT_ID wins; otherwise the id is
    /// derived from the machine name, the route name and the config endpoint
    /// (cf-host-route-endpoint).
    /// </summary>
    internal static string ResolveBridgeClientId(LOT.RouteProvider? route, string configType, string? configured)
    {
        // A non-blank configured CLIENT_ID is returned untouched, with no sanitizing or length
        // limit.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // Operator-pinned id always wins.
            return configured;
        }
        // For example, a SOURCE_CONFIG on host PLC01 for route line1 becomes cf-PLC01-line1-src; a
        // null configType becomes the endpoint "cfg".
        string endpoint = configType switch
        {
            "SOURCE_CONFIG"      => "src",
            "DESTINATION_CONFIG" => "dst",
            _                    => (configType ?? "cfg").ToLowerInvariant(),
        };
        return BuildBridgeClientId(Environment.MachineName, route?.Name, endpoint);
    }

    /// <summary>
    /// Pure, deterministic bridge-id builder. Every token is sanitized to
    /// letters, digits, '-' and '_'. The id is cf-&lt;host&gt;-&lt;route&gt;-&lt;endpoint&gt;
    /// when it fits in <see cref="MaxBridgeClientIdLength"/> chars; otherwise the
    /// host and endpoint are truncated and the route shortened behind a 5-hex
    /// SHA-256 digest of the full id, which keeps the result stable and distinct.
    /// </summary>
    internal static string BuildBridgeClientId(string? host, string? routeName, string endpoint)
    {
        static string Sanitize(string? v)
        {
            var sb = new StringBuilder(v?.Length ?? 0);
            foreach (var ch in v ?? string.Empty)
            {
                // Every other character, including '.' and spaces, becomes '_'. Different names
                // can therefore sanitize to the same token, and only the long form adds a digest.
                sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            }
            return sb.ToString();
        }
        var h = Sanitize(host);
        var r = Sanitize(routeName);
        var e = Sanitize(endpoint);
        var runtimeId = $"cf-{h}-{r}-{e}";
        if (runtimeId.Length <= MaxBridgeClientIdLength)
        {
            return runtimeId;
        }

        // The digest is taken over the full sanitized id before truncation, so two long ids that
        // share a truncated prefix still differ.
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(runtimeId));
        var stableDigest = Convert.ToHexString(hash).ToLowerInvariant()[..5];

        if (e.Length > 3) e = e[..3];
        // The fixed part of the short form is "cf-" plus at most 4 host chars, two dashes, 5
        // digest chars, one dash and at most 3 endpoint chars: 18 in all at full width. The route
        // keeps MaxBridgeClientIdLength minus that.
        if (h.Length > 4) h = h[..4];

        var remainderBudget = MaxBridgeClientIdLength
            - ("cf-".Length + h.Length + 1 + 1 + stableDigest.Length + 1 + e.Length);
        // A negative budget clamps to an empty route token, so in that case the short id can
        // exceed the maximum length.
        if (r.Length > remainderBudget) r = r[..Math.Max(0, remainderBudget)];

        return $"cf-{h}-{r}-{stableDigest}-{e}";
    }

    /// <summary>
    /// Reads an MQTT connection config (MQTT_CONFIG by default) of a connector.
    /// WITH BROKER SELF binds the connector to this broker; otherwise
    /// BROKER_ADDRESS is required and the credentials are validated.
    /// </summary>
    private static MqttConfig GetMqttConfig(TalroTix.LOT.RouteProvider route, string configType = "MQTT_CONFIG")
    {
        var mqttConfigNode = route.Configs.FirstOrDefault(c => c.ConfigType == configType);
        if (mqttConfigNode == null)
        {
            throw new Exception(configType + " not found in connector " + route.Name);
        }

        // BROKER SELF returns early, so the address, TLS and credential checks below never apply
        // to a self-bound connector.
        var isSelf = mqttConfigNode.Settings.TryGetValue("BROKER", out var brokerValue)
            && brokerValue.Equals("SELF", StringComparison.OrdinalIgnoreCase);
        if (isSelf)
        {
            return new MqttConfig
            {
                Self = true,
                ClientId = "selfBroker",
            };
        }

        var mqttConfig = new MqttConfig
        {
            BrokerAddress = GetResolvedSetting(mqttConfigNode.Settings, "BROKER_ADDRESS", null),
            BrokerPort = ParseIntSetting(mqttConfigNode.Settings, "BROKER_PORT", "1883"),
            ClientId = ResolveBridgeClientId(route, configType, GetResolvedSetting(mqttConfigNode.Settings, "CLIENT_ID", null)),
            Username = GetResolvedSetting(mqttConfigNode.Settings, "USERNAME", null),
            Password = GetResolvedSetting(mqttConfigNode.Settings, "PASSWORD", null),
            ReconnectionRetries = ParseIntSetting(mqttConfigNode.Settings, "RECONNECTION_RETRIES", "5"),
            UseTls = ParseBoolSetting(mqttConfigNode.Settings, "USE_TLS", "false"),
            AllowUntrustedCertificates = ParseBoolSetting(mqttConfigNode.Settings, "ALLOW_UNTRUSTED_CERTS", "false"),
            Certificates = LoadCertificates(GetResolvedSetting(mqttConfigNode.Settings, "SERVER_CA_CERT_PATH", null)),
            ClientCertificatePath = GetResolvedSetting(mqttConfigNode.Settings, "CLIENT_CERT_PATH", null),
            ClientKeyPath = GetResolvedSetting(mqttConfigNode.Settings, "CLIENT_KEY_PATH", null),
            ClientKeyPassword = GetResolvedSetting(mqttConfigNode.Settings, "CLIENT_CERT_PASS", null),
        };

        // Settings are resolved before this check, so the missing-address error is raised only
        // after the whole config has been read.
        if (string.IsNullOrWhiteSpace(mqttConfig.BrokerAddress))
        {
            throw new Exception(configType + " of connector " + route.Name + " needs BROKER_ADDRESS (or WITH BROKER SELF).");
        }

        var credentialsError = MqttBridgeClient.CredentialsError(mqttConfig.Username, mqttConfig.Password);
        if (credentialsError != null)
        {
            throw new Exception($"{configType} of connector {route.Name}: {credentialsError}");
        }

        return mqttConfig;
    }

    /// <summary>
    /// Reads the KAFKA_CONFIG of a connector. Optional numeric settings stay null
    /// when unset and are rejected when they are not integers at or above their minimum.
    /// </summary>
    private static KafkaConfig GetKafkaConfig(TalroTix.LOT.RouteProvider route)
    {
        var configNode = route.Configs.FirstOrDefault(c => c.ConfigType == "KAFKA_CONFIG");

        // The local function uses configNode but is only called after the null check below.
        int? OptionalInt(string key, int min)
        {
            var raw = GetResolvedSetting(configNode.Settings, key, null);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            // The value must be a plain integer at or above min; LINGER_MS allows 0, and the other
            // numeric keys need at least 1.
            if (!int.TryParse(raw, out var parsed) || parsed < min)
            {
                throw new Exception(
                    $"Invalid {key} {SettingAsWritten(configNode.Settings, key, raw)} in KAFKA_CONFIG for connector {route.Name}: expected an integer >= {min}.");
            }
            return parsed;
        }

        int? OptionalPositiveInt(string key) => OptionalInt(key, 1);

        if (configNode == null)
        {
            throw new Exception("KAFKA_CONFIG not found in connector " + route.Name);
        }

        var kafkaConfig = new KafkaConfig
        {
            BrokerAddress = GetResolvedSetting(configNode.Settings, "BROKER_ADDRESS", null),
            GroupId = GetResolvedSetting(configNode.Settings, "GROUP_ID", null),
            SecurityProtocol = GetResolvedSetting(configNode.Settings, "SECURITY_PROTOCOL", "PLAINTEXT"),
            SaslMechanism = GetResolvedSetting(configNode.Settings, "SASL_MECHANISM", null),
            SaslUsername = GetResolvedSetting(configNode.Settings, "SASL_USERNAME", null),
            SaslPassword = GetResolvedSetting(configNode.Settings, "SASL_PASSWORD", null),
            SslCaLocation = GetResolvedSetting(configNode.Settings, "SSL_CA_LOCATION", null),
            SslCertificateLocation = GetResolvedSetting(configNode.Settings, "SSL_CERTIFICATE_LOCATION", null),
            SslKeyLocation = GetResolvedSetting(configNode.Settings, "SSL_KEY_LOCATION", null),
            SslKeystorePassword = GetResolvedSetting(configNode.Settings, "SSL_KEYSTORE_PASSWORD", null),
            AutoOffsetReset = GetResolvedSetting(configNode.Settings, "AUTO_OFFSET_RESET", "Earliest"),
            EnableAutoCommit = ParseBoolSetting(configNode.Settings, "ENABLE_AUTO_COMMIT", "false"),
            Acks = GetResolvedSetting(configNode.Settings, "ACKS", null),
            FetchMaxBytes = OptionalPositiveInt("FETCH_MAX_BYTES"),
            QueuedMaxMessagesKb = OptionalPositiveInt("QUEUED_MAX_MESSAGES_KB"),
            FlushTimeoutMs = OptionalPositiveInt("FLUSH_TIMEOUT_MS") ?? 5000,
            LingerMs = OptionalInt("LINGER_MS", 0),
            BatchSize = OptionalPositiveInt("BATCH_SIZE"),
            CompressionType = GetResolvedSetting(configNode.Settings, "COMPRESSION_TYPE", null),
        };
        return kafkaConfig;
    }

    /// <summary>
    /// A missing path or a missing file yields an empty list, with no error.
    /// </summary>
    private static List<byte[]> LoadCertificates(string certPath)
    {
        if (!string.IsNullOrEmpty(certPath) && File.Exists(certPath))
        {
            return new List<byte[]> { File.ReadAllBytes(certPath) };
        }
        return new List<byte[]>();
    }

    private static bool KafkaEventHasEvery(TalroTix.LOT.RouteMapping mapping)
        => mapping.Settings != null && mapping.Settings.ContainsKey("EVERY");

    /// <summary>
    /// Validates a Kafka event: DIRECTION "out" produces from a broker MQTT topic to a
    /// Kafka topic, DIRECTION "in" consumes from a Kafka topic into a broker MQTT topic.
    /// </summary>
    private static KafkaEventResolution ResolveKafkaEventSettings(TalroTix.LOT.RouteMapping mapping)
    {
        var sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
        var destinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");
        var directionText = GetResolvedSetting(mapping.Settings, "DIRECTION", "");

        if (string.IsNullOrWhiteSpace(directionText))
        {
            return new KafkaEventResolution { Error = "Event '" + mapping.Name + "' requires WITH DIRECTION \"in\" or \"out\"." };
        }
        // Case is ignored, and Both is rejected because a Kafka event has to pick one direction.
        if (!Enum.TryParse<DirectionType>(directionText, true, out var direction) || direction == DirectionType.Both)
        {
            return new KafkaEventResolution { Error = $"Event '{mapping.Name}' has invalid DIRECTION '{directionText}'; use \"in\" or \"out\"." };
        }

        if (direction == DirectionType.Out)
        {
            if (string.IsNullOrWhiteSpace(sourceTopic))
            {
                return new KafkaEventResolution { Error = "Event '" + mapping.Name + "' requires SOURCE_TOPIC (broker MQTT topic) for DIRECTION \"out\"." };
            }
            if (string.IsNullOrWhiteSpace(destinationTopic))
            {
                return new KafkaEventResolution { Error = "Event '" + mapping.Name + "' requires DESTINATION_TOPIC (Kafka topic) for DIRECTION \"out\"." };
            }
            return new KafkaEventResolution
            {
                IsValid = true,
                IsProduce = true,
                Direction = DirectionType.Out,
                SourceTopic = sourceTopic,
                DestinationTopic = destinationTopic,
            };
        }

        // At this point the direction can only be In, so the topics are read as Kafka source and
        // MQTT destination.
        if (string.IsNullOrWhiteSpace(sourceTopic))
        {
            return new KafkaEventResolution { Error = "Event '" + mapping.Name + "' requires SOURCE_TOPIC (Kafka topic) for DIRECTION \"in\"." };
        }
        if (string.IsNullOrWhiteSpace(destinationTopic))
        {
            return new KafkaEventResolution { Error = "Event '" + mapping.Name + "' requires DESTINATION_TOPIC (broker MQTT topic) for DIRECTION \"in\"." };
        }
        return new KafkaEventResolution
        {
            IsValid = true,
            IsConsume = true,
            Direction = DirectionType.In,
            SourceTopic = sourceTopic,
            DestinationTopic = destinationTopic,
        };
    }

    private static List<TopicMapping> GetTopicMappings(TalroTix.LOT.RouteProvider route)
    {
        var topicMappings = new List<TopicMapping>();
        foreach (var mapping in route.Mappings)
        {
            var topicMapping = new TopicMapping
            {
                Name = mapping.Name,
                SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                DestinationEndpoint = GetResolvedSetting(mapping.Settings, "DESTINATION_ENDPOINT", null),
                Settings = mapping.Settings,
            };
            // Unlike Kafka events, an unparseable DIRECTION here quietly becomes Both.
            var directionText = GetResolvedSetting(mapping.Settings, "DIRECTION", "both");
            topicMapping.Direction = Enum.TryParse<DirectionType>(directionText, true, out var direction)
                ? direction
                : DirectionType.Both;
            topicMappings.Add(topicMapping);
        }
        return topicMappings;
    }

    /// <summary>
    /// Maps an MQTT topic pattern (with embedded '+' and '#' wildcards) to a concrete topic,
    /// substituting each wildcard with the corresponding resolved segment.
    /// </summary>
    public static string ApplyTopicMapping(string sourcePattern, string destinationPattern, string actualTopic)
    {
        // A destination without wildcards is returned literally, whatever the actual topic is.
        if (!destinationPattern.Contains('+') && !destinationPattern.Contains('#'))
        {
            return destinationPattern;
        }

        var sourceParts = sourcePattern.Split('/');
        var actualParts = actualTopic.Split('/');
        var destParts = destinationPattern.Split('/');

        var wildcardValues = new List<string>();
        // Wildcard values are collected in source order; # takes the rest of the topic and stops
        // the scan.
        for (int i = 0; i < sourceParts.Length; i++)
        {
            if (sourceParts[i] == "+")
            {
                if (i < actualParts.Length)
                {
                    wildcardValues.Add(actualParts[i]);
                }
                else
                {
                    wildcardValues.Add(string.Empty);
                }
            }
            else if (sourceParts[i] == "#")
            {
                // For source "plant/+/line/#" and actual topic "plant/A/line/x/y", the values are
                // "A" and "x/y".
                string multiLevelVal = string.Join("/", actualParts.Skip(i));
                wildcardValues.Add(multiLevelVal);
                break;
            }
        }

        int wc_index = 0;
        for (int i = 0; i < destParts.Length; i++)
        {
            if (destParts[i] == "+")
            {
                if (wc_index < wildcardValues.Count)
                {
                    destParts[i] = wildcardValues[wc_index];
                    wc_index++;
                }
                else
                {
                    // A + with no value left becomes an empty segment, which gives "//" in the
                    // result.
                    destParts[i] = string.Empty;
                }
            }
            else if (destParts[i] == "#")
            {
                if (wc_index < wildcardValues.Count)
                {
                    var multiLevelVal = wildcardValues.Skip(wc_index);
                    // A # in the destination takes all remaining values joined by "/" and drops
                    // any destination levels after it. With the values above, "out/+/#" becomes
                    // "out/A/x/y".
                    destParts = destParts.Take(i).Concat(new[] { string.Join("/", multiLevelVal) }).ToArray();
                }
                break;
            }
        }

        return string.Join("/", destParts);
    }
}
