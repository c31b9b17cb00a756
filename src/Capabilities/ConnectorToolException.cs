namespace TalroTix.Capabilities;

/// <summary>
/// A connector tool (run_connector, query_connector) refused or failed in a way the caller should
/// read: its message reaches the MCP client as the tool error.
/// </summary>
public sealed class ConnectorToolException : Exception
{
    public ConnectorToolException(string? message)
        : base(message ?? "The connector tool failed.")
    {
    }
}
