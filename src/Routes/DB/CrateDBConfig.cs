/*
 * Holds connection settings for a CrateDB route; GetCrateDbConfig fills Host, Port, DataBase,
 * Username and Password from connector settings, and CrateDBHandler builds its connection string
 * from them.
 */
namespace TalroTix.Routes.DB
{
    public class CrateDBConfig
    {
        public string Host { get; set; }
        /// <summary>
        /// 5432 is the PostgreSQL wire-protocol port, which CrateDBHandler reaches through Npgsql.
        /// </summary>
        public int Port { get; set; } = 5432; // Default CrateDB port
        public string DataBase { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool UseSsl { get; set; }
        public bool TrustServerCertificate { get; set; }
        /// <summary>Seconds.</summary>
        public int ConnectionTimeout { get; set; } = 30;
        /// <summary>Seconds.</summary>
        public int CommandTimeout { get; set; } = 30;
        /// <summary>Agent query scope; off unless the connector sets AGENT_QUERIES.</summary>
        public TalroTix.Routes.Base.AgentQuerySettings AgentQueries { get; set; } = TalroTix.Routes.Base.AgentQuerySettings.Off;
    }
}
