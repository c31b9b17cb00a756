using TalroTix.A2UI;
using TalroTix.Agents;
using TalroTix.Commands;
using TalroTix.LOT;

namespace TalroTix.Capabilities;

/// <summary>The entity kinds the LOT configuration captures (docs/Specs/13).</summary>
public enum LotEntityKind { Action, Model, Route, Rule, Agent, Thing }

/// <summary>
/// Every broker command's in-process entry point (Spec 82 §3.2/§3.4). csapi, AgentHost,
/// Shell and MCP reach broker commands ONLY through this interface - they never touch a
/// command class directly, so the middleware chain (audit, authorize, dry-run) always runs.
/// </summary>
public interface IBrokerCommandExecutor
{
    /// <summary>
    /// Execute a broker command, CLI-equivalent: dry-run default, audited, result
    /// envelope (<see cref="IStructuredCommand"/>). <paramref name="token"/> is the
    /// short command token (e.g. "sessions.kick") or any of its aliases.
    /// </summary>
    /// <remarks>
    /// Handlers reached this way MAY raise <see cref="BrokerAccessDeniedException"/> when
    /// the caller's group grant excludes them.
    /// </remarks>
    CommandResult Execute(string token, string? argument, string? user);

    /// <summary>
    /// Run only the group-authorization step (<c>BrokerAuthorizationMiddleware</c>) for a token.
    /// </summary>
    /// <returns>
    /// A successful <see cref="CommandResult"/> when allowed; a failed <see cref="CommandResult"/> with
    /// an access-denied code when denied; a not-found result when the token is unknown.
    /// </returns>
    /// <remarks>
    /// The clustering LOT transport builds write-class commands on the Raft leader locally; this lets the node that
    /// received <c>LotWriteRequest</c> verify the forwarded client may run that token without embedding LOT admission
    /// (Spec 85) in every executor implementation.
    /// </remarks>
    CommandResult Authorize(string token, string? user);
}

/// <summary>
/// Looks up the retained source of a live LOT entity (Spec 84 §6.4: the object's
/// authoritative state is recoverable from the LOT, not from any node's in-memory copy).
/// </summary>
public interface ILotEntitySnapshotSource
{
    /// <summary>Retained source text of the entity, or <c>null</c> when none is held.</summary>
    string? TryGetSource(LotEntityKind kind, string name);
}

/// <summary>
/// Last failure per LOT entity action (native MQTT actions and script actions), keyed by entity name (Spec 73).
/// </summary>
/// <remarks>
/// Used by the CLI <c>errors</c> command; never read on the per-message hot path.
/// Exposed to a9 without a hard brain dependency by returning <see cref="object" />;
/// <see cref="BrokerCommandExecutor" /> casts to <c>IEnumerable&lt;ActionErrorEntry&gt;</c>.
/// </remarks>
public interface IActionErrorSource
{
    /// <summary>Snapshot of per-entity error rows; element type is <see cref="ActionErrorEntry" />.</summary>
    object GetAllErrors(string actionName);
}
/// <summary>
/// Point-in-time topic browse surface (Spec 80 §3.2): the union of broker-live topics
/// (subscription scan) and seen-topic catalog entries, optionally retained-valued.
/// Implemented in brain (has live broker state); optional - wired onto
/// <see cref="BrokerCommandExecutor.Topics"/> post-construction, degraded fallback when unwired.
/// </summary>
public interface ITopicCatalog
{
    /// <summary>
    /// A null filter is passed as it stands; the implementation decides what it means.
    /// </summary>
    IReadOnlyList<TopicSnapshot> List(string? filter);
    /// <summary>
    /// Returns null when the topic is not known.
    /// </summary>
    TopicSnapshot? Get(string topic);
}

/// <summary>How much structured detail a tool result carries (Spec 80 §4 / §8).</summary>
/// <remarks>
/// Concise is the default and keeps every tool result small (§4.3 budget). Detailed
/// adds exemplar rows, full validation breakdowns and sandbox-provenance detail for
/// LLM debuggability. No concise field ever disappears in the detailed format.
/// </remarks>
public enum ResponseFormat { Concise, Detailed }
