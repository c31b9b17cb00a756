namespace TalroTix.Routes.DB;

/// <summary>CrateDB statement result interpretation.</summary>
public enum CrateDbResultFormat
{
    /// <summary>
    /// Raw passes the statement result through uninterpreted.
    /// </summary>
    Raw,
    Csv,
    Json
}
