using TalroTix.LOT;

namespace TalroTix.Routes.Discovery;

/// <summary>
/// A route's connection endpoint, reduced to the part a human is asked to confirm.
/// </summary>
/// <remarks>
/// Credentials have no place in this value: userinfo is dropped, and a setting that
/// holds a reference is described by that reference.
/// </remarks>
internal static class DiscoveryEndpoint
{
    /// <summary>Settings whose value is a complete endpoint URL.</summary>
    internal static readonly string[] UrlKeys =
        { "ENDPOINT_URL", "BASE_ADDRESS", "BASE_URL", "URL", "URI", "BROKER_URL" };

    /// <summary>Settings whose value is a bare host, IP, or device path; joined with its port below.</summary>
    internal static readonly string[] HostKeys =
        { "IP", "HOST", "SERVER", "ADDRESS", "BROKER_ADDRESS", "TARGET_IP", "DIRECT_IP", "REMOTE_ADDRESS",
          "REMOTE_ENDPOINTS", "AMS_NET_ID", "BOOTSTRAP_SERVERS", "SMTP_SERVER" };

    /// <summary>
    /// Scheme, host, non-default port and path of a URL, without userinfo or query.
    /// A URL that will not parse is described as nothing.
    /// </summary>
    public static string? DescribeUrl(string url)
    {
        // Blank or unparsable input yields null, and callers fall through to other settings.
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return null;

        var port = uri.IsDefaultPort ? "" : ":" + uri.Port;
        // A root path is omitted, and the query, fragment and userinfo are never included.
        var path = uri.AbsolutePath == "/" ? "" : uri.AbsolutePath;
        return $"{uri.Scheme}://{uri.Host}{port}{path}";
    }

    /// <summary>
    /// The description of a URL setting in the first config of the given types, preferring
    /// the setting's reference over its value.
    /// </summary>
    public static string? DescribeUrlSetting(RouteProvider draft, string key, params string[] configTypes)
    {
        // Only the first config matching a type is read, even when a later one holds the key.
        var settings = draft.Configs
            .FirstOrDefault(c => configTypes.Any(t => string.Equals(c.ConfigType, t, StringComparison.OrdinalIgnoreCase)))
            ?.Settings;

        if (settings == null || !settings.TryGetValue(key, out var raw)) return null;

        var reference = RouteHandler.ReferenceOf(settings, key);
        // A referenced setting is shown by its reference, so a resolved value never reaches the
        // description.
        return reference != null ? RouteHandler.DescribeReference(reference) : DescribeUrl(raw);
    }

    /// <summary>
    /// The first endpoint found across the configs: a URL setting, then a host setting
    /// joined with its port, then a serial port.
    /// </summary>
    public static string? Describe(RouteProvider draft)
    {
        foreach (var config in draft.Configs)
        {
            var settings = config.Settings;
            if (settings == null) continue;

            // URL keys are tried in array order, and the first one that describes to something
            // wins within a config.
            foreach (var key in UrlKeys)
                if (settings.TryGetValue(key, out var url) && !string.IsNullOrWhiteSpace(url))
                    if ((DescribeReferenceOver(key, settings, url) ?? DescribeUrl(url)) is { } described) return described;

            foreach (var key in HostKeys)
                if (settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    // A URL-valued host setting is described as a URL.
                    string host;
                    if (DescribeReferenceOver(key, settings, value) is { } described) host = described;
                    else
                    {
                        // A URL-shaped host value is returned as its URL description, and PORT is
                        // not appended.
                        if (value.Contains("://", StringComparison.Ordinal)) return DescribeUrl(value);
                        // Credentials must not appear in the identity.
                        var at = value.LastIndexOf('@');
                        host = (at >= 0 ? value[(at + 1)..] : value).Trim();
                    }

                    // Only the PORT key is joined here. Keys such as SERVER_PORT are never
                    // appended.
                    return settings.TryGetValue("PORT", out var port) && !string.IsNullOrWhiteSpace(port)
                        ? host + ":" + (DescribeReferenceOver("PORT", settings, port) ?? port.Trim())
                        : host;
                }

            // A serial port is used only when the config has no URL or host setting.
            if (settings.TryGetValue("COM_PORT", out var com) && !string.IsNullOrWhiteSpace(com))
                return DescribeReferenceOver("COM_PORT", settings, com) ?? com.Trim();
        }

        return null;
    }

    /// <summary>
    /// The connection setting's reference, rendered, wherever the setting holds one.
    /// </summary>
    private static string? DescribeReferenceOver(string key, Dictionary<string, string> settings, string value)
    {
        var reference = RouteHandler.ReferenceOf(settings, key);
        if (reference == null) return null;
        return RouteHandler.DescribeReference(reference);
    }
}
