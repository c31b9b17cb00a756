using System;
using System.Globalization;

namespace TalroTix.LOT;

/// <summary>
/// Serialises a runtime comparison operand (parsed condition literal or persisted Model WHERE
/// value) to an inline SQL literal for the PostgreSQL backend. Booleans and numbers are emitted
/// unquoted, <c>null</c> as <c>NULL</c>, everything else as a quoted string.
/// </summary>
internal static class ModelWhereSql
{
    /// <summary>
    /// Renders a single runtime operand as an inline SQL literal: booleans and numbers are emitted
    /// unquoted, <c>null</c> as <c>NULL</c>, everything else as a quoted, escaped string.
    /// </summary>
    public static string Literal(object value)
    {
        // Persisted condition values come back as JSON tokens (JValue / JObject / JArray) when the
        // stored condition document is deserialised into List<object>; unwrap scalars so they
        // serialise as SQL literals rather than as JSON strings (which would never match a column).
        if (value is Newtonsoft.Json.Linq.JValue jValue)
            value = jValue.Value;

        // Numbers use the invariant culture so the decimal mark is always a dot, and "R" keeps
        // floats round-trippable. Strings double their single quotes, so O'Brien becomes
        // 'O''Brien'. JObject and JArray are not unwrapped and end up as quoted strings.
        return value switch
        {
            null => "NULL",
            bool b => b ? "TRUE" : "FALSE",
            sbyte or byte or short or ushort or int or uint or long or ulong
                => Convert.ToString(value, CultureInfo.InvariantCulture),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            decimal m => m.ToString(CultureInfo.InvariantCulture),
            _ => "'" + (Convert.ToString(value, CultureInfo.InvariantCulture)?.Replace("'", "''") ?? "") + "'"
        };
    }
}
