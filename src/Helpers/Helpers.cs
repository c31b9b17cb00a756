/*
 * Provides string checks for IPv4 addresses, e-mail addresses and GUIDs, plus MQTT topic filter
 * matching. IsAllowedTopic strips quotes and tries an exact comparison first. Failing that, it
 * turns the filter into a compiled regex through MqttWildcardToRegexPattern and
 * EscapeRegexExceptMqtt, and keeps it in a shared cache keyed by the filter text.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace TalroTix.Helpers;

public static class Helpers
{
    // Compiled once per pattern and cached; the cache is bounded so it can never grow without limit.
    private const int RegexCacheMax = 4096;
    private static readonly ConcurrentDictionary<string, Regex> RegexCache = new ConcurrentDictionary<string, Regex>();

    public static bool isIPAdress(string checkThis)
    {
        if (checkThis is null)
            return false;

        // Unlike the extractor pattern, this one is anchored, so the whole string must be a single
        // dotted quad.
        Regex regexPattern =
            new Regex(@"^(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$");
        return regexPattern.IsMatch(checkThis);
    }

    public static bool IsAllowedTopic(string filter, string topic)
    {
        ReadOnlySpan<char> f = StripQuotes(filter.AsSpan());
        ReadOnlySpan<char> t = StripQuotes(topic.AsSpan());

        if (f.SequenceEqual(t))
            return true;

        var cacheKey = f.ToString();
        if (!RegexCache.TryGetValue(cacheKey, out var regex))
        {
            // When the cache reaches its limit it is emptied entirely rather than trimmed, so
            // later filters are recompiled on demand.
            if (RegexCache.Count >= RegexCacheMax)
                RegexCache.Clear();
            regex = RegexCache.GetOrAdd(cacheKey, static f => CompileMqttWildcard(f));
        }

        return regex.IsMatch(t.ToString());
    }

    public static Regex CompileMqttWildcard(string mqttWildcard)
    {
        var pattern = MqttWildcardToRegexPattern(mqttWildcard);
        return new Regex(pattern, RegexOptions.Compiled);
    }

    public static string MqttWildcardToRegexPattern(string mqttWildcard)
    {
        var escaped = EscapeRegexExceptMqtt(mqttWildcard);

        string body;
        // For example, "sensor/+/temp" becomes "^sensor/[^/]+/temp$", while "a/#" becomes
        // "^a(?:/.*)?$", which matches both "a" and "a/b".
        if (escaped == "#")
        {
            body = ".*";
        }
        else if (escaped.EndsWith("/#", StringComparison.Ordinal))
        {
            // "a/#" must also match "a" (MQTT zero-or-more-levels rule).
            // Put "(?:/.*)?" *after* converting "+" -> "[^/]+" only to prefix. Don't convert "+" inside this group.
            var prefix = escaped.Substring(0, escaped.Length - 2).Replace("+", "[^/]+");
            body = prefix + "(?:/.*)?";
        }
        else
        {
            body = escaped
                .Replace("+", "[^/]+")
                .Replace("#", ".*");
        }

        return "^" + body + "$";
    }


    public static string EscapeRegexExceptMqtt(string pattern)
    {
        // Each input character produces at most two output characters, so twice the input length
        // is always enough.
        Span<char> result = stackalloc char[pattern.Length * 2];
        var resultIndex = 0;

        foreach (var c in pattern)
        {
            if (c is '+' or '#')
            {
                result[resultIndex++] = c;
                continue;
            }

            // The + and # wildcards pass through unescaped so MqttWildcardToRegexPattern can
            // rewrite them; the listed metacharacters get a backslash, so "a.b" becomes a\.b.
            if (c is '\\' or '.' or '^' or '$' or '|' or '?' or '*' or '(' or ')' or '[' or ']' or '{' or '}' or '<' or '>' or '!' or '=')
                result[resultIndex++] = '\\';
            result[resultIndex++] = c;
        }

        return new string(result[..resultIndex]);
    }
    
    public static bool isEmail(string email)
    {
        return Regex.IsMatch(email, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase);
    }
    
    public static bool IsGuid(string value)
    {
        Guid x;
        // Only whether parsing succeeded is returned; the parsed value is discarded.
        return Guid.TryParse(value, out x);
    }

    internal static ReadOnlySpan<char> StripQuotes(ReadOnlySpan<char> input)
    {
        // At most one leading and one trailing quote are removed, so a lone quote becomes empty.
        if (input.Length > 0 && input[0] == '"')
            input = input.Slice(1);

        if (input.Length > 0 && input[input.Length - 1] == '"')
            input = input.Slice(0, input.Length - 1);

        return input;
    }
}
