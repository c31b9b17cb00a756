using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TalroTix.Models;
using TalroTix.MQTT;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MQTTnet;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;
using X509Chain = System.Security.Cryptography.X509Certificates.X509Chain;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
using TalroTix.Station;
using LiteDB;



namespace TalroTix.LOT
{
    public partial class LOTGlobals
    {
        /// <summary>
        /// NOT ⇒ inverter for binary ops. Accepts bool, numbers (0/1), and string
        /// tokens (true/false/0/1, case-insensitive). Any other value
        /// throws — silently inverting "maybe" or "hello" to false would mask data
        /// errors as legitimate negations.
        /// </summary>
        private static bool ParseBoolForNot(object value)
        {
            // The local function is declared to return bool so that its throw can stand in a
            // return position inside the switch arms below.
            bool ThrowNotBool(object bad) =>
                throw new ArgumentException($"NOT requires a boolean value; got '{bad}'.");

            if (value == null)
                throw new ArgumentNullException(nameof(value), "NOT on null value.");

            switch (value)
            {
                case bool b:                  return b;
                case byte by when by == 1:    return true;
                case byte by when by == 0:    return false;
                case sbyte sb when sb == 1:   return true;
                case sbyte sb when sb == 0:   return false;
                case short sh when sh == 1:   return true;
                case short sh when sh == 0:   return false;
                case ushort us when us == 1:  return true;
                case ushort us when us == 0:  return false;
                case int i when i == 1:       return true;
                case int i when i == 0:       return false;
                case uint ui when ui == 1:    return true;
                case uint ui when ui == 0:    return false;
                case long l when l == 1:      return true;
                case long l when l == 0:      return false;
                case ulong ul when ul == 1:   return true;
                case ulong ul when ul == 0:   return false;
                case float f when f == 1f:    return true;
                case float f when f == 0f:    return false;
                case double d when d == 1d:   return true;
                case double d when d == 0d:   return false;
                case decimal dec when dec == 1m: return true;
                case decimal dec when dec == 0m: return false;
                // This arm must stay after the exact 0/1 arms. Any other numeric value, such as 2,
                // -1 or 0.5, is rejected here rather than falling through to string parsing.
                case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                    return ThrowNotBool(value);
                default:
                {
                    // Values that are not strings are tokenised through ToString(). A char '1'
                    // therefore becomes "1" and yields true, and an object whose ToString()
                    // returns null counts as empty.
                    string token = (value as string ?? value.ToString() ?? string.Empty).Trim();
                    if (token.Length == 0)
                        throw new ArgumentException("NOT on empty/missing value.");
                    if (token.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                    if (token.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                    // Digit tokens are compared exactly. " 1 " is accepted after the trim, but
                    // "01" and "1.0" are rejected.
                    if (token == "1") return true;
                    if (token == "0") return false;
                    throw new ArgumentException($"NOT requires a boolean value; got '{value}'.");
                }
            }
        }

        /// <summary>
        /// The default only covers a missing payload. A payload that exists but fails conversion
        /// still returns null from GetTopicPayloadAsType, not defaultValue.
        /// </summary>
        public object TryGetTopicPayloadAsType(string topic, ExpressionVarHolder.KeywordType type, object defaultValue, string model = "", bool isModel = false)
        {
            var payload = GetTopicPayload(topic, true);
            if (payload == null)
                return defaultValue;

            return GetTopicPayloadAsType(topic, type, model, isModel);
        }

        #region Model Helper Methods
        
        /// <summary>
        /// Gets the Model fields for a Route by searching the ModelHandler.
        /// </summary>
        /// <param name="routeName">The Route name to search for</param>
        /// <returns>Dictionary of ModelField definitions, or null if not found</returns>
        private Dictionary<string, ModelProvider.ModelField> GetModelFieldsForRoute(string routeName)
        {
            // Any failure during the lookup is logged as a warning and reported as null, the same
            // result as when no model matches.
            try
            {
                // Search for the Model that has a StoreClause for this Route name
                ModelProvider model = TalroTix.Models.ModelHandler.FindModel(m =>
                    m.StoreClauses.Any(sc => sc.ConnectionName?.Equals(routeName, StringComparison.OrdinalIgnoreCase) ?? false));

                return model?.Fields;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    nameof(GetModelFieldsForRoute), $"Error getting model fields for route {routeName}: {ex.Message}");
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Perform addition/subtraction/multiplication/division/modulo on a string that represents a timestamp,
        /// and return the new time in string form (same format as the original).
        /// e.g. PerformTimeStringArithmetic("2025-11-17T19:38:47.140Z","ISO", 600, "+") =>
        ///      "2025-11-17T19:48:47.140Z"
        /// operatorSymbol can be "+","-","*","/","%".
        /// format can be "ISO", "UTC", "UNIX", "UNIX-MS",
        /// or any other string, which is used as a custom date/time format.
        /// </summary>
        /// <param name="originalTimeStr">Timestamp string to parse</param>
        /// <param name="numericValue">Numeric value (seconds) for arithmetic operation</param>
        /// <param name="operatorSymbol">Operator: "+", "-", "*", "/", "%"</param>
        /// <param name="format">Output format: "ISO", "UTC", "UNIX", "UNIX-MS", or custom</param>
        /// <returns>Formatted timestamp string</returns>
        public string PerformTimeStringArithmetic(
            string originalTimeStr,
            double numericValue,
            string operatorSymbol,
            string format)
        {
            // Null or whitespace input is returned unchanged, and no format parsing is attempted.
            if (string.IsNullOrWhiteSpace(originalTimeStr))
                return originalTimeStr;

            DateTime parsedDt;
            bool isUnix = false;
            bool isUnixMs = false;

            try
            {
                // The keyword formats match case-insensitively. A custom format goes to ParseExact
                // as written, so its case is significant.
                switch (format.ToUpperInvariant())
                {
                    case "ISO":
                        parsedDt = DateTime.ParseExact(
                            originalTimeStr,
                            "yyyy-MM-ddTHH:mm:ss.fffZ",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal
                        );
                        break;
                    case "UTC":
                        parsedDt = DateTime.ParseExact(
                            originalTimeStr,
                            "yyyy-MM-dd HH:mm:ss",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal
                        );
                        break;
                    case "UNIX":
                        // UNIX and UNIX-MS inputs may be fractional, for example "1700000000.5".
                        // Parsing uses the invariant culture, so a comma decimal separator fails
                        // and the input comes back unchanged.
                        double dbl = double.Parse(originalTimeStr, CultureInfo.InvariantCulture);
                        parsedDt = UnixEpoch.AddSeconds(dbl);
                        isUnix = true;
                        break;
                    case "UNIX-MS":
                        double dblM = double.Parse(originalTimeStr, CultureInfo.InvariantCulture);
                        parsedDt = UnixEpoch.AddMilliseconds(dblM);
                        isUnixMs = true;
                        break;
                    default:
                        parsedDt = DateTime.ParseExact(
                            originalTimeStr,
                            format,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal
                        );
                        break;
                }
            }
            catch
            {
                // Any parse failure returns the original string untouched, so callers cannot tell
                // a failed parse from a no-op.
                return originalTimeStr;
            }

            // All five operators act on absolute seconds since the Unix epoch, not on a duration.
            // For example, "%" with 86400 keeps only the time of day: 2025-11-17T19:38:47.140Z
            // becomes 1970-01-01T19:38:47.140Z.
            double totalSec = (parsedDt - UnixEpoch).TotalSeconds;

            switch (operatorSymbol)
            {
                case "+":
                    totalSec = totalSec + numericValue;
                    break;
                case "-":
                    totalSec = totalSec - numericValue;
                    break;
                case "*":
                    totalSec = totalSec * numericValue;
                    break;
                case "/":
                    // A divisor within 1e-12 of zero leaves the timestamp unchanged instead of
                    // producing infinity or NaN.
                    if (Math.Abs(numericValue) < 1e-12) return originalTimeStr;
                    totalSec = totalSec / numericValue;
                    break;
                case "%":
                    // Same guard as for division; a near-zero modulus would yield NaN.
                    if (Math.Abs(numericValue) < 1e-12) return originalTimeStr;
                    totalSec = totalSec % numericValue;
                    break;
                default:
                    // An unrecognised operator returns the input unchanged rather than throwing.
                    return originalTimeStr;
            }

            var resultDt = UnixEpoch.AddSeconds(totalSec);

            try
            {
                switch (format.ToUpperInvariant())
                {
                    case "ISO":
                        return resultDt.ToString(
                            "yyyy-MM-ddTHH:mm:ss.fffZ",
                            CultureInfo.InvariantCulture
                        );
                    case "UTC":
                        return resultDt.ToString(
                            "yyyy-MM-dd HH:mm:ss",
                            CultureInfo.InvariantCulture
                        );
                    case "UNIX":
                        // ToUnixTimeSeconds drops fractional seconds, so a UNIX result loses any
                        // sub-second part produced by the arithmetic.
                        return ((DateTimeOffset)resultDt)
                            .ToUnixTimeSeconds()
                            .ToString(CultureInfo.InvariantCulture);
                    case "UNIX-MS":
                        return ((DateTimeOffset)resultDt)
                            .ToUnixTimeMilliseconds()
                            .ToString(CultureInfo.InvariantCulture);
                    default:
                        // If it's some custom format, we attempt to produce the same style.
                        return resultDt.ToString(
                            format,
                            CultureInfo.InvariantCulture
                        );
                }
            }
            catch
            {
                // fallback
                return resultDt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            }
        }
        
        /// <summary>
        /// Per-thread Random instance. Thread-safe without locks since each thread
        /// has its own instance. More efficient than lock-wrapped Random.
        /// </summary>
        private static Random ThreadRandom => t_random ??= new Random();

        /// <summary>
        /// Random.Next excludes its upper bound, so max is widened by one to make it inclusive.
        /// Random_Next_Int(1, 6) returns 1 through 6.
        /// </summary>
        public int Random_Next_Int(int min, int max) => ThreadRandom.Next(min, max + 1);

        public double Random_Next_Double(double min, double max)
        {
            double randomDouble = ThreadRandom.NextDouble();
            // The result lies in [min, max), because NextDouble never returns 1.0. With min 10 and
            // max 20, a draw of 0.25 gives 12.5.
            return (randomDouble * (max - min)) + min;
        }

        public string EncodeBase64(string s)
        {
            // Empty input and the literal "null" sentinel encode to an empty string.
            return string.IsNullOrEmpty(s) || s == "null"
                ? string.Empty
                : Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// Inverse of EncodeBase64: decodes a base64 string to raw bytes.
        ///
        /// Invalid or empty input (and the literal "null") returns an empty byte
        /// array rather than throwing, so a corrupted message must not crash the
        /// LoT evaluator.
        /// </summary>
        public byte[] BytesFromBase64(string s)
        {
            // Whitespace-only input counts as empty as well, and surrounding whitespace is trimmed
            // before decoding.
            if (string.IsNullOrWhiteSpace(s) || s == "null")
                return Array.Empty<byte>();
            try
            {
                return Convert.FromBase64String(s.Trim());
            }
            catch (FormatException)
            {
                // Only FormatException is mapped to an empty array; other exceptions propagate.
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// This produces the same textual GUID form as Random_Next_GUID; the two names are
        /// interchangeable.
        /// </summary>
        public string Random_Next_UUID()
        {
            return Guid.NewGuid().ToString();
        }

        public string Random_Next_GUID()
        {
            return Guid.NewGuid().ToString();
        }

        public string Random_Next_ULID()
        {
            long currentTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            byte[] randomBytes = new byte[10];
            SharedRng.GetBytes(randomBytes);
            // The millisecond timestamp is written as uppercase hex. PadLeft only lengthens, so a
            // timestamp whose hex form exceeds 10 digits keeps all of its digits.
            string timestampPart = currentTimestamp.ToString("X").PadLeft(10, '0');
            // The 10 random bytes give 20 hex characters once the dashes are removed, and only the
            // first 16 are kept.
            string randomPart = BitConverter.ToString(randomBytes).Replace("-", "").Substring(0, 16);
            return (timestampPart + randomPart).ToUpper();
        }
        
        
        
        public void ConsoleWrite(string toLog)
        {
            Console.WriteLine(toLog);
        }
        
        /// <summary>
        /// Turns a Model into a Dictionary, including characteristics (child fields)
        /// and array objects. Supports both nested models and array of objects.
        /// </summary>
        /// <param name="modelName">The name of the model to parse.</param>
        /// <param name="baseTopic">The base topic to read from.</param>
        /// <param name="isArray">True if the models is supposed to be an 'array'.</param>
        /// <returns>A dictionary containing the parsed Model fields.</returns>
        public Dictionary<string, object> GetModel(string modelName, string baseTopic, bool isArray, string fieldName = "")
        {
            var result = new Dictionary<string, object>();

            // Model names are compared with ==, so the lookup is case-sensitive.
            var modelBlueprint = ModelHandler.FindModel(m => m.Name == modelName);
            if (modelBlueprint == null)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    nameof(GetModel), $"Model '{modelName}' not found in ModelHandler.", "Model: {modelName}");
                return result;
            }

            // If this model is marked as "isArray", we expect them to be an array of objects
            // under baseTopic. We'll gather them in a list.
            if (isArray)
            {
                var arrayObjects = new List<Dictionary<string, object>>();

                int index = 0;
                // Items are read from index 0 upward. The first index with no non-empty field ends
                // the list, so a gap such as a missing /1 hides /2 and everything after it.
                while (true)
                {
                    var indexedTopic = $"{baseTopic}/{index}";
                    bool anyDataFound = false;
                    var singleObject = new Dictionary<string, object>();

                    // Go through each field in the model
                    foreach (var kv in modelBlueprint.Fields)
                    {
                        var arrayFieldTopic = indexedTopic + "/" + kv.Key;
                        var valueString = GetTopicPayload(arrayFieldTopic, true);

                        // Empty payloads are treated as absent. A field with an empty value is
                        // left out of the object and does not count toward anyDataFound.
                        if (!string.IsNullOrEmpty(valueString))
                        {
                            singleObject[kv.Key] = valueString;
                            anyDataFound = true;
                        }
                    }

                    // If no fields found at that index, assume no more items
                    if (!anyDataFound)
                        break;

                    arrayObjects.Add(singleObject);
                    index++;
                }

                // Store that array of objects out under fieldName or "Characteristics"
                result[string.IsNullOrEmpty(fieldName) ? "Characteristics" : fieldName] = arrayObjects;
                return result;
            }

            // If NOT an array model, then we still want to handle any nested ARRAY fields
            foreach (var kv in modelBlueprint.Fields)
            {
                var fieldName_ = kv.Key;
                var fieldBlueprint = kv.Value;
                var fieldTopic = baseTopic + "/" + fieldName_;
                var valueString = GetTopicPayload(fieldTopic, true);

                // If the field is an ARRAY, parse nested array of objects
                if (fieldBlueprint.SpecificType.Type == ExpressionVarHolder.KeywordType.ARRAY)
                {
                    var nestedArray = new List<object>();
                    int idx = 0;
                    while (true)
                    {
                        var arrayItemTopic = $"{fieldTopic}/{idx}";
                        var temp = GetTopicPayload(arrayItemTopic, true);
                        // Unlike the top-level array mode above, an item exists only when its own
                        // index topic carries a payload. Child topics under an index with no
                        // payload are never read.
                        if (string.IsNullOrEmpty(temp))
                            break;

                        var oneObj = new Dictionary<string, object>();

                        // Attempt to parse the child fields of this item
                        foreach (var child in fieldBlueprint.Fields)
                        {
                            var childTopic = arrayItemTopic + "/" + child.Key;
                            var childValue = GetTopicPayload(childTopic, true);
                            if (!string.IsNullOrEmpty(childValue))
                            {
                                oneObj[child.Key] = childValue;
                            }
                        }

                        nestedArray.Add(oneObj);
                        idx++;
                    }

                    // When fieldName is given, the first ARRAY field visited writes to that key;
                    // any later ARRAY field keeps its own name.
                    result[string.IsNullOrEmpty(fieldName) || result.ContainsKey(fieldName) ? fieldName_ : fieldName] = nestedArray;
                }
                else
                {
                    // If it's a nested model with characteristics 
                    // (i.e. the typeField's Fields are not empty),
                    // we want to parse them recursively through its DeclaredModelName, 
                    // because otherwise we only get the top-level info.
                    // Example:
                    // { "PropertyName": { "Type": {"DeclaredModelName": "foo","Deeper":"bar" }}}
                    // We don't want to parse only the PropertyName, but also get the Deeper info.
                    if (fieldBlueprint.Fields != null && fieldBlueprint.Fields.Count > 0)
                    {
                        // This is a nested model reference.
                        var nestedModelName = fieldBlueprint.DeclaredModelName;
                        if (!string.IsNullOrEmpty(nestedModelName))
                        {
                            // Recursively parse nested model under fieldTopic
                            var nestedDict = GetModel(nestedModelName, fieldTopic, false, "");
                            // The nested parse returns a sub-dictionary keyed by subfields
                            // e.g. { "CreatedDate": "2025-01-01", "Characteristics": [ {...}, {...}] }
                            // So we just insert that in place
                            result[kv.Key] = nestedDict;
                        }
                    }
                    else
                    {
                        // non array
                        result[kv.Key] = valueString;
                    }
                }
            }

            return result;
        }


        public object GetTopicPayloadAsType(string topic, ExpressionVarHolder.KeywordType type, string model, bool isModel)
        {
            if (string.IsNullOrWhiteSpace(topic))
            {
                // A blank topic is reported even for KeywordType.None, unlike a missing payload
                // further down.
                PublishError("(null topic)", "Topic parameter was null or empty");
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(GetTopicPayloadAsType),
                    $"Received a null or empty topic.", "model: " + model);

                return null;
            }

            var payload = GetTopicPayload(topic, false);
            var context = isModel ? "Model" : "Action";

            if (payload == null)
            {
                // For the untyped (None) case, a missing payload is an expected result and is
                // returned as null without logging.
                if (type == ExpressionVarHolder.KeywordType.None)
                {
                    return null;
                }
                else
                {
                    PublishError(topic, "Payload is null");
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        $"{nameof(GetTopicPayloadAsType)} [{context}]",
                        $"Payload is null for topic '{topic}' in {context} '{model}'",
                        "Payload is null");

                    return null;
                }
            }

            // Trimming happens before every conversion, so STRING and TIME_STRING results also
            // lose surrounding whitespace.
            payload = payload.Trim();

            try
            {
                switch (type)
                {
                    case ExpressionVarHolder.KeywordType.DOUBLE:
                    case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                    case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                        // Parsing uses the invariant culture, so "1,5" fails and "1.5" succeeds.
                        if (double.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out double dbl))
                        {

                            return dbl;
                        }
                        else
                        {
                            return HandleParseFailure(topic, model, "Cannot convert payload to double", payload);
                        }
                    case ExpressionVarHolder.KeywordType.INT:
                        if (int.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer))
                        {
                            return integer;
                        }
                        else
                        {
                            // This is a fallback for decimal text. "3.9" becomes 3, while "1e10"
                            // fails the range check and returns null.
                            if (double.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out double doubleValue))
                            {
                                // Truncate the double to an integer, but fail (and let the
                                // caller's default kick in) when the value is out of INT range.
                                if (TryTruncateInt(doubleValue, out int truncated))
                                {
                                    return truncated;
                                }
                                return HandleParseFailure(topic, model,
                                    $"Payload '{payload}' is outside the INT range ({int.MinValue} to {int.MaxValue})",
                                    payload);
                            }
                            else
                            {
                                return HandleParseFailure(topic, model, "Cannot convert payload to int: '" + payload + "'", payload);
                            }
                        }
                    case ExpressionVarHolder.KeywordType.BOOL:
                        // bool.TryParse accepts "true" and "false" in any case. The numeric
                        // fallback treats any non-zero value as true, so "0.0" gives false and "2"
                        // or "NaN" give true.
                        if (bool.TryParse(payload, out bool boolVal))
                        {
                            return boolVal;
                        }
                        else if (double.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out double dblBool))
                        {
                            return dblBool != 0;
                        }
                        else
                        {
                            return HandleParseFailure(topic, model, "Cannot convert payload to bool", payload);
                        }
                    case ExpressionVarHolder.KeywordType.STRING:
                    case ExpressionVarHolder.KeywordType.TIME_STRING:
                        return payload;
                    // ARRAY first tries a JSON list and then a JSON object, so "{...}" is still
                    // accepted. OBJECT below tries the same two shapes in the reverse order.
                    case ExpressionVarHolder.KeywordType.ARRAY:
                        try
                        {
                            // Newtonsoft gives us List<object> + Dictionary<string, object>
                            var arrVal = Newtonsoft.Json.JsonConvert
                                .DeserializeObject<List<object>>(payload);
                            return arrVal;
                        }
                        catch (Exception)
                        {
                            try
                            {
                                var objVal = Newtonsoft.Json.JsonConvert
                                    .DeserializeObject<Dictionary<string, object>>(payload);
                                return objVal;
                            }
                            catch (Exception ex2)
                            {
                                PublishError(topic, "Cannot convert payload to array or object");
                                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                                    $"{nameof(GetTopicPayloadAsType)} [{context}]",
                                    $"Cannot convert payload to array or object for topic '{topic}' in {context} '{model}'",
                                    "Payload: {0}, Exception: {1}",
                                    payload, ex2.Message);
                                return null;
                            }
                        }

                    case ExpressionVarHolder.KeywordType.OBJECT:
                        try
                        {
                            var objVal = Newtonsoft.Json.JsonConvert
                                .DeserializeObject<Dictionary<string, object>>(payload);
                            return objVal;
                        }
                        catch (Exception)
                        {
                            try
                            {
                                var arrVal = Newtonsoft.Json.JsonConvert
                                    .DeserializeObject<List<object>>(payload);
                                return arrVal;
                            }
                            catch (Exception ex2)
                            {
                                PublishError(topic, "Cannot convert payload to object or array");
                                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                                    $"{nameof(GetTopicPayloadAsType)} [{context}]",
                                    $"Cannot convert payload to object or array for topic '{topic}' in {context} '{model}'",
                                    "Payload: {0}, Exception: {1}",
                                    payload, ex2.Message);
                                return null;
                            }
                        }
                    case ExpressionVarHolder.KeywordType.None:
                    {
                        // The number test runs before the bool test, so "1" and "0" become
                        // doubles, never bools.
                        if (double.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                        {
                            return d;
                        }
                        else if (bool.TryParse(payload, out bool b))
                        {
                            return b;
                        }
                        else
                        {
                            return payload;
                        }
                    }
                    default:
                        PublishError(topic, "Unknown type");
                        Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                            $"{nameof(GetTopicPayloadAsType)} [{context}]",
                            $"Unknown type '{type}' for topic '{topic}' in {context} '{model}'",
                            "Type: {0}", type);
                        return null;
                }
            }
            // InvalidOperationException must reach the caller, not be softened
            // into "return null" like the other runtime exceptions below.
            catch (InvalidOperationException)
            {
                // The exception is rethrown as-is, keeping its original stack trace.
                throw;
            }
            catch (Exception ex)
            {
                // For None, any other exception is swallowed silently and yields null.
                if (type != ExpressionVarHolder.KeywordType.None)
                {
                    PublishError(topic, "Exception occurred: " + ex.Message);
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                        $"{nameof(GetTopicPayloadAsType)} [{context}]",
                        $"Exception occurred for topic '{topic}' in {context} '{model}'",
                        "Exception: {0}", ex.Message);
                }
                return null;
            }
        }

        private object HandleParseFailure(string topic, string model, string message, string payload)
        {
            PublishError(topic, message);
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                nameof(GetTopicPayloadAsType),
                $"{message} for topic '{topic}' in '{model}'",
                        "Payload: {0}", payload);
            return null;
        }

        private void PublishError(string topic, string message)
        {
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                nameof(PublishError),
                    $"Error on topic '{topic}'", message);
        }


        /// <summary>
        /// Replace all occurrences of 'oldValue' in 'input' with 'newValue'.
        /// Called from the action loop when "REPLACE" is specified.
        /// </summary>
        public string ApplyReplace(string input, string oldValue, string newValue)
        {
            // Validate the find string before anything else: a null/empty needle is
            // a script bug, so it throws even when the input is empty.
            if (string.IsNullOrEmpty(oldValue))
            {
                throw new ArgumentException("REPLACE find string must be a non-empty string.", nameof(oldValue));
            }

            if (string.IsNullOrEmpty(input))
            {
                // The input is returned as-is, so null stays null.
                return input; // no-op on empty input
            }

            if (newValue == null)
            {
                // A null replacement deletes every occurrence of oldValue.
                newValue = string.Empty;
            }

            // string.Replace compares ordinally, so the match is case-sensitive and
            // culture-independent.
            return input.Replace(oldValue, newValue);
        }

        /// <summary>
        /// Trim leading/trailing whitespace.
        /// Called from the action loop when "TRIM" is specified.
        /// </summary>
        public string ApplyTrim(string input)
        {
            if (input == null) return input;
            return input.Trim();
        }

        /// <summary>
        /// STRING.CONVERT: re-encode the left operand as its string form. Applied to
        /// a null value it returns an empty string rather than throwing.
        /// </summary>
        public string ConvertToString(object value)
        {
            if (value == null)
            {
                // This is the null rule that distinguishes CONVERT from the publish path below.
                return string.Empty;
            }

            return FormatLoTString(value);
        }

        /// <summary>
        /// STRING.PUBLISH_ON.CONVERT: the payload path of a String Pipe. Unlike CONVERT's
        /// left-operand role this throws on a null value, so a payload with no source value
        /// is never published as a silent empty substitute.
        /// </summary>
        public string ConvertToPublishString(object value)
        {
            if (value == null)
                throw new NullReferenceException();

            return FormatLoTString(value);
        }

        /// <summary>
        /// Clean string coercion for STRING left operands. Unlike FormatLoTString it
        /// does NOT serialize string arrays as JSON.
        /// </summary>
        public string ConcatString(object value)
        {
            // string[] is not special-cased here. It goes through ToString() and yields the type
            // name, whereas FormatLoTString serializes it to JSON.
            return value switch
            {
                null => string.Empty,
                string s => s,
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() ?? string.Empty
            };
        }

        private static string FormatLoTString(object value)
        {
            return value switch
            {
                null => string.Empty,
                string s => s,
                string[] arr => Newtonsoft.Json.JsonConvert.SerializeObject(arr),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() ?? string.Empty
            };
        }


        // String slicing
        public string LotSlice(string input, int start, int end)
        {
            // Both bounds are clamped into [0, length], and an inverted range yields "".
            // LotSlice("abcdef", 2, 10) returns "cdef", and (4, 2) returns "".
            if (input == null) input = string.Empty;
            var n = input.Length;
            if (start < 0) start = 0;
            if (end < 0) end = 0;
            if (start > n) start = n;
            if (end > n) end = n;
            if (start >= end) return string.Empty;
            return input.Substring(start, end - start);
        }

        public string[] LotSplit(string input, string sep)
        {
            if (input == null) input = string.Empty;
            // An empty/null separator is a script-authoring bug, not a payload quirk:
            // fail here with a clear message.
            if (string.IsNullOrEmpty(sep))
                throw new ArgumentException("SPLIT separator must be a non-empty string.", nameof(sep));
            // Empty segments are kept. "a,,b" split on "," gives ["a", "", "b"], and an empty
            // input gives [""].
            return input.Split(new[] { sep }, StringSplitOptions.None);
        }


        /// <summary>
        /// STRING.MATCH: true when the input matches the regex pattern. The order is
        /// matches(payload, pattern) — e.g. topic/x[MATCH('^ID_')]==true.
        /// </summary>
        public bool LotMatch(string input, string pattern)
        {
            // A null input is matched as "", so a pattern such as "^$" returns true for it.
            if (input == null) input = string.Empty;
            // A null/empty pattern matches every string — almost certainly a script
            // bug, not a deliberate match-all.
            if (string.IsNullOrEmpty(pattern))
                throw new ArgumentException("MATCH pattern must be a non-empty string.", nameof(pattern));
            try
            {
                var rx = GetBoundedRegex(pattern);
                return rx.IsMatch(input);
            }
            catch (RegexMatchTimeoutException)
            {
                throw new ArgumentException($"MATCH pattern timed out after {RegexMatchTimeout.TotalMilliseconds:0}ms; simplify the pattern.", nameof(pattern));
            }
            catch (ArgumentException ex)
            {
                // This catch sits after the timeout catch and wraps invalid-pattern errors from
                // the Regex constructor with a MATCH-specific message.
                throw new ArgumentException($"MATCH pattern is invalid: {ex.Message}", nameof(pattern), ex);
            }
        }

        /// <summary>
        /// STRING.EXTRACT: the first substring of input matching the regex pattern,
        /// or "" when nothing matches. Order is extract(payload, pattern) —
        /// e.g. pipes/StringOps/header[EXTRACT('[0-9]+')] == "42".
        /// </summary>
        public string LotExtract(string input, string pattern)
        {
            if (input == null) input = string.Empty;
            if (pattern == null) pattern = string.Empty;
            if (string.IsNullOrEmpty(pattern))
                throw new ArgumentException("EXTRACT pattern must be a non-empty string.", nameof(pattern));
            try
            {
                var rx = GetBoundedRegex(pattern);
                var m = rx.Match(input);
                return m.Success ? m.Value : string.Empty;
            }
            catch (RegexMatchTimeoutException)
            {
                throw new ArgumentException($"EXTRACT pattern timed out after {RegexMatchTimeout.TotalMilliseconds:0}ms; simplify the pattern.", nameof(pattern));
            }
            catch (ArgumentException ex)
            {
                throw new ArgumentException($"EXTRACT pattern is invalid: {ex.Message}", nameof(pattern), ex);
            }
        }

        /// <summary>
        /// Bounded regex: compiled, culture-invariant and carrying a wall-clock
        /// match timeout. Instances are cached per pattern until the cache holds
        /// MaxBoundedRegexCacheEntries entries; beyond that a fresh instance is
        /// built per call and not retained.
        /// </summary>
        private static Regex GetBoundedRegex(string pattern)
        {
            // The lookup and the add are separate steps, so concurrent callers may each compile
            // the same pattern. Either instance behaves the same way.
            if (!BoundedRegexCache.TryGetValue(pattern, out var cached)) return AddBoundedRegex(pattern);
            return cached;
        }

        private static Regex AddBoundedRegex(string pattern)
        {
            var rx = new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexMatchTimeout);
            // The cache only grows, and it stops accepting entries once it is full. Patterns seen
            // after that point are recompiled on every call.
            if (BoundedRegexCache.Count < MaxBoundedRegexCacheEntries)
                BoundedRegexCache.TryAdd(pattern, rx);
            return rx;
        }

        // Apply regex filter - returns a copy of input containing ONLY the matched
        // segment(s). Matches are concatenated in scan order; no match yields "".
        public string ApplyRegexFilter(string input, string pattern)
        {
            // Unlike MATCH and EXTRACT, an empty pattern is not an error here; the input comes
            // back unchanged. An invalid pattern propagates as the Regex constructor's
            // ArgumentException.
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(pattern))
            {
                return input;
            }

            try
            {
                var rx = GetBoundedRegex(pattern);
                var matches = rx.Matches(input);
                // Matches are joined without a separator. "a1b22c" with "[0-9]+" gives "122".
                if (matches.Count == 0)
                {
                    return "";
                }

                var sb = new StringBuilder();
                foreach (Match m in matches)
                {
                    sb.Append(m.Value);
                }

                return sb.ToString();
            }
            catch (RegexMatchTimeoutException)
            {
                throw new ArgumentException($"FILTER regex timed out after {RegexMatchTimeout.TotalMilliseconds:0}ms; simplify the pattern.", nameof(pattern));
            }
        }

        // Apply the explicitly requested regex mode: only the first matched substring.
        public string ApplyRegexFirstMatch(string input, string pattern)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(pattern))
            {
                // A null input becomes "", while an empty pattern returns the input unchanged.
                return input ?? "";
            }

            try
            {
                var rx = GetBoundedRegex(pattern);
                var m = rx.Match(input);
                return m.Success ? m.Value : "";
            }
            catch (RegexMatchTimeoutException)
            {
                throw new ArgumentException($"FILTER FIRST MATCH regex timed out after {RegexMatchTimeout.TotalMilliseconds:0}ms; simplify the pattern.", nameof(pattern));
            }
        }
        
        public bool MatchesRegex(object input, object pattern)
        {
            // Both operands accept any object and are compared through their ToString() forms. A
            // null input is matched as "".
            string inStr = input as string ?? input?.ToString() ?? string.Empty;
            string patStr = pattern as string ?? pattern?.ToString();

            // A missing pattern is false here rather than an exception, because this is a boolean
            // operand.
            if (string.IsNullOrEmpty(patStr)) return false;

            try
            {
                var rx = GetBoundedRegex(patStr);
                return rx.IsMatch(inStr);
            }
            catch (RegexMatchTimeoutException)
            {
                // Catastrophic backtracking (e.g. nested quantifiers): timing out is a
                // non-match for this boolean operand.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    nameof(MatchesRegex),
                    $"Regex '{patStr}' timed out; treating the match as failed.",
                    "Simplify the pattern — it backtracks excessively on this input.");
                return false;
            }
            catch (ArgumentException ex)
            {
                // Invalid pattern: false, never throws into the action loop.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(MatchesRegex), $"Invalid regex '{patStr}': {ex.Message}",
                    "The expression evaluates to false until the pattern is fixed.");
                return false;
            }
        }
        
        /// <summary>
        /// Checks whether a retained write exists on a topic, e.g.
        /// <c>TOPIC_EXISTS(#Fleet.Truck.1234/OutstandingChecklist)</c>.
        /// The topic is trimmed and looked up in RetainedTopicIndex.
        ///
        /// Returns false for a null/empty topic.
        /// </summary>
        public bool TopicExists(object topic)
        {
            // The topic may be any object, which is converted with ToString() and then trimmed
            // before lookup.
            string input = topic as string ?? topic?.ToString();
            string path = input?.Trim();
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            return RetainedTopicIndex.Exists(path);
        }

        private double GetNumericValue(LOTGlobals globals, string variableName)
        {
            // Extract the numeric value from the topic payload
            var topicName = variableName;
            string payload;
            
            // A missing topic and an unparsable payload both yield 0, indistinguishable from a
            // real payload of "0".
            if (!ScriptManager.TryGetTopicPayload(topicName, out payload))
                return 0;
                
            if (double.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                return result;
                
            return 0;
        }

        // Current UTC time in the requested format
        public string GetFormattedTimestamp(string format)
        {
            DateTime now = DateTime.UtcNow;

            // The keywords match case-insensitively. Any other string is used as a custom .NET
            // date format.
            switch (format.ToUpper())
            {
                case "ISO":
                    return now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                case "UTC":
                    return now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case "UNIX":
                    var unixTime = ((DateTimeOffset)now).ToUnixTimeSeconds();
                    // These are whole seconds, truncated; "UNIX-MS" below keeps milliseconds.
                    return unixTime.ToString();
                case "UNIX-MS":
                    var unixMilliTime = ((DateTimeOffset)now).ToUnixTimeMilliseconds();
                    return unixMilliTime.ToString();
                default:
                    // Return formated on passed format
                    try
                    {
                        return now.ToString(format, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                        Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                            "Time Format not properly defined",
                                $"Error in format '{format}'");
                        // An invalid custom format is logged and produces an empty string, not an
                        // exception.
                        return "";
                    }
            }
        }

        public double GetFormattedTimestampUNIX(string format)
        {
            DateTime now = DateTime.UtcNow;

            switch (format.ToUpper())
            {
                case "UNIX":
                    return ((DateTimeOffset)now).ToUnixTimeSeconds();
                case "UNIX-MS":
                    return ((DateTimeOffset)now).ToUnixTimeMilliseconds();
                // Any format other than UNIX-MS yields whole seconds, and the format text itself
                // is ignored.
                default:
                    // Return UNIX from normal DateTime 
                    try
                    {
                        return ((DateTimeOffset)now).ToUnixTimeSeconds();
                    }
                    catch (FormatException)
                    {
                        return 0;
                    }
            }
        }
    }
}
