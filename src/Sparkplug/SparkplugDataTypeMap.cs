/*
 * Turns configured Sparkplug type names into Tahu DataType values and turns raw string payloads
 * into typed CLR values ready for encoding. Parse is applied to a metric's type text, and
 * ParseValue then uses that DataType to convert each incoming string, passing array types on to
 * ParseJsonArray. Number, bool, Base64 and JSON-array problems are raised as FormatException so
 * callers can handle them in one place. The text accepted here matches what
 * SparkplugCommandRouter.FormatValue produces in the other direction, such as Base64 for bytes and
 * JSON for arrays.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Org.Eclipse.Tahu.Protobuf;

namespace TalroTix.Sparkplug
{
    /// <summary>
    /// Maps Sparkplug B DataType names (case-insensitive, e.g. "Int32", "Double", "Boolean")
    /// to the Tahu protobuf DataType enum and converts raw string values (calrorel topic
    /// payloads) into typed values suitable for encoding.
    /// </summary>
    public static class SparkplugDataTypeMap
    {
        public static DataType Parse(string typeString)
        {
            // A missing type is treated as a configuration error, not as a default, so a metric
            // cannot end up with an unknown DataType.
            if (string.IsNullOrWhiteSpace(typeString))
                throw new FormatException("Sparkplug DATA_TYPE is required.");

            // Trimming and lowercasing make matching forgiving, so " INT32 " maps to Int32; any
            // name not listed, DataSet and Template included, falls through to the throw.
            return typeString.Trim().ToLowerInvariant() switch
            {
                "int8" => DataType.Int8,
                "int16" => DataType.Int16,
                "int32" => DataType.Int32,
                "int64" => DataType.Int64,
                "uint8" => DataType.Uint8,
                "uint16" => DataType.Uint16,
                "uint32" => DataType.Uint32,
                "uint64" => DataType.Uint64,
                "float" => DataType.Float,
                "double" => DataType.Double,
                "bool" or "boolean" => DataType.Boolean,
                "string" => DataType.String,
                "text" => DataType.Text,
                "uuid" => DataType.Uuid,
                "datetime" => DataType.DateTime,
                "bytes" => DataType.Bytes,
                "int8array" => DataType.Int8Array,
                "int16array" => DataType.Int16Array,
                "int32array" => DataType.Int32Array,
                "int64array" => DataType.Int64Array,
                "uint8array" => DataType.Uint8Array,
                "uint16array" => DataType.Uint16Array,
                "uint32array" => DataType.Uint32Array,
                "uint64array" => DataType.Uint64Array,
                "floatarray" => DataType.FloatArray,
                "doublearray" => DataType.DoubleArray,
                "bool" + "array" or "booleanarray" => DataType.BooleanArray,
                "stringarray" => DataType.StringArray,
                "datetimearray" => DataType.DateTimeArray,
                _ => throw new FormatException($"Unsupported Sparkplug DATA_TYPE '{typeString}'. Supported: Int8/16/32/64, UInt8/16/32/64, Float, Double, Boolean, String, Text, UUID, DateTime, Bytes, and their Array variants (e.g. Int32Array, BooleanArray, StringArray). DataSet and Template are decode-only.")
            };
        }

        public static object ParseValue(DataType type, string raw)
        {
            // A null payload is handled like an empty one, so String gives "", Bytes gives an
            // empty array, and numeric or Boolean types throw FormatException.
            raw ??= string.Empty;
            var inv = CultureInfo.InvariantCulture;

            try
            {
                // Every signed width parses as long and every unsigned width and DateTime as
                // ulong. Integers use the default integer style, so "1.0" fails, while Float and
                // Double accept exponents such as "1e3".
                return type switch
                {
                    DataType.Int8 or DataType.Int16 or DataType.Int32 or DataType.Int64
                        => long.Parse(raw, inv),
                    DataType.Uint8 or DataType.Uint16 or DataType.Uint32 or DataType.Uint64
                        or DataType.DateTime
                        => ulong.Parse(raw, inv),
                    DataType.Float => float.Parse(raw, NumberStyles.Float, inv),
                    DataType.Double => double.Parse(raw, NumberStyles.Float, inv),
                    DataType.Boolean => raw.Trim().ToLowerInvariant() switch
                    {
                        "true" or "1" => true,
                        "false" or "0" => false,
                        _ => throw new FormatException($"Invalid Boolean value '{raw}'.")
                    },
                    DataType.String or DataType.Text or DataType.Uuid => raw,
                    DataType.Bytes => Convert.FromBase64String(raw),
                    DataType.Int8Array or DataType.Int16Array or DataType.Int32Array or DataType.Int64Array
                        or DataType.Uint8Array or DataType.Uint16Array or DataType.Uint32Array or DataType.Uint64Array
                        or DataType.FloatArray or DataType.DoubleArray or DataType.BooleanArray or DataType.StringArray
                        or DataType.DateTimeArray
                        => ParseJsonArray(type, raw),
                    _ => throw new FormatException($"Cannot parse value for datatype {type}.")
                };
            }
            catch (OverflowException ex)
            {
                // An OverflowException only comes from the long or ulong range, for example "-1"
                // for UInt32 or "99999999999999999999" for Int64, and it is rewrapped so callers
                // only deal with FormatException.
                throw new FormatException($"Invalid value '{raw}' for datatype {type}: {ex.Message}", ex);
            }
        }

        private static object ParseJsonArray(DataType type, string raw)
        {
            JsonElement array;
            try
            {
                // The document is disposed when the block ends, so the root element is cloned
                // first to keep it valid afterwards.
                using var doc = JsonDocument.Parse(raw);
                array = doc.RootElement.Clone();
            }
            catch (System.Text.Json.JsonException ex)
            {
                // Malformed text, including an empty string, makes JsonDocument.Parse throw, and
                // the error is rewrapped here together with the offending payload.
                throw new FormatException($"Invalid JSON array '{raw}' for datatype {type}: {ex.Message}", ex);
            }

            // Valid JSON that is not an array is refused, so "5" for Int32Array throws instead of
            // being read as a single element.
            if (array.ValueKind != JsonValueKind.Array)
                throw new FormatException($"Datatype {type} requires a JSON array value, got '{raw}'.");

            try
            {
                // The element types follow ParseValue: "[1,2]" for Int16Array gives long[] {1, 2},
                // unsigned and DateTime arrays give ulong[], and a null inside a StringArray
                // becomes "".
                return type switch
                {
                    DataType.Int8Array or DataType.Int16Array or DataType.Int32Array or DataType.Int64Array =>
                        array.EnumerateArray().Select(e => e.GetInt64()).ToArray(),
                    DataType.Uint8Array or DataType.Uint16Array or DataType.Uint32Array or DataType.Uint64Array
                        or DataType.DateTimeArray =>
                        array.EnumerateArray().Select(e => e.GetUInt64()).ToArray(),
                    DataType.FloatArray => array.EnumerateArray().Select(e => e.GetSingle()).ToArray(),
                    DataType.DoubleArray => array.EnumerateArray().Select(e => e.GetDouble()).ToArray(),
                    DataType.BooleanArray => array.EnumerateArray().Select(e => e.GetBoolean()).ToArray(),
                    DataType.StringArray => array.EnumerateArray().Select(e => e.GetString() ?? string.Empty).ToArray(),
                    _ => throw new FormatException($"Cannot parse array value for datatype {type}.")
                };
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException && ex is not FormatException)
            {
                // Elements of the wrong JSON kind, such as a string inside an Int32Array, raise
                // InvalidOperationException, which is reported here as FormatException with the
                // whole payload.
                throw new FormatException($"Invalid element in JSON array '{raw}' for datatype {type}: {ex.Message}", ex);
            }
        }
    }
}
