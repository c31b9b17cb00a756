using System.Net;
using Serilog;
using TalroTix.Station;

namespace TalroTix.Clustering.Federation;

/// <summary>
/// Process-wide singleton that owns one <see cref="ClusterFederationLink"/>
/// per configured <see cref="FederationLinkConfig"/>. The hot-path call
/// site checks <see cref="IsActive"/> before each capture so the
/// no-federation configuration pays only a single field read per publish.
///
/// Lifecycle: <see cref="EnsureStarted"/> creates the per-broker
/// infrastructure (cancellation root, store directory).
/// <see cref="AddOrUpdateLink"/> / <see cref="RemoveLink"/> hot-manage
/// individual links without restarting the broker.
/// </summary>
public static class FederationManager
{
    private static readonly object _gate = new();
    private static volatile bool _active;
    private static List<ClusterFederationLink> _links = new();
    private static string _selfClusterId = string.Empty;
    private static string _nodeName = string.Empty;
    private static string _baseDir = string.Empty;
    private static CancellationTokenSource? _cts;
    private static bool _started;
    private const int DefaultDedupWindow = 10_000;

    /// <summary>Cheap atomic check used on hot paths. True iff at least
    /// one link has been started and is able to receive captured publishes.</summary>
    public static bool IsActive => _active;

    /// <summary>
    /// Initialises the manager. Idempotent; safe to call once per broker
    /// process at <c>ApplicationLifetime.ApplicationStarted</c>.
    /// </summary>
    public static void EnsureStarted(string selfClusterId, string nodeName, string? clusterDataDir)
    {
        lock (_gate)
        {
            if (_started) return;
            _selfClusterId = string.IsNullOrWhiteSpace(selfClusterId)
                ? Dns.GetHostName()
                : selfClusterId;
            _nodeName = string.IsNullOrWhiteSpace(nodeName) ? Dns.GetHostName() : nodeName;
            _baseDir = string.IsNullOrWhiteSpace(clusterDataDir)
                ? Path.Combine(StationRuntime.CFBasePath, "federation")
                : Path.Combine(clusterDataDir, "federation");
            Directory.CreateDirectory(_baseDir);
            _cts = new CancellationTokenSource();
            _started = true;
            Log.Information("FederationManager: initialized (self='{Self}', node='{Node}', dir='{Dir}').", _selfClusterId, _nodeName, _baseDir);
        }
    }

    /// <summary>
    /// Adds (or replaces) the link with the same <c>Name</c>. When an
    /// existing link with the same name is present, it is disposed
    /// before the new one starts.
    /// </summary>
    public static bool AddOrUpdateLink(FederationLinkConfig config)
    {
        if (config == null) return false;
        var errors = config.Validate();
        if (errors.Count > 0)
        {
            Log.Error("FederationManager: invalid federation link '{Link}'; not started. Errors: {Errors}",
                config.Name, string.Join("; ", errors));
            return false;
        }

        lock (_gate)
        {
            if (!_started)
            {
                Log.Error("FederationManager: EnsureStarted must be called before AddOrUpdateLink.");
                return false;
            }

            // Copy-on-write: build a new list so concurrent readers
            // (GetStatus, etc) see a stable snapshot.
            var newList = new List<ClusterFederationLink>(_links.Count + 1);
            foreach (var existing in _links)
            {
                if (string.Equals(existing.Name, config.Name, StringComparison.Ordinal))
                {
                    _ = existing.DisposeAsync();
                }
                else
                {
                    newList.Add(existing);
                }
            }

            var link = new ClusterFederationLink(config, _selfClusterId, _nodeName, _baseDir, DefaultDedupWindow);
            link.Start(_cts!.Token);
            newList.Add(link);
            _links = newList;
            _active = true;

            if (config.ControlLaneEnabled && config.ControlLanePush)
            {
                Log.Warning("FederationManager: link '{Link}' has CONTROL_PUSH enabled. " +
                    "This requires a reciprocal receiving route on the remote (CONTROL_LANE on, " +
                    "CONTROL_PUSH off, RemoteClusterId='{Self}', plus a federation service account) " +
                    "reachable at its VIP; otherwise pushed control writes dead-end.",
                    config.Name, _selfClusterId);
            }
            Log.Information("FederationManager: link '{Link}' -> remote '{Remote}' started (control={Ctrl}, push={Push}, data={Data}).",
                config.Name, config.RemoteClusterId, config.ControlLaneEnabled, config.ControlLanePush, config.DataLaneEnabled);
            return true;
        }
    }

    /// <summary>Removes and disposes the named link. No-op if it
    /// does not exist.</summary>
    public static void RemoveLink(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        ClusterFederationLink? toDispose = null;
        lock (_gate)
        {
            // Copy-on-write the list so concurrent readers see a stable
            // snapshot while we mutate it.
            var newList = new List<ClusterFederationLink>(_links.Count);
            foreach (var l in _links)
            {
                if (toDispose == null && string.Equals(l.Name, name, StringComparison.Ordinal))
                {
                    toDispose = l;
                    continue;
                }
                newList.Add(l);
            }
            _links = newList;
            _active = _links.Count > 0;
        }
        if (toDispose != null)
        {
            _ = toDispose.DisposeAsync();
            Log.Information("FederationManager: link '{Link}' removed.", name);
        }
    }

    /// <summary>Stops every link and clears the manager state.
    /// Used at broker shutdown.</summary>
    public static async Task StopAsync()
    {
        List<ClusterFederationLink> toStop;
        lock (_gate)
        {
            _active = false;
            _started = false;
            try { _cts?.Cancel(); } catch { }
            toStop = _links;
            // Replace the field synchronously so concurrent readers
            // cannot observe a partially-disposed list.
            _links = new List<ClusterFederationLink>();
        }
        foreach (var l in toStop)
        {
            try { await l.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { Log.Debug(ex, "FederationManager: link dispose error"); }
        }
        lock (_gate)
        {
            try { _cts?.Dispose(); } catch { }
            _cts = null;
        }
    }

    /// <summary>
    /// Hot-path filter for the capture site. Returns true when the topic is
    /// one of the internal federation pipeline topics so the caller can
    /// short-circuit before touching the links list.
    ///
    /// Uses direct ordinal prefix comparison (no per-call string
    /// allocation).
    /// </summary>
    public static bool IsFederationTopic(string? topic)
        => _active && FederationTopics.IsFederationTopic(topic);

    /// <summary>
    /// Slow-path entry for when the topic IS a federation envelope.
    /// Decodes the bytes and hands off to the first link that matches
    /// the envelope's origin. Falls through silently when no link is
    /// interested.
    /// </summary>
    public static void HandleInbound(string topic, byte[] payload)
    {
        if (!_active) return;
        var env = FederationCodec.Decode(payload);
        if (env == null) return;

        // First link that accepts the origin claims this envelope.
        var target = _links
            .FirstOrDefault(l => l.Matches(env.OriginClusterId));
        if (target == null) return;
        target.OnInboundEnvelopeAsync(env);
    }

    /// <summary>
    /// Hot-path entry from the capture call. Synchronous; never blocks.
    /// </summary>
    public static void CaptureLocalPublish(string topic, byte[] payload, int qos, bool retain, string? clientId)
    {
        if (!_active) return;

        // Skip captures that the broker itself produced as part of the
        // federation apply path.
        if (string.Equals(clientId, FederationTopics.RepublishClientId, StringComparison.Ordinal))
            return;

        // Only the cluster leader captures publishes for federation.
        if (!ClusterLeadership.IsLeader) return;

        // Hand the same payload to every link; each decides whether the
        // topic belongs to its local-ingest prefix list.
        var links = _links;
        for (int i = 0; i < links.Count; i++)
            links[i].EnqueueData(topic, payload, qos, retain);
    }

    /// <summary>
    /// Hot-path entry after a LOT command has been parsed and accepted.
    /// Captures the control command on the leader; followers drop it.
    /// </summary>
    public static void CaptureLotWrite(string command, string argument, string user)
    {
        if (!_active) return;
        if (!ClusterLeadership.IsLeader) return;

        var links = _links;
        for (int i = 0; i < links.Count; i++)
            links[i].EnqueueControl(command, argument, user);
    }

    /// <summary>Snapshot of every link's status. Safe for diagnostics.</summary>
    public static FederationStatus GetStatus()
    {
        if (!_active)
            return new FederationStatus { Enabled = false };

        var links = _links.Select(l => l.GetStatus()).ToList();
        // Aggregate role: if ANY link is push-enabled the broker reports PUSH;
        // pull if every control-lane link is pull; disabled otherwise.
        bool anyPush = links.Any(l => l.ControlLaneEnabled && l.ControlLanePush);
        bool allPull = links.Any(l => l.ControlLaneEnabled && !l.ControlLanePush);
        var role = anyPush ? FederationRole.Push : allPull ? FederationRole.Pull : FederationRole.Disabled;
        return new FederationStatus
        {
            Enabled = true,
            Role = role,
            Links = links
        };
    }
}
