/*
 * Turns a command argument made of a prefix plus url-safe base64 into a JSON object. It checks, in
 * turn, the prefix, a non-empty payload, valid base64, a 512 KB size cap, that the JSON is an
 * object, and that it holds a non-blank string 'lot'. Each failure returns false with a readable
 * error. Normalize maps the url-safe alphabet back and restores dropped padding before decoding.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.Discovery;

/// <summary>
/// Decodes the base64 url-safe JSON body shared by dynamic discovery and write-confirmed probing.
/// </summary>
internal static class DiscoveryBody
{
    public const string ProbePrefix = "probe64:";
    public const string BrowsePrefix = "browse64:";

    internal const int MaxBodyBytes = 512 * 1024;

    /// <summary>The body object after its prefix, or why it is missing or invalid.</summary>
    public static bool TryDecode(string? argument, string prefix, out JObject body, out string error)
    {
        // body is set before any check, so every false return still hands back an empty object
        // rather than null.
        body = new JObject();
        var text = (argument ?? string.Empty).Trim();
        if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            error = $"Expected a base64 JSON body prefixed '{prefix}'.";
            return false;
        }
        var encoded = text.Substring(prefix.Length).Trim();
        if (encoded.Length == 0)
        {
            error = $"The '{prefix}' body is empty.";
            return false;
        }
        byte[] bytes;
        try { bytes = Convert.FromBase64String(Normalize(encoded)); }
        catch (FormatException)
        {
            error = $"The '{prefix}' body is not valid base64.";
            return false;
        }
        // The cap applies to the decoded bytes, not to the base64 text, which is about a third
        // longer.
        if (bytes.Length > MaxBodyBytes)
        {
            error = $"The body is larger than {MaxBodyBytes / 1024} KB.";
            return false;
        }
        try
        {
            if (JToken.Parse(System.Text.Encoding.UTF8.GetString(bytes)) is not JObject obj)
            {
                error = "The body must be a JSON object.";
                return false;
            }
            body = obj;
        }
        catch (JsonException)
        {
            error = "The body is not valid JSON.";
            return false;
        }
        var lot = body["lot"];
        if (lot is null || lot.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)lot!))
        {
            error = "The body needs 'lot': the connector's DEFINE CONNECTOR text.";
            return false;
        }
        error = "";
        return true;
    }

    private static string Normalize(string encoded)
    {
        var standard = encoded.Replace('-', '+').Replace('_', '/');
        // Restores padding that url-safe encoders drop: a 10-character payload has remainder 2 and
        // gains "==", an 11-character one gains "=". Remainder 1 is left as it is, then fails
        // decoding with FormatException and is reported as invalid base64.
        return (standard.Length % 4) switch
        {
            2 => standard + "==",
            3 => standard + "=",
            _ => standard
        };
    }
}
