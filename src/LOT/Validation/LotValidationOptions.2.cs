namespace TalroTix.LOT.Validation;

public sealed class LotValidationOptions
{
    /// <summary>IDE buffers may be unsaved/incomplete; notebook-only ordering diagnostics then stay quiet.</summary>
    public bool Notebook { get; init; }

    /// <summary>Include rules for currently-live artifacts. Downstream compatibility needs this context.</summary>
    public bool IncludeLive { get; init; } = true;
}
