/*
 * Builds the Prometheus text exposition for one metrics scrape. RenderAsync is the entry point. It
 * appends process gauges, live MQTT counts and lifetime traffic counters, then passes the same
 * StringBuilder through the fleet, durability, cluster, federation and route-listener helpers in a
 * fixed order. The cluster helper in turn appends partition, replication and LoT series. Most
 * helpers wrap their work in their own try/catch and log at Debug, so a section that throws keeps
 * the lines it already wrote and later sections still render. The only state the class holds is
 * the process start time, resolved once on first use.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace TalroTix.Ops
{
    /// <summary>
    /// Renders the broker's live gauges as Prometheus text exposition, served on /metrics.
    ///
    /// Every value is sampled at scrape time. Nothing here is cached: a scrape is cheap
    /// (a few in-memory reads plus the GetClientsAsync/GetSessionsAsync/GetRetainedMessagesAsync
    /// calls) and caching would only make the numbers lag reality.
    /// </summary>
    public static class OpsMetrics
    {
        /// <summary>
        /// Set once by the static initializer, before the first RenderAsync runs. Every uptime
        /// value is measured against it, so if resolution falls back to "now", uptime counts from
        /// class initialization instead of process start.
        /// </summary>
        private static readonly DateTime ProcessStartUtc = ResolveProcessStartUtc();

        /// <summary>
        /// The caller decides readiness, and it is written unchanged as calrorel_ready. The method
        /// is async only because the three MQTT server queries are awaited. Sections appear in the
        /// returned text in the order of the calls below.
        /// </summary>
        public static async Task<string> RenderAsync(bool ready)
        {
            // 2048 is only an initial capacity hint; the builder grows as the clustering and
            // federation sections add lines.
            StringBuilder sb = new StringBuilder(2048);

            // Constant 1: any scrape that gets an answer proves the process is running, so there
            // is no failure value to report.
            AppendGauge(sb, "calrorel_up", "1 if the broker process is running", "1");
            AppendGauge(sb, "calrorel_ready", "1 if the broker is ready to accept MQTT traffic", ready ? "1" : "0");

            // The clamp keeps uptime non-negative if the wall clock was set back after start. "F0"
            // rounds to whole seconds with the invariant culture, for example 3725.6 renders as
            // "3726".
            double uptimeSeconds = Math.Max(0, (DateTime.UtcNow - ProcessStartUtc).TotalSeconds);
            AppendGauge(sb, "calrorel_uptime_seconds", "Broker process uptime in seconds", uptimeSeconds.ToString("F0", CultureInfo.InvariantCulture));

            // Live counts come straight from the running server. Guarded because /metrics can
            // be scraped during the brief window before the MQTT server has started.
            int clients = 0;
            int sessions = 0;
            int retained = 0;

            // The three counts stay 0 when the service, its server or its started flag is missing.
            // A 0 here can therefore mean either an idle broker or a server that is not yet
            // running.
            try
            {
                // Either the service or its mqttServer may be null. The null-conditional access
                // folds both cases into the server != null check below.
                var mqtt = TalroTix.MQTT.MQTTServiceStartup.GetMqttService();
                var server = mqtt?.mqttServer;
                if (server != null && server.IsStarted)
                {
                    // The three queries run one after another. If one throws, counts already read
                    // keep their values and the later ones stay 0. For example, a failing
                    // GetSessionsAsync still reports clients but gives 0 sessions and 0 retained.
                    // ConfigureAwait(false) lets the continuation resume off the caller's context.
                    var clientList = await server.GetClientsAsync().ConfigureAwait(false);
                    // A null list is treated as empty, so a missing result reports 0 instead of
                    // throwing.
                    clients = clientList?.Count ?? 0;

                    var sessionList = await server.GetSessionsAsync().ConfigureAwait(false);
                    sessions = sessionList?.Count ?? 0;

                    var retainedList = await server.GetRetainedMessagesAsync().ConfigureAwait(false);
                    retained = retainedList?.Count ?? 0;
                }
            }
            catch (Exception ex)
            {
                // Scrapes never fail the request: a broken gauge must not break monitoring.
                Serilog.Log.Debug(ex, "Failed to collect live MQTT gauges for /metrics");
            }

            // These three gauges are written even when collection failed above, so the series
            // never disappears from a scrape; it drops to zero instead.
            AppendGauge(sb, "calrorel_clients_connected", "Number of currently connected MQTT clients", clients.ToString(CultureInfo.InvariantCulture));
            AppendGauge(sb, "calrorel_sessions_total", "Number of active MQTT sessions", sessions.ToString(CultureInfo.InvariantCulture));
            AppendGauge(sb, "calrorel_retained_messages_total", "Number of retained messages held by the broker", retained.ToString(CultureInfo.InvariantCulture));

            // These lifetime counters are read straight from BrokerStatsAccumulator outside any
            // try block. Unlike the live counts, an exception from these reads propagates to the
            // caller of RenderAsync.
            AppendCounter(sb, "calrorel_messages_published_total", "Application messages clients published to the broker since process start", TalroTix.Station.BrokerStatsAccumulator.LifetimePublishesReceived.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_messages_delivered_total", "Application messages the broker delivered to clients since process start", TalroTix.Station.BrokerStatsAccumulator.LifetimeMessagesDelivered.ToString(CultureInfo.InvariantCulture));
            // Typed as a counter although its help text says it restarts at the daily stats reset.
            // Prometheus rate functions treat such a drop as a counter reset.
            AppendCounter(sb, "calrorel_subscriptions_total", "$SYS topic subscriptions since the daily stats reset", TalroTix.Station.BrokerStatsAccumulator.TotalSubscriptions.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_bytes_sent_total", "Bytes sent since process start", TalroTix.Station.BrokerStatsAccumulator.LifetimeBytesSent.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_bytes_received_total", "Bytes received since process start", TalroTix.Station.BrokerStatsAccumulator.LifetimeBytesReceived.ToString(CultureInfo.InvariantCulture));

            // Fleet counters go between the traffic counters and the resource gauges. The call
            // order only fixes where they appear in the output.
            AppendFleetCounters(sb);

            // Resource gauges, sampled now. Note that GetTotalMemory(false) deliberately does
            // NOT force a collection: a scrape must not trigger GC load on a loaded node.
            long workingSet = 0;
            // Reading the current process can throw on some platforms or under restricted
            // permissions. The bare catch leaves the working set at 0, which then means
            // "unavailable".
            try
            {
                // The Process object is created and disposed on every scrape, so no handle is held
                // between scrapes.
                using (var process = Process.GetCurrentProcess())
                {
                    workingSet = process.WorkingSet64;
                }
            }
            catch
            {
                // leave at zero
            }

            AppendGauge(sb, "calrorel_process_memory_bytes", "Process working set in bytes", workingSet.ToString(CultureInfo.InvariantCulture));
            // GetTotalMemory reports the managed bytes the runtime currently believes are
            // allocated. This is a different figure from the working set above, which includes
            // native memory and runtime overhead.
            AppendGauge(sb, "calrorel_gc_heap_bytes", "Managed heap size in bytes", GC.GetTotalMemory(false).ToString(CultureInfo.InvariantCulture));

            // Each of these four sections handles its own failures, so a broken subsystem only
            // loses its own lines.
            AppendDurabilityMetrics(sb);
            AppendClusterMetrics(sb);
            AppendFederationMetrics(sb);
            AppendListenerMetrics(sb);

            return sb.ToString();
        }

        /// <summary>
        /// One try covers every fleet series. If a read throws partway, the lines already appended
        /// stay in the output. For example, a failing ModelErrors read keeps the route and action
        /// error samples but loses the model and python ones.
        /// </summary>
        private static void AppendFleetCounters(StringBuilder sb)
        {
            try
            {
                // Process CPU over the last second.
                double cpu = TalroTix.Telemetry.FleetMetrics.FleetMetricsRuntime.Collector.LastCpuRatio;
                // NaN is written as the literal NaN, which the Prometheus text format accepts.
                // Other values keep at most four decimals without trailing zeros: 0.25 stays
                // "0.25", 0.123456 becomes "0.1235" and 1 becomes "1".
                AppendGauge(sb, "calrorel_cpu_usage_ratio", "Process CPU use over the last second, as a fraction of the cgroup quota or of all cores", double.IsNaN(cpu) ? "NaN" : cpu.ToString("0.####", CultureInfo.InvariantCulture));

                AppendCounter(sb, "calrorel_auth_failures_total", "CONNECTs the broker refused", TalroTix.Telemetry.FleetMetrics.BrokerCounters.AuthFailures.ToString(CultureInfo.InvariantCulture));

                // This labelled family is written by hand because AppendGauge and AppendCounter
                // emit only one unlabelled sample. One HELP/TYPE header is followed by one sample
                // per op value.
                sb.Append("# HELP calrorel_acl_denied_total Publishes and subscriptions refused by the ACL\n# TYPE calrorel_acl_denied_total counter\n");
                sb.Append("calrorel_acl_denied_total{op=\"publish\"} ").Append(TalroTix.Telemetry.FleetMetrics.BrokerCounters.AclDeniedPublish.ToString(CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("calrorel_acl_denied_total{op=\"subscribe\"} ").Append(TalroTix.Telemetry.FleetMetrics.BrokerCounters.AclDeniedSubscribe.ToString(CultureInfo.InvariantCulture)).Append('\n');

                AppendCounter(sb, "calrorel_rate_limited_total", "Publishes refused by the per-client rate limit", TalroTix.Telemetry.FleetMetrics.BrokerCounters.RateLimited.ToString(CultureInfo.InvariantCulture));
                // Unlike its neighbours, this count is read from RouteHandler instead of
                // BrokerCounters.
                AppendCounter(sb, "calrorel_route_dropped_total", "Messages shed by saturated route channels", TalroTix.Routes.RouteHandler.DroppedRouteTopicUpdateCount.ToString(CultureInfo.InvariantCulture));

                // The component label values are fixed literals, so they are written without
                // passing through Escape.
                sb.Append("# HELP calrorel_errors_total Failures in routes, LoT actions, LoT models and Python scripts\n# TYPE calrorel_errors_total counter\n");
                sb.Append("calrorel_errors_total{component=\"route\"} ").Append(TalroTix.Telemetry.FleetMetrics.BrokerCounters.RouteErrors.ToString(CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("calrorel_errors_total{component=\"action\"} ").Append(TalroTix.Telemetry.FleetMetrics.BrokerCounters.ActionErrors.ToString(CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("calrorel_errors_total{component=\"model\"} ").Append(TalroTix.Telemetry.FleetMetrics.BrokerCounters.ModelErrors.ToString(CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("calrorel_errors_total{component=\"python\"} ").Append(TalroTix.Telemetry.FleetMetrics.BrokerCounters.PythonErrors.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            catch (Exception ex)
            {
                // A broken fleet counter must not break the whole scrape.
                Serilog.Log.Debug(ex, "Failed to collect fleet counters for /metrics");
            }
        }

        /// <summary>
        /// The enabled flag is always written, provided IsActive can be read. Every other
        /// durability series appears only when the WAL layer is active, so a node without
        /// durability emits just the flag.
        /// </summary>
        private static void AppendDurabilityMetrics(StringBuilder sb)
        {
            try
            {
                bool enabled = TalroTix.Clustering.Storage.DurabilityModule.IsActive;
                AppendGauge(sb, "calrorel_durability_enabled", "1 if the durable MQTT state layer (WAL) is active", enabled ? "1" : "0");

                if (!enabled)
                {
                    return;
                }

                // WalStats returns a four-part tuple, deconstructed in order: appends, bytes
                // written, fsync count and the last fsync duration in microseconds.
                var (appends, bytes, fsyncs, lastFsyncMicros) = TalroTix.Clustering.Storage.DurabilityModule.WalStats();

                AppendCounter(sb, "calrorel_wal_appends_total", "Total WAL record appends across all durable stores", appends.ToString(CultureInfo.InvariantCulture));
                AppendCounter(sb, "calrorel_wal_bytes_written_total", "Total bytes appended to the WALs", bytes.ToString(CultureInfo.InvariantCulture));
                AppendCounter(sb, "calrorel_wal_fsyncs_total", "Total flush-to-disk operations across the WALs", fsyncs.ToString(CultureInfo.InvariantCulture));
                // The last fsync duration is a single point sample that can rise or fall, so it is
                // exported as a gauge, not a counter.
                AppendGauge(sb, "calrorel_wal_last_fsync_micros", "Duration of the most recent WAL fsync in microseconds", lastFsyncMicros.ToString(CultureInfo.InvariantCulture));

                // Any of the three stores may be null. The ?. and ?? 0 below report an absent
                // store as zero instead of failing the section.
                var retained = TalroTix.Clustering.Storage.DurabilityModule.Retained;
                var sessions = TalroTix.Clustering.Storage.DurabilityModule.Sessions;
                var inflight = TalroTix.Clustering.Storage.DurabilityModule.Inflight;

                AppendGauge(sb, "calrorel_durable_retained_messages", "Retained messages held in the durable store", (retained?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
                AppendGauge(sb, "calrorel_durable_sessions", "Persistent sessions held in the durable store", (sessions?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
                AppendGauge(sb, "calrorel_durable_inflight_messages", "Queued unacknowledged QoS>=1 messages held in the durable store", (inflight?.TotalPending ?? 0).ToString(CultureInfo.InvariantCulture));
                // The dropped count comes from the same inflight store as the pending gauge above,
                // and also falls back to 0 when that store is null.
                AppendCounter(sb, "calrorel_durable_inflight_dropped_total", "Durable queued messages dropped due to the per-client bound", (inflight?.DroppedCount ?? 0).ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // A broken durability gauge must not break the whole scrape.
                Serilog.Log.Debug(ex, "Failed to collect durability metrics for /metrics");
            }
        }

        /// <summary>
        /// Every series in this section is derived from the one status object fetched at the start,
        /// apart from the partition, replication and LoT helpers, which read their own sources.
        /// When clustering is off, only calrorel_cluster_enabled is emitted.
        /// </summary>
        private static void AppendClusterMetrics(StringBuilder sb)
        {
            try
            {
                var status = TalroTix.Clustering.ClusterLeadership.GetStatus();

                AppendGauge(sb, "calrorel_cluster_enabled", "1 if HA clustering is active on this node", status.Enabled ? "1" : "0");

                if (!status.Enabled)
                {
                    return;
                }

                AppendGauge(sb, "calrorel_cluster_is_leader", "1 if this node is the cluster leader", status.IsLeader ? "1" : "0");

                // members counts every configured entry whatever its state, while alive counts
                // only entries whose status is Alive. For example, three members with two Alive
                // give members 3 and alive 2. A null member list gives 0 for both.
                int members = status.Members?.Count ?? 0;
                int alive = 0;
                if (status.Members != null)
                {
                    foreach (var m in status.Members)
                    {
                        if (m.Status == TalroTix.Clustering.ClusterMemberStatus.Alive) alive++;
                    }
                }
                AppendGauge(sb, "calrorel_cluster_members", "Number of members in the cluster configuration", members.ToString(CultureInfo.InvariantCulture));
                AppendGauge(sb, "calrorel_cluster_members_alive", "Number of members currently reachable", alive.ToString(CultureInfo.InvariantCulture));

                // Term and indices are written as plain gauges straight from the status; no
                // arithmetic is applied except the lag below.
                AppendGauge(sb, "calrorel_cluster_term", "Current Raft term", status.Term.ToString(CultureInfo.InvariantCulture));
                AppendGauge(sb, "calrorel_cluster_commit_index", "Raft commit index", status.CommitIndex.ToString(CultureInfo.InvariantCulture));
                AppendGauge(sb, "calrorel_cluster_last_applied_index", "Last applied log index on this node", status.LastAppliedIndex.ToString(CultureInfo.InvariantCulture));

                // Replication lag on this node: how far the applied state machine trails the
                // committed log. 0 means fully caught up.
                long lag = Math.Max(0, status.CommitIndex - status.LastAppliedIndex);
                // Worked example: commit index 120 and last applied 117 give a lag of 3. If
                // applied ever reads ahead of commit, the Max clamp reports 0 instead of a
                // negative lag.
                AppendGauge(sb, "calrorel_cluster_replication_lag_entries", "Committed-but-not-yet-applied log entries on this node", lag.ToString(CultureInfo.InvariantCulture));

                // Raft replies that missed their deadline, labelled by message so the affected
                // stream is obvious.
                sb.Append("# HELP calrorel_cluster_raft_rpc_deadline_missed_total Raft replies that missed their election deadline (votes, pre-votes, heartbeats), by message; a silent or overloaded peer\n");
                // HELP and TYPE are split over two Append calls but form one header for the three
                // message-labelled samples that follow.
                sb.Append("# TYPE calrorel_cluster_raft_rpc_deadline_missed_total counter\n");
                sb.Append("calrorel_cluster_raft_rpc_deadline_missed_total{message=\"vote\"} ").Append(status.VoteDeadlinesMissed.ToString(CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("calrorel_cluster_raft_rpc_deadline_missed_total{message=\"pre_vote\"} ").Append(status.PreVoteDeadlinesMissed.ToString(CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("calrorel_cluster_raft_rpc_deadline_missed_total{message=\"heartbeat\"} ").Append(status.HeartbeatDeadlinesMissed.ToString(CultureInfo.InvariantCulture)).Append('\n');

                // The partition helper needs this node's name to find the partitions it owns. The
                // partition and replication helpers have no try of their own, so their exceptions
                // are caught by this method's handler, and they run only when clustering is
                // enabled.
                AppendPartitionMetrics(sb, status.NodeName);
                AppendReplicationMetrics(sb);

                // LoT metrics are gathered from the same status snapshot, and LotMetrics.Append
                // writes them into the shared builder.
                TalroTix.Clustering.Lot.LotMetrics.Append(
                    sb, TalroTix.Clustering.Lot.LotMetrics.Collect(status));
            }
            catch (Exception ex)
            {
                // A broken cluster gauge must not break the whole scrape.
                Serilog.Log.Debug(ex, "Failed to collect cluster metrics for /metrics");
            }
        }

        /// <summary>
        /// Called only from AppendClusterMetrics, and only when clustering is enabled. When
        /// replication is disabled, the single enabled flag is the whole output of this helper.
        /// </summary>
        private static void AppendReplicationMetrics(StringBuilder sb)
        {
            var rep = TalroTix.Clustering.Replication.ReplicationManager.GetStatus();

            AppendGauge(sb, "calrorel_replication_enabled", "1 if QoS>=1 quorum replication is active", rep.Enabled ? "1" : "0");

            if (!rep.Enabled)
            {
                return;
            }

            // Monotonic totals are exported as counters. Current levels are exported as gauges:
            // connected peers, pending appends, backlog, oldest age and the last quorum time.
            // Values are printed as read, without any computation.
            AppendGauge(sb, "calrorel_replication_connected_peers", "Cluster peers with a live replication transport connection", rep.ConnectedPeers.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_appends_total", "Owner-side quorum appends attempted", rep.AppendsTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_forwards_total", "Publishes forwarded to the partition owner (client connected to a non-owner node)", rep.ForwardsTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_quorum_failures_total", "QoS>=1 publishes rejected because quorum durability was not reached in time", rep.QuorumFailuresTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_fenced_total", "Appends/forwards rejected by epoch fencing (stale owner)", rep.FencedTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_duplicates_total", "Duplicate replica appends re-acked without re-appending", rep.DuplicatesTotal.ToString(CultureInfo.InvariantCulture));
            AppendGauge(sb, "calrorel_replication_pending", "In-flight quorum appends/forwards awaiting acks", rep.Pending.ToString(CultureInfo.InvariantCulture));
            AppendGauge(sb, "calrorel_replication_last_quorum_micros", "Duration of the most recent successful quorum append in microseconds", rep.LastQuorumMicros.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_wal_appends_total", "Records appended to the partition replication WALs", rep.WalAppends.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_wal_bytes_total", "Bytes appended to the partition replication WALs", rep.WalBytes.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_forward_enqueued_total", "QoS>=1 messages persisted into the per-peer forward queues", rep.ForwardEnqueuedTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_forward_republished_total", "Forwarded messages republished locally after arriving from a peer", rep.ForwardRepublishedTotal.ToString(CultureInfo.InvariantCulture));
            AppendGauge(sb, "calrorel_replication_forward_backlog", "Unacked entries across all per-peer forward queues", rep.ForwardBacklog.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_forward_dropped_total", "Live forward-queue entries dropped undelivered due to the queue bound (peer down too long)", rep.ForwardDroppedTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_forward_replay_dropped_total", "Failover-replay copies refused or evicted by a full forward queue (live entries kept)", rep.ForwardReplayDroppedTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_forward_replay_deferred_total", "Inbound failover-replay copies deferred because local client queues were deep (re-shipped later)", rep.ForwardReplayDeferredTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_forward_delivered_skipped_total", "Copies (failover replay or live) dropped because this node had already delivered that message", rep.ForwardDeliveredSkippedTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_forward_duplicates_total", "Duplicate forwarded messages suppressed by receiver dedup", rep.ForwardDuplicatesTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_forward_misdirected_total", "Forwarded messages or acks dropped because they were addressed to another node", rep.ForwardMisdirectedTotal.ToString(CultureInfo.InvariantCulture));
            // This is a current age, not a total, so it is a gauge; it can drop back when the
            // oldest entry is acknowledged.
            AppendGauge(sb, "calrorel_replication_forward_oldest_unacked_ms", "Age of the oldest unacked forward-queue entry in milliseconds", rep.ForwardOldestUnackedAgeMs.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_session_events_total", "Session metadata records replicated through the partition quorum path", rep.SessionEventsTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_session_fetches_served_total", "Session takeover snapshots served to peer nodes", rep.SessionFetchesServed.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_session_hydrations_total", "Sessions hydrated from the cluster on reconnect (takeover)", rep.SessionHydrationsTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_failover_partitions_gained_total", "Partitions this node was promoted to own after start", rep.PartitionsGainedTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_failover_partitions_handed_over_total", "Gained partitions whose previous owner was still a member (caught up, not replayed)", rep.PartitionsHandedOverTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_failover_replayed_total", "Quorum-durable messages re-delivered by failover replay", rep.ReplayedRecordsTotal.ToString(CultureInfo.InvariantCulture));
            // The quorum gate flag follows the same 1/0 gauge convention as the other enabled
            // flags.
            AppendGauge(sb, "calrorel_replication_quorum_gate_enabled", "1 if QoS>=1 PUBACKs wait for quorum durability", rep.QuorumGateEnabled ? "1" : "0");
            AppendCounter(sb, "calrorel_replication_sync_requests_total", "Gap-repair and catch-up sync requests sent or served", rep.SyncRequestsTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_catchups_total", "Owner catch-up rounds started before accepting writes for a partition", rep.CatchUpsTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_resyncs_total", "Partitions reset and resynchronized (divergent tail or compacted base)", rep.ResyncsTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_compactions_total", "Partition-log compactions completed", rep.CompactionsTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_forward_retry_duplicates_total", "Retried forwards answered from the owner's result cache", rep.ForwardRetryDuplicatesTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_transport_dropped_total", "Replication envelopes refused by the transport (peer unknown, disconnected or queue full)", rep.TransportDroppedTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_transport_liveness_reconnects_total", "Replication links re-established because the peer stopped answering pings", rep.TransportLivenessReconnectsTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_transport_peer_moves_total", "Replication peer clients replaced because the peer's address changed", rep.TransportPeerMovesTotal.ToString(CultureInfo.InvariantCulture));
            AppendCounter(sb, "calrorel_replication_transport_batches_total", "Replication publishes sent to peers (one batch frame each)", rep.TransportBatchesTotal.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns before writing anything when there is no partition map, so a single-master
        /// cluster emits no partition series at all, not even zeros.
        /// </summary>
        private static void AppendPartitionMetrics(StringBuilder sb, string nodeName)
        {
            var map = TalroTix.Clustering.Partitioning.PartitionRegistry.Current;
            if (map.PartitionCount <= 0)
            {
                return; // single-master: no partition map.
            }

            AppendGauge(sb, "calrorel_partitions_total", "Logical partitions in the committed partition map", map.PartitionCount.ToString(CultureInfo.InvariantCulture));
            AppendGauge(sb, "calrorel_partition_map_version", "Version of the committed partition map", map.Version.ToString(CultureInfo.InvariantCulture));
            AppendGauge(sb, "calrorel_partition_replication_factor", "Replication factor of the committed partition map", map.ReplicationFactor.ToString(CultureInfo.InvariantCulture));
            // Under-replication is computed by the map itself against its own replication factor.
            AppendGauge(sb, "calrorel_underreplicated_partitions", "Partitions with fewer replicas than the target factor", map.UnderReplicatedCount().ToString(CultureInfo.InvariantCulture));

            // OwnedBy yields the partition ids this node owns. Its count feeds the owned gauge and
            // also decides whether the epoch family is written.
            var owned = map.OwnedBy(nodeName);
            AppendGauge(sb, "calrorel_partitions_owned", "Partitions owned (writable) by this node", owned.Count.ToString(CultureInfo.InvariantCulture));

            // The epoch family header is written only when at least one sample follows, so a node
            // that owns nothing emits no calrorel_partition_epoch lines.
            if (owned.Count > 0)
            {
                sb.Append("# HELP calrorel_partition_epoch Fencing epoch of each partition owned by this node\n# TYPE calrorel_partition_epoch gauge\n");
                foreach (int pid in owned)
                {
                    // One sample per owned partition. For example, partition 7 at epoch 4 renders
                    // as calrorel_partition_epoch{partition="7"} 4.
                    sb.Append("calrorel_partition_epoch{partition=\"").Append(pid.ToString(CultureInfo.InvariantCulture)).Append("\"} ")
                      .Append(map.EpochOf(pid).ToString(CultureInfo.InvariantCulture)).Append('\n');
                }
            }
        }

        /// <summary>
        /// The enabled flag is always written. When federation is off, or there are no links, that
        /// flag is the only output of this section.
        /// </summary>
        private static void AppendFederationMetrics(StringBuilder sb)
        {
            try
            {
                var status = TalroTix.Clustering.Federation.FederationManager.GetStatus();
                AppendGauge(sb, "calrorel_federation_enabled", "1 if cross-cluster federation is active on this node", status.Enabled ? "1" : "0");

                if (!status.Enabled || status.Links == null || status.Links.Count == 0) return;

                // This count is written only after the guard above, so it is always at least 1
                // when present.
                AppendGauge(sb, "calrorel_federation_links", "Number of configured federation links", status.Links.Count.ToString(CultureInfo.InvariantCulture));

                // Each metric family gets its own loop over the links, so all samples of one
                // family sit together under its single HELP/TYPE header, as the text format
                // expects. Merging the loops would interleave families.
                sb.Append("# HELP calrorel_federation_link_connected 1 if the federation link is connected to the remote\n# TYPE calrorel_federation_link_connected gauge\n");
                foreach (var l in status.Links)
                {
                    sb.Append("calrorel_federation_link_connected").Append(Labels(l)).Append(' ').Append(l.Connected ? "1" : "0").Append('\n');
                }

                sb.Append("# HELP calrorel_federation_link_backlog Unacked outbound envelopes per lane\n# TYPE calrorel_federation_link_backlog gauge\n");
                foreach (var l in status.Links)
                {
                    // The backlog family carries two samples per link, told apart by the lane
                    // label: lane="control" and lane="data".
                    sb.Append("calrorel_federation_link_backlog").Append(Labels(l, "control")).Append(' ').Append(l.ControlBacklog.ToString(CultureInfo.InvariantCulture)).Append('\n');
                    sb.Append("calrorel_federation_link_backlog").Append(Labels(l, "data")).Append(' ').Append(l.DataBacklog.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }

                sb.Append("# HELP calrorel_federation_link_oldest_unacked_ms Age of the oldest unacked outbound envelope\n# TYPE calrorel_federation_link_oldest_unacked_ms gauge\n");
                foreach (var l in status.Links)
                {
                    sb.Append("calrorel_federation_link_oldest_unacked_ms").Append(Labels(l)).Append(' ').Append(l.OldestUnackedAgeMs.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }

                sb.Append("# HELP calrorel_federation_link_last_applied_control_seq Last applied inbound control sequence\n# TYPE calrorel_federation_link_last_applied_control_seq gauge\n");
                foreach (var l in status.Links)
                {
                    sb.Append("calrorel_federation_link_last_applied_control_seq").Append(Labels(l)).Append(' ').Append(l.LastAppliedControlSequence.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }

                // A stalled control lane is the federation alarm: a pushing lane that gets no
                // acks back from the remote is dead-ended.
                sb.Append("# HELP calrorel_federation_link_control_stalled 1 if a pushing control lane is dead-ended (no acks from remote)\n# TYPE calrorel_federation_link_control_stalled gauge\n");
                foreach (var l in status.Links)
                {
                    // The stalled state is rendered as 1/0, one sample per link.
                    sb.Append("calrorel_federation_link_control_stalled").Append(Labels(l)).Append(' ').Append(l.ControlLaneStalled ? "1" : "0").Append('\n');
                }

                sb.Append("# HELP calrorel_federation_link_dropped_total Envelopes dropped due to queue bounds\n# TYPE calrorel_federation_link_dropped_total counter\n");
                foreach (var l in status.Links)
                {
                    sb.Append("calrorel_federation_link_dropped_total").Append(Labels(l)).Append(' ').Append(l.Dropped.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }

                sb.Append("# HELP calrorel_federation_link_duplicates_total Duplicate inbound envelopes suppressed\n# TYPE calrorel_federation_link_duplicates_total counter\n");
                foreach (var l in status.Links)
                {
                    sb.Append("calrorel_federation_link_duplicates_total").Append(Labels(l)).Append(' ').Append(l.Duplicates.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }

                sb.Append("# HELP calrorel_federation_link_compressed_total Outbound envelopes shipped gzip-compressed\n# TYPE calrorel_federation_link_compressed_total counter\n");
                foreach (var l in status.Links)
                {
                    sb.Append("calrorel_federation_link_compressed_total").Append(Labels(l)).Append(' ').Append(l.CompressedOut.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }

                sb.Append("# HELP calrorel_federation_link_compression_saved_bytes_total Wire bytes saved by outbound envelope compression\n# TYPE calrorel_federation_link_compression_saved_bytes_total counter\n");
                foreach (var l in status.Links)
                {
                    sb.Append("calrorel_federation_link_compression_saved_bytes_total").Append(Labels(l)).Append(' ').Append(l.CompressionSavedBytes.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }
            }
            catch (Exception ex)
            {
                // As in the other sections, the failure is only logged at Debug, and any
                // federation lines already appended stay in the output.
                Serilog.Log.Debug(ex, "Failed to collect federation metrics for /metrics");
            }
        }

        /// <summary>
        /// Doubled braces in the interpolated string produce literal braces. For example, link name
        /// eu and remote id c2 give {link="eu",remote="c2"}.
        /// </summary>
        private static string Labels(TalroTix.Clustering.Federation.FederationLinkStatus l)
            => $"{{link=\"{Escape(l.Name)}\",remote=\"{Escape(l.RemoteClusterId)}\"}}";

        /// <summary>
        /// The lane value is not escaped; the only callers pass the literals "control" and "data".
        /// </summary>
        private static string Labels(TalroTix.Clustering.Federation.FederationLinkStatus l, string lane)
            => $"{{link=\"{Escape(l.Name)}\",remote=\"{Escape(l.RemoteClusterId)}\",lane=\"{lane}\"}}";

        /// <summary>
        /// Per-entry route listener up/down. This is the signal that names the failing
        /// endpoint directly: 0 here means the route listener is not bound as configured.
        /// </summary>
        private static void AppendListenerMetrics(StringBuilder sb)
        {
            try
            {
                // With no entries, nothing is written, not even the failed-listener gauge.
                var entries = TalroTix.Routes.RouteListeners.Current();
                if (entries.Count == 0)
                {
                    return; // No route listeners: nothing to report.
                }

                sb.Append("# HELP calrorel_route_listener_up 1 if the route listener is bound as configured on this node, 0 if its bind failed, it runs degraded, it is on standby or has not started\n# TYPE calrorel_route_listener_up gauge\n");
                foreach (var entry in entries)
                {
                    // Each entry is its own series because its route, type, endpoint and state
                    // labels differ. The state label is the enum name lower-cased, for example
                    // Listening becomes "listening". The value is 1 only for Listening, so every
                    // other state reads 0 and the state label tells which one it is.
                    sb.Append("calrorel_route_listener_up{route=\"").Append(Escape(entry.Route)).Append("\",type=\"").Append(Escape(entry.Type)).Append("\",endpoint=\"").Append(Escape(entry.Endpoint)).Append("\",state=\"").Append(entry.State.ToString().ToLowerInvariant()).Append("\"} ").Append(entry.State == TalroTix.Routes.ListenerState.Listening ? "1" : "0").Append('\n');
                }

                // Only the Failed state is counted here; other states that report 0 above are not.
                // For example, entries Listening, Failed and Failed give up samples 1, 0 and 0,
                // and a failed count of 2.
                AppendGauge(sb, "calrorel_route_listeners_failed", "Route listeners whose bind failed on this node", entries.Count(l => l.State == TalroTix.Routes.ListenerState.Failed).ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // A broken listener gauge must not break the whole scrape.
                Serilog.Log.Debug(ex, "Failed to collect route listener metrics for /metrics");
            }
        }

        // Prometheus label-value escaping of backslash and double quote.
        private static string Escape(string value)
        {
            // Null and empty both render as an empty label value, so a missing link name shows as
            // link="".
            if (string.IsNullOrEmpty(value)) return string.Empty;

            // Backslashes are doubled first, so the backslashes added for quotes are not doubled
            // again. For example, a"b\c becomes a\"b\\c; reversing the order would give a\\"b\\c.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Writes the three lines of one unlabelled gauge: HELP, TYPE and the sample. The value
        /// must already be formatted by the caller, and the help text is written verbatim.
        /// </summary>
        private static void AppendGauge(StringBuilder sb, string name, string help, string value)
        {
            sb.Append("# HELP ").Append(name).Append(' ').Append(help).Append('\n');
            sb.Append("# TYPE ").Append(name).Append(" gauge\n");
            sb.Append(name).Append(' ').Append(value).Append('\n');
        }

        /// <summary>
        /// Identical to AppendGauge except that the TYPE line says counter.
        /// </summary>
        private static void AppendCounter(StringBuilder sb, string name, string help, string value)
        {
            sb.Append("# HELP ").Append(name).Append(' ').Append(help).Append('\n');
            sb.Append("# TYPE ").Append(name).Append(" counter\n");
            sb.Append(name).Append(' ').Append(value).Append('\n');
        }

        /// <summary>
        /// Process.StartTime is a local time. It is converted to UTC so it can be subtracted from
        /// DateTime.UtcNow in RenderAsync.
        /// </summary>
        private static DateTime ResolveProcessStartUtc()
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    return process.StartTime.ToUniversalTime();
                }
            }
            catch
            {
                // If the start time cannot be read, initialization time is used instead, so uptime
                // then starts from the first use of this class.
                return DateTime.UtcNow;
            }
        }
    }
}
