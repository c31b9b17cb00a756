/*
 * Turns loosely typed runtime values (boxed numbers, booleans, strings, DateTime and
 * DateTimeOffset) into int, long, double, bool and UTC DateTime, in strictness tiers that differ
 * mainly on empty, non-numeric and out-of-range input. The ConvertTo* methods and ConvertToBool
 * fall back to 0 or false for unreadable text. The ConvertOnErrorReturnTo* and *OrThrow methods
 * throw InvalidOperationException instead. The *ForMath methods reject non-numeric strings before
 * delegating to the plain converters, and the Cast* methods go through Lenient* helpers that never
 * throw. The public numeric and boolean converters outside the Cast* family throw on null, using
 * the caller's nullContext as the message when one is given.
 */
using System;
using TalroTix.Models;
using TalroTix.LOT;
using TalroTix.MQTT;
using MQTTnet;
using MQTTnet.Internal;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data.Common;
using System.Dynamic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using MQTTnet.Protocol;


namespace TalroTix.LOT {
public partial class LOTGlobals
{
    /// <summary>
    /// Shifts a timestamp by a signed amount of a named unit. The unit is matched
    /// case-insensitively in singular or plural form, and any other unit throws.
    /// </summary>
    private static DateTime ApplyDatetimeDelta(DateTime utc, double quantity, string unit, bool subtract) {
        // A Local value is converted to UTC. An Unspecified value is only relabelled as UTC, with
        // its clock fields unchanged, so the arithmetic below always runs on a UTC-kind value.
        if (utc.Kind != DateTimeKind.Utc) {
            utc = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        }

        // Negating the quantity lets one switch serve both directions, e.g. subtract 2 WEEKS
        // becomes AddDays(-14). Fractional quantities are kept, so 1.5 DAYS adds 36 hours.
        var signedQuantity = subtract ? -quantity : quantity;
        return unit.ToUpperInvariant() switch {
            "DAY" or "DAYS" => utc.AddDays(signedQuantity),
            "WEEK" or "WEEKS" => utc.AddDays(signedQuantity * 7d),
            "HOUR" or "HOURS" => utc.AddHours(signedQuantity),
            "MINUTE" or "MINUTES" => utc.AddMinutes(signedQuantity),
            "SECOND" or "SECONDS" => utc.AddSeconds(signedQuantity),
            "MILLISECOND" or "MILLISECONDS" => utc.AddMilliseconds(signedQuantity),
            _ => throw new InvalidOperationException("Unsupported datetime unit: " + unit)
        };
    }

    /// <summary>
    /// Parses the value with ConvertToDateTime, normalises it to UTC the same way
    /// ApplyDatetimeDelta does, zeroes every field below the unit, and formats the result with
    /// FormatCanonicalUtc.
    /// </summary>
    public string LotDatetimeTruncate(object value, string unit) {
        var utc = ConvertToDateTime(value);
        if (utc.Kind != DateTimeKind.Utc) {
            utc = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        }

        // Building a new DateTime from the kept fields drops all smaller parts, including
        // milliseconds. For example, 14:37:22.500 truncated to HOUR gives 14:00:00.000. Only DAY,
        // HOUR, MINUTE and SECOND are accepted here.
        var truncated = unit.ToUpperInvariant() switch {
            "DAY" or "DAYS" => new DateTime(utc.Year, utc.Month, utc.Day, 0, 0, 0, DateTimeKind.Utc),
            "HOUR" or "HOURS" => new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, DateTimeKind.Utc),
            "MINUTE" or "MINUTES" => new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, DateTimeKind.Utc),
            "SECOND" or "SECONDS" => new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, utc.Second, DateTimeKind.Utc),
            _ => throw new InvalidOperationException("Unsupported truncate unit: " + unit)
        };

        return FormatCanonicalUtc(truncated);
    }

    /// <summary>
    /// Strings must parse as an invariant-culture float or the call throws, so text such as "abc"
    /// cannot silently become 0 in arithmetic. Non-string values go to ConvertToDouble.
    /// </summary>
    public double ConvertToDoubleForMath(object value, string nullContext = null) {
        if (value == null) {
            throw new InvalidOperationException(string.IsNullOrEmpty(nullContext) ? "NULL used in math" : nullContext);
        }

        // The string check has to come before delegation, because the plain converters return 0
        // for non-numeric text instead of failing.
        if (value is string text) {
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDouble)) {
                return parsedDouble;
            }

            throw NotANumber(text);
        }

        return ConvertToDouble(value, nullContext);
    }

    /// <summary>
    /// Accepts integer text directly, then falls back to float text truncated toward zero, so "3.9"
    /// gives 3 and "-3.9" gives -3. Non-numeric text throws, and non-strings go to the plain
    /// ConvertToInt.
    /// </summary>
    public int ConvertToIntForMath(object value, string nullContext = null) {
        if (value == null) {
            throw new InvalidOperationException(string.IsNullOrEmpty(nullContext) ? "NULL used in math" : nullContext);
        }

        if (value is string text) {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInt)) {
                return parsedInt;
            }

            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDoubleAsInt)) {
                return (int)parsedDoubleAsInt;
            }

            throw NotANumber(text);
        }

        return ConvertToInt(value, nullContext);
    }

    /// <summary>
    /// Same order as ConvertToIntForMath but with a 64-bit result: integer text, then float text
    /// cast to long, otherwise throw. Non-string values go to ConvertToInt64.
    /// </summary>
    public long ConvertToInt64ForMath(object value, string nullContext = null) {
        if (value == null) {
            throw new InvalidOperationException(string.IsNullOrEmpty(nullContext) ? "NULL used in math" : nullContext);
        }

        if (value is string text) {
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLong)) {
                return parsedLong;
            }

            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDoubleAsLong)) {
                return (long)parsedDoubleAsLong;
            }

            throw NotANumber(text);
        }

        return ConvertToInt64(value, nullContext);
    }

    /// <summary>
    /// Builds the shared error for the three *ForMath methods, so every non-numeric string in
    /// arithmetic gets the same message.
    /// </summary>
    private static InvalidOperationException NotANumber(string text) {
        return new InvalidOperationException("Cannot use '" + text + "' in math: not a number");
    }

    /// <summary>
    /// Plain INT conversion. Null throws, but empty or unparseable strings and unrecognised types
    /// return 0 instead of failing. Wider numeric types are narrowed with a plain cast, and
    /// fractional parts are dropped.
    /// </summary>
    public int ConvertToInt(object value, string nullContext = null)
    {
        if (value == null) {
            throw new InvalidOperationException(string.IsNullOrEmpty(nullContext) ? "NULL cannot be converted AS INT" : nullContext);
        }

        if (value is int i) return i;
        if (value is short s) return s;
        if (value is byte b) return b;
        if (value is long l) return (int)l;
        if (value is double d) return (int)d;
        if (value is float f) return (int)f;
        if (value is decimal dec) return (int)dec;

        // For strings, the integer parse comes first so exact integer text is not routed through
        // double. Float text such as "7.8" is then truncated to 7.
        if (value is string str) {
            if (str.Length == 0) {
                return 0;
            }

            var span = str.AsSpan();
            if (int.TryParse(span, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInt)) {
                return parsedInt;
            }

            if (double.TryParse(span, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDouble)) {
                return (int)parsedDouble;
            }

            return 0;
        }

        // Types not matched above (for example uint or ulong) are printed with the invariant
        // culture and re-parsed as integer text. This yields 0 when the text is not a plain
        // integer.
        if (int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)) {
            return result;
        }

        return 0;
    }

    /// <summary>
    /// 64-bit twin of ConvertToInt with the same order and the same silent 0 for empty or
    /// unparseable input. long is tested first because it is the target type.
    /// </summary>
    public long ConvertToInt64(object value, string nullContext = null)
    {
        if (value == null) {
            throw new InvalidOperationException(string.IsNullOrEmpty(nullContext) ? "NULL cannot be converted AS INT" : nullContext);
        }

        if (value is long l) return l;
        if (value is int i) return i;
        if (value is short s) return s;
        if (value is byte b) return b;
        if (value is double d) return (long)d;
        if (value is float f) return (long)f;
        if (value is decimal dec) return (long)dec;

        if (value is string str) {
            if (str.Length == 0) {
                return 0L;
            }

            var span = str.AsSpan();
            if (long.TryParse(span, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLong)) {
                return parsedLong;
            }

            if (double.TryParse(span, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDouble)) {
                return (long)parsedDouble;
            }

            return 0L;
        }

        if (long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)) {
            return result;
        }

        return 0L;
    }

    /// <summary>
    /// Same type handling as ConvertToInt, but unparseable strings and unrecognised types throw
    /// instead of returning 0.
    /// </summary>
    public int ConvertOnErrorReturnToInt(object value, string nullContext = null)
    {
        if (value == null) {
            throw new InvalidOperationException(string.IsNullOrEmpty(nullContext) ? "NULL cannot be converted AS INT" : nullContext);
        }

        if (value is int i) return i;
        if (value is short s) return s;
        if (value is byte b) return b;
        if (value is long l) return (int)l;
        if (value is double d) return (int)d;
        if (value is float f) return (int)f;
        if (value is decimal dec) return (int)dec;

        if (value is string str)
        {
            // An empty string returns 0 only when no nullContext was passed. If the caller
            // supplied one, empty text is treated as an error and throws.
            if (str.Length == 0) {
                if (!string.IsNullOrEmpty(nullContext)) {
                    throw new InvalidOperationException("Cannot convert '' to INT");
                }

                return 0;
            }

            var span = str.AsSpan();
            if (int.TryParse(span, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInt)) {
                return parsedInt;
            }

            if (double.TryParse(span, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDouble)) {
                return (int)parsedDouble;
            }

            throw new InvalidOperationException("Cannot convert '" + str + "' to INT");
        }

        if (int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)) {
            return result;
        }

        throw new InvalidOperationException($"Cannot convert '{value}' to INT");
    }

    /// <summary>
    /// 64-bit twin of ConvertOnErrorReturnToInt: numbers are cast, text is parsed as long and then
    /// as float, and anything else throws. An empty string throws when a nullContext is given and
    /// returns 0L otherwise.
    /// </summary>
    public long ConvertOnErrorReturnToInt64(object value, string nullContext = null)
    {
        if (value == null) {
            throw new InvalidOperationException(string.IsNullOrEmpty(nullContext) ? "NULL cannot be converted AS INT" : nullContext);
        }

        if (value is long l) return l;
        if (value is int i) return i;
        if (value is short s) return s;
        if (value is byte b) return b;
        if (value is double d) return (long)d;
        if (value is float f) return (long)f;
        if (value is decimal dec) return (long)dec;

        if (value is string str)
        {
            if (str.Length == 0) {
                if (!string.IsNullOrEmpty(nullContext)) {
                    throw new InvalidOperationException("Cannot convert '' to INT");
                }

                return 0L;
            }

            var span = str.AsSpan();
            if (long.TryParse(span, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLong)) {
                return parsedLong;
            }

            if (double.TryParse(span, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDouble)) {
                return (long)parsedDouble;
            }

            throw new InvalidOperationException("Cannot convert '" + str + "' to INT");
        }

        if (long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)) {
            return result;
        }

        throw new InvalidOperationException($"Cannot convert '{value}' to INT");
    }

    /// <summary>
    /// DOUBLE counterpart of the ConvertOnErrorReturnTo* pair. Numeric types widen directly,
    /// decimal is cast, and strings need a full invariant float parse.
    /// </summary>
    public double ConvertOnErrorReturnToDouble(object value, string nullContext = null)
    {
        if (value == null) {
            throw new InvalidOperationException(string.IsNullOrEmpty(nullContext) ? "NULL cannot be converted AS DOUBLE" : nullContext);
        }

        if (value is double d) return d;
        if (value is float f) return f;
        if (value is int i) return i;
        if (value is long l) return l;
        if (value is decimal dec) return (double)dec;
        if (value is short s) return s;
        if (value is byte b) return b;

        if (value is string str)
        {
            // Same empty-string rule as the INT variants: 0d without a nullContext, and an
            // exception with one.
            if (str.Length == 0) {
                if (!string.IsNullOrEmpty(nullContext)) {
                    throw new InvalidOperationException("Cannot convert '' to DOUBLE");
                }

                return 0d;
            }

            var span = str.AsSpan();
            if (double.TryParse(span, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)) {
                return result;
            }

            throw new InvalidOperationException("Cannot convert '" + str + "' to DOUBLE");
        }

        // Unrecognised types are given one more chance through their invariant text form before
        // the call throws.
        if (double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) {
            return parsed;
        }

        throw new InvalidOperationException($"Cannot convert '{value}' to DOUBLE");
    }

    /// <summary>
    /// Lenient BOOL conversion. Null throws, but empty or unrecognised text gives false rather than
    /// an error.
    /// </summary>
    public bool ConvertToBool(object value, string nullContext = null)
    {
        if (value == null) {
            throw new InvalidOperationException(string.IsNullOrEmpty(nullContext) ? "NULL cannot be converted AS BOOL" : nullContext);
        }

        if (value is bool b) return b;

        if (value is string str)
        {
            if (str.Length == 0) {
                return false;
            }

            var span = str.AsSpan();
            // The fixed word lists are compared case-insensitively, so "YES", "On" and "1" all
            // read as true.
            if (span.Equals("true".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                span.Equals("1".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                span.Equals("yes".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                span.Equals("on".AsSpan(), StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            if (span.Equals("false".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                span.Equals("0".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                span.Equals("no".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                span.Equals("off".AsSpan(), StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            // bool.TryParse tolerates surrounding whitespace, so text such as " true " that missed
            // the exact matches above is still accepted.
            if (bool.TryParse(span, out var parsedBool)) {
                return parsedBool;
            }

            // As a last step, numeric text counts as true when it is non-zero, e.g. "2" or "0.5"
            // give true and "0.0" gives false. Any other text gives false.
            return double.TryParse(span, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDouble) && parsedDouble != 0d;
        }

        // Numeric boxes are true when non-zero. Any other type is judged by its ToString text
        // through bool.TryParse and otherwise defaults to false.
        if (value is int i) return i != 0;
        if (value is double d) return d != 0d;
        if (value is float f) return f != 0f;
        if (value is long l) return l != 0L;
        if (value is decimal dec) return dec != 0m;
        if (bool.TryParse(value.ToString(), out var result)) return result;
        return false;
    }

    /// <summary>
    /// Strict numeric conversion used by user math/comparison when a runtime interpolation arrives as a
    /// string (for example "abc" + 5). Numeric strings are accepted; non-numeric text is rejected.
    /// </summary>
    public int ConvertToIntOrThrow(object value, string nullContext = null)
    {
        // Null throws, using nullContext when it is supplied.
        if (value == null) {
            throw new InvalidOperationException(string.IsNullOrEmpty(nullContext) ? "NULL cannot be converted AS INT" : nullContext);
        }

        if (value is int i) return i;
        if (value is short s) return s;
        if (value is byte b) return b;
        // A long is accepted only within the int range, so 3000000000 throws instead of being
        // narrowed.
        if (value is long l) {
            if (l > int.MaxValue || l < int.MinValue) {
                throw new InvalidOperationException("Cannot convert '" + l.ToString(CultureInfo.InvariantCulture) + "' to INT");
            }

            return (int)l;
        }

        if (value is double d) return StrictDoubleToInt(d, value);
        if (value is float f) return StrictDoubleToInt(f, value);
        // A decimal is truncated toward zero and then range-checked, so 12.9m gives 12 and -12.9m
        // gives -12.
        if (value is decimal dec) {
            var truncated = decimal.Truncate(dec);
            if (truncated < int.MinValue || truncated > int.MaxValue) {
                throw new InvalidOperationException("Cannot convert '" + dec.ToString(CultureInfo.InvariantCulture) + "' to INT");
            }

            return (int)decimal.Truncate(dec);
        }

        // Unlike ConvertToInt, a bool is accepted here and maps to 1 or 0.
        if (value is bool bo) return bo ? 1 : 0;

        if (value is string str) {
            return ParseStrictInt(str);
        }

        // Other types are judged by their invariant text. A null from Convert.ToString becomes "",
        // which then fails parsing and throws.
        return ParseStrictInt(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
    }

    /// <summary>
    /// Tries exact integer text first, then float text truncated within the int range. "3.7" gives
    /// 3, while "1e10" parses as a double but fails the range check and throws.
    /// </summary>
    private static int ParseStrictInt(string text) {
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInt)) {
            return parsedInt;
        }

        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDouble)
            && TryTruncateInt(parsedDouble, out var truncated)) {
            return truncated;
        }

        throw new InvalidOperationException("Cannot convert '" + text + "' to INT");
    }

    /// <summary>
    /// Shared by the double and float branches. The error message shows the caller's original
    /// value, not the widened double.
    /// </summary>
    private static int StrictDoubleToInt(double d, object original) {
        if (TryTruncateInt(d, out var result)) return result;
        throw new InvalidOperationException("Cannot convert '" + Convert.ToString(original, CultureInfo.InvariantCulture) + "' to INT");
    }

    /// <summary>
    /// The truncated value, not the raw one, is range-checked, so 2147483647.9 is accepted as
    /// 2147483647. NaN and both infinities are always rejected, and value stays 0 whenever false is
    /// returned.
    /// </summary>
    private static bool TryTruncateInt(double d, out int value) {
        value = 0;
        if (double.IsNaN(d) || double.IsInfinity(d)) return false;
        var truncated = Math.Truncate(d);
        if (truncated < int.MinValue || truncated > int.MaxValue) return false;
        value = (int)truncated;
        return true;
    }

    /// <summary>
    /// Strict DOUBLE conversion. Numeric types and bool (as 1 or 0) are accepted, and strings must
    /// be full invariant float text.
    /// </summary>
    public double ConvertToDoubleOrThrow(object value, string nullContext = null)
    {
        if (value == null) {
            throw new InvalidOperationException(string.IsNullOrEmpty(nullContext) ? "NULL cannot be converted AS DOUBLE" : nullContext);
        }

        if (value is double d) return d;
        if (value is float f) return f;
        if (value is int i) return i;
        if (value is long l) return l;
        if (value is decimal dec) return (double)dec;
        if (value is short sh) return sh;
        if (value is byte b) return b;
        if (value is bool bo) return bo ? 1d : 0d;

        if (value is string str) {
            // There is no empty-string case here, so "" fails the parse and throws, unlike the
            // ConvertOnErrorReturnToDouble path.
            if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)) return result;
            throw new InvalidOperationException("Cannot convert '" + str + "' to DOUBLE");
        }

        var fallback = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        if (double.TryParse(fallback, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        throw new InvalidOperationException("Cannot convert '" + fallback + "' to DOUBLE");
    }

    public bool ConvertToBoolOrThrow(object value, string nullContext = null)
    {
        // The bool test comes before the null test, so a real bool never reaches the null check.
        if (value is bool b) return b;
        if (value == null) {
            throw new InvalidOperationException(string.IsNullOrEmpty(nullContext) ? "NULL cannot be converted AS BOOL" : nullContext);
        }

        // A local function whose return type is bool, so it can stand as an arm of the switch
        // expressions below even though it only throws.
        bool ThrowBool(object bad) => throw new InvalidOperationException($"Cannot convert '{bad}' to BOOL");

        // Each numeric type accepts exactly 0 or 1. Any other number, such as 2 or 0.5, throws
        // rather than being read as true.
        switch (value)
        {
            case byte b8: return b8 switch { 1 => true, 0 => false, _ => ThrowBool(b8) };
            case sbyte s8: return s8 switch { 1 => true, 0 => false, _ => ThrowBool(s8) };
            case short s16: return s16 switch { 1 => true, 0 => false, _ => ThrowBool(s16) };
            case ushort u16: return u16 switch { 1 => true, 0 => false, _ => ThrowBool(u16) };
            case int i32: return i32 switch { 1 => true, 0 => false, _ => ThrowBool(i32) };
            case uint u32: return u32 switch { 1 => true, 0 => false, _ => ThrowBool(u32) };
            case long l64: return l64 switch { 0 => false, 1 => true, _ => ThrowBool(l64) };
            case ulong ul64: return ul64 switch { 0 => false, 1 => true, _ => ThrowBool(ul64) };
            case float f32: return f32 switch { 0f => false, 1f => true, _ => ThrowBool(f32) };
            case double d64: return d64 switch { 0d => false, 1d => true, _ => ThrowBool(d64) };
            case decimal dec: return dec switch { 0m => false, 1m => true, _ => ThrowBool(dec) };
            default:
                // Non-numeric values are judged by ToString. Blank text throws, and the trimmed
                // text must be true or false (case-insensitive) or exactly "1" or "0".
                var text = value.ToString();
                if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Cannot convert '" + text + "' to BOOL");
                var normalized = text.Trim();
                if (normalized.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                if (normalized.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                if (normalized == "1") return true;
                if (normalized == "0") return false;
                throw new InvalidOperationException("Cannot convert '" + normalized + "' to BOOL");
        }
    }

    /// <summary>
    /// Lenient CAST(value AS INT): lenient number types, numeric text parsed, 'abc' -> 0.
    /// </summary>
    public int CastToInt(object value, string nullContext = null) {
        // The lenient path never throws, and nullContext is not passed on.
        return LenientCastToInt(value);
    }

    /// <summary>
    /// Lenient CAST(value AS DOUBLE): 'abc' and NULL -> 0.
    /// </summary>
    public double CastToDouble(object value, string nullContext = null) {
        return LenientCastToDouble(value);
    }

    /// <summary>
    /// Lenient CAST(value AS BOOL): 'abc' and NULL -> FALSE.
    /// </summary>
    public bool CastToBool(object value, string nullContext = null) {
        return LenientCastToBool(value);
    }

    /// <summary>
    /// Returns 0 for null and for anything that is neither an int-range integer nor a finite number
    /// inside the int range.
    /// </summary>
    internal static int LenientCastToInt(object value) {
        if (value == null) {
            return 0;
        }

        if (value is int direct) {
            return direct;
        }

        if (value is bool b) {
            return b ? 1 : 0;
        }

        if (value is short s) {
            return s;
        }

        if (value is byte by) {
            return by;
        }

        // Integer text and any boxed value whose invariant text is an int-range integer, such as a
        // small long, are accepted here first.
        if (int.TryParse(LenientText(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInt)) {
            return parsedInt;
        }

        // Otherwise the value goes through the double path and is truncated toward zero. For
        // example, "12.7" gives 12, while 3000000000L becomes 3e9 as a double, which is out of
        // range and gives 0.
        var asDouble = LenientCastToDouble(value);
        if (double.IsNaN(asDouble) || double.IsInfinity(asDouble) || asDouble < int.MinValue || asDouble > int.MaxValue) {
            return 0;
        }

        return (int)Math.Truncate(asDouble);
    }

    /// <summary>
    /// Numeric boxes and bool widen directly. All other values are parsed from their trimmed
    /// invariant text, and unreadable text gives 0d instead of an error.
    /// </summary>
    internal static double LenientCastToDouble(object value) {
        if (value == null) {
            return 0d;
        }

        if (value is double d) {
            return d;
        }

        if (value is float f) {
            return f;
        }

        if (value is int i) {
            return i;
        }

        if (value is long l) {
            return l;
        }

        if (value is decimal dec) {
            return (double)dec;
        }

        if (value is short s) {
            return s;
        }

        if (value is byte b) {
            return b;
        }

        if (value is bool bo) {
            return bo ? 1d : 0d;
        }

        return double.TryParse(LenientText(value), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0d;
    }

    /// <summary>
    /// Only true, yes and on (case-insensitive) or non-zero numeric text give true. Words such as
    /// no, off and false, and unknown text, fail the numeric parse and give false.
    /// </summary>
    internal static bool LenientCastToBool(object value) {
        if (value is bool b) {
            return b;
        }

        if (value == null) {
            return false;
        }

        var text = LenientText(value);
        if (text.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("on", StringComparison.OrdinalIgnoreCase)) {
            return true;
        }

        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDouble) && parsedDouble != 0d;
    }

    /// <summary>
    /// Supplies trimmed invariant-culture text for the Lenient* helpers. Strings are used as they
    /// are, and a null result from Convert.ToString becomes "".
    /// </summary>
    private static string LenientText(object value) {
        return ((value as string) ?? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();
    }

    /// <summary>
    /// Tries, in order: a DateTime returned with its Kind unchanged, a DateTimeOffset reduced to
    /// its UTC instant, a numeric epoch value, and then text, which is read as epoch milliseconds
    /// before ISO 8601. Anything else throws.
    /// </summary>
    public DateTime ConvertToDateTime(object value) {
        if (value == null) {
            throw new ArgumentNullException(nameof(value));
        }

        if (value is DateTime dt) {
            return dt;
        }

        if (value is DateTimeOffset dto) {
            return dto.UtcDateTime;
        }

        if (TryConvertEpochValue(value, out var fromEpoch)) {
            return fromEpoch;
        }

        if (value is string str0) {
            // Text is trimmed before parsing. Because the epoch check runs first, all-digit text
            // within the epoch bounds is always read as milliseconds since the Unix epoch and
            // never reaches the ISO parser.
            var text = str0.Trim();
            if (TryParseEpochMillisecondsText(text, out var epochFromString)) {
                return epochFromString;
            }

            if (TryParseIso8601Timestamp(text, out var iso)) {
                return iso;
            }

            throw new InvalidOperationException("Cannot convert '" + str0 + "' to TIMESTAMP");
        }

        // Non-string values that were not handled above get the same epoch-then-ISO parsing on
        // their ToString text. Blank text skips straight to the exception.
        var fallbackText = value.ToString();
        if (!string.IsNullOrWhiteSpace(fallbackText)) {
            var trimmed = fallbackText.Trim();
            if (TryParseEpochMillisecondsText(trimmed, out var ep2)) {
                return ep2;
            }

            if (TryParseIso8601Timestamp(trimmed, out var epIso2)) {
                return epIso2;
            }
        }

        throw new InvalidOperationException($"Cannot convert '{value}' to TIMESTAMP");
    }

    /// <summary>
    /// Accepts a millisecond count only inside MinEpochMilliseconds..MaxEpochMilliseconds, and NaN
    /// is rejected explicitly. For example, 1000 gives one second after the Unix epoch, marked as
    /// UTC.
    /// </summary>
    private static bool TryConvertEpochNumber(double value, out DateTime utc) {
        utc = default;
        if (double.IsNaN(value) || value < MinEpochMilliseconds || value > MaxEpochMilliseconds) {
            return false;
        }

        utc = DateTime.SpecifyKind(DateTime.UnixEpoch.AddMilliseconds(value), DateTimeKind.Utc);
        return true;
    }

    /// <summary>
    /// Only optionally signed integer text is accepted, with no whitespace, decimal point or
    /// exponent, so "1.5" is left for the ISO parser. The long widens to double before the range
    /// check.
    /// </summary>
    private static bool TryParseEpochMillisecondsText(string text, out DateTime utc) {
        utc = default;
        if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var asLong)) {
            return false;
        }

        return TryConvertEpochNumber(asLong, out utc);
    }
}
}
