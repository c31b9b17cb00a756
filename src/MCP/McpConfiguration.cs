/*
 * Holds the MCP server's settings with built-in defaults. ApplyEnvironmentOverrides can replace
 * them from CALROREL_MCP_* environment variables, and Validate reports problems as readable
 * messages instead of throwing. Validate checks whatever values are in place when it runs, so
 * calling ApplyEnvironmentOverrides first means overridden values get checked too.
 */
using TalroTix.Helpers;

namespace TalroTix.MCP;

public class McpConfiguration
{
    public bool Enabled { get; set; }

    public int Port { get; set; } = 6278;

    public string BindIP { get; set; } = "127.0.0.1";

    public string Endpoint { get; set; } = "/mcp";

    public string ServerName { get; set; } = "CalrorelBroker";

    public string? ServerVersion { get; set; }

    public bool EnableAllTools { get; set; } = true;

    public List<string> EnabledTools { get; set; } = [];

    /// <summary>
    /// Validate accepts zero, the default, and any positive value; only negative values are
    /// reported.
    /// </summary>
    public int TokenLifetimeDays { get; set; } = 0;

    public int MaxSessionsPerToken { get; set; } = 20;

    public int MaxInitializePerMinute { get; set; } = 30;

    public int StreamMaxLifetimeMinutes { get; set; } = 60;

    public void ApplyEnvironmentOverrides()
    {
        // Each helper leaves its property as it was when the variable is unset or blank, so only
        // variables that are actually set change anything.
        ApplyBool("CALROREL_MCP_ENABLED", v => Enabled = v);
        ApplyInt("CALROREL_MCP_PORT", v => Port = v);
        ApplyString("CALROREL_MCP_BIND_IP", v => BindIP = v);
        ApplyString("CALROREL_MCP_ENDPOINT", v => Endpoint = v);
        ApplyBool("CALROREL_MCP_ENABLE_ALL_TOOLS", v => EnableAllTools = v);
        ApplyInt("CALROREL_MCP_TOKEN_LIFETIME_DAYS", v => TokenLifetimeDays = v);
        ApplyInt("CALROREL_MCP_MAX_SESSIONS_PER_TOKEN", v => MaxSessionsPerToken = v);
        ApplyInt("CALROREL_MCP_MAX_INITIALIZE_PER_MINUTE", v => MaxInitializePerMinute = v);
        ApplyInt("CALROREL_MCP_STREAM_MAX_LIFETIME_MINUTES", v => StreamMaxLifetimeMinutes = v);

        var enabledTools = Environment.GetEnvironmentVariable("CALROREL_MCP_ENABLED_TOOLS");
        if (!string.IsNullOrWhiteSpace(enabledTools))
        {
            // The list is replaced, not extended: for example "a, b;;c " becomes [a, b, c], with
            // names trimmed and empty pieces between separators dropped.
            EnabledTools = [.. enabledTools
                .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)];
        }
    }

    public List<string> Validate()
    {
        var errors = new List<string>();
        // A disabled configuration reports no errors, whatever its other values are.
        if (!Enabled)
        {
            return errors;
        }

        if (Port is <= 0 or > 65535)
        {
            errors.Add($"Mcp.Port {Port} is invalid (must be 1-65535).");
        }

        if (!Helpers.Helpers.isIPAdress(BindIP))
        {
            errors.Add($"Mcp.BindIP '{BindIP}' is not a valid IP address.");
        }

        // The comparison ignores case, so "/SSE" is rejected as well as "/sse"; a path such as
        // "mcp" fails because it lacks the leading slash.
        if (string.IsNullOrWhiteSpace(Endpoint) || !Endpoint.StartsWith('/') ||
            Endpoint.Equals("/sse", StringComparison.OrdinalIgnoreCase) ||
            Endpoint.Equals("/message", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"Mcp.Endpoint '{Endpoint}' must be an absolute path and cannot be /sse or /message.");
        }

        // A null or empty name passes; only names longer than 100 characters are reported.
        if (!string.IsNullOrEmpty(ServerName) && ServerName.Length > 100)
        {
            errors.Add("Mcp.ServerName is too long (max 100 characters).");
        }

        if (TokenLifetimeDays < 0)
        {
            errors.Add($"Mcp.TokenLifetimeDays {TokenLifetimeDays} is invalid (must be 0 or greater).");
        }

        if (MaxSessionsPerToken < 1)
        {
            errors.Add($"Mcp.MaxSessionsPerToken {MaxSessionsPerToken} is invalid (must be 1 or greater).");
        }

        if (MaxInitializePerMinute < 1)
        {
            errors.Add($"Mcp.MaxInitializePerMinute {MaxInitializePerMinute} is invalid (must be 1 or greater).");
        }

        if (StreamMaxLifetimeMinutes < 1)
        {
            errors.Add($"Mcp.StreamMaxLifetimeMinutes {StreamMaxLifetimeMinutes} is invalid (must be 1 or greater).");
        }

        return errors;
    }

    private static void ApplyString(string name, Action<string> set)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (!string.IsNullOrWhiteSpace(value))
        {
            set(value.Trim());
        }
    }

    private static void ApplyInt(string name, Action<int> set)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // A value that does not parse, such as "abc", is ignored, while a parsable but
        // out-of-range value such as "0" is set and left for Validate to report.
        if (!string.IsNullOrWhiteSpace(value) && int.TryParse(value.Trim(), out var parsed))
        {
            set(parsed);
        }
    }

    private static void ApplyBool(string name, Action<bool> set)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (!string.IsNullOrWhiteSpace(value))
        {
            set(value.Trim() == "1" || string.Equals(value.Trim(), "true", StringComparison.OrdinalIgnoreCase));
        }
    }
}
