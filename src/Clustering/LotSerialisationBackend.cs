using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Clustering;

/// <summary>Identity and status of one Raft member, node-local (never replicated).</summary>
public sealed class ClusterMemberInfo
{
    public string Name { get; init; } = null!;
    public string Endpoint { get; init; } = null!;
    public bool IsSelf { get; init; }
    public bool IsLeader { get; init; }
    public ClusterMemberStatus Status { get; init; }
    public DateTime? LastSeenUtc { get; init; }
    public long MatchIndex { get; init; }
    /// <summary>The LOT wire protocol the peer speaks. null until the first exchange carries the identity.</summary>
    public int? LotProtocol { get; init; }
    /// <summary>The peer's process-incarnation token — differs after every restart. null when unknown.</summary>
    public string? BootId { get; init; }
}

/// <summary>
/// One state-changing LOT command captured at the processor boundary. It travels
/// opaque through the cluster log so every member applies the identical
/// sequence; <see cref="TimestampTicks"/> is the clock embedded at
/// capture, so replay is deterministic.
/// </summary>
public sealed class LotWriteCommand
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Stamped once at construction; replay uses this stored value instead of reading the clock
    /// again, so every member sees the same time.
    /// </summary>
    public long TimestampTicks { get; set; } = DateTime.UtcNow.Ticks;
    public string? Command { get; set; }
    public string? Argument { get; set; }
    public string? User { get; set; }
}

/// <summary>
/// A replicated store mutation: the discriminator Command is the store name, Argument the store-defined JSON op.
/// </summary>
public sealed class ClusterCommand
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public long TimestampTicks { get; set; } = DateTime.UtcNow.Ticks;
    public string? Command { get; set; }   // store name
    public string? Argument { get; set; }  // store-defined JSON mutation
}

/// <summary>
/// Tells a write caller what to do: run it locally, take a replicated result, redirect to the
/// leader, or report an error.
/// </summary>
public sealed class ClusterWriteOutcome
{
    /// <summary>
    /// One shared instance; it carries no per-call data.
    /// </summary>
    public static ClusterWriteOutcome ExecuteLocally { get; } = new() { Status = ClusterWriteStatus.ExecuteLocally };
    public static ClusterWriteOutcome Replicated(object? result) => new() { Status = ClusterWriteStatus.Replicated, Result = result };
    /// <summary>
    /// leaderName can be null while no leader is known.
    /// </summary>
    public static ClusterWriteOutcome NotLeader(string? leaderName) => new() { Status = ClusterWriteStatus.NotLeader, LeaderName = leaderName };
    public static ClusterWriteOutcome Failed(string? error) => new() { Status = ClusterWriteStatus.Failed, Error = error };

    public ClusterWriteStatus Status { get; init; }
    public string? LeaderName { get; init; }
    public string? Error { get; init; }
    public object? Result { get; init; }
}

/// <summary>Snapshot of the node's cluster role and Raft standing (management path; separate from config status).</summary>
public sealed class ClusterStatus
{
    public bool Enabled { get; init; }
    public string? ClusterId { get; init; }
    public string? NodeName { get; init; }
    public string? Endpoint { get; init; }
    public ClusterRole Role { get; init; }
    public string? LeaderName { get; init; }
    public bool IsLeader { get; init; }
    public long Term { get; init; }
    public long CommitIndex { get; init; }
    public long LastAppliedIndex { get; init; }
    /// <summary>True once the node holds any persisted Raft identity.</summary>
    public bool HasRaftState { get; init; }
    /// <summary>True while the node is an untrusted learning member.</summary>
    public bool Standby { get; init; }
    /// <summary>Completed standby recoveries since boot (node-local counter).</summary>
    public long StandbyRecoveries { get; init; }
    /// <summary>How many times this node stepped down as leader since boot (node-local counter)</summary>
    public long LeaderResignations { get; init; }
    /// <summary>Election deadlines missed as candidate since boot</summary>
    public long VoteDeadlinesMissed { get; init; }
    /// <summary>Pre-vote deadlines missed since boot</summary>
    public long PreVoteDeadlinesMissed { get; init; }
    /// <summary>Heartbeat deadlines missed as leader since boot</summary>
    public long HeartbeatDeadlinesMissed { get; init; }
    /// <summary>The most recent local raft-log quarantine, or null when this node has never had one.</summary>
    public RaftLogReset? LogReset { get; init; }
    public int QuorumSize { get; init; }
    public string? DiscoveryProvider { get; init; }
    /// <summary>Active inter-node topology planner (e.g. "ring").</summary>
    public string? Topology { get; init; }
    public System.Collections.Generic.IReadOnlyList<ClusterMemberInfo> Members { get; init; } = Array.Empty<ClusterMemberInfo>();
    /// <summary>Inter-node transport routes synthesised by the active topology planner.</summary>
    public System.Collections.Generic.IReadOnlyList<string> GeneratedRoutes { get; init; } = Array.Empty<string>();
}

/// <summary>One local Raft log quarantine: when, why and where the log was moved.</summary>
public sealed class RaftLogReset
{
    public DateTime AtUtc { get; init; }
    public string Reason { get; init; } = string.Empty;
    public string MovedTo { get; init; } = string.Empty;
}

/// <summary>Most recent periodic-start problem, reported without stopping the broker.</summary>
public sealed class ClusterStartFailure
{
    public DateTime FirstFailedUtc { get; init; }
    public DateTime LastFailedUtc { get; init; }
    public int Attempts { get; init; }
    public DateTime NextAttemptUtc { get; init; }
    public string Error { get; init; } = string.Empty;
}

/// <summary>
/// Singleton control-plane facade the cluster provides. The runtime consumes it
/// to (a) decide whether a write executes locally (leader) or redirects
/// (follower) and (b) replicate a state-changing command through quorum before
/// applying.
/// </summary>
public interface IClusterControlPlane
{
    bool IsLeader { get; }
    ClusterRole Role { get; }
    string? LeaderName { get; }
    ClusterStatus GetStatus();
    /// <summary>
    /// Default implementation; it builds a full status snapshot on every read.
    /// </summary>
    string? NodeName => GetStatus()?.NodeName;

    /// <summary>
    /// Append the command to the Raft log and wait for majority commit, then return
    /// its apply result on success. Must only be called on a leader.
    /// </summary>
    Task<object?> ReplicateMetadataAsync(ClusterCommand command, CancellationToken cancellationToken = default);
}

/// <summary>
/// Raised by <see cref="IClusterControlPlane.ReplicateMetadataAsync"/> when the
/// entry was definitely NOT appended to the log.
///
/// This is the ONLY signal a caller may roll back on. Any other failure out of
/// replication can leave the entry in the log, where it can be committed by a
/// later leader.
/// </summary>
public sealed class ClusterWriteNotAppendedException : InvalidOperationException
{
    /// <summary>
    /// Throw this only when the entry is certain not to be in the log; any other exception must be
    /// treated as possibly committed.
    /// </summary>
    public ClusterWriteNotAppendedException(string message) : base(message) { }
}

/// <summary>
/// Wraps a licence activation into a replicated <see cref="ClusterCommand"/> and reads it back.
/// </summary>
public static class LicenseActivationCommand
{
    /// <summary>
    /// Matched ordinally by IsLicenseActivation; changing it stops existing log entries from being
    /// recognised as activations.
    /// </summary>
    public const string CommandName = "cluster.license-activation";

    public sealed record Payload
    {
        public string? ClusterActivationId { get; init; }
        public string? Lid { get; init; }
    }

    /// <summary>
    /// Case-insensitive reading lets payloads written with different property casing still bind.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static ClusterCommand Wrap(string? clusterActivationId, string? lid) => new()
    {
        Command = CommandName,
        Argument = System.Text.Json.JsonSerializer.Serialize(new Payload { ClusterActivationId = clusterActivationId, Lid = lid }, JsonOptions),
    };

    public static bool IsLicenseActivation(ClusterCommand? command) => string.Equals(command?.Command, CommandName, StringComparison.Ordinal);

    public static Payload? Unwrap(ClusterCommand? command)
    {
        // A null command, or one with a null or empty argument, gives null, as does malformed JSON
        // below.
        if (string.IsNullOrEmpty(command?.Argument)) return null;
        // JSON text "null" also deserialises to a null payload.
        try { return System.Text.Json.JsonSerializer.Deserialize<Payload>(command.Argument, JsonOptions); }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

/// <summary>
/// Process-wide holder of the applied licence activation.
/// </summary>
public static class LicenseActivationRegistry
{
    private static string? _clusterActivationId;
    private static string? _lid;

    /// <summary>
    /// Volatile reads pair with the writes in Apply so other threads see published values.
    /// </summary>
    public static string? Current => System.Threading.Volatile.Read(ref _clusterActivationId);
    public static string? Lid => System.Threading.Volatile.Read(ref _lid);

    /// <summary>
    /// The two fields are written separately, so a reader may briefly see the new id with the old
    /// lid.
    /// </summary>
    public static void Apply(string? clusterActivationId, string? lid)
    {
        System.Threading.Volatile.Write(ref _clusterActivationId, clusterActivationId);
        System.Threading.Volatile.Write(ref _lid, lid);
    }

    /// <summary>
    /// Clears both fields; Current and Lid then read null.
    /// </summary>
    public static void Reset() { System.Threading.Volatile.Write(ref _clusterActivationId, null); System.Threading.Volatile.Write(ref _lid, null); }
}
