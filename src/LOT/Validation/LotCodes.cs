/*
 * Stable LOT diagnostic vocabulary: codes, severities and stages. Consumers branch on these exact
 * strings, so renaming or reusing a value breaks them.
 */
namespace TalroTix.LOT.Validation;
/// <summary>Stable sonar codes (LOT1001, LOT2001, ...), NEVER localized: LOT
/// consumers branch on codes — CLI_RESULT_CONTRACT's proven lesson.</summary>
public static class LotCodes
{
    // sonar codes: LOT1001 等, never localized (consumers branch on them)
    public const string Syntax = "LOT1001";
    /// <summary>
    /// The leading digit groups codes by tier: 1 syntax, 2 resolution, 3 compile, 4 lint, 5
    /// notebook. These five tiers follow the order of the five LotStage values.
    /// </summary>
    public const string UnknownAction = "LOT2001";
    public const string UnknownModel = "LOT2002";
    public const string DuplicateName = "LOT2003";
    public const string ReplacesLive = "LOT2004";
    public const string Resolve = "LOT2005";
    public const string Compile = "LOT3001";
    public const string WildcardPublish = "LOT4001";
    public const string SysTopic = "LOT4002";
    public const string UncalledAction = "LOT4003";
    public const string TierLimit = "LOT4004";
    public const string FetchNotExecuted = "LOT4005";
    public const string StoreWithoutTable = "LOT4006";
    public const string UnknownDataRoute = "LOT4007";
    public const string InvalidNotebook = "LOT5001";
    public const string CellWithoutDefine = "LOT5002";
    public const string DuplicateCell = "LOT5003";
    public const string PythonName = "LOT5004";
    public const string PythonSyntax = "LOT5005";
    public const string VisuSyntax = "LOT5006";
    public const string PythonSkipped = "LOT5007";
}
/// <summary>
/// Severity strings a diagnostic carries; fixed lowercase values, like the codes.
/// </summary>
public static class LotSeverity
{
    public const string Error = "error";
    public const string Warning = "warning";
    public const string Info = "info";
}
/// <summary>
/// Validation stage names, fixed lowercase strings.
/// </summary>
public static class LotStage
{
    public const string Syntax = "syntax";
    public const string Resolve = "resolve";
    public const string Compile = "compile";
    public const string Lint = "lint";
    public const string Notebook = "notebook";
}
