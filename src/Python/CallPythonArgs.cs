using System.Text.Json;
using System.Text.Json.Nodes;
using Google.Protobuf;

namespace TalroTix.Python
{
    /// <summary>
    /// Binary-safe argument encoding for the Python runner. Raw bytes have exactly
    /// one representation: the <c>{"__cf_bytes_b64__":"&lt;b64&gt;"}</c> marker box,
    /// which the runner decodes into a Python <c>bytes</c> before calling the function.
    /// </summary>
    public static class CallPythonArgs
    {
        /// <summary>The marker key of the binary marker box.</summary>
        public const string RunnerBytesKey = "__cf_bytes_b64__";

        /// <summary>
        /// Python preamble defining <c>_cfr_decode</c>, which walks dicts and lists and
        /// turns every marker box back into <c>bytes</c>.
        /// </summary>
        public const string RunnerDecodePython =
            "def _cfr_decode(_v):\n" +
            "    if isinstance(_v, dict):\n" +
            "        if len(_v) == 1 and \"__cf_bytes_b64__\" in _v:\n" +
            "            import base64 as _cfr_b64\n" +
            "            return _cfr_b64.b64decode(_v[\"__cf_bytes_b64__\"])\n" +
            "        return {_k: _cfr_decode(_x) for _k, _x in _v.items()}\n" +
            "    if isinstance(_v, list):\n" +
            "        return [_cfr_decode(_x) for _x in _v]\n" +
            "    return _v\n";

        /// <summary>
        /// The RAW bytes of a binary value, or <c>null</c> when the value is not binary. The
        /// <c>Google.Protobuf</c> shape is matched here as well as the .NET byte containers.
        /// </summary>
        public static byte[] AsBinary(object? value) => value switch
        {
            byte[] b => b,
            ByteString bs => bs.ToByteArray(),
            ReadOnlyMemory<byte> m => m.ToArray(),
            Memory<byte> m => m.ToArray(),
            ArraySegment<byte> s => s.ToArray(),
            _ => null,
        };

        /// <summary>
        /// Argument normalisation for the runner: each value is deep-copied into plain
        /// dictionaries, lists and primitives (see <see cref="NormalizeLotValue"/>).
        /// </summary>
        public static object?[]? NormalizeLotValues(object?[]? args)
        {
            if (args == null) return null;
            var result = new object?[args.Length];
            for (int i = 0; i < args.Length; i++)
                result[i] = NormalizeLotValue(args[i]);
            return result;
        }

        /// <summary>See <see cref="NormalizeLotValues"/>. Binary values, strings and null
        /// pass unchanged; JSON objects, arrays and values become dictionaries, lists and
        /// primitives; dictionaries and sequences are copied recursively; other values
        /// pass unchanged.</summary>
        public static object? NormalizeLotValue(object? value)
        {
            // Binary values are kept in their original shape so ToRunnerJson can still recognise
            // and box them later.
            if (AsBinary(value) != null) return value;
            switch (value)
            {
                case null:
                case string:
                    return value;
                case JsonObject jsonObject:
                {
                    var copy = new Dictionary<string, object?>();
                    foreach (var kv in jsonObject) copy[kv.Key] = NormalizeLotValue(kv.Value);
                    return copy;
                }
                case JsonArray jsonArray:
                {
                    var copy = new List<object?>(jsonArray.Count);
                    foreach (var item in jsonArray) copy.Add(NormalizeLotValue(item));
                    return copy;
                }
                case JsonValue jsonValue:
                    // Any other kind, including JSON null, normalises to null.
                    return jsonValue.GetValueKind() switch
                    {
                        JsonValueKind.String => jsonValue.GetValue<string>(),
                        JsonValueKind.Number => long.TryParse(jsonValue.ToJsonString(),
                                System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out long number)
                            ? (object)number
                            : (object)double.Parse(jsonValue.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => null,
                    };
                // Only the object-valued generic interface matches here; other generic
                // dictionaries fall to the non-generic branch if they implement it.
                case IDictionary<string, object> dict:
                {
                    var copy = new Dictionary<string, object?>();
                    foreach (var kv in dict) copy[kv.Key] = NormalizeLotValue(kv.Value);
                    return copy;
                }
                case System.Collections.IDictionary dictionary:
                {
                    var copy = new Dictionary<string, object?>();
                    foreach (System.Collections.DictionaryEntry kv in dictionary)
                        copy[Convert.ToString(kv.Key, System.Globalization.CultureInfo.InvariantCulture) ?? ""]
                            = NormalizeLotValue(kv.Value);
                    return copy;
                }
                // JsonElement is enumerable for arrays, so it is excluded here and kept whole by
                // the default branch.
                case System.Collections.IEnumerable enumerable when value is not JsonElement:
                {
                    var copy = new List<object?>();
                    foreach (var item in enumerable) copy.Add(NormalizeLotValue(item));
                    return copy;
                }
                default:
                    return value; // scalars and JsonElement
            }
        }

        /// <summary>Serializes a Python argument list for the runner.
        /// Binary values (raw <c>byte[]</c> and the <c>Google.Protobuf</c> shapes) become
        /// <c>{"__cf_bytes_b64__": "&lt;b64&gt;"}</c>; dictionaries and sequences are
        /// encoded recursively; everything else is serialized as it is.</summary>
        public static string ToRunnerJson(object?[] args)
        {
            // Throws on a null array, unlike NormalizeLotValues, which returns null.
            var encoded = args.Select(EncodeForRunner).ToArray();
            return JsonSerializer.Serialize(encoded);
        }

        private static object? EncodeForRunner(object? value)
        {
            // Binary is tested before the enumerable branch because byte[] is enumerable and would
            // otherwise be serialised as a list of numbers.
            if (AsBinary(value) is { } bytes)
                return new Dictionary<string, string>
                {
                    [RunnerBytesKey] = Convert.ToBase64String(bytes),
                };
            switch (value)
            {
                case string:
                    return value;
                case IDictionary<string, object?> dict:
                    // Duplicate keys cannot occur here, since they come from a dictionary already.
                    return dict.ToDictionary(kv => kv.Key, kv => EncodeForRunner(kv.Value));
                case System.Collections.IDictionary dict:
                {
                    var copy = new Dictionary<string, object?>();
                    foreach (System.Collections.DictionaryEntry kv in dict)
                        copy[Convert.ToString(kv.Key, System.Globalization.CultureInfo.InvariantCulture) ?? ""]
                            = EncodeForRunner(kv.Value);
                    return copy;
                }
                // JsonNode and JsonElement values pass through to the serializer as they are.
                case JsonNode or JsonElement:
                    return value;
                case System.Collections.IEnumerable enumerable:
                {
                    var copy = new List<object?>();
                    foreach (var item in enumerable) copy.Add(EncodeForRunner(item));
                    return copy;
                }
                default:
                    return value; // scalars and null pass through
            }
        }
    }
}
