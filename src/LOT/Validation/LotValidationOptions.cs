namespace TalroTix.LOT.Validation;

/// <summary>Controls which sandbox rules are appended and how notebook line numbers are captured.</summary>
public sealed class LotValidationOptions
{
    /// <summary>When true, sandbox rules use notebook #!lot markers instead of the real LoT_info source.</summary>
    public bool Notebook { get; init; }
    /// <summary>When false, only persisted sources are linted; draft gates are attached by the caller.</summary>
    public bool IncludeLive { get; init; } = true;
}
