/*
 * Serves the broker's operational HTTP API: health and readiness probes, a system info document,
 * cluster, replication-trace and license status, a Prometheus-style metrics page, and reading or
 * changing the live log level. MapOperationalEndpoints registers every route on the shared
 * WebApplication. Each handler first checks that the request arrived on local port opsPort and
 * answers 404 otherwise, so the same routes look absent on the other listeners. Most handlers
 * build read-only snapshots from static registries (cluster leadership, replication, partitioning,
 * federation, Python, MQTT config) and return them as JSON. The POST log-level route is the one
 * that changes runtime state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using TalroTix.Clustering;
using TalroTix.Services;
using TalroTix.MQTT;
using TalroTix.Station;
using TalroTix.Routes;
using TalroTix.Telemetry;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace TalroTix.Ops
{
    /// <summary>
    /// Has no fields of its own; every value it reports is read from other static registries at
    /// request time.
    /// </summary>
    public static class OpsEndpoints
    {
        /// <summary>
        /// Registers eleven routes. opsPort is captured by every lambda and compared against the
        /// connection's local port inside each handler rather than restricted at routing, so a
        /// request on another port still reaches the handler and gets a 404.
        /// </summary>
        public static void MapOperationalEndpoints(WebApplication app, int opsPort)
        {
            // Captured once and shared by the readiness and metrics handlers, which both test its
            // ApplicationStarted token.
            IHostApplicationLifetime lifetime = app.Lifetime;

            // /health and /healthz call the same handler, as do /ready and /readyz below, so both
            // spellings return identical responses.
            app.MapGet("/health", (HttpContext ctx) => HandleHealth(ctx, opsPort));
            app.MapGet("/healthz", (HttpContext ctx) => HandleHealth(ctx, opsPort));
            app.MapGet("/ready", (HttpContext ctx) => HandleReady(ctx, opsPort, lifetime));
            app.MapGet("/readyz", (HttpContext ctx) => HandleReady(ctx, opsPort, lifetime));
            app.MapGet("/info", (HttpContext ctx) => HandleInfo(ctx, opsPort));
            app.MapGet("/cluster", (HttpContext ctx) => HandleCluster(ctx, opsPort));
            app.MapGet("/cluster/trace", (HttpContext ctx) => HandleClusterTrace(ctx, opsPort));
            app.MapGet("/license", (HttpContext ctx) => HandleLicense(ctx, opsPort));
            // The two async routes declare Task<IResult> on the lambda, and the awaited IResult is
            // executed as the response.
            app.MapGet("/metrics", Task<IResult> (HttpContext ctx) => HandleMetricsAsync(ctx, opsPort, lifetime));
            app.MapGet("/loglevel", (HttpContext ctx) => HandleGetLogLevel(ctx, opsPort));
            app.MapPost("/loglevel", Task<IResult> (HttpContext ctx) => HandleSetLogLevelAsync(ctx, opsPort));
        }

        private static IResult HandleGetLogLevel(HttpContext ctx, int opsPort)
        {
            // The test uses the port of the socket that accepted the connection, not the Host
            // header, so a request arriving on any other local port gets 404 even if it names the
            // ops port.
            if (ctx.Connection.LocalPort != opsPort)
            {
                return Results.NotFound();
            }

            // Reports the shared LevelSwitch's current minimum level as its enum name.
            return Results.Json(new
            {
                level = TalroTix.Station.LoggingSetup.LevelSwitch.MinimumLevel.ToString()
            });
        }

        /// <summary>
        /// Takes the new level from the query string first, as in ?level=Debug, and reads the body
        /// only when that is missing or blank. The body must be a JSON object with a string level
        /// property, such as {"level":"Warning"}.
        /// </summary>
        private static async Task<IResult> HandleSetLogLevelAsync(HttpContext ctx, int opsPort)
        {
            if (ctx.Connection.LocalPort != opsPort)
            {
                return Results.NotFound();
            }

            // With no level parameter the converted StringValues is null, which IsNullOrWhiteSpace
            // treats the same as blank.
            string level = ctx.Request.Query["level"];
            if (string.IsNullOrWhiteSpace(level))
            {
                // Any failure while reading or parsing the body is swallowed, for example
                // malformed JSON or an array root where TryGetProperty throws. level is then left
                // as it was, and the outcome is decided by TrySetLevel below.
                try
                {
                    using StreamReader reader = new StreamReader(ctx.Request.Body);
                    string body = await reader.ReadToEndAsync().ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        using JsonDocument doc = JsonDocument.Parse(body);
                        // A level given as a number or any other non-string JSON value is ignored
                        // rather than converted.
                        if (doc.RootElement.TryGetProperty("level", out JsonElement lv) && lv.ValueKind == JsonValueKind.String)
                        {
                            level = lv.GetString();
                        }
                    }
                }
                catch
                {
                    // ignore body-read failures
                }
            }

            // A false return gives a 400 listing the six Serilog level names as the accepted
            // values. On success the response echoes applied as its enum name rather than the
            // caller's raw text.
            if (!TalroTix.Station.LoggingSetup.TrySetLevel(level, out Serilog.Events.LogEventLevel applied))
            {
                return Results.Json(new
                {
                    error = "invalid or missing level",
                    accepted = new[] { "Verbose", "Debug", "Information", "Warning", "Error", "Fatal" }
                }, statusCode: StatusCodes.Status400BadRequest);
            }

            return Results.Json(new { level = applied.ToString() });
        }

        /// <summary>
        /// Liveness only: answers healthy whenever the request can be served on the ops port, with
        /// no dependency checks. The timestamp is UTC to the second, with a literal T and Z.
        /// </summary>
        private static IResult HandleHealth(HttpContext ctx, int opsPort)
        {
            if (ctx.Connection.LocalPort != opsPort)
            {
                return Results.NotFound();
            }

            return Results.Json(new
            {
                status = "healthy",
                version = StationRuntime.Version,
                timestampUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
            });
        }

        /// <summary>
        /// Ready needs two things: the host has signalled ApplicationStarted, and the MQTT server
        /// reports IsStarted. A missing service or server counts as not started because the
        /// null-conditional chain is compared to true.
        /// </summary>
        private static IResult HandleReady(HttpContext ctx, int opsPort, IHostApplicationLifetime lifetime)
        {
            if (ctx.Connection.LocalPort != opsPort)
            {
                return Results.NotFound();
            }

            bool applicationStarted = lifetime.ApplicationStarted.IsCancellationRequested;
            bool mqttStarted = MQTTServiceStartup.GetMqttService()?.mqttServer?.IsStarted == true;

            if (applicationStarted && mqttStarted)
            {
                return Results.Json(new
                {
                    status = "ready",
                    timestampUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                });
            }

            // When both checks fail, the reason names application start because that check is
            // tested first; the MQTT reason appears only after the host has started. Either way
            // the status is 503, so probes read it as a failure.
            string reason = !applicationStarted ? "application is still starting" : "MQTT server is not accepting connections yet";
            return Results.Json(new
            {
                status = "not_ready",
                reason,
                timestampUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
            }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        private static IResult HandleInfo(HttpContext ctx, int opsPort)
        {
            if (ctx.Connection.LocalPort != opsPort)
            {
                return Results.NotFound();
            }

            // Both SystemInfo and the MQTT config may be null. Every field read from them is
            // null-conditional, ports fall back to 0, and the broker name falls back to a fixed
            // default.
            SystemInfo info = SystemInfoProvider.GetSystemInfo();
            var mqttConfig = TalroTix.MQTT.Config.MQTTConfig;
            double uptimeSeconds = 0;
            // Uptime is the difference between now and the process start time converted to UTC,
            // clamped to 0 if negative. Any failure reading the process leaves it at 0 rather than
            // failing the request. Rounding to one decimal turns 12.345 seconds into 12.3.
            try
            {
                using Process process = Process.GetCurrentProcess();
                uptimeSeconds = Math.Max(0, (DateTime.UtcNow - process.StartTime.ToUniversalTime()).TotalSeconds);
            }
            catch
            {
                // best effort
            }

            // The python, cluster and mcp sections come from helpers that return a small
            // placeholder object when their subsystem is off, so those fields are present rather
            // than omitted.
            var opsInfo = new
            {
                brokerName = mqttConfig?.Name ?? "Calrorel MQTT Broker",
                version = StationRuntime.Version,
                uptimeSeconds = Math.Round(uptimeSeconds, 1),
                timestampUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                operatingSystem = new
                {
                    type = info?.OperatingSystem?.Type,
                    version = info?.OperatingSystem?.Version,
                    architecture = info?.OperatingSystem?.Architecture,
                    framework = info?.OperatingSystem?.Framework
                },
                python = BuildPythonInfo(),
                cluster = BuildClusterSummary(),
                mcp = BuildMcpSummary(),
                census = CensusReporter.InfoSummary(),
                ports = new
                {
                    mqtt = mqttConfig?.Port ?? 0,
                    mqttTls = mqttConfig?.TlsPort ?? 0,
                    websocket = mqttConfig?.WebsocketPort ?? 0,
                    websocketTls = mqttConfig?.WebsocketPortTls ?? 0,
                    ops = opsPort
                },
                runtimeResources = RuntimeResourceDump.Collect()
            };

            return Results.Json(opsInfo);
        }

        /// <summary>
        /// Returns only enabled=false when MCP config is absent or disabled. Otherwise the
        /// published summary receives the active token count and the number of enabled tools
        /// computed from the same config object.
        /// </summary>
        private static object BuildMcpSummary()
        {
            var mcp = TalroTix.MQTT.Config.MQTTConfig?.Mcp;
            if (mcp == null || !mcp.Enabled) return new { enabled = false };
            return TalroTix.MCP.McpServerInfoPublisher.BuildOpsSummary(
                mcp,
                TalroTix.MCP.McpTokenStore.ActiveCount(),
                TalroTix.MCP.McpToolGate.CountEnabledTools(mcp));
        }

        /// <summary>
        /// License status is read on every request. Any exception becomes a 500 whose detail is the
        /// exception message, instead of propagating out of the handler.
        /// </summary>
        private static IResult HandleLicense(HttpContext ctx, int opsPort)
        {
            if (ctx.Connection.LocalPort != opsPort)
            {
                return Results.NotFound();
            }

            try
            {
                return Results.Json(TalroTix.Licensing.LicenseManager.GetLicenseStatusPayload());
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = "failed to read license status", detail = ex.Message },
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Condensed cluster section for /info with the same three outcomes as /cluster: not
        /// enabled; configured but failed to start, with the failure detail; or running, with the
        /// role as a lowercase enum name, the leader, and a member count that is 0 when the member
        /// list is null.
        /// </summary>
        private static object BuildClusterSummary()
        {
            ClusterStatus status = ClusterLeadership.GetStatus();
            if (!status.Enabled)
            {
                ClusterStartFailure failure = ClusterModule.StartFailure;
                if (failure != null)
                {
                    return new { enabled = false, configured = true, startError = BuildStartFailure(failure) };
                }
                return new { enabled = false };
            }
            return new
            {
                enabled = true,
                clusterId = status.ClusterId,
                nodeName = status.NodeName,
                role = status.Role.ToString().ToLowerInvariant(),
                isLeader = status.IsLeader,
                leader = status.LeaderName,
                members = status.Members?.Count ?? 0
            };
        }

        /// <summary>Why clustering did not start, with attempt/timing detail.</summary>
        private static object BuildStartFailure(ClusterStartFailure failure)
        {
            // All three instants use the same second-precision UTC format as the other timestamps,
            // so attempt timing lines up with timestampUtc fields elsewhere.
            return new
            {
                error = failure.Error,
                attempts = failure.Attempts,
                firstFailedUtc = failure.FirstFailedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                lastFailedUtc = failure.LastFailedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                nextAttemptUtc = failure.NextAttemptUtc.ToString("yyyy-MM-ddTHH:mm:ssZ")
            };
        }

        /// <summary>The per-record replication trace, filtered by exact identity, record key or partition sequence.</summary>
        private static IResult HandleClusterTrace(HttpContext ctx, int opsPort)
        {
            if (ctx.Connection.LocalPort != opsPort)
            {
                return Results.NotFound();
            }

            // The node name is read before the enabled check so that even the disabled response
            // identifies which node answered.
            string node = TalroTix.Clustering.Replication.ReplicationTrace.Node;
            if (!TalroTix.Clustering.Replication.ReplicationTrace.Enabled)
            {
                return Results.Json(new { node, enabled = false,
                    message = "The trace is off: set Cluster.ReplicationTrace (CALROREL_CLUSTER_REPLICATION_TRACE=true)." });
            }

            IQueryCollection q = ctx.Request.Query;
            IReadOnlyList<TalroTix.Clustering.Replication.TraceEvent> events;
            // Filters are tried in a fixed order: topic together with id wins, then key, then
            // partition with seq. A set that is incomplete or fails to parse falls through to the
            // next form, and 400 is returned only when none matches. All three lookups pass the
            // same 400 argument.
            if (q.TryGetValue("topic", out Microsoft.Extensions.Primitives.StringValues topic) && q.TryGetValue("id", out Microsoft.Extensions.Primitives.StringValues id))
            {
                // topic and id are first reduced to a record key by KeyOfIdentity, so this path
                // and ?key= end in the same ByKey lookup.
                events = TalroTix.Clustering.Replication.ReplicationTrace.ByKey(
                    TalroTix.Clustering.Replication.ReplicationTrace.KeyOfIdentity(topic.ToString(), id.ToString()), 400);
            }
            else if (q.TryGetValue("key", out Microsoft.Extensions.Primitives.StringValues keyText)
                     && ulong.TryParse(keyText.ToString(), System.Globalization.NumberStyles.HexNumber, null, out ulong key))
            {
                // The key is parsed as bare hexadecimal; HexNumber does not accept a 0x prefix, so
                // such input falls through. ?key=ff selects key 255, matching the x16 form printed
                // for each event below.
                events = TalroTix.Clustering.Replication.ReplicationTrace.ByKey(key, 400);
            }
            else if (q.TryGetValue("partition", out Microsoft.Extensions.Primitives.StringValues partitionText)
                     && q.TryGetValue("seq", out Microsoft.Extensions.Primitives.StringValues seqText)
                     && int.TryParse(partitionText, out int partition) && long.TryParse(seqText, out long seq))
            {
                // Both values must parse as decimal integers; ?partition=3&seq=120 calls
                // ByRecord(3, 120, 400).
                events = TalroTix.Clustering.Replication.ReplicationTrace.ByRecord(partition, seq, 400);
            }
            else
            {
                return Results.BadRequest(new { error = "Use ?topic=&id=, ?key= (hex) or ?partition=&seq=." });
            }

            // Each event's Aux is returned raw as extra and is also split: the low bit becomes
            // dispatched and the remaining bits, shifted right once, become seen. Aux 7 gives seen
            // 3 and dispatched true; Aux 6 gives seen 3 and dispatched false. Keys print as 16
            // lowercase hex digits, so 255 becomes 00000000000000ff, and times keep seven
            // fractional second digits.
            return Results.Json(new
            {
                node,
                enabled = true,
                count = events.Count,
                events = System.Linq.Enumerable.Select(events, e => new
                {
                    utc = e.Utc.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"),
                    kind = e.Kind.ToString(),
                    key = e.Key.ToString("x16"),
                    partition = e.Partition,
                    sequence = e.Sequence,
                    peer = e.Peer,
                    extra = e.Aux,
                    seen = e.Aux >> 1,
                    dispatched = (e.Aux & 1L) == 1
                })
            });
        }

        /// <summary>
        /// Full cluster report. When clustering is off, it separates a node that was configured but
        /// failed to start, which includes the retry detail, from one where clustering is not
        /// enabled at all. Both cases return 200.
        /// </summary>
        private static IResult HandleCluster(HttpContext ctx, int opsPort)
        {
            if (ctx.Connection.LocalPort != opsPort)
            {
                return Results.NotFound();
            }

            // Uses the same enabled test and failure lookup as BuildClusterSummary, but each case
            // is returned as a full response with a message and timestamp.
            ClusterStatus status = ClusterLeadership.GetStatus();
            if (!status.Enabled)
            {
                ClusterStartFailure failure = ClusterModule.StartFailure;
                if (failure != null)
                {
                    return Results.Json(new
                    {
                        enabled = false,
                        configured = true,
                        message = "Clustering is configured but failed to start; this node is not part of the cluster. Retrying.",
                        startError = BuildStartFailure(failure),
                        timestampUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                    });
                }
                return Results.Json(new
                {
                    enabled = false,
                    message = "Clustering is not enabled on this node.",
                    timestampUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                });
            }

            // Route listener state is captured once and then summarised into the routes field.
            var routeListeners = RouteListeners.Current();

            // peersAlive counts only members whose status is Alive, while peersConfigured below is
            // the full list count, including any entry flagged isSelf. Both are 0 when the list is
            // null. Four listed members with one not Alive report 4 and 3.
            int aliveMembers = status.Members == null ? 0 : System.Linq.Enumerable.Count(status.Members, m => m.Status == ClusterMemberStatus.Alive);

            // Falls back to an empty list when there is no data plane, so generatedRoutes is never
            // null in the response.
            IReadOnlyList<string> generated = ClusterModule.DataPlane?.GeneratedRouteNames()
                ?? System.Array.Empty<string>();
            // Returns an explicit 200 whatever the member or leader state, so callers must read
            // leadership and peersAlive, not the status code, to judge cluster health.
            // desiredState is built from the lot registries, passing the current time and 20
            // seconds to the status board snapshot, or null when ReplicationManager.LotStatus is
            // null.
            return Results.Json(new
            {
                enabled = true,
                timestampUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                routes = RouteListeners.Summary(routeListeners),
                self = new { nodeId = status.ClusterId, nodeName = status.NodeName, endpoint = status.Endpoint },
                leadership = new { role = status.Role.ToString().ToLowerInvariant(), isLeader = status.IsLeader, leader = status.LeaderName },
                log = new
                {
                    term = status.Term,
                    commitIndex = status.CommitIndex,
                    lastApplied = status.LastAppliedIndex,
                    hasRaftState = status.HasRaftState,
                    standby = status.Standby,
                    standbyRecoveries = status.StandbyRecoveries,
                    leaderResignations = status.LeaderResignations,
                    deadlinesMissed = new
                    {
                        vote = status.VoteDeadlinesMissed,
                        preVote = status.PreVoteDeadlinesMissed,
                        heartbeat = status.HeartbeatDeadlinesMissed
                    },
                    logReset = status.LogReset == null ? null : new
                    {
                        atUtc = status.LogReset.AtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        reason = status.LogReset.Reason,
                        movedTo = status.LogReset.MovedTo
                    },
                    quorumSize = status.QuorumSize
                },
                discovery = new
                {
                    provider = status.DiscoveryProvider
                },
                topology = new
                {
                    mode = status.Topology
                },
                members = System.Linq.Enumerable.Select(status.Members ?? System.Array.Empty<ClusterMemberInfo>(), m => new
                {
                    nodeName = m.Name,
                    endpoint = m.Endpoint,
                    isSelf = m.IsSelf,
                    isLeader = m.IsLeader,
                    status = m.Status.ToString().ToLowerInvariant(),
                    lotProtocolVersion = m.LotProtocol
                }),
                peersConfigured = status.Members?.Count ?? 0,
                peersAlive = aliveMembers,
                dataSync = new
                {
                    topology = status.Topology,
                    generatedRoutes = generated
                },
                partitioning = BuildPartitionInfo(status.NodeName),
                replication = BuildReplicationInfo(),
                desiredState = TalroTix.Clustering.Lot.LotStatusReport.Build(
                    TalroTix.Clustering.Lot.LotDesiredStateRegistry.Instance,
                    TalroTix.Clustering.Lot.LotApplyStatus.Instance,
                    status,
                    TalroTix.Clustering.Replication.ReplicationManager.LotStatus?.Board.Snapshot(DateTime.UtcNow, TimeSpan.FromSeconds(20)),
                    TalroTix.Clustering.Lot.LotOwnershipRegistry.Instance.Capture(),
                    TalroTix.Clustering.Lot.LotOwnershipContext.Current()),
                federation = BuildFederationInfo()
            }, statusCode: StatusCodes.Status200OK);
        }

        /// <summary>Replication performance counters and quorum-gate posture; emitted only when replication is enabled.</summary>
        private static object BuildReplicationInfo()
        {
            // Every counter below comes from this one status object s. The per-partition progress
            // list is fetched by a separate GetPartitionProgress call, not from s.
            TalroTix.Clustering.Replication.ReplicationStatus s = TalroTix.Clustering.Replication.ReplicationManager.GetStatus();
            if (!s.Enabled)
            {
                return new { enabled = false };
            }

            return new
            {
                enabled = true,
                connectedPeers = s.ConnectedPeers,
                appendsTotal = s.AppendsTotal,
                forwardsTotal = s.ForwardsTotal,
                quorumFailuresTotal = s.QuorumFailuresTotal,
                fencedTotal = s.FencedTotal,
                duplicatesTotal = s.DuplicatesTotal,
                pending = s.Pending,
                lastQuorumMicros = s.LastQuorumMicros,
                wal = new { appends = s.WalAppends, bytes = s.WalBytes, fsyncs = s.WalFsyncs },
                forwardRelay = new
                {
                    enqueuedTotal = s.ForwardEnqueuedTotal,
                    republishedTotal = s.ForwardRepublishedTotal,
                    backlog = s.ForwardBacklog,
                    droppedTotal = s.ForwardDroppedTotal,
                    duplicatesTotal = s.ForwardDuplicatesTotal,
                    misdirectedTotal = s.ForwardMisdirectedTotal,
                    oldestUnackedAgeMs = s.ForwardOldestUnackedAgeMs,
                    replayDroppedTotal = s.ForwardReplayDroppedTotal,
                    replayDeferredTotal = s.ForwardReplayDeferredTotal,
                    deliveredSkippedTotal = s.ForwardDeliveredSkippedTotal,
                    deliveredRanges = s.DeliveredRanges
                },
                sessionIndex = new
                {
                    eventsTotal = s.SessionEventsTotal,
                    fetchesServed = s.SessionFetchesServed,
                    hydrationsTotal = s.SessionHydrationsTotal,
                    index = s.SessionIndexCount
                },
                membership = new { partitionsGained = s.PartitionsGainedTotal, partitionsHandedOver = s.PartitionsHandedOverTotal, replayedRecords = s.ReplayedRecordsTotal },
                quorumGateEnabled = s.QuorumGateEnabled,
                startedUtc = s.StartedUtc,
                log = new
                {
                    syncRequests = s.SyncRequestsTotal,
                    catchUps = s.CatchUpsTotal,
                    resyncs = s.ResyncsTotal,
                    compactions = s.CompactionsTotal,
                    compactEvery = s.CompactEveryRecords,
                    forwardRetryDuplicates = s.ForwardRetryDuplicatesTotal
                },
                transport = new
                {
                    dropped = s.TransportDroppedTotal,
                    livenessReconnects = s.TransportLivenessReconnectsTotal,
                    peerMoves = s.TransportPeerMovesTotal,
                    batches = s.TransportBatchesTotal
                },
                partitionsProgress = System.Linq.Enumerable.Select(TalroTix.Clustering.Replication.ReplicationManager.GetPartitionProgress(), p => new
                {
                    partition = p.Partition,
                    lastSeq = p.LastSeq,
                    lastEpoch = p.LastEpoch,
                    baseSeq = p.BaseSeq,
                    readyEpoch = p.ReadyEpoch,
                    pending = p.Pending,
                    gap = p.Gap
                })
            };
        }

        /// <summary>Partition placement: version, per-owner counts, and the partitions this node owns.</summary>
        private static object BuildPartitionInfo(string selfNodeName)
        {
            // A map whose PartitionCount is zero or negative is reported as not yet committed, and
            // none of its other fields are read.
            TalroTix.Clustering.Partitioning.PartitionMap map = TalroTix.Clustering.Partitioning.PartitionRegistry.Current;
            if (map.PartitionCount <= 0)
            {
                return new { enabled = false, message = "No partition map committed yet." };
            }

            // Groups assignments by owner, with a null owner counted under (unassigned), then
            // sorts by ordinal key. Owners A, B, A and null give (unassigned):1, A:2, B:1, because
            // ( sorts before letters in ordinal order.
            var ownerCounts = System.Linq.Enumerable.Select(
                System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.GroupBy(map.Assignments, a => a.Owner ?? "(unassigned)"),
                    g => g.Key, StringComparer.Ordinal),
                g => new { owner = g.Key, partitions = System.Linq.Enumerable.Count(g) });
            // The self epoch below is the highest EpochOf across the partitions this node owns,
            // and 0 when it owns none, since Max on an empty sequence would throw.
            System.Collections.Generic.List<int> owned = map.OwnedBy(selfNodeName);

            // Assignments are listed in partition id order whatever their order in the map.
            return new
            {
                enabled = true,
                version = map.Version,
                partitions = map.PartitionCount,
                replicationFactor = map.ReplicationFactor,
                underReplicated = map.UnderReplicatedCount(),
                byOwner = ownerCounts,
                self = new { owned = owned.Count, ids = owned, epoch = owned.Count > 0 ? System.Linq.Enumerable.Max(owned, p => map.EpochOf(p)) : 0L },
                assignments = System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(map.Assignments, a => a.PartitionId),
                    a => new { partition = a.PartitionId, owner = a.Owner, replicas = a.Replicas, epoch = a.Epoch })
            };
        }

        /// <summary>Federation link health; emitted only when federation is enabled.</summary>
        private static object BuildFederationInfo()
        {
            // A disabled federation reports only enabled=false. Otherwise each link is projected
            // into nested control-lane, data-lane and compression objects alongside its backlog
            // and drop counters.
            TalroTix.Clustering.Federation.FederationStatus fed = TalroTix.Clustering.Federation.FederationManager.GetStatus();
            if (!fed.Enabled)
            {
                return new { enabled = false };
            }

            return new
            {
                enabled = true,
                role = fed.Role.ToString().ToLowerInvariant(),
                links = System.Linq.Enumerable.Select(fed.Links, l => new
                {
                    name = l.Name,
                    remoteClusterId = l.RemoteClusterId,
                    connected = l.Connected,
                    active = l.ActiveEndpoint,
                    remoteLeader = l.RemoteLeader,
                    controlLane = new { enabled = l.ControlLaneEnabled, push = l.ControlLanePush, appliedSeq = l.LastAppliedControlSequence, backlog = l.ControlBacklog, acks = l.ControlAcksReceived, stalled = l.ControlLaneStalled },
                    dataLane = new { enabled = l.DataLaneEnabled, backlog = l.DataBacklog },
                    oldestUnackedAgeMs = l.OldestUnackedAgeMs,
                    dropped = l.Dropped,
                    duplicates = l.Duplicates,
                    compression = new { enabled = l.CompressionEnabled, batches = l.CompressedOut, savedBytes = l.CompressionSavedBytes }
                })
            };
        }

        private static object BuildPythonInfo()
        {
            // Returns one of three shapes with the same five fields, so the schema stays stable:
            // all null when Python is unavailable, the runner's reported backend and isolation
            // level in runner mode, or fixed in-process values.
            bool available = TalroTix.Python.PythonExecutor.IsPythonAvailable();
            if (!available)
            {
                return new
                {
                    available = false,
                    mode = (string)null,
                    version = (string)null,
                    backend = (string)null,
                    isolationLevel = (string)null
                };
            }

            if (TalroTix.Python.PythonExecutor.RunnerMode)
            {
                // When the runner backend is not known yet, capabilities are refreshed
                // synchronously on this request with a two-second TimeSpan. Values still null
                // afterwards are reported as unknown.
                if (TalroTix.Python.PythonExecutor.RunnerBackend == null)
                {
                    TalroTix.Python.PythonExecutor.RefreshRunnerCapabilities(TimeSpan.FromSeconds(2));
                }
                return new
                {
                    available = true,
                    mode = "calrorel-runner",
                    version = TalroTix.Python.PythonExecutor.GetPythonVersion(),
                    backend = TalroTix.Python.PythonExecutor.RunnerBackend ?? "unknown",
                    isolationLevel = TalroTix.Python.PythonExecutor.RunnerIsolationLevel ?? "unknown"
                };
            }

            return new
            {
                available = true,
                mode = "in-process",
                version = TalroTix.Python.PythonExecutor.GetPythonVersion(),
                backend = "python.net",
                isolationLevel = "none"
            };
        }

        /// <summary>
        /// Uses the same readiness test as HandleReady, computed inline, and passes the result to
        /// the renderer. The content type declares the Prometheus text exposition format, version
        /// 0.0.4.
        /// </summary>
        private static async Task<IResult> HandleMetricsAsync(HttpContext ctx, int opsPort, IHostApplicationLifetime lifetime)
        {
            if (ctx.Connection.LocalPort != opsPort)
            {
                return Results.NotFound();
            }

            bool ready = lifetime.ApplicationStarted.IsCancellationRequested
                         && MQTTServiceStartup.GetMqttService()?.mqttServer?.IsStarted == true;

            // RenderAsync receives only the readiness flag, and the text it returns is sent
            // unchanged as the response body.
            string payload = await OpsMetrics.RenderAsync(ready).ConfigureAwait(false);
            return Results.Text(payload, "text/plain; version=0.0.4; charset=utf-8");
        }
    }
}
