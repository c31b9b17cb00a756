/*
 * Renders one value as SQL literal text for a WHERE clause.
 */
using System;
using System.Globalization;

namespace TalroTix.LOT
{
    internal static class ModelWhereSql
    {
        public static string Literal(object? value)
        {
            // A JSON value is unwrapped first, so its underlying value picks the branch below.
            if (value is Newtonsoft.Json.Linq.JValue jv)
                value = jv.Value;
            switch (value)
            {
                case null: return "NULL";
                case bool b: return b ? "TRUE" : "FALSE";
                // Integers are formatted with the invariant culture, so the output does not depend
                // on the current culture.
                case sbyte or byte or short or ushort or int or uint or long or ulong:
                    return Convert.ToString(value, CultureInfo.InvariantCulture)!;
                // The "R" format gives round-trippable text, so 0.1 stays 0.1.
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case decimal m: return m.ToString(CultureInfo.InvariantCulture);
                // Any other value becomes a quoted string with each single quote doubled; for
                // example, it's becomes 'it''s'.
                default: return "'" + (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Replace("'", "''") + "'";
            }
        }
    }
}
