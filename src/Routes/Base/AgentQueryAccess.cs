using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalroTix.Routes.Base;

/// <summary>
/// How far a connector lets an agent reach into its database.
/// <para>
/// Off keeps the engine closed to agents. Read lets the connector run agent statements that only read, with
/// the result capped at max_rows.
/// </para>
/// </summary>
public enum AgentQueryAccess
{
    Off,
    Read,
}

/// <summary>
/// What an agent query came back with: the engine's answer, or the reason it never reached one. A refusal is a
/// normal outcome an agent reads, so it carries a machine code and a message rather than an exception.
/// </summary>
public sealed record AgentQueryResult(
    bool Success,
    string Code,
    string Error,
    IReadOnlyList<Dictionary<string, object>> Rows,
    bool Truncated)
{
    /// <summary>A refusal that never reached the engine: off, not supported, checker unavailable.</summary>
    public static AgentQueryResult Refused(string code, string message) =>
        new(false, code, message, Array.Empty<Dictionary<string, object>>(), false);
}

/// <summary>
/// One connector's settings for agent queries, read from its configuration.
/// </summary>
/// <remarks>
/// AGENT_QUERIES          off (default) | read. Absent reads as off, so a connector only changes when an operator sets it.
/// AGENT_USERNAME         optional SQL login for the agent path, overriding the connector's own.
/// AGENT_PASSWORD         password of that login.
/// AGENT_CONNECTION_STRING
///                        optional full connection string for the agent path.
/// AGENT_MAX_ROWS         max rows returned per agent query; positive whole number.
/// </remarks>
public sealed record AgentQuerySettings(
    AgentQueryAccess Access,
    string Username,
    string Password,
    string ConnectionString,
    int MaxRows)
{
    /// <summary>
    /// Whether the agent path has its own login or connection string rather than the connector's.
    /// </summary>
    public bool HasAgentLogin =>
        !string.IsNullOrEmpty(ConnectionString) ||
        !string.IsNullOrEmpty(Username);

    /// <summary>
    /// Reading is allowed but rides the connector login: not a blocker, an operator should be told.
    /// </summary>
    public string SharedLoginWarning(string connectorName) =>
        Access != AgentQueryAccess.Read || HasAgentLogin
            ? null
            : $"Connector '{connectorName}' allows agent queries (AGENT_QUERIES \"read\") on its own login. Set AGENT_USERNAME and AGENT_PASSWORD (or AGENT_CONNECTION_STRING) to a separate database user that can only SELECT what agents should see: the read-only transaction and the statement check do not stop every side effect a privileged login allows.";

    /// <summary>
    /// Used both when AGENT_MAX_ROWS is absent and for the Off settings.
    /// </summary>
    public const int DefaultMaxRows = 200;

    /// <summary>Reads the connector's settings through the given setting reader.</summary>
    /// <param name="connector">Connector name, for messages.</param>
    /// <param name="setting">Reads one setting value by key.</param>
    /// <param name="engineHasReadOnlyTransactions">
    /// Whether this engine can pin a session read-only; if not, reading needs a separate login.
    /// </param>
    public static AgentQuerySettings From(string connector, Func<string, string> setting, bool engineHasReadOnlyTransactions)
    {
        var rawQueries = setting("AGENT_QUERIES")?.Trim();
        // Trimmed and case-insensitive, so " OFF " and an absent key both give Off without reading
        // any other setting.
        if (string.IsNullOrEmpty(rawQueries) || string.Equals(rawQueries, "off", StringComparison.OrdinalIgnoreCase))
        {
            return Off;
        }

        // "write" gets its own message rather than the generic one, so an operator sees it is
        // refused on purpose.
        if (string.Equals(rawQueries, "write", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                $"Connector '{connector}': AGENT_QUERIES \"write\" is not available yet; agents can query at \"read\" only.");
        }

        if (!string.Equals(rawQueries, "read", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                $"Connector '{connector}': AGENT_QUERIES must be \"off\" or \"read\", got \"{rawQueries}\".");
        }

        var rawMax = setting("AGENT_MAX_ROWS");
        var maxRows = DefaultMaxRows;
        if (!string.IsNullOrWhiteSpace(rawMax))
        {
            // Only whole integers parse; "0", "-5" or "1.5" all throw rather than fall back to the
            // default.
            if (!int.TryParse(rawMax, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxRows) || maxRows <= 0)
            {
                throw new ArgumentException(
                    $"Connector '{connector}': AGENT_MAX_ROWS must be a positive whole number, got \"{rawMax}\".");
            }
        }

        var settings = new AgentQuerySettings(
            AgentQueryAccess.Read,
            NullIfEmpty(setting("AGENT_USERNAME")),
            NullIfEmpty(setting("AGENT_PASSWORD")),
            NullIfEmpty(setting("AGENT_CONNECTION_STRING")),
            maxRows);
        
        // This check runs after parsing the login fields, because an agent login of its own is
        // what makes an engine without read-only transactions acceptable.
        if (!engineHasReadOnlyTransactions && !settings.HasAgentLogin)
        {
            throw new ArgumentException(
                $"Connector '{connector}': AGENT_QUERIES \"read\" on this engine needs a separate read-only login (AGENT_USERNAME and AGENT_PASSWORD, or AGENT_CONNECTION_STRING): it has no read-only transaction to rely on.");
        }

        // A username without a password (and no connection string) is a misconfiguration.
        if (settings.Username != null && settings.Password == null && settings.ConnectionString == null)
        {
            throw new ArgumentException(
                $"Connector '{connector}': AGENT_USERNAME needs AGENT_PASSWORD.");
        }

        return settings;
    }

    /// <summary>
    /// Whitespace-only values count as unset, so "  " never turns on HasAgentLogin.
    /// </summary>
    private static string NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>A connector with agent queries off.</summary>
    public static readonly AgentQuerySettings Off = new(AgentQueryAccess.Off, null, null, null, DefaultMaxRows);
}
