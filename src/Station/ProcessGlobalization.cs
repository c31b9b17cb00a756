using System.Globalization;

namespace TalroTix.Station;

/// <summary>
/// The broker needs ICU for SQL Server connectors: Microsoft.Data.SqlClient does not support
/// globalization-invariant mode. This class detects invariant mode, describes it for the
/// startup log and pins the process culture.
/// </summary>
public static class ProcessGlobalization
{
    /// <summary>Runtime switch that turns on invariant culture globalization (no ICU).</summary>
    public const string InvariantSwitch = "System.Globalization.Invariant";

    /// <summary>Environment variable for the same switch.</summary>
    public const string InvariantEnvironmentVariable = "DOTNET_SYSTEM_GLOBALIZATION_INVARIANT";

    /// <summary>
    /// Closed reason shown to an operator when a SQL Server connector is asked to run in an
    /// invariant process.
    /// </summary>
    public const string SqlServerUnavailableMessage =
        "SQL Server connector unavailable: this broker process runs in .NET globalization-invariant mode, which Microsoft.Data.SqlClient does not support. Unset DOTNET_SYSTEM_GLOBALIZATION_INVARIANT and make sure the host has ICU installed (libicu on Linux).";

    /// <summary>
    /// Pins the default culture of new threads and the culture of the current thread
    /// to InvariantCulture.
    /// </summary>
    public static void PinInvariantCulture()
    {
        // The defaults affect only threads that have not set a culture yet, so the current thread
        // is set separately below.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
    }

    /// <summary>True when the process runs with globalization currently in invariant mode.</summary>
    public static bool IsInvariantMode =>
        IsInvariant(
            AppContext.TryGetSwitch(InvariantSwitch, out bool switchValue) && switchValue,
            AppContext.TryGetSwitch(InvariantSwitch, out _) ? null : Environment.GetEnvironmentVariable(InvariantEnvironmentVariable),
            RuntimeHasCultureData);

    /// <summary>
    /// The decision, with the sources injected so every combination is testable.
    /// </summary>
    internal static bool IsInvariant( bool switchOn, string? environmentValue, Func<bool> runtimeHasCultureData )
    {
        // The switch wins even when the environment variable says otherwise.
        if ( switchOn )
        {
            return true;
        }

        // Only "true" in any case or exactly "1" counts; "0", "false" and unset fall through to
        // the runtime probe.
        if ( string.Equals( environmentValue, bool.TrueString, StringComparison.OrdinalIgnoreCase )
            || string.Equals( environmentValue, "1", StringComparison.Ordinal ) )
        {
            return true;
        }

        // The probe catches invariant mode that neither source above reports.
        return !runtimeHasCultureData();
    }

    /// <summary>One line for the startup log: which globalization mode the runtime reports.</summary>
    public static string Describe() =>
        IsInvariantMode
            ? "Globalization: invariant mode (no ICU). SQLSERVER connectors cannot connect."
            : "Globalization: ICU, invariant culture.";

    /// <summary>
    /// True when culture data is available. An invariant process either fails with
    /// CultureNotFoundException for a named culture or reports an "Invariant" English name
    /// for it, so the lookup checks that name as well as the exception.
    /// </summary>
    private static bool RuntimeHasCultureData()
    {
        try
        {
            // A named culture whose English name reads "Invariant" means the runtime has no real
            // culture data.
            return !CultureInfo.GetCultureInfo( "en-US" ).EnglishName.Contains( "Invariant", StringComparison.Ordinal );
        }
        catch ( CultureNotFoundException )
        {
            return false;
        }
    }
}
