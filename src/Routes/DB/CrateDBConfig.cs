namespace TalroTix.Routes.DB
{
    public class CrateDBConfig
    {
        public string Host { get; set; }
        public int Port { get; set; } = 5432; // Default CrateDB port
        public string DataBase { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
