namespace TalroTix.Telemetry.FleetMetrics
{
    /// <summary>
    /// One group of recurring errors collapsed under a single fingerprint: the
    /// template they share, the exception type and how many rows were merged.
    /// </summary>
    public readonly record struct CollapsedError(string Fp, string Template, string ExceptionType, long Count);
}
