/*
 * Mutable holder for MCP connection settings: a server command with arguments and environment
 * variables, a server URL with headers, and a client name with a fixed default.
 */
namespace TalroTix.Routes.AI;

public class McpConfig
{
    public string ServerCommand { get; set; } = "";
    public List<string> ServerArguments { get; set; } = new();
    public string ClientName { get; set; } = "CalrorelBroker";
    public string ServerUrl { get; set; } = "";
    public Dictionary<string, string> EnvironmentVariables { get; set; } = new();
    /// <summary>HTTP headers sent to ServerUrl (HEADER_* settings).</summary>
    public Dictionary<string, string> Headers { get; set; } = new();
}
