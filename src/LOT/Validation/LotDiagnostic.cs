/*
 * Carries validation findings in JSON-serializable form: one object per finding and a summary
 * result that holds the list.
 */
using System.Text.Json.Serialization;

namespace TalroTix.LOT.Validation;

/// <summary>One validation diagnostic. Lines are 1-based against the entity code or notebook cell source.</summary>
public sealed class LotDiagnostic
{
    public string Severity { get; init; } = "error";
    public string Stage { get; init; } = "syntax";
    public string Code { get; init; } = "LOT1001";
    public string Message { get; init; } = "";
    public string? EntityType { get; init; }
    public string? EntityName { get; init; }
    /// <summary>
    /// These optional position fields are left out of the serialized JSON when null instead of
    /// being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CellIndex { get; init; }
    public int Line { get; init; } = 1;
    public int Column { get; init; } = 1;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EndLine { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EndColumn { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Source { get; init; }

    /// <summary>
    /// Returns a copy with line, end line and cell index replaced and the columns kept; passing
    /// null for endLine or cellIndex drops that field from the JSON.
    /// </summary>
    public LotDiagnostic WithPosition(int line, int? endLine, int? cellIndex) => new()
    {
        Severity = Severity,
        Stage = Stage,
        Code = Code,
        Message = Message,
        EntityType = EntityType,
        EntityName = EntityName,
        CellIndex = cellIndex,
        Line = line,
        Column = Column,
        EndLine = endLine,
        EndColumn = EndColumn,
        Source = Source
    };
}

/// <summary>Result of a Check or Validate request.</summary>
public sealed class LotValidationResult
{
    public bool Valid { get; init; }
    public int Errors { get; init; }
    public int Warnings { get; init; }
    public int Entities { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so a result built without diagnostics never has a null list.
    /// </summary>
    public IReadOnlyList<LotDiagnostic> Diagnostics { get; init; }
        = Array.Empty<LotDiagnostic>();
}
