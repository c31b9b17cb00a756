using TalroTix.Helpers;

namespace TalroTix.MCP;

/// <summary>
/// Configuration for the MCP server.
///
/// Values loaded from appsettings.json (the <c>Mcp</c> block) can be
/// overridden by environment variables — see <see cref="ApplyEnvironmentOverrides"/>.
/// <see cref="Validate"/> reports anything unworkable (e.g. bind address
/// isn't a valid IP, endpoint is not an absolute path, etc.).
/// </summary>
public class McpConfiguration
{
    /// <summary>True if the broker should start the embedded MCP host.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// TCP port the MCP server listens on. Default <c>6278</c>.
    /// </summary>
    public int Port { get; set; } = 6278;

    /// <summary>
    /// Bind address for the MCP HTTP server (Streamable HTTP MCP transport).
    /// Default <c>127.0.0.1</c> — localhost only, zero network exposure.
    /// Set to <c>0.0.0.0</c> to expose on all interfaces.
    /// </summary>
    public string BindIP { get; set; } = "127.0.0.1";

    /// <summary>
    /// MCP HTTP route (always an absolute path; <c>/sse</c> and <c>/message</c>
    /// are not allowed). Default <c>/mcp</c>.
    /// </summary>
    public string Endpoint { get; set; } = "/mcp";

    /// <summary>
    /// Server name advertised in the MCP <c>serverInfo.name</c> field.
    /// </summary>
    public string ServerName { get; set; } = "CalrorelBroker";

    /// <summary>
    /// Server version advertised to clients.
    /// </summary>
    public string? ServerVersion { get; set; }

    /// <summary>
    /// When <c>true</c>, every MCP tool is registered.
    /// When <c>false</c>, only those listed in <see cref="EnabledTools"/>.
    /// </summary>
    public bool EnableAllTools { get; set; } = true;

    /// <summary>
    /// Per-tool allowlist when <see cref="EnableAllTools"/> is <c>false</c>.
    /// Tool names are snake_case per the MCP spec.
    /// </summary>
    public List<string> EnabledTools { get; set; } = new();

    /// <summary>
    /// Days until an API token expires. <c>0</c> = tokens never expire.
    /// Configurable via <c>Mcp.TokenLifetimeDays</c> in
    /// appsettings.json or <c>CALROREL_MCP_TOKEN_LIFETIME_DAYS</c>.
    /// </summary>
    public int TokenLifetimeDays { get; set; }

    /// <summary>
    /// Apply environment-variable overrides on top of whatever was loaded
    /// from appsettings.
    /// </summary>
    public void ApplyEnvironmentOverrides()
    {
        // Overrides apply only when a variable is set and non-blank; an unset variable leaves the
        // appsettings value untouched. Values are not range-checked here, so a port of 0 or a
        // negative lifetime is only reported later by Validate.
        ApplyBool("CALROREL_MCP_ENABLED",          v => Enabled = v);
        ApplyInt ("CALROREL_MCP_PORT",             v => Port = v);
        ApplyString("CALROREL_MCP_BIND_IP",        v => BindIP = v);
        ApplyString("CALROREL_MCP_ENDPOINT",       v => Endpoint = v);
        ApplyBool("CALROREL_MCP_ENABLE_ALL_TOOLS",  v => EnableAllTools = v);
        ApplyInt("CALROREL_MCP_TOKEN_LIFETIME_DAYS", v => TokenLifetimeDays = v);

        // A non-blank list replaces the configured allowlist instead of merging with it. Commas
        // and semicolons both separate names, so "a, b;c" yields three entries.
        var allowlist = Environment.GetEnvironmentVariable("CALROREL_MCP_ENABLED_TOOLS");
        if (!string.IsNullOrWhiteSpace(allowlist))
            EnabledTools = allowlist
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .ToList();
    }

    /// <summary>
    /// Validate the resolved configuration. Returns a list of human-readable
    /// validation errors; empty list means the config is sane and the host
    /// is free to start. Safe to call when <see cref="Enabled"/> is false.
    /// </summary>
    public List<string> Validate()
    {
        var errors = new List<string>();
        // A disabled server reports no errors at all, so bad values stay silent until Enabled is
        // turned on.
        if (!Enabled) return errors;

        if (Port <= 0 || Port > 65535)
            errors.Add($"Mcp.Port {Port} is invalid (must be 1-65535).");

        if (!TalroTix.Helpers.Helpers.isIPAdress(BindIP))
            errors.Add($"Mcp.BindIP '{BindIP}' is not a valid IP address.");

        // The /sse and /message comparison ignores case, so "/SSE" is refused too; any other path
        // beginning with a slash passes.
        if (string.IsNullOrWhiteSpace(Endpoint)
            || !Endpoint.StartsWith('/')
            || Endpoint.Equals("/sse", StringComparison.OrdinalIgnoreCase)
            || Endpoint.Equals("/message", StringComparison.OrdinalIgnoreCase))
            errors.Add($"Mcp.Endpoint '{Endpoint}' must be an absolute path and cannot be /sse or /message.");

        // An empty or null name is not reported here; only a name longer than 100 characters is.
        if (!string.IsNullOrEmpty(ServerName) && ServerName.Length > 100)
            errors.Add("Mcp.ServerName is too long (max 100 characters).");

        // Zero is valid and means tokens never expire.
        if (TokenLifetimeDays < 0)
            errors.Add($"Mcp.TokenLifetimeDays {TokenLifetimeDays} is invalid (must be 0 or greater).");

        return errors;
    }

    // -- Env parse helpers -----------------------------------------

    private static void ApplyString(string name, Action<string> set)
    {
        var v = Environment.GetEnvironmentVariable(name);
        if (!string.IsNullOrWhiteSpace(v)) set(v.Trim());
    }

    private static void ApplyInt(string name, Action<int> set)
    {
        var v = Environment.GetEnvironmentVariable(name);
        // An unparsable integer is ignored silently and the loaded value stays in place.
        if (!string.IsNullOrWhiteSpace(v) && int.TryParse(v.Trim(), out var n)) set(n);
    }

    private static void ApplyBool(string name, Action<bool> set)
    {
        var v = Environment.GetEnvironmentVariable(name);
        // A set but unrecognised value such as "yes" turns the flag off, because only "1" and
        // "true" count as on.
        if (string.IsNullOrWhiteSpace(v)) return;
        var t = v.Trim();
        set(t == "1" || string.Equals(t, "true", StringComparison.OrdinalIgnoreCase));
    }
}
