using TalroTix.Routes.Base;
using TalroTix.Station;
using TalroTix.LOT.ModelProvider;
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
    }
}
