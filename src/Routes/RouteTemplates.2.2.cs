namespace TalroTix.Routes;

public static partial class RouteTemplates
{
    // ── Public record type ──────────────────────────────────────────────────

    /// <summary>
    /// Licensing metadata attached to a named route template.
    /// </summary>
    public sealed record TemplateLicensing(
        string License,
        string MinimumTier,
        bool Advanced,
        int? ActionSlots);


}
