using System;
using System.Collections.Generic;
using System.Linq;
using TalroTix.Clustering.Replication;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Shape of the <c>/api/lot/status</c> reply. A pure function of captured local state so the
/// shape can be tested without a host or an HTTP server — the same reason
/// <see cref="LotDesiredStateRegistry"/> and <see cref="LotApplyStatus"/> are standalone.
///
/// One endpoint answers for the whole cluster: this node's own registry/apply pair, plus the
/// per-peer status piggybacked on cluster heartbeats. The web API does no clustering work — it
/// reads one object. The shape is the design deliverable: an operator's first question is
/// "are we consistent?", and that must be answerable from one place without a per-node probe.
///
/// No raw definition payloads anywhere — names and counts only, mirroring
/// <see cref="ClusterStatus"/> and <see cref="LotEntity"/>, which deliberately carry no payload.
/// </summary>
public sealed class LotStatusReport
{
    /// <summary>This node's committed version.</summary>
    public long DesiredVersion { get; init; }

    /// <summary>Hash of the committed registry. Lets the web client detect a change between polls
    /// without walking the definition lists.</summary>
    public string DesiredHash { get; init; } = string.Empty;

    /// <summary>Entities in the committed registry (all kinds, summed).</summary>
    public int EntityCount { get; init; }

    /// <summary>The version this node has actually loaded.</summary>
    public long AppliedVersion { get; init; }

    /// <summary>Hash of what this node loaded — compared with <see cref="DesiredHash"/>, not with
    /// peers, so "this node is at the committed version" stays answerable locally.</summary>
    public string AppliedHash { get; init; } = string.Empty;

    /// <summary>This node's own answer to "am I in sync?".</summary>
    public bool InSync { get; init; }

    /// <summary>This node's load history: attempts, failures, and the last error per entity.</summary>
    public IReadOnlyList<object> ApplyErrors { get; init; } = new List<object>();

    /// <summary>
    /// This node's own cluster-safety protocol version, carried on every heartbeat and
    /// control reply so any member can detect version skew.
    /// </summary>
    public int LocalProtocol { get; init; } = 1;

    /// <summary>
    /// True while the cluster is running members that do not speak a common LoT protocol — true
    /// full-cluster mixed mode. This node's own writes still fail safe on their own (no in-cluster
    /// confirmation → refused), so this exists to make the false-confirmation hazard visible, not
    /// to gate anything.
    /// </summary>
    public bool MixedMode { get; init; }

    /// <summary>Human-readable description of the skew; null when <see cref="MixedMode"/> is false.</summary>
    public string? MixedModeReason { get; init; }

    /// <summary>
    /// What every member reports it can speak — the table the gate builds
    /// <see cref="MixedMode"/> from. Entries: <c>{ Name, Self, Protocol }</c>, where
    /// <c>Protocol</c> is <c>null</c> for a member that predates negotiation.
    /// </summary>
    public IReadOnlyList<object> MemberProtocols { get; init; } = new List<object>();

    /// <summary>Every node this node knows, itself included — the per-node grid the dashboard
    /// shows. Entry shape: <c>{ Node, Self, LotReported, DesiredVersion, AppliedVersion,
    /// AppliedHash, InSync, ErrorCount, Errors: [string], AgeSeconds, Stale }</c>; a member that
    /// never reported carries only <c>{ Node, Self, LotReported }</c>.</summary>
    public IReadOnlyList<object> Nodes { get; init; } = new List<object>();

    /// <summary>
    /// True only when every known node is reporting current and stored state — not just
    /// reachable, or reachable at the same version. This is the first honest answer to "have we
    /// drifted?": a node that cannot simply see its leader's entry has to be counted somewhere.
    /// </summary>
    public bool ClusterInSync { get; init; }

    /// <summary>
    /// The ownership view (v3.0): which node runs each entity. The map is derived, so this is a
    /// pure read of committed state.
    ///
    /// Shape: <c>{ Version, Self, InClusterMode, LeaseHeld, LeaseRemainingSeconds, Entries,
    /// Unassigned, ByOwner, Owners }</c> — <c>ByOwner</c> is a map of owner → count (sorted by
    /// owner so dashboards read a stable order), and <c>Owners</c> is the per-entity list.
    /// Each <c>Owners</c> entry carries <c>{ Kind, Name, Owner, Candidate, Epoch, Self }</c>.
    ///
    /// Null on a node that computed no ownership view (older callers, tests).
    /// </summary>
    public object? Ownership { get; init; }

    /// <summary>
    /// Pure constructor. <paramref name="cluster"/> may be null on a standalone node, in which
    /// case the report is just this node's own state. <paramref name="peers"/> is the live set
    /// the coordinator works from (not the cluster cache), so an unreachable node appears as
    /// stale/missing rather than as a falsely clean answer. <paramref name="ownership"/> carries
    /// its own map version, which is how this report learns which map it is describing — the
    /// map is not stored in the registry. <paramref name="context"/> names the localities and
    /// supplies the coordinator fields the pure method cannot know.
    /// </summary>
    public static LotStatusReport Build(
        LotDesiredStateRegistry desired,
        LotApplyStatus applied,
        ClusterStatus? cluster = null,
        IReadOnlyList<LotPeerEntry>? peers = null,
        (long Version, LotOwnershipMap Map)? ownership = null,
        LotOwnershipContext? context = null)
    {
        (bool Ok, string Reason) gate = cluster is null
            ? (true, string.Empty)
            : ClusterLotWriteGate.ProtocolCheck(cluster);
        (long desiredVersion, var entities) = desired.Capture();
        // The hash is read after the capture, so a write landing between the two can pair a
        // version with a newer hash; InSync then reads false until the next poll rather than
        // claiming a false match.
        var desiredHash = desired.StateHash();
        long appliedVersion = applied.AppliedVersion;
        var appliedHash = applied.AppliedHash;
        // This first report holds only local state; with no cluster it is the answer, otherwise
        // its fields are copied into the final report alongside Nodes and ClusterInSync.
        var report = new LotStatusReport
        {
            DesiredVersion = desiredVersion,
            DesiredHash = desiredHash,
            EntityCount = entities.Count,
            AppliedVersion = appliedVersion,
            AppliedHash = appliedHash,
            InSync = appliedVersion == desiredVersion && (desiredVersion == 0 || appliedHash == desiredHash),
            ApplyErrors = applied.Errors
                .Select(e => (object)new
                {
                    // Lower-case anonymous members fix the JSON property names the web client
                    // reads, independent of the serializer's naming policy.
                    kind = e.Kind,
                    name = e.Name,
                    message = e.Message,
                    atUtc = e.AtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                })
                .ToList(),
            MixedMode = !gate.Ok,
            MixedModeReason = gate.Ok ? null : gate.Reason,
            MemberProtocols = (cluster?.Members ?? new List<ClusterMemberInfo>())
                .Select(m => (object)new { name = m.Name, self = m.IsSelf, protocol = m.LotProtocol })
                .ToList(),
            Ownership = OwnershipView(ownership, context),
        };
        // Standalone node: Nodes stays empty and ClusterInSync stays false, since there is no
        // cluster to agree with.
        if (cluster is null)
        {
            return report;
        }

        // The local node is built from the same report, so its grid row can never disagree with
        // the top-level InSync and versions.
        var localNode = LotNodeStatus.From(report, applied.Errors);
        var nodes = new List<object> { NodeEntry(cluster.NodeName, localNode, ageSeconds: 0, stale: false, self: true) };
        // Ordinal comparison matches how member names are compared below, so a name differing only
        // in case counts as a separate node.
        var known = new HashSet<string>(StringComparer.Ordinal) { cluster.NodeName };
        foreach (var peer in peers ?? [])
        {
            known.Add(peer.Node);
            nodes.Add(NodeEntry(peer.Node, peer.Status, peer.Age.TotalSeconds, peer.Stale, self: false));
        }
        // A member the leader has never heard from is unreachable, not absent. Listing it is what
        // keeps the dashboard from silently shrinking when a node dies.
        foreach (var member in (cluster.Members ?? Array.Empty<ClusterMemberInfo>()).Where(m => !m.IsSelf && !known.Contains(m.Name)))
        {
            // This entry carries no versions, so the dashboard can only show the member as silent,
            // never as in sync.
            nodes.Add(new { node = member.Name, self = false, lotReported = false });
        }

        // "Cluster in sync" needs agreement from EVERY member, not every reporter. A partitioned
        // member sits in cluster.Members but may never report; and one report is not enough — a
        // reporter can be stale (offline too long to show its version). Either way "all reporting"
        // degenerates to true and the flag claims agreement the leader never saw. So every
        // non-self member must be currently reachable AND report the same version the leader
        // commits to, with matching stored state.
        var reporting = peers?.ToList() ?? [];
        // Every non-self member must be reachable and have a fresh report, so one unreachable or
        // silent member makes this false.
        bool membersReporting = (cluster.Members ?? Array.Empty<ClusterMemberInfo>())
            .Where(m => !m.IsSelf)
            .All(m => m.Status != ClusterMemberStatus.Unreachable && reporting.Any(p => p.Node == m.Name && !p.Stale));
        // Stale peers are skipped here because membersReporting already counts them against sync;
        // a fresh peer must be in sync at the leader's exact version, e.g. local 42 and peer 41
        // gives false.
        bool peersAgreeing = report.InSync && reporting.All(p =>
            p.Stale || (p.Status.InSync && p.Status.DesiredVersion == report.DesiredVersion));
        return new LotStatusReport
        {
            DesiredVersion = report.DesiredVersion,
            DesiredHash = report.DesiredHash,
            EntityCount = report.EntityCount,
            AppliedVersion = report.AppliedVersion,
            AppliedHash = report.AppliedHash,
            InSync = report.InSync,
            ApplyErrors = report.ApplyErrors,
            LocalProtocol = report.LocalProtocol,
            MixedMode = report.MixedMode,
            MixedModeReason = report.MixedModeReason,
            MemberProtocols = report.MemberProtocols,
            Ownership = report.Ownership,
            Nodes = nodes,
            ClusterInSync = membersReporting && peersAgreeing,
        };
    }

    private static object? OwnershipView(
        (long Version, LotOwnershipMap Map)? ownership,
        LotOwnershipContext? context)
    {
        // No ownership input means no view at all, not an empty one, so the client can tell "not
        // computed" from "nothing owned".
        if (ownership is null)
        {
            return null;
        }
        var (version, map) = ownership.Value;
        // With no context, self is null and every owners entry reports self = false.
        string? self = context?.Self;
        return new
        {
            version,
            self,
            inClusterMode = context?.InClusterMode,
            leaseHeld = context?.LeaseHeld,
            leaseRemainingSeconds = context is null ? (double?)null : Math.Round(context.LeaseRemainingSeconds, 1),
            entries = map.Entries.Count,
            unassigned = map.Entries.Count(e => e.Owner is null),
            byOwner = map.Entries
                .Where(e => e.Owner is not null)
                .GroupBy(e => e.Owner!, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Count()),
            owners = map.Entries
                .Select(e => new
                {
                    kind = e.Key.Kind,
                    name = e.Key.Name,
                    owner = e.Owner,
                    candidate = e.Candidate,
                    epoch = e.Epoch,
                    self = self is not null && string.Equals(e.Owner, self, StringComparison.Ordinal),
                })
                .ToList(),
        };
    }

    /// <summary>
    /// Age is rounded to one decimal, e.g. 12.347 seconds shows as 12.3; the local node always
    /// passes 0 and not stale.
    /// </summary>
    private static object NodeEntry(string node, LotNodeStatus s, double ageSeconds, bool stale, bool self)
    {
        return new
        {
            node,
            self,
            lotReported = true,
            desiredVersion = s.DesiredVersion,
            appliedVersion = s.AppliedVersion,
            appliedHash = s.AppliedHash,
            inSync = s.InSync,
            errorCount = s.ErrorCount,
            errors = s.Errors,
            ageSeconds = Math.Round(ageSeconds, 1),
            stale,
        };
    }
}
