/*
 * Describes a single validation rule for a field: its kind, the bounds, allowed values or pattern
 * it uses, and a text form of it produced by Describe through the Format helper.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TalroTix.Models;

public sealed class FieldConstraint
{
    public FieldConstraintKind Kind { get; set; }
    public object? Low { get; set; }
    public object? High { get; set; }
    public List<object?>? InValues { get; set; }
    public string? Pattern { get; set; }
    public Regex? CompiledRegex { get; set; }

    public string Describe()
    {
        // Each kind reads only its own properties: Min reads Low and Max reads High, and unknown
        // kinds fall back to the enum name. Between with Low 1.5 and High 10 gives "BETWEEN 1.5
        // AND 10".
        return Kind switch
        {
            FieldConstraintKind.Min => "MIN " + Format(Low),
            FieldConstraintKind.Max => "MAX " + Format(High),
            FieldConstraintKind.Between => "BETWEEN " + Format(Low) + " AND " + Format(High),
            FieldConstraintKind.In => InValues == null || InValues.Count == 0
                ? "IN ()"
                : "IN (" + string.Join(", ", InValues.ConvertAll(Format)) + ")",
            FieldConstraintKind.Matches => "MATCHES \"" + Pattern + "\"",
            FieldConstraintKind.LengthBetween => "LENGTH BETWEEN " + Format(Low) + " AND " + Format(High),
            _ => Kind.ToString()
        };
    }

    private static string Format(object? value)
    {
        if (value == null) return "null";
        // Strings are quoted without escaping, and Pattern is treated the same way above.
        if (value is string s) return "\"" + s + "\"";
        if (value is bool b) return b ? "TRUE" : "FALSE";
        // The invariant culture keeps decimals as "1.5" on any machine locale.
        if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture) ?? value.ToString() ?? "";
        return value.ToString() ?? "";
    }
}
