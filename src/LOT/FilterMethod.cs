/*
 * Matching strategies a LOT filter can name, from regex to numeric range.
 */
namespace TalroTix.LOT;

public enum FilterMethod
{
    Regex,
    RegexFirstMatch,
    Substring,
    Exact,
    Contains,
    NumericRange
}
