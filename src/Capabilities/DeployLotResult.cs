using System.Text.Json.Serialization;

namespace TalroTix.Capabilities;

/// <summary>Structured outcome of an atomic LoT deployment, returned instead of throwing.</summary>
public sealed class DeployLotResult
{
    /// <summary>
    /// Required together with RolledBack so every serialized result states both outcomes
    /// explicitly.
    /// </summary>
    [JsonPropertyName("success")]
    public required bool Success { get; init; }

    /// <summary>Entities this call added, in deploy order.</summary>
    [JsonPropertyName("deployed")]
    public IReadOnlyList<string> Deployed { get; init; } = Array.Empty<string>();

    /// <summary>Whether the entities added by this call were removed after a failure.</summary>
    [JsonPropertyName("rolled_back")]
    public required bool RolledBack { get; init; }

    /// <summary>
    /// Entities removed during rollback; empty when nothing was rolled back.
    /// </summary>
    [JsonPropertyName("rolled_back_removed")]
    public IReadOnlyList<string> RolledBackRemoved { get; init; } = Array.Empty<string>();

    /// <summary>Entities re-added with their prior definition during rollback.</summary>
    [JsonPropertyName("rolled_back_restored")]
    public IReadOnlyList<string> RolledBackRestored { get; init; } = Array.Empty<string>();

    /// <summary>Kind:name literal of the failing entity.</summary>
    [JsonPropertyName("failed_entity")]
    public string? FailedEntity { get; init; }

    /// <summary>
    /// Failure message; null on success.
    /// </summary>
    [JsonPropertyName("error")]
    public string? Error { get; init; }

    /// <summary>
    /// Compile errors reported for a failing action, in whatever shape the error source returns.
    /// </summary>
    [JsonPropertyName("action_errors")]
    public object? ActionErrors { get; init; }
}
