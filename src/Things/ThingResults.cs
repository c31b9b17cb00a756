using System.Collections;
using System.Text.Json.Serialization;

namespace TalroTix.Things;

/// <summary>
/// The reply of AddThing and RemoveThing: the whole record is the command's JSON message, so a
/// caller reads one object and branches on <c>success</c>.
/// </summary>
public sealed record ThingOperationResult
{
    [JsonPropertyName("success")] public bool Success { get; init; }
    [JsonPropertyName("dryRun")] public bool DryRun { get; init; }
    [JsonPropertyName("message")] public string Message { get; init; } = string.Empty;
    [JsonPropertyName("things")] public IReadOnlyList<string> Things { get; init; } = [];
    [JsonPropertyName("affectedRoots")] public IReadOnlyList<string> AffectedRoots { get; init; } = [];
    [JsonPropertyName("plan")] public IReadOnlyList<ThingRootPlanInfo> Plan { get; init; } = [];
    [JsonPropertyName("warnings")] public IReadOnlyList<ThingDiagnosticInfo> Warnings { get; init; } = [];
    [JsonPropertyName("errors")] public IReadOnlyList<ThingDiagnosticInfo> Errors { get; init; } = [];

    /// <summary>Every diagnostic, given only on a dry run.</summary>
    [JsonPropertyName("diagnostics"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ThingDiagnosticInfo>? Diagnostics { get; init; }

    [JsonPropertyName("failedStep"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ThingFailedStepInfo? FailedStep { get; init; }

    [JsonPropertyName("rollback"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ThingRollbackInfo? Rollback { get; init; }

    [JsonPropertyName("actionErrors"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? ActionErrors { get; init; }

    /// <summary>The Thing the operation was about, when it was about exactly one.</summary>
    [JsonIgnore]
    public string? EntityName => Things.Count == 1 ? Things[0] : null;
}

/// <summary>One Thing in a listing.</summary>
public sealed record ThingListEntry(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("template"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Template,
    [property: JsonPropertyName("uses")] IReadOnlyList<string> Uses,
    [property: JsonPropertyName("usedBy")] IReadOnlyList<string> UsedBy,
    [property: JsonPropertyName("children")] int Children,
    [property: JsonPropertyName("project"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Project);

/// <summary>The reply of ListThings; <paramref name="Error"/> is set when the store is unavailable.</summary>
public sealed record ThingListResult(bool Success, string? Error, IReadOnlyList<ThingListEntry> Things);

/// <summary>A template parameter as the catalog shows it.</summary>
public sealed record ThingParamInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("required")] bool Required,
    [property: JsonPropertyName("value"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Value,
    [property: JsonPropertyName("reference"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reference);

/// <summary>Resolves one reference found in child code, for <see cref="ThingReferenceRewriter"/>.</summary>
public delegate ThingReferenceResolution ThingReferenceResolver(string reference, ThingClauseKind? kind, ThingReferenceMember member);

/// <summary>A read-only view over a copy of a list: later changes to the source list do not show.</summary>
public sealed class ImmutableReadOnly<T> : IReadOnlyList<T>
{
    private readonly T[] _items;

    public ImmutableReadOnly(IEnumerable<T> items) => _items = items.ToArray();

    public T this[int index] => _items[index];
    public int Count => _items.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
