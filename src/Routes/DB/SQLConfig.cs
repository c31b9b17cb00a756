using TalroTix.Routes.Base;
using TalroTix.Station;
using static TalroTix.LOT.ModelProvider;
using TalroTix.LOT;
using System.Data.Common;
using MongoDB.Driver;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace TalroTix.Routes.DB
{
    public class SQLConfig
    {
        public string DatabaseType { get; set; }
        public string ConnectionString { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string Database { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool UseSsl { get; set; }
        public bool TrustServerCertificate { get; set; }
        public int ConnectionTimeout { get; set; } = 30;
        public int CommandTimeout { get; set; } = 30;

        // Connection pool (optional; null leaves the driver's default).
        public int? MinPoolSize { get; set; }
        public int? MaxPoolSize { get; set; }
        public int? ConnectionLifetimeSeconds { get; set; }
        public int? ConnectionIdleLifetimeSeconds { get; set; }

        // Write gate for event-triggered statements (optional; see SqlWriteGate).
        public int? WriteConcurrency { get; set; }
        public int? WriteQueueCapacity { get; set; }
        /// <summary>What a full write queue does with a new statement: "block" (default) or another SqlWriteQueueFullPolicy name.</summary>
        public string WriteQueueFullPolicy { get; set; } = "block";

        /// <summary>Agent query scope; off unless the connector sets AGENT_QUERIES.</summary>
        public AgentQuerySettings AgentQueries { get; set; } = AgentQuerySettings.Off;
    }
}
