using System.Text.Json.Serialization;

namespace TalroTix.LOT.Validation;

/// <summary>
/// A single LoT diagnostic (error or warning) with a stable shape the dashboard / VS Code extension can consume.
/// </summary>
public sealed class LotDiagnostic
{
    /// <summary>
    /// These defaults describe a syntax error at line 1, column 1, unless the fields are set
    /// otherwise.
    /// </summary>
    public string Severity { get; init; } = "error";
    public string Stage { get; init; } = "syntax";
    public string Code { get; init; } = "LOT1001";
    public string Message { get; init; } = "";
    public string EntityType { get; init; }
    public string EntityName { get; init; }

    /// <summary>
    /// Optional positions and Source are left out of the JSON when null, which keeps the payload
    /// small for editors.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CellIndex { get; init; }

    // 1-based diagnostic position
    public int Line { get; init; } = 1;
    public int Column { get; init; } = 1;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EndLine { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EndColumn { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Source { get; init; }

    /// <summary>Clone the diagnostic with a new line/cell. Every other field — notably Source — is preserved.</summary>
    public LotDiagnostic WithPosition(int line, int? endLine, int? cellIndex) => new()
    {
        Severity = Severity, Stage = Stage, Code = Code, Message = Message,
        EntityType = EntityType, EntityName = EntityName, CellIndex = cellIndex,
        Line = line, Column = Column, EndLine = endLine, EndColumn = EndColumn,
        Source = Source
    };
}
