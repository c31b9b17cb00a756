using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// A route that offers MCP tools to the broker (agents' mcp tool, McpToolCatalog.Find):
    /// the tools it lists now, and the call path for one of them.
    /// </summary>
    public interface IMcpToolSource
    {
        IReadOnlyList<McpToolDescriptor> Tools { get; }

        Task<McpToolCallResult> CallToolAsync(string tool, IReadOnlyDictionary<string, object> arguments,
            CancellationToken cancellationToken);
    }
}
