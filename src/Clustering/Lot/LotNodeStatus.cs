using System.Text.Json.Serialization;

namespace TalroTix.Clustering.Lot;

/// <summary>A node's LoT state as it reports it to peers (and on its own status endpoint).</summary>
public sealed class LotNodeStatus
{
    public long DesiredVersion { get; set; }
    public long AppliedVersion { get; set; }
    public string DesiredHash { get; set; } = string.Empty;
    public string AppliedHash { get; set; } = string.Empty;
    public bool InSync { get; set; }
    public int ErrorCount { get; set; }
    public List<string> Errors { get; set; } = new();
    public int Protocol { get; set; }
    // What this node is listening on and what is connected.
    // Optional reporting - absent from peers that do not send it.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<NodeListenerReport>? Listeners { get; set; }
    /// <summary>
    /// Null lists are left out of the JSON entirely, which keeps the output the same as from peers
    /// that never send these fields.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<NodeLinkReport>? Links { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NodeClientsReport? Clients { get; set; }

    /// <summary>
    /// Only the first five errors are carried as text to keep reports small; ErrorCount still holds
    /// the full number.
    /// </summary>
    public static LotNodeStatus From(LotStatusReport report, IReadOnlyList<LotApplyError> errors) =>
        new()
        {
            DesiredVersion = report.DesiredVersion,
            AppliedVersion = report.AppliedVersion,
            DesiredHash = report.DesiredHash,
            AppliedHash = report.AppliedHash,
            InSync = report.InSync,
            ErrorCount = errors.Count,
            Errors = errors.Take(5).Select(e => $"{e.Kind}/{e.Name}: {e.Message}").ToList(),
            Protocol = report.LocalProtocol,
        };
}

/// <summary>One node as the cluster sees it: its reported state and how old that report is.</summary>
public sealed record LotPeerEntry(string Node, LotNodeStatus Status, TimeSpan Age, bool Stale);
