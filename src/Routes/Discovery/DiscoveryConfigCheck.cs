/*
 * Runs static checks on a draft RouteProvider before discovery, each returning a message instead
 * of throwing. MissingHost reports the first required block that is absent or has no address
 * value. UnknownSettings collects BLOCK.KEY names outside a per-type list that the template's WITH
 * keys extend, and UnknownWarning formats them. OpcUaSecurityRefusal parses the OPC UA security
 * settings, refuses contradictory combinations and adds a warning for a weaker mismatch. Types
 * with no table entry pass every check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalroTix.LOT;
using TalroTix.Routes.OT;

namespace TalroTix.Routes.Discovery;

/// <summary>
/// Checks on a draft connector before discovery: a missing device address, settings the connector does not read, and contradictory OPC UA security settings.
/// </summary>
internal static class DiscoveryConfigCheck
{
    // The config blocks of each connector type and every key the connector reads in them; keys written in the type's template count as known too.
    static readonly Dictionary<string, (string[] Blocks, string[] Keys)> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MODBUS_TCP"] = (["MODBUS_CONFIG"], ["CONNECTION_TYPE", "IP", "HOST", "PORT", "SLAVE_ID", "UNIT_ID", "CONNECTION_TIMEOUT", "READ_TIMEOUT", "WRITE_TIMEOUT", "RETRY_COUNT", "RETRY_DELAY", "ONE_BASED_ADDRESSES", "MAX_CONNECTIONS"]),
        ["OPCUA"] = (["OPCUA_CONFIG", "OPC_UA_CONFIG"], ["ENDPOINT_URL", "AUTO_ACCEPT_UNTRUSTED_CERTIFICATES", "SUPPRESS_NONCE_VALIDATION_ERRORS", "AUTH_MODE", "USE_SECURITY", "SECURITY_POLICY", "MESSAGE_SECURITY", "USERNAME", "USER", "PASSWORD", "TIMEOUT", "SESSION_TIMEOUT", "KEEP_ALIVE_INTERVAL", "PKI_DIR", "CLIENT_CERT_PATH", "CLIENT_KEY_PATH", "CLIENT_CERT_PASSWORD", "APPLICATION_NAME", "APPLICATION_URI", "USE_BROWSE_PATH", "BROWSE_ROOT_PATH", "BROWSE_NAMESPACE_INDEX", "NAMESPACE_URI", "ROOT_FOLDER", "CONNECTION_TIMEOUT", "READ_WRITE_TIMEOUT", "RETRY_ATTEMPTS", "RETRY_TIME_SECONDS"]),
        ["REST_API"] = (["REST_API_CONFIG"], ["BASE_ADDRESS", "BASE_URL", "ENABLE_CLIENT", "ENABLE_SERVER", "SERVER_PORT", "USE_SSL", "IGNORE_CERT_ERRORS", "REQUEST_TIMEOUT", "DEFAULT_HEADERS", "DEFAULT_CONTENT_TYPE", "HEADERS", "ERROR_ECHO_FIELDS", "USERNAME", "PASSWORD", "CLIENT_CERTIFICATE_PATH", "CLIENT_CERTIFICATE_PASSWORD", "CLIENT_AUTH", "API_KEY", "AUTH_HEADER", "AUTH_PREFIX", "AUTH_QUERY_PARAM", "AUTH_SECRET", "BEARER_TOKEN", "CLIENT_ID", "CLIENT_SECRET", "SCOPE", "AUDIENCE", "TOKEN_URL", "TOKEN_PATH", "TOKEN_AUTH", "TOKEN_METHOD", "TOKEN_HEADERS", "TOKEN_PARAMS", "TOKEN_TTL", "REFRESH_TOKEN", "ISSUER", "ASSERTION_AUDIENCE", "ASSERTION_SUBJECT", "CLIENT_ASSERTION_KEY", "SAML_IDP_URL", "METADATA_URL", "SERVICE_ACCOUNT", "LOGIN_URL", "LOGIN_METHOD", "LOGIN_BODY", "LOGIN_CONTENT_TYPE", "LOGIN_ACCEPT", "LOGIN_TOKEN", "LOGIN_BASIC", "AWS_ACCESS_KEY_ID", "AWS_SECRET_ACCESS_KEY", "AWS_SESSION_TOKEN", "AWS_REGION", "AWS_SERVICE"])
    };

    /// <summary>
    /// The pattern has no IgnoreCase, so it matches only an upper-case WITH followed by a key that
    /// starts with an upper-case letter.
    /// </summary>
    static readonly Regex WithKey = new(@"^\s*WITH\s+([A-Z][A-Z0-9_]*)", RegexOptions.Multiline | RegexOptions.Compiled);

    // Connectors that need a device address, by config block; a BROKER setting of "SELF" stands in for the address.
    static readonly Dictionary<string, (string[] Blocks, string[] Addresses)> HostSettings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ADS"] = (["ADS_CONFIG"], ["TARGET_IP"]),
        ["TWINCAT"] = (["ADS_CONFIG"], ["TARGET_IP"]),
        ["BECKHOFF"] = (["ADS_CONFIG"], ["TARGET_IP"]),
        ["FINS"] = (["FINS_CONFIG"], ["IP", "HOST"]),
        ["OMRON"] = (["FINS_CONFIG"], ["IP", "HOST"]),
        ["OMRONFINS"] = (["FINS_CONFIG"], ["IP", "HOST"]),
        ["EMAIL"] = (["SMTP_CONFIG"], ["HOST"]),
        ["MQTT_BRIDGE"] = (["SOURCE_CONFIG", "DESTINATION_CONFIG"], ["BROKER_ADDRESS"])
    };

    /// <summary>Why the draft has no host to reach, or null.</summary>
    public static string? MissingHost(RouteProvider draft)
    {
        // A missing type, or a type with no entry, needs no host, so null means nothing to report.
        if (string.IsNullOrEmpty(draft.Type) || !HostSettings.TryGetValue(draft.Type, out var spec)) return null;
        foreach (var block in spec.Blocks)
        {
            var config = draft.Configs.FirstOrDefault(c => string.Equals(c.ConfigType, block, StringComparison.OrdinalIgnoreCase));
            // Blocks are checked in order and the first problem is returned, so for MQTT_BRIDGE a
            // missing DESTINATION_CONFIG is reported only once SOURCE_CONFIG passes.
            if (config is null) return $"Missing ADD {block} block for {draft.Type}.";
            var settings = config.Settings ?? new Dictionary<string, string>();
            // BROKER SELF satisfies the address check for every listed type, not only MQTT_BRIDGE;
            // surrounding whitespace and letter case are ignored.
            var self = settings.TryGetValue("BROKER", out var broker) && string.Equals(broker?.Trim(), "SELF", StringComparison.OrdinalIgnoreCase);
            // An address key counts only with a non-blank value, so a FINS block with IP "" and no
            // HOST still fails.
            if (!self && !spec.Addresses.Any(k => settings.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)))
            {
                var addresses = string.Join(" or ", spec.Addresses);
                return draft.Type.Equals("MQTT_BRIDGE", StringComparison.OrdinalIgnoreCase)
                    ? $"{block} needs {addresses} (or BROKER SELF) for discovery to reach a broker."
                    : $"{block} needs {addresses}: discovery has no host to reach.";
            }
        }
        return null;
    }

    /// <summary>Keys outside the reader table; keys of the type's template count as known.</summary>
    public static List<string> UnknownSettings(RouteProvider draft)
    {
        var unknown = new List<string>();
        // A type without a reader table is not checked, so the list comes back empty instead of
        // flagging every key.
        if (draft.Type is null || !Known.TryGetValue(draft.Type, out var spec)) return unknown;
        var allowed = new HashSet<string>(spec.Keys, StringComparer.OrdinalIgnoreCase);
        allowed.UnionWith(TemplateKeys(draft.Type, spec.Blocks));
        foreach (var config in draft.Configs)
        {
            // Only the type's own blocks are inspected; other blocks, and blocks whose Settings is
            // null, are skipped.
            if (config.Settings is null || !spec.Blocks.Contains(config.ConfigType, StringComparer.OrdinalIgnoreCase)) continue;
            foreach (var key in config.Settings.Keys)
            {
                // Names are upper-cased as BLOCK.KEY, so a key ip_addr in modbus_config is
                // reported as MODBUS_CONFIG.IP_ADDR. A block that appears twice reports its
                // unknown keys twice.
                if (!allowed.Contains(key)) unknown.Add($"{config.ConfigType?.ToUpperInvariant()}.{key.ToUpperInvariant()}");
            }
        }
        return unknown;
    }

    static IEnumerable<string> TemplateKeys(string type, string[] blocks)
    {
        string template;
        // Any failure to read the template ends the sequence with no keys, and the check falls
        // back to the fixed table alone.
        try { template = RouteTemplates.GetTemplate(type) ?? ""; }
        catch (Exception) { yield break; }
        var inBlock = false;
        foreach (var raw in template.Split('\n'))
        {
            var line = raw.Trim();
            // An ADD line sets inBlock from its first word, so WITH lines are collected only from
            // the type's own blocks, until the next ADD line decides again.
            if (line.StartsWith("ADD ", StringComparison.OrdinalIgnoreCase))
            {
                var name = line[4..].Split(' ', 2)[0];
                inBlock = blocks.Contains(name, StringComparer.OrdinalIgnoreCase);
                continue;
            }
            if (!inBlock) continue;
            var match = WithKey.Match(line);
            if (match.Success) yield return match.Groups[1].Value;
        }
    }

    public static string UnknownWarning(IEnumerable<string> settings) =>
        $"Not a setting this connector reads, so it is ignored (check the spelling): {string.Join(", ", settings)}.";

    /// <summary>Refuses a contradictory OPC UA security block, or null; a weaker mismatch is added to the warnings.</summary>
    public static string? OpcUaSecurityRefusal(RouteProvider draft, List<string> warnings)
    {
        if (!string.Equals(draft.Type, "OPCUA", StringComparison.OrdinalIgnoreCase)) return null;
        var block = draft.Configs.FirstOrDefault(c => string.Equals(c.ConfigType, "OPCUA_CONFIG", StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.ConfigType, "OPC_UA_CONFIG", StringComparison.OrdinalIgnoreCase));
        var values = block?.Settings;
        // Without a security block there is nothing to contradict, so there is no refusal and no
        // warning.
        if (values is null) return null;
        // Starting from a fresh OpcUaConfig means a setting that is left out is judged by its
        // default value.
        var config = new OpcUaConfig();
        var policy = config.SecurityPolicy;
        var message = config.MessageSecurity;
        var policyGiven = values.TryGetValue("SECURITY_POLICY", out var policyText);
        var messageGiven = values.TryGetValue("MESSAGE_SECURITY", out var messageText);
        // A value that is given but unparseable is refused at once, before USE_SECURITY is looked
        // at.
        if (policyGiven && !OpcUaClient.TryParseSecurityPolicy(policyText, out policy))
            return "SECURITY_POLICY must be one of: 0 None, 1 Basic128Rsa15, 2 Basic256, 3 Basic256Sha256, 4 Aes128_Sha256_RsaOaep, 5 Aes256_Sha256_RsaPss (number or name).";
        if (messageGiven && !OpcUaClient.TryParseMessageSecurity(messageText, out message))
            return "MESSAGE_SECURITY must be one of: 0 None, 1 Sign, 2 SignAndEncrypt (number or name).";
        // Security counts as on only when USE_SECURITY parses as the boolean true; a missing key,
        // "yes" or "1" all count as off.
        var useSecurity = values.TryGetValue("USE_SECURITY", out var useText) && bool.TryParse(useText?.Trim(), out var use) && use;
        // Only values actually given are held against a missing USE_SECURITY, so a non-None
        // default on its own causes no refusal.
        if (!useSecurity)
        {
            // Without USE_SECURITY the connector ignores SECURITY_POLICY / MESSAGE_SECURITY.
            if (policyGiven && policy != OpcUaSecurityPolicy.None || messageGiven && message != OpcUaMessageSecurity.None)
                return "SECURITY_POLICY / MESSAGE_SECURITY ask for security, but USE_SECURITY is not \"true\": the connector would ignore them and connect without security. Set USE_SECURITY \"true\", or set both to None.";
            return null;
        }
        // With the policy None the connector connects without security.
        if (policy == OpcUaSecurityPolicy.None)
        {
            // A given non-None message setting is refused here. A None or absent one only warns,
            // because the connection still succeeds without security.
            if (messageGiven && message != OpcUaMessageSecurity.None)
                return $"MESSAGE_SECURITY is {message} but SECURITY_POLICY is None: the connector would connect without security. " +
                       "Choose a SECURITY_POLICY, or set MESSAGE_SECURITY to None.";
            warnings.Add("USE_SECURITY is \"true\" but SECURITY_POLICY is None: the connector connects without security.");
            return null;
        }
        // The policy is a real one here, so the message mode, whether given or defaulted, must
        // sign. For example, SECURITY_POLICY 3 with MESSAGE_SECURITY 0 is refused.
        if (message == OpcUaMessageSecurity.None)
        {
            return $"SECURITY_POLICY is {policy} but MESSAGE_SECURITY is None. Use Sign (1) or SignAndEncrypt (2).";
        }
        return null;
    }
}
