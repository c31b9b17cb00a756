/*
 * Holds a validation run's outcome: the verdict, a message, the diagnostics list, and counts of
 * errors, warnings and entities.
 */
using System;
using System.Collections.Generic;

namespace TalroTix.LOT.Validation;

public sealed class LotValidationResult
{
    public bool Valid { get; init; }
    public string Message { get; init; } = "";
    public IReadOnlyList<LotDiagnostic> Diagnostics { get; init; } = Array.Empty<LotDiagnostic>();
    public int Errors { get; init; }
    public int Warnings { get; init; }
    public int Entities { get; init; }
}
