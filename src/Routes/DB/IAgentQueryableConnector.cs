using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Routes.Base
{
    /// <summary>
    /// A database connector an agent may query read-only (the query_connector tool,
    /// RouteHandler.TryGetAgentQueryable); AgentQueries says whether it allows it at all.
    /// </summary>
    public interface IAgentQueryableConnector
    {
        string Name { get; }

        AgentQueryAccess AgentQueries { get; }

        int AgentMaxRows { get; }

        Task<AgentQueryResult> RunAgentQueryAsync(string query, int maxRows, TimeSpan timeout, CancellationToken cancellationToken);

        Task<AgentQueryResult> DescribeSchemaAsync(TimeSpan timeout, CancellationToken cancellationToken);
    }
}
