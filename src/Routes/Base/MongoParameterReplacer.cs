/*
 * Substitutes brace placeholders in JSON-like query text with parameter values. The scan tracks
 * whether it is inside a double-quoted string, so each value is either escaped as string content
 * or placed as a JSON literal. Placeholders of the form {Name.json.path} are tried first: the
 * string stored under "Name.json" is parsed and the dotted path is walked. Other placeholders go
 * to ParameterReplacer with the masked parameters. Placeholders that come back unchanged are
 * copied as written.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.Base
{
    public static class MongoParameterReplacer
    {
        /// <summary>
        /// Matches one brace pair with no nested braces or line breaks, such as "{User.id}", but
        /// not the whole of "{a{b}".
        /// </summary>
        private static readonly Regex PlaceholderPattern =
            new Regex(@"\{[^{}\r\n]+\}", RegexOptions.Compiled);
        /// <summary>
        /// Accepts only strict JSON number syntax, so "1.5e3" passes while "01", "+1" and ".5"
        /// fail.
        /// </summary>
        private static readonly Regex JsonNumber =
            new Regex(@"^-?(?:0|[1-9]\d*)(?:\.\d+)?(?:[eE][-+]?\d+)?$",
                RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // Placeholder of the form {Table.json.path}
        private static readonly Regex JsonPathPlaceholder =
            new Regex(@"^\{(\w+)\.json\.([^{}|]+)\}$", RegexOptions.Compiled);

        public static string ReplaceParameters(string query, Dictionary<string, object> parameters)
        {
            if (string.IsNullOrEmpty(query))
            {
                return query;
            }

            var masked = SqlParameterReplacer.Masked(parameters ?? new Dictionary<string, object>());
            var sb = new StringBuilder(query.Length + 64);
            // Flips on each unescaped double quote, so it is true while the output position lies
            // inside a JSON string.
            bool inString = false;
            int i = 0;
            while (i < query.Length)
            {
                char c = query[i];
                // Copies a backslash and the character after it as a pair, so an escaped \" does
                // not flip inString.
                if (inString && c == '\\' && i + 1 < query.Length)
                {
                    sb.Append(c).Append(query[i + 1]);
                    i += 2;
                    continue;
                }

                if (c == '"')
                {
                    inString = !inString;
                    sb.Append(c);
                    i++;
                    continue;
                }

                if (c == '{')
                {
                    var m = PlaceholderPattern.Match(query, i);
                    // Match(query, i) can find a placeholder further on, so requiring m.Index == i
                    // keeps the placeholder anchored at this brace; otherwise only the brace is
                    // copied.
                    if (m.Success && m.Index == i)
                    {
                        JToken token;
                        // JSON-path lookup gets the unmasked parameters and takes precedence over
                        // ordinary resolution.
                        if (TryJsonToken(m.Value, parameters, out token))
                        {
                            sb.Append(PlaceToken(token, inString));
                            i += m.Length;
                            continue;
                        }

                        var resolved = ParameterReplacer.ReplaceParameters(m.Value, masked, false, false);
                        // An identical result means nothing resolved, so control falls through and
                        // the placeholder is copied character by character.
                        if (!string.Equals(resolved, m.Value, System.StringComparison.Ordinal))
                        {
                            resolved = resolved.Replace('\uE000', '{');
                            sb.Append(inString ? EscapeStringContent(resolved) : PlaceUnquoted(resolved));
                            i += m.Length;
                            continue;
                        }
                    }
                }

                sb.Append(c);
                i++;
            }

            return sb.ToString();
        }

        private static bool TryJsonToken(string placeholder, Dictionary<string, object> parameters, out JToken token)
        {
            // Assigned first so the out parameter holds a value on every false return.
            token = JValue.CreateNull();
            var match = JsonPathPlaceholder.Match(placeholder);
            object raw;
            if (!match.Success || parameters == null ||
                !parameters.TryGetValue(match.Groups[1].Value + ".json", out raw) ||
                !(raw is string jsonText))
            {
                return false;
            }

            JToken current;
            try
            {
                // DateParseHandling.None keeps date-like strings as plain strings, so they are
                // reproduced as written.
                using (var reader = new JsonTextReader(new StringReader(jsonText)) { DateParseHandling = DateParseHandling.None })
                {
                    current = JToken.ReadFrom(reader);
                }
            }
            catch (JsonException)
            {
                return false;
            }

            // For {Order.json.items.0.sku}, the root parsed from parameters["Order.json"] yields
            // "items", then element 0 of that array, then its "sku" property.
            var segments = match.Groups[2].Value.Split('.');
            foreach (var segment in segments)
            {
                int index;
                // NumberStyles.None accepts digits only, so "-1" or an out-of-range number is
                // looked up as a property name, and a digit segment applied to an object fails.
                if (int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out index))
                {
                    var array = current as JArray;
                    if (array == null || index >= array.Count)
                    {
                        return false;
                    }
                    current = array[index];
                }
                else
                {
                    var obj = current as JObject;
                    JToken child;
                    if (obj == null || !obj.TryGetValue(segment, out child))
                    {
                        return false;
                    }
                    current = child;
                }
            }

            token = current;
            return true;
        }

        private static string PlaceToken(JToken token, bool inString)
        {
            var value = token as JValue;
            // A string value is JSON-quoted outside a string and escaped without quotes inside
            // one.
            if (value != null && value.Type == JTokenType.String)
            {
                string text = (string)value;
                return inString ? EscapeStringContent(text) : JsonConvert.ToString(text);
            }

            // Numbers, booleans, null, objects and arrays are serialized compactly; inside a
            // string their text is escaped, so {"x":1} becomes {\"x\":1}.
            var raw = token.ToString(Newtonsoft.Json.Formatting.None);
            return inString ? EscapeStringContent(raw) : raw;
        }

        internal static string PlaceUnquoted(string value)
        {
            // " 42 " yields 42, while "True" matches no literal and is quoted.
            var trimmed = value.Trim();
            if (trimmed == "true" || trimmed == "false" || trimmed == "null" || JsonNumber.IsMatch(trimmed))
            {
                return trimmed;
            }

            // The bracket check is a cheap filter before the full parse.
            if (trimmed.Length >= 2 &&
                ((trimmed[0] == '{' && trimmed[trimmed.Length - 1] == '}') ||
                 (trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']')))
            {
                if (IsJsonContainer(trimmed))
                {
                    return trimmed;
                }
            }

            // Quotes the untrimmed value, keeping its surrounding whitespace.
            return JsonConvert.ToString(value);
        }

        private static bool IsJsonContainer(string text)
        {
            try
            {
                using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                {
                    var token = JToken.ReadFrom(reader);
                    // The final Read rejects trailing content, so "[1] [2]" is quoted instead of
                    // placed raw.
                    return (token.Type == JTokenType.Object || token.Type == JTokenType.Array) && !reader.Read();
                }
            }
            catch (JsonException)
            {
                return false;
            }
        }

        internal static string EscapeStringContent(string value)
        {
            // JsonConvert.ToString adds surrounding quotes; removing the first and last characters
            // leaves the escaped body, so a line break becomes \n.
            var quoted = JsonConvert.ToString(value);
            return quoted.Substring(1, quoted.Length - 2);
        }
    }
}
