/*
 * Kinds of transformation step: filter, trim, replace, CSV split.
 */
namespace TalroTix.LOT;

public enum TransformationKind
{
    Filter,
    Trim,
    Replace,
    SplitCsv,
}
