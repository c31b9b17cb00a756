namespace TalroTix.Routes.DB
{
    /// <summary>
    /// MongoDB connector settings (MONGODB_CONFIG). Username and Password, when given, replace the
    /// login the connection string carries.
    /// </summary>
    public class MongoConfig
    {
        public string ConnectionString { get; set; }
        public string Database { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// A MongoDB event's QUERY could not be run: it is malformed, or the server refused or failed it.
    /// The message is already redacted.
    /// </summary>
    public class MongoConnectorQueryException : Exception
    {
        public MongoConnectorQueryException(string message) : base(message) { }

        public MongoConnectorQueryException(string message, Exception innerException) : base(message, innerException) { }
    }
}
